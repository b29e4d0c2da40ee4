/*
 * Fills one history row from a Complaint each time the binding context changes. It shows or hides
 * a read-only star rating, picks a date caption and date from the complaint's status, and toggles
 * a priority icon. Any other context leaves the row as it was.
 */
using Dorbelia.Api;
using Dorbelia.Model;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dorbelia.Translations;

namespace Dorbelia.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HistoryCell : ViewCell
    {
        public HistoryCell()
        {
            InitializeComponent();

            // The rating bar is set up once, as small display-only stars.
            CustomerRatingbar.RatingStarSize = 13;
            CustomerRatingbar.ReadOnly = true;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (this.BindingContext != null && this.BindingContext is Complaint)
            {
                var model = this.BindingContext as Complaint;

                if (model.ServiceEngineerRating != null)
                {
                    CustomerRatingbar.IsVisible = true;
                    CustomerRatingbar.Rating = model.ServiceEngineerRating.GetValueOrDefault();
                }
                else
                {
                    CustomerRatingbar.IsVisible = false;
                }

                // If neither branch matches, the labels keep their earlier text, which a reused
                // cell may carry over from another complaint.
                if (ComplaintStatus.Resolved.Equals(model.CurrentStatus) && model.Resolved_Date != null)
                {
                    DateAliasLabel.Text = AppStrings.Resolved;
                    DateLabel.Text = model.Resolved_Date?.ToString("dd MMM yyyy");
                }
                else if(ComplaintStatus.Closed.Equals(model.CurrentStatus))
                {
                    DateAliasLabel.Text = AppStrings.Closed;
                    DateLabel.Text = model.Modified.ToString("dd MMM yyyy");
                }
                // A null HighPriority hides the icon.
                PriorityIcon.IsVisible = model.HighPriority ?? false;
            }
        }
    }
}
