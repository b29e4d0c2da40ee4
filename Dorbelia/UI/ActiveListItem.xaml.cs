/*
 * A list cell that styles itself from its bound complaint when it appears, and hands that
 * complaint to the callback given at construction when feedback is tapped.
 */
using System;
using Dorbelia.Model;
using Dorbelia.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ActiveListItem : ViewCell
    {
        Action<Complaint> feedbackButtonClicked;
        public ActiveListItem(Action<Complaint> feedbackButtonClicked)
        {
            this.feedbackButtonClicked = feedbackButtonClicked;
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            var complaint = BindingContext as Complaint;
            // Returns early, leaving the cell as declared, when the binding context is null or not
            // a Complaint.
            if (complaint == null) return;
            if(complaint.EscalationState.Equals("NoEscalation"))
            {
                EscalateIcon.IsVisible = false;
            }
            var colorAndIcon = UIUtils.GetColorAndIconForStatus(complaint.CurrentStatus);
            if (colorAndIcon != null)
            {
                // Item1 is used as a key into the application's resources, and Item2 is cast to an
                // image source.
                StatusLabel.TextColor =(Color) Application.Current.Resources[colorAndIcon.Item1];
                StatusImage.Source = (ImageSource) colorAndIcon.Item2;
            }
            // A null HighPriority counts as false, so the icon is hidden.
            PriorityIcon.IsVisible = complaint.HighPriority.GetValueOrDefault();
        }

        void onTapFeedback(object sender, EventArgs e)
        {
            var complaint = BindingContext as Complaint;
            // Passes null when the context is not a Complaint, and does nothing without a
            // callback.
            feedbackButtonClicked?.Invoke(complaint);
        }
    }
}
