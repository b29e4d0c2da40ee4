/*
 * Collects a role, a country, a mobile number and an email, checks them as the user types and
 * leaves fields, and requests a one-time password for the matching account. The nested PickerRoles
 * class fills the role picker with localized display names and maps the chosen name back to its
 * internal name on submit. Because BindingContext is the page itself, the Email and MobileNumber
 * setters run on each edit: they hide error tickers, mark the EntryStatus objects as typed, and
 * recompute whether Submit is enabled. On success the page is replaced by OTPPage, which receives
 * the returned request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorbelia.Api;
using Dorbelia.CustomView;
using Plugin.Permissions.Abstractions;
using Acr.UserDialogs;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dorbelia.Model;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Dorbelia.Res;

namespace Dorbelia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ForgotPasswordPage : ContentPage
    {
        /// <summary>
        /// Both fields stay null until InitListeners runs, so the setters and blur handlers reach
        /// them only through null-conditional calls.
        /// </summary>
        private EntryStatus MobileStatus;
        private EntryStatus EmailStatus;

        /// <summary>
        /// Pairs the internal role name sent to the API with the localized text shown in the
        /// picker.
        /// </summary>
        private class PickerRoles
        {
            public static readonly PickerRoles Customer = new PickerRoles("Customer", AppStrings.Customer);
            public static readonly PickerRoles Distributor = new PickerRoles("Distributor", AppStrings.Distributor);
            public static readonly PickerRoles SE = new PickerRoles("Service Engineer", AppStrings.ServiceEngineer);
            public static readonly PickerRoles RSE = new PickerRoles("Regional Service Engineer", AppStrings.Role_Dorbelia_Engineer);
            public static readonly PickerRoles Management = new PickerRoles("Management", AppStrings.Role_Management);

            /// <summary>
            /// The list order sets the picker order, so Customer at index 0 becomes the default
            /// selection.
            /// </summary>
            public static List<PickerRoles> AllRoles = new List<PickerRoles>()
            {
                Customer, Distributor,SE, RSE, Management
            };
            public PickerRoles(string name, string displayName)
            {
                Name = name;
                DisplayName = displayName;
            }

            public string DisplayName { get; private set; }
            public string Name { get; private set; }

            /// <summary>
            /// This overload compares the internal Name, ignoring case; it does not override
            /// object.Equals.
            /// </summary>
            public bool Equals(string s) => string.Equals(Name, s, StringComparison.OrdinalIgnoreCase);
            public bool DisplayNameEquals(string s) => string.Equals(DisplayName, s, StringComparison.OrdinalIgnoreCase);

            //Returns the roles you want to show in the form of a list
            public static List<string> ForPicker() => AllRoles.Select(r => r.DisplayName).ToList();
            //Takes a displayed role and converts it into the SPName
            public static string ToSPName(string displayName)
            {
                // For example, the Distributor display text maps to "Distributor"; text matching
                // no role returns null.
                var list = AllRoles.Where(d => d.DisplayNameEquals(displayName));
                if (list == null || !list.Any())
                    return null;
                return list.First().Name;
            }
        }

        public ForgotPasswordPage()
        {
            InitializeComponent();

            if (UIUtils.IsTablet)
            {
                RootLayout.WidthRequest = Dimen.TabletContentWidth;
                RootLayout.HorizontalOptions = LayoutOptions.Center;
                RootLayout.VerticalOptions = LayoutOptions.Center;
            }

            // Pressing Done moves focus from mobile to email, then to the submit button.
            MobileEntry.Completed += (s, o) => EmailEntry.Focus();
            EmailEntry.Completed += (s, o) => SubmitButton.Focus();

#pragma warning disable XF0001 // Presentation APIs should not be used from a non-main thread
            foreach (var item in PickerRoles.ForPicker())
                RolePicker.Items.Add(item);

            // Selecting Customer gives every later RolePicker.Items[SelectedIndex] lookup a valid
            // index.
            RolePicker.SelectedIndex = 0;
#pragma warning restore XF0001 // Presentation APIs should not be used from a non-main thread

            InitListeners();

            BindingContext = this;
        }

        private void InitListeners()
        {
            // CountryName is set only in OnChangeCountryPicker; while it is null,
            // enableSubmitButton keeps Submit disabled.
            CountryUtil.FillPicker(countryPicker);
            countryPicker.SelectedIndex = 0;

            // Each validation delegate wraps the matching Validate method, so the EntryStatus
            // objects and the handlers report errors through the same tickers.
            EmailStatus = new EntryStatus()
            {
                Validation = () => ValidateEmail()
            };

            MobileStatus = new EntryStatus()
            {
                Validation = () => ValidateMobileNumber()
            };

            #region FUNCTIONS
            //When focus leaves the field
            MobileEntry.Unfocused += MobileEntry_Unfocused;
            EmailEntry.Unfocused += EmailEntry_Unfocused;
            #endregion FUNCTIONS
        }


        public string CountryName { get; set; }

        private string _email;
        /// <summary>
        /// Any edit clears both tickers, because the mobile ticker can show messages that depend on
        /// the email state.
        /// </summary>
        public string Email
        {
            get => _email;
            set
            {
                _email = value;
                MobileTicker.IsVisible = false;
                EmailTicker.IsVisible = false;
                EmailStatus?.MarkTyped();
                enableSubmitButton();
            }
        }

        private string _mobileNumber;
        public string MobileNumber
        {
            get { return _mobileNumber; }
            set
            {
                _mobileNumber = value;
                MobileTicker.IsVisible = false;
                MobileStatus?.MarkTyped();
                enableSubmitButton();
            }
        }

        /// <summary>
        /// Email may be empty or valid for Customer, but must be present and valid for other roles;
        /// the mobile number must also pass validation and a country must be chosen. For example,
        /// Customer with an empty email, a valid number and a country enables Submit, while
        /// Distributor with the same input does not. ValidateMobileNumber also updates MobileTicker
        /// as a side effect.
        /// </summary>
        void enableSubmitButton() => SubmitButton.IsEnabled = PickerRoles.Customer.DisplayNameEquals(RolePicker.Items[RolePicker.SelectedIndex]) switch
        {
            true => (string.IsNullOrEmpty(Email) || CommonUtils.IsEmailAddress(Email)),
            _ => !string.IsNullOrEmpty(Email) && CommonUtils.IsEmailAddress(Email),
        } && MobileNumber != null && ValidateMobileNumber() && CountryName != null;

        private void EmailEntry_Unfocused(object sender, FocusEventArgs e) => EmailStatus?.MarkFocusChange();
        private void MobileEntry_Unfocused(object sender, FocusEventArgs e)
        {
            // An empty number on blur shows the empty-field message in the error color directly,
            // because ValidateMobileNumber hides the ticker for empty input.
            if (MobileNumber == null || MobileNumber.Equals(""))
            {
                MobileTicker.IsVisible = true;
                MobileTicker.TextColor = XColor.ErrorColor;
                MobileTicker.Text = AppStrings.Mobile_empty;
            }
            else
            {
                MobileStatus?.MarkFocusChange();
            }
        }

        private async void SubmitButton_Clicked(object sender, EventArgs e)
        {
            string role = RolePicker.Items[RolePicker.SelectedIndex];
            string spRole = PickerRoles.ToSPName(role);
            IProgressDialog dialog = UIUtils.ShowProgressDialog(AppStrings.Loading);
            // The cookie is set up before any OTP call so those requests are sent with it.
            await SharePointREST.Client.SharePointClient.InitializeCookie(false);  //Ensures we have a cookie

            string country = CountryUtil.GetNameByDisplayName(countryPicker.SelectedItem?.ToString()); //Get the country name from the displayed name in the picker
            // The server may replace the picked role based on the number and country, and the OTP
            // request uses this returned role.
            spRole = await OTPAPI.GetUpdatedRoleAsync(spRole, MobileNumber, country);
            var res = await OTPAPI.GenerateOTP(spRole, Email, MobileNumber, country);
            if (res.IsSuccess)
            {
                OTPRequest request = res.Data as OTPRequest;

                await Navigation.PushAsync(new OTPPage(request));
                // Removing this page after the push means going back from OTPPage skips the form.
                Navigation.RemovePage(this);
            }
            else
            {
                UIUtils.ShortToast(AppStrings.Failed_to_find_account);
            }
            // The progress dialog is closed on both the success and the failure path.
            dialog.Dispose(); //Removing the loading dialog.
        }

        private void OnChangeCountryPicker(object sender, EventArgs e)
        {
            CountryName = CountryUtil.GetNameByDisplayName(countryPicker.SelectedItem?.ToString());

            if (ValidateMobileNumber())
            {
                enableSubmitButton();
            }
            else
            {
                // An invalid number after a country change sends focus back to the mobile field so
                // the user can correct it.
                MobileEntry.Focus();
            }
        }
        private void OnChangeUserTypePicker(object sender, EventArgs e)
        {
            // A role change can make an empty email valid or invalid, so the email is checked
            // again.
            ValidateEmail();
            enableSubmitButton();
        }
        private bool ValidateEmail()
        {
            string currentRole = RolePicker.Items[RolePicker.SelectedIndex];
            if (string.IsNullOrEmpty(Email))
            {
                // An empty email counts as an error only for roles other than Customer.
                EmailTicker.IsVisible = !PickerRoles.Customer.DisplayNameEquals(currentRole);
                EmailTicker.Text = AppStrings.AlertEmailEmpty;
            }
            else
            {
                EmailTicker.IsVisible = !CommonUtils.IsEmailAddress(Email);
                EmailTicker.Text = AppStrings.Error_email;
            }
            // The result comes from the ticker state, so visible ticker means invalid.
            return !EmailTicker.IsVisible;
        }
        private bool ValidateMobileNumber()
        {
            // A SelectedIndex of -1 means no country is chosen, so no number can be checked.
            if (countryPicker.SelectedIndex == -1)
            {
                MobileTicker.IsVisible = true;
                MobileTicker.Text = AppStrings.Please_select_country;
                return false;
            }

            // An empty number fails silently here; the blur handler is what reports it.
            if (string.IsNullOrEmpty(MobileNumber))
            {
                MobileTicker.IsVisible = false;
                return false;
            }

            // The number is checked against CountryName, not the picker's current index, so it
            // depends on OnChangeCountryPicker having run.
            if (!CountryUtil.ValidateMobile(CountryName, MobileNumber))
            {
                MobileTicker.IsVisible = true;
                MobileTicker.Text = AppStrings.Error_Mobile_number;
                return false;
            }

            MobileTicker.IsVisible = false;
            return true;
        }
    }
}
