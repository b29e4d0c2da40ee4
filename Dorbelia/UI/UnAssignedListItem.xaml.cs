/*
 * List cell for a bound Complaint: when it appears it sets the escalation icon, priority icon and
 * feedback button from the complaint, and tapping assign passes the complaint to a callback
 * supplied by the caller.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dorbelia.Api;
using Dorbelia.Model;

namespace Dorbelia.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UnAssignedListItem : ViewCell
    {
        private Action<Complaint> customCellButtonClicked;

        /// <summary>
        /// The callback may be null, in which case assign taps do nothing.
        /// </summary>
        public UnAssignedListItem(Action<Complaint> customCellButtonClicked)
        {
            this.customCellButtonClicked = customCellButtonClicked;
            InitializeComponent();
        }

        void onTapAssign(object sender, EventArgs e)
        {
            // If BindingContext is not a Complaint, the callback receives null.
            var Request = BindingContext as Complaint;
            if (customCellButtonClicked != null)
            {
                this.customCellButtonClicked(Request);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (BindingContext == null)
                return;

            Complaint Request = BindingContext as Complaint;
            if (Request.EscalationState.Equals("NoEscalation")) this.EscalateIcon.IsVisible = false;
            // A null HighPriority counts as false, so the icon is hidden.
            this.PriorityIcon.IsVisible = Request.HighPriority.GetValueOrDefault();
            // Feedback is disabled only while CurrentStatus equals the OnHold status name.
            this.FeedbackBtn.IsEnabled = !ComplaintStatus.OnHold.Name.Equals(Request.CurrentStatus);
        }
    }
}
