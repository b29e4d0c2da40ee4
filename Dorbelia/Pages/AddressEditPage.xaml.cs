/*
 * Lets the user edit a complaint's contact name, address and mobile number, then sends the change
 * to the server. The constructor copies the editable fields into a second complaint that becomes
 * the binding context, so the passed complaint is not written to. The mobile number lives in its
 * own property, which shows or hides the error ticker and enables the save button. Saving copies
 * the number into the copy, awaits the update behind a progress dialog, and on success sets a
 * navigator flag and pops the page.
 */
using System;
using Xamarin.Forms;
using Dorbelia.Res;
using Dorbelia.Model;
using Dorbelia.Translations;
using Dorbelia.Utils;
using DorbeLia.API;
using Acr.UserDialogs;

namespace Dorbelia.Pages
{
    public partial class AddressEditPage : ContentPage
    {
        private Complaint OldComplaint;
        private Complaint NewComplaint;
        private string _mobile = "";

        public AddressEditPage(Complaint complaint)
        {
            InitializeComponent();

            if (UIUtils.IsTablet)
            {
                ContentView.WidthRequest = Dimen.TabletContentWidth;
                ContentView.HorizontalOptions = LayoutOptions.Center;
            }

            // These handlers move focus through the fields in order, ending on the save button.
            NameEntry.Completed += delegate
            {
                AddressEntry1.Focus();
            };

            AddressEntry1.Completed += delegate
            {
                AddressEntry2.Focus();
            };

            AddressEntry2.Completed += delegate
            {
                CityEntry.Focus();
            };

            CityEntry.Completed += delegate
            {
                StateEntry.Focus();
            };

            StateEntry.Completed += delegate
            {
                PinEntry.Focus();
            };

            PinEntry.Completed += delegate
            {
                SaveButton.Focus();
            };

            OldComplaint = complaint;

            // Only these fields and Id are copied; the mobile number is added at save time.
            NewComplaint = new Complaint()
            {
                ContactPersonName = OldComplaint.ContactPersonName,
                AddressLine1 = OldComplaint.AddressLine1,
                AddressLine2 = OldComplaint.AddressLine2,
                City = OldComplaint.City,
                State = OldComplaint.State,
                Pincode = OldComplaint.Pincode,
                Id = OldComplaint.Id
            };

            // If the stored number is empty, the setter returns early because it equals the
            // initial "", so the ticker and button keep their starting state.
            MobileNumber = OldComplaint.ContactPersonMobileNumber;
            BindingContext = NewComplaint;

            // The TextChanged handler is attached after this, so this assignment does not re-enter
            // the setter.
            MobileEntry.Text = MobileNumber;

            MobileEntry.TextChanged += (s, e) =>
            {
                MobileNumber = MobileEntry.Text;
            };

            // The ticker text has 10 filled in as the required length.
            MobileNumberTicker.Text = string.Format(AppStrings.Mobile_Length_Error, 10);
        }

        public string MobileNumber
        {
            get { return _mobile; }
            set
            {
                // string.Equals is used so a null stored number compares safely.
                if (string.Equals(_mobile, value)) { return; }
                _mobile = value;

                // A null or empty number hides the save button; length is not checked here.
                bool valid = !string.IsNullOrEmpty(MobileNumber);
                MobileNumberTicker.IsVisible = !valid;
                SaveButton.IsEnabled = valid;
            }
        }

        async void OnSaveClicked(object sender, EventArgs e)
        {
            var dialog = UIUtils.ShowProgressDialog(AppStrings.UpdateChanges);
            dialog.Show();

            NewComplaint.ContactPersonMobileNumber = MobileNumber;
            var response = await ComplaintAPI.UpdateComplaint(NewComplaint);
            // The dialog is disposed whatever the result; on failure the page stays open so the
            // user can retry.
            dialog.Dispose();
            UIUtils.ShortToast(response.IsSuccess ? AppStrings.AlertAddressUpdated 
                : AppStrings.AlertAddressUdpateFailed);

            if (response.IsSuccess)
            {
                // Set only after a successful update, before the page is popped.
                DorbeliaNavigator.IsComplaintDirty = true;
                await Navigation.PopAsync();
            }
        }
    }
}
