/*
 * Shows a complaint's contact details from a ContactInfo binding context and offers locate and
 * edit actions. InitializePanel must run after BindingContext is set: it toggles label and button
 * visibility and stores hasLocation, which OnClickLocate later reads before pushing a map page.
 * VerifyContactDetails separately checks the required address fields and reports a failure with a
 * toast.
 */
using Dorbelia.CustomView;
using Dorbelia.Model;
using Dorbelia.Utils;
using Dorbelia.Config;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dorbelia.Session;
using Dorbelia.Api;
using Dorbelia.ViewModel;
using Dorbelia.Pages;
using Dorbelia.Translations;

namespace Dorbelia.DetailPanel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ContactInfoPanel : ContentView
    {
        /// <summary>
        /// Set only by InitializePanel; until that runs it stays false, so the locate handler does
        /// nothing.
        /// </summary>
        private bool hasLocation;
        public ContactInfoPanel()
        {
            InitializeComponent();
        }

        async void OnClickLocate(object sender, EventArgs e)
        {
            Complaint complaint = (BindingContext as ContactInfo)?.Complaint;

            if (hasLocation)
            {
                // Latitude and Longitude can be unwrapped with .Value here because hasLocation is
                // true only when both are non-null.
                await Navigation.PushAsync(new LocationPage(complaint.Latitude.Value, complaint.Longitude.Value, complaint.ContactPersonName,
                    complaint.AddressLine1 + complaint.AddressLine2));
            }
        }

        private void OnClickEdit(object sender, EventArgs e)
        {
            Complaint complaint = (BindingContext as ContactInfo)?.Complaint;
            Navigation.PushAsync(new AddressEditPage(complaint));
        }

        public bool VerifyContactDetails(Complaint complaint)
        {
            // Each listed field must be non-null and non-empty; a value made only of spaces still
            // passes this check.
            if (string.IsNullOrEmpty(complaint.ContactPersonName) || string.IsNullOrEmpty(complaint.ContactPersonMobileNumber) ||
            string.IsNullOrEmpty(complaint.AddressLine1)
            || string.IsNullOrEmpty(complaint.AddressLine2)
            || string.IsNullOrEmpty(complaint.City)
            || string.IsNullOrEmpty(complaint.CountryName)
            || string.IsNullOrEmpty(complaint.State)
            || string.IsNullOrEmpty(complaint.Pincode))
            {
                UIUtils.ShortToast(AppStrings.ContactDetailsError);
                return false;
            }
            else
            {
                return true;
            }
        }

        public void InitializePanel()
        {
            ContactInfo info = BindingContext as ContactInfo;
            Complaint complaint = info?.Complaint;

            string status = complaint.CurrentStatus;

            NameLabel.IsVisible = !string.IsNullOrEmpty(info.DisplayName?.Trim());
            AddressLabel.IsVisible = !string.IsNullOrEmpty(info.Address?.Trim());
            EmailLabel.IsVisible = !string.IsNullOrEmpty(info.Email?.Trim());

            // A location of exactly (0, 0) counts as no location, and Personnel users never get
            // the locate action.
            hasLocation = complaint.Latitude != null && complaint.Longitude != null && !(complaint.Latitude == 0 && complaint.Longitude == 0) && SessionManager.CurrentUser.Role != Session.Role.Personnel;
            LocateButton.IsVisible = hasLocation; 
            // Edit is hidden for Personnel and for a status equal to the Resolved or Closed name,
            // compared with case-sensitive Equals.
            EditButton.IsVisible = SessionManager.CurrentUser.Role != Session.Role.Personnel && !status.Equals(ComplaintStatus.Resolved.Name)
                && !status.Equals(ComplaintStatus.Closed.Name);
            // This access check can only hide the button, never show it again.
            if(!AccessControl.CanEditAddress)
            {
                this.EditButton.IsVisible = false;
            }
        }
    }
}
