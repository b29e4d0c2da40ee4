/*
 * Fills one list cell with a complaint's status label, colour and icon, its priority and
 * escalation icons, and either the customer's star rating or a feedback button. The constructor
 * stores a tap callback and a display mode. OnAppearing reads the bound Complaint and decides what
 * is shown. Tapping feedback hands that same bound complaint to the callback.
 */
using System;

using Dorbelia.Model;
using Dorbelia.Utils;
using Xamarin.Forms;

namespace Dorbelia.UI
{
    public partial class SEComplaintListItem : ViewCell
    {
        /// <summary>
        /// Called from onTapFeedback; if none was given, tapping does nothing.
        /// </summary>
        private Action<Complaint> feedbackButtonClicked;

        public const int MODE_DEFAULT = 0;
        public const int MODE_RSE_SELF = 1;
        public const int MODE_RSE_ESCALATED = 2;

        /// <summary>
        /// Read at the end of OnAppearing, where MODE_RSE_SELF hides the escalation icon whatever
        /// the complaint's escalation state.
        /// </summary>
        private int mode;

        public SEComplaintListItem(Action<Complaint> feedbackButtonClicked, int mode = MODE_DEFAULT)
        {
            InitializeComponent();
            CustomerRatingbar.RatingStarSize = 13;
            CustomerRatingbar.IsEnabled = false;
            CustomerRatingbar.ReadOnly = true;
            this.feedbackButtonClicked = feedbackButtonClicked;
            this.mode = mode;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            var complaint = BindingContext as Complaint;
            if (complaint == null)
            {
                return;
            }

            // This only hides the icon; otherwise it keeps whatever visibility it already has.
            if (complaint.EscalationState.Equals("NoEscalation"))
            {
                EscalateIcon.IsVisible = false;
            }

            // Both start hidden each time the cell appears, and only the rating branch below shows
            // them again.
            FeedbackBtn.IsVisible = false;
            CustomerRatingbar.IsVisible = false;

            var status = complaint.CurrentStatus;
            // For Principal users, NotAccepted and WronglyAssigned complaints get the Assigned
            // label, colour and icon.
            if (Session.SessionManager.CurrentUser.Role == Session.Role.Principal)//區總無此兩令
            {
                if (Api.ComplaintStatus.NotAccepted.Equals(status) || Api.ComplaintStatus.WronglyAssigned.Equals(status))
                {
                    status = Api.ComplaintStatus.Assigned.Name;
                }
            }

            var color_icon = UIUtils.GetColorAndIconForStatus(status);
            if (color_icon != null)
            {
                StatusLabel.TextColor = (Color) Application.Current.Resources[color_icon.Item1];
                StatusImage.Source = (ImageSource) color_icon.Item2;
            }

            if (status != null)
            {
                StatusLabel.Text = Api.ComplaintStatus.GetDisplayName(status);

                // A positive rating takes precedence: a Resolved complaint rated 4 shows four
                // stars and no button, while a null or 0 rating shows the button to the listed
                // roles.
                if (complaint.ServiceEngineerRating.HasValue && complaint.ServiceEngineerRating > 0)
                {
                    CustomerRatingbar.IsVisible = true;
                    CustomerRatingbar.Rating = (int) complaint.ServiceEngineerRating;
                }
                else if (Api.ComplaintStatus.Resolved.Name.Equals(status))
                {
                    FeedbackBtn.IsVisible = (Session.SessionManager.CurrentUser.Role == Session.Role.Principal ||//區總
                                             Session.SessionManager.CurrentUser.Role == Session.Role.Distributor ||//經銷商，原本服務工程師才有
                                             Session.SessionManager.CurrentUser.Role == Session.Role.SE);//服務工程師

                }
            }

            PriorityIcon.IsVisible = complaint.HighPriority.GetValueOrDefault();//圖示
            if (mode == MODE_RSE_SELF)
            {
                EscalateIcon.IsVisible = false;
            }
        }

        void onTapFeedback(object sender, EventArgs e)
        {
            // The complaint is null if the binding context is not a Complaint.
            var complaint = BindingContext as Complaint;
            feedbackButtonClicked?.Invoke(complaint);
        }
    }
}
