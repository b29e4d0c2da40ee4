/*
 * Shows one complaint's details. Assigning Complaint fills in the ID, the status text, colour and
 * icon, and the escalation and priority markers, using the complaint and the signed-in user's
 * role. Tapping the ID copies it to the clipboard. Tapping the edit button calls whatever
 * OnEditTapped the host has set. Setting Complaint hides the edit button, so a host that wants it
 * shown must call SetEditButtonVisibility afterwards.
 */
using Dorbelia.Api;
using Dorbelia.CustomView;
using Dorbelia.IoC;
using Dorbelia.Model;
using Dorbelia.Session;
using Dorbelia.Utils;
using Dorbelia.Utils.Extensions;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static Dorbelia.Translations.AppStrings;
using Tuple = System.Tuple;

namespace Dorbelia.DetailPanel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ServiceRequestDetailsPanel : ContentView
    {
        private Complaint SelectedComplaint;

        public ServiceRequestDetailsPanel()
        {
            InitializeComponent();

        }

        public Action OnEditTapped { get; set; }


        /// <summary>
        /// Write-only: each assignment re-runs the whole setup, so assigning another complaint
        /// redraws every field.
        /// </summary>
        public Complaint Complaint
        {
            set
            {
                IntializeServiceRequestDetailPanel(value);
            }
        }

        private void IntializeServiceRequestDetailPanel(Complaint complaint)
        {
            SelectedComplaint = complaint;
            BindingContext = complaint;
            ServiceRE.Text = complaint.ComplaintID;
            var displayStatus = complaint.CurrentStatus;
			if (Device.RuntimePlatform == Device.iOS)
			{
                ServiceRE.LineBreakMode = LineBreakMode.NoWrap;
            }

            User user = SessionManager.CurrentUser;
            // A missing status is shown as Assigned. A consumer looking at a WronglyAssigned or
            // NotAccepted complaint also sees Assigned, while other roles see those statuses as
            // they are.
            if (complaint.CurrentStatus == null || ((user.Role == Session.Role.Consumer) &&
                    (ComplaintStatus.WronglyAssigned.Name.Equals(complaint.CurrentStatus) ||
                     ComplaintStatus.NotAccepted.Name.Equals(complaint.CurrentStatus))))
                displayStatus = ComplaintStatus.Assigned.Name;
            StatusLabel.Text = ComplaintStatus.GetDisplayName(displayStatus);

			
		
            // Item1 is an application resource key for the label colour and Item2 is the image
            // source. When null comes back, the label and image keep their previous look.
            Tuple<string, string> colorAndIcon = UIUtils.GetColorAndIconForStatus(displayStatus);
            if (colorAndIcon != null)
            {
                StatusLabel.TextColor = (Color)Application.Current.Resources[colorAndIcon.Item1];
                StatusImage.Source = colorAndIcon.Item2;
            }

            EscalatedStatus.Text = complaint.Escalated == true ? yes : no;

			
			// An escalated complaint always shows the flag. Otherwise only non-consumers may see
			// it, decided by CanEscalate on the creation value.
			bool canEscalate = complaint.Escalated == true;
            if (!canEscalate && user.Role != Session.Role.Consumer)
                canEscalate = complaint.Created.CanEscalate();
            EscalationFlagIcon.IsVisible = canEscalate;
            PriorityBadgeIcon.IsVisible = complaint.HighPriority == true;
            EditButton.IsVisible = false;


        }

        private void OnTapOnIdLabel(object sender, EventArgs e)
        {
            DependencyService.Get<IClipBoard>().PutTextToClipBoard(ServiceRE.Text);
        }

        void OnEditTap(object sender, EventArgs e)
        {
            OnEditTapped?.Invoke();
        }

        public void SetEditButtonVisibility(bool isVisible)
        {
            EditButton.IsVisible = isVisible;
        }

    }
}
