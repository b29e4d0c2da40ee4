using Xamarin.Forms;
using System;
using System.Collections.Generic;
using Xamarin.Forms.Xaml;
using Dorbelia.Binding;
using Dorbelia.Model;
using Dorbelia.Api;
using Dorbelia.Utils;
using Dorbelia.IoC;
using Dorbelia.Translations;


namespace Dorbelia.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CustomerComplaintListItem : ViewCell
    {
        /// <summary>
        /// Callback supplied by the owner of the cell and run when the feedback button is tapped,
        /// receiving the bound complaint.
        /// </summary>
        Action<Complaint> customCellButtonClicked;

        public CustomerComplaintListItem(Action<Complaint> customCellButtonClicked)
        {

            InitializeComponent();
            this.customCellButtonClicked = customCellButtonClicked;



        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            Complaint complaint = BindingContext as Complaint;
            // Both controls are hidden first, so a null binding context or a status other than
            // resolved leaves them hidden.
            FeedbackBtn.IsVisible = false;
            CustomerRatingbar.IsVisible = false;
            if (complaint == null)
            {
                return;
            }
			string status = complaint.CurrentStatus;
			// A null, wrongly-assigned or not-accepted status is displayed as assigned, so it
			// picks up the assigned colour and icon.
			if (complaint.CurrentStatus == null || ComplaintStatus.WronglyAssigned.Equals(complaint.CurrentStatus) || ComplaintStatus.NotAccepted.Equals(complaint.CurrentStatus))
			{
				status = ComplaintStatus.Assigned.Name;
			}
			// Item1 is an application resource key for the label colour and Item2 the image
			// source; a null result leaves the existing look unchanged.
			Tuple<string, string> statusDetails = UIUtils.GetColorAndIconForStatus(status);

            if (statusDetails != null)
            {
                StatusLabel.TextColor = (Color)Application.Current.Resources[statusDetails.Item1];
                StatusImage.Source = statusDetails.Item2;

            }
            // A resolved complaint shows the feedback button until a rating exists, then a small
            // disabled rating bar instead.
            if (ComplaintStatus.Resolved.Name.Equals(status))
            {
                if (complaint.ServiceEngineerRating == null)
                {
                    FeedbackBtn.IsVisible = true;
                }
                else
                {
                    CustomerRatingbar.IsVisible = true;
                    CustomerRatingbar.RatingStarSize = 13;
                    CustomerRatingbar.Rating = (int)complaint.ServiceEngineerRating;
                    CustomerRatingbar.IsEnabled = false;

                }
            }



            // A null HighPriority counts as false and hides the icon.
            PriorityIcon.IsVisible = complaint.HighPriority.GetValueOrDefault();
        }



        void onTapFeedback(object sender, EventArgs e)
        {

            Complaint complaint = BindingContext as Complaint;

            // Without a callback the tap does nothing; the complaint passed is null if the context
            // is not a Complaint.
            if (customCellButtonClicked != null)
            {
                customCellButtonClicked(complaint);
            }
        }

        void OnTapOnIdLabel(object sender, EventArgs e)
        {
            // Copies the displayed service id text through the platform clipboard service.
            DependencyService.Get<IClipBoard>().PutTextToClipBoard(serviceId.Text);
        }
    }
}
