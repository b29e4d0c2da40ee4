/*
 * Registers a new service engineer under the signed-in user's ID, collecting name, mobile, email,
 * password and a country/state/city chain. The constructor opens a progress dialog and asks
 * RegionCache for countries. When countries arrive, InitListeners fills the country picker, starts
 * the state load and wires the focus and validation handlers. Picking a country loads its states,
 * and picking a state loads its cities; the shared dialog field is reused across these loads.
 * Every property setter except Country re-runs ValidateFields, which gates the Submit button.
 * AddEngineer re-checks mobile and email availability with the server before calling
 * EngineerAPI.Create.
 */
using System;
using Xamarin.Forms;
using Dorbelia.CustomView;
using System.Threading.Tasks;
using Dorbelia.Cache;
using Acr.UserDialogs;
using DorbeLia.Api;
using Dorbelia.Session;
using Dorbelia.Utils;
using ExifLib;
using Dorbelia.Api;
using Dorbelia.Res;
using Dorbelia.Translations;

namespace Dorbelia.Pages
{
    public partial class AddEngineerPage : ContentPage
    {
        /// <summary>
        /// The message is formatted once with a fixed value, while the checks below compare lengths
        /// against Constants.PASSWORD_MIN.
        /// </summary>
        private string PasswordLengthError = string.Format(AppStrings.Password_Length_Error, 6);
        /// <summary>
        /// Reformatted in countryPicker_SelectedIndexChanged with the mobile length of the chosen
        /// country.
        /// </summary>
        private string MobileLengthError = string.Format(AppStrings.Mobile_Length_Error, 10);

        public AddEngineerPage()
        {
            InitializeComponent();
            if (UIUtils.IsTablet) {
                ContentView.WidthRequest = Dimen.TabletContentWidth;
                ContentView.HorizontalOptions = LayoutOptions.Center;
            }
            // Binding to the page itself lets the XAML entries write the properties below, and
            // most of their setters trigger ValidateFields.
            BindingContext = this;
            // Submit stays disabled until ValidateFields finds every field acceptable.
            SubmitButton.IsEnabled = false;
            PasswordTicker.Text = PasswordLengthError;
            // InitListeners is not called here; OnCountriesLoaded calls it only when the country
            // list is non-empty, so no handlers are wired when countries fail to load.
            LoadAllCountries();
        }

        /// <summary>
        /// Runs once, from OnCountriesLoaded. It selects the first country and loads its states,
        /// passing the picker item directly rather than converting it with GetNameByDisplayName as
        /// the picker handler does.
        /// </summary>
        private void InitListeners() {
            CountryUtil.FillPicker(countryPicker);
            countryPicker.SelectedIndex = 0;
            LoadStates(countryPicker.SelectedItem as string);

            // The first password's validation also re-runs the second one, because whether the
            // repeat matches depends on both values.
            PasswordStatus = new EntryStatus() {
                Validation = () => {
                    PasswordTicker.IsVisible = Password.Length < Constants.PASSWORD_MIN;
                    PasswordStatus2.CheckAndInvoke();
                }
            };
            PasswordStatus2 = new EntryStatus() {
                Validation = () => {
                    // The length message takes precedence over the mismatch message. For example,
                    // with Password "abcdef", a Password2 of "abc" shows the length error, while
                    // "abcdeg" shows Repeat_Password_Error.
                    PasswordTicker2.IsVisible = Password2.Length < Constants.PASSWORD_MIN || !string.Equals(Password, Password2);
                    if (PasswordTicker2.IsVisible) {
                        PasswordTicker2.Text = Password2.Length < Constants.PASSWORD_MIN ? PasswordLengthError : AppStrings.Repeat_Password_Error;
                    }
                }
            };
            // Leaving the mobile field empty shows an error at once. Otherwise VerifyMobileNumber
            // runs the country format check and then the server availability check.
            MobileNumberEntry.Unfocused += async (s, o) => {
                if (MobileNumber == null || MobileNumber.Equals("")) {
                    MobileTicker.IsVisible = true;
                    MobileTicker.TextColor = XColor.ErrorColor;
                    MobileTicker.Text = AppStrings.Mobile_empty;
                } else
                    await VerifyMobileNumber();
            };

            // Same pattern as the mobile field: an empty value gets an immediate error, and
            // anything else goes through the format check and server check in VerifyEmail.
            EmailEntry.Unfocused += async (s, o) => {
                if (Email == null || Email.Equals("")) {
                    EmailTicker.IsVisible = true;
                    EmailTicker.TextColor = XColor.ErrorColor;
                    EmailTicker.Text = AppStrings.Emaild_empty;
                } else
                    await VerifyEmail();
            };
            // Losing focus is reported to the matching EntryStatus. The statuses are assigned
            // above, before these handlers are attached.
            PasswordEntry.Unfocused += (s, o) => {
                PasswordStatus?.MarkFocusChange();
            };

            PasswordEntry2.Unfocused += (s, o) => {
                PasswordStatus2?.MarkFocusChange();
            };

            // Pressing return moves focus through the fields in form order, ending on the Submit
            // button.
            FirstNameEntry.Completed += (s, e) => LastNameEntry.Focus();
            LastNameEntry.Completed += (s, e) => MobileNumberEntry.Focus();
            MobileNumberEntry.Completed += (s, e) => EmailEntry.Focus();
            EmailEntry.Completed += (s, e) => PasswordEntry.Focus();
            PasswordEntry.Completed += (s, e) => PasswordEntry2.Focus();
            PasswordEntry2.Completed += (s, e) => SubmitButton.Focus();
        }

        private void LoadAllCountries()
        {
            // This dialog is stored in the shared field and normally stays open through the first
            // LoadStates call, which reuses it. OnStatesLoaded disposes it, or OnCountriesLoaded
            // does if no countries came back.
            dialog = UIUtils.ShowProgressDialog(AppStrings.Updating_profile);
            RegionCache.GetAllCountries(OnCountriesLoaded);            
        }

        /// <summary>
        /// The success flag is not consulted; the decision rests only on whether
        /// RegionCache.COUNTRIESLIST has entries.
        /// </summary>
        public bool OnCountriesLoaded(bool success) {
            if (RegionCache.COUNTRIESLIST.Count > 0){                
                InitListeners();
            } else {
                dialog.Dispose();
            }
            return false;
        }

        private void LoadStates(string countryName){
            
            // Reuses the dialog that is still open, such as the countries dialog, and only opens a
            // new one otherwise. This relies on dialog having been set by LoadAllCountries first.
            if (!dialog.IsShowing)
            {
                dialog = UIUtils.ShowProgressDialog("Loading States...");
            }            
            RegionCache.GetStates(countryName, OnStatesLoaded);
        }

        public bool OnStatesLoaded(bool success) {
            // The dialog is disposed whether or not states arrive. With an empty result the picker
            // keeps its old items.
            if (RegionCache.STATES.Count > 0)
            {
                StatePicker.ItemsSource = RegionCache.StatesNameList;
            }         
            dialog.Dispose();
            return false;
        }

        private void LoadCities(string stateName)
        {

            // Same reuse rule as LoadStates. OnCityLoaded closes the dialog whether or not any
            // city arrives.
            if (!dialog.IsShowing)
            {
                dialog = UIUtils.ShowProgressDialog("Loading Cities...");
            }
            RegionCache.GetCities(stateName, OnCityLoaded);
        }

        public bool OnCityLoaded(bool success)
        {
            if (RegionCache.CITIES.Count > 0)
            {
                CityPicker.ItemsSource = RegionCache.CitiesNameList;
            }
            dialog.Dispose();
            return false;
        }
        
        /// <summary>
        /// Requires a country before the mobile number can be judged. With no country, this shows
        /// countryLabel, hides the mobile ticker and returns false without calling CountryUtil.
        /// </summary>
        private bool ValidateMobileLength() {
            if (string.IsNullOrEmpty(this.Country)) {
                countryLabel.IsVisible = true;
                MobileTicker.IsVisible = false;
                return false;
            } else {
                countryLabel.IsVisible = false;
            }

            if (!CountryUtil.ValidateMobile(this.Country, this.MobileNumber)) {
                MobileTicker.Text = AppStrings.Error_Mobile_number;
                MobileTicker.TextColor = XColor.ErrorColor;
                MobileTicker.IsVisible = true;
                return false;
            } else {
                return true;
            }            
        }

        /// <summary>
        /// Returns false without a server call when the local check fails. Otherwise it shows a
        /// white "checking" ticker, waits for the server, then colours the ticker by the answer.
        /// </summary>
        private async Task<bool> VerifyMobileNumber() {
            if (!ValidateMobileLength())
                return false;

            MobileTicker.TextColor = Color.White;
            MobileTicker.IsVisible = true;
            MobileTicker.Text = AppStrings.Checking_Mobile_No;
            // A true result is shown as NumberVerified, and false is shown as NumberRegistered.
            bool isMobAvailable = await AvailabilityChecker.IsAvailable(MobileNumber);

            MobileTicker.TextColor = isMobAvailable ? XColor.SuccessColor : XColor.ErrorColor;
            MobileTicker.Text = isMobAvailable ? AppStrings.NumberVerified : AppStrings.NumberRegistered;
            return isMobAvailable;
        }

        private string _firstname;
        private string _lastname;
        private string _mobile;
        private string _email;
        private string _password;
        private string _password2;
        private string _state;
        private string _city;
        private string _country;

        /// <summary>
        /// These stay null until InitListeners runs, which is why the password setters call them
        /// with ?.
        /// </summary>
        private EntryStatus PasswordStatus;
        private EntryStatus PasswordStatus2;

        /// <summary>
        /// Shared by the country, state and city loads. AddEngineer declares its own local dialog
        /// and does not touch this one.
        /// </summary>
        private IProgressDialog dialog;

        public string FirstName
        {
            get => _firstname;
            set {
                _firstname = value;
                ValidateFields();
            }
        }


        public string LastName
        {
            get => _lastname;
            set {
                _lastname = value;
                ValidateFields();
            }
        }


        public string MobileNumber
        {
            get => _mobile;
            set {
                _mobile = value;
                ValidateFields();
            }
        }

        public string Email {
            get => _email;
            set {
                _email = value;
                ValidateFields();
            }
        }

        public string Password {
            get => _password;
            set {
                _password = value;
                // Bindings can set Password before InitListeners has created the status, so the
                // null-conditional call is needed.
                PasswordStatus?.MarkTyped();
                ValidateFields();
            }
        }

        public string Password2 {
            get => _password2;
            set {
                _password2 = value;
                PasswordStatus2?.MarkTyped();
                ValidateFields();
            }
        }

        /// <summary>
        /// Unlike the other setters, this one does not call ValidateFields, so picking a country
        /// updates Submit only on the next change to another field.
        /// </summary>
        public string Country {
            get => _country;
            set {
                _country = value;
            }
        }

        public string State {
            get => _state;
            set {
                _state = value;
                ValidateFields();
            }
        }


        public string City
        {
            get => _city;
            set {
                _city = value;
                ValidateFields();
            }
        }


        /// <summary>
        /// The &amp;&amp; chain short-circuits, so the Email null test runs before Trim. The email
        /// format is checked on the trimmed value here, while VerifyEmail checks Email as entered.
        /// </summary>
        private void ValidateFields()
        {
            this.SubmitButton.IsEnabled = !string.IsNullOrEmpty(this.FirstName)
                                          && !string.IsNullOrEmpty(this.LastName) 
                                          && !string.IsNullOrEmpty(this.Password)                                      
                                          && CountryUtil.ValidateMobile(this.Country, this.MobileNumber)
                                          && this.Password.Length >= Constants.PASSWORD_MIN
                                          && string.Equals(this.Password, this.Password2)
                                          && !string.IsNullOrEmpty(this.State)
                                          && !string.IsNullOrEmpty(this.City)
                                          && this.Email != null
                                          && CommonUtils.IsEmailAddress(this.Email.Trim());
        }

        /// <summary>
        /// Shows the Checking state first and does the local format check before any server call.
        /// The caller only proceeds when the result is Verified.
        /// </summary>
        private async Task<VerificationStatus> VerifyEmail()
        {
            ShowHideEmailVerification(VerificationStatus.Checking);

            VerificationStatus status = VerificationStatus.Checking;

            if (!CommonUtils.IsEmailAddress(Email))
            {
                status = VerificationStatus.InvalidContent;
            }
            else
            {
                status = await AvailabilityChecker.IsEmailAvailable(Email);
            }

            ShowHideEmailVerification(status);

            return status;
        }

        /// <summary>
        /// Maps each status to a ticker colour and text; any other enum value hides the ticker.
        /// </summary>
        private void ShowHideEmailVerification(VerificationStatus status) {
            switch (status) {
                case VerificationStatus.Verified:
                    EmailTicker.IsVisible = true;
                    EmailTicker.TextColor = XColor.SuccessColor;
                    EmailTicker.Text = AppStrings.EmailID_Available;
                    break;
                case VerificationStatus.NotVerified:
                    EmailTicker.IsVisible = true;
                    EmailTicker.TextColor = XColor.ErrorColor;
                    EmailTicker.Text = AppStrings.EmailID_NotAvailable;
                    break;
                case VerificationStatus.ServerError:
                    EmailTicker.IsVisible = true;
                    EmailTicker.TextColor = Color.White;
                    EmailTicker.Text = AppStrings.Server_Error;
                    break;
                case VerificationStatus.InvalidContent:
                    EmailTicker.IsVisible = true;
                    EmailTicker.TextColor = XColor.ErrorColor;
                    EmailTicker.Text = AppStrings.Error_email;
                    break;
                case VerificationStatus.Checking:
                    EmailTicker.IsVisible = true;
                    EmailTicker.TextColor = Color.White;
                    EmailTicker.Text = AppStrings.Checking_Email;
                    break;
                default:
                    EmailTicker.IsVisible = false;
                    break;
            }
        }

        /// <summary>
        /// Handles the submit tap. It requires a selected country, then shows a masked progress
        /// dialog and re-runs both availability checks before creating the account. On success the
        /// page is popped.
        /// </summary>
        private async void AddEngineer(object sender, EventArgs e) {
            if (countryPicker.SelectedIndex < 0)
            {
                countryLabel.IsVisible = true;
                return;
            }

            ProgressDialogConfig cfg = new ProgressDialogConfig() {
                Title = AppStrings.DialogCreatingAccount,
                IsDeterministic = false,
                MaskType = MaskType.Black
            };
            // This local variable shadows the dialog field, so the region-loading dialog is left
            // alone.
            var dialog = UserDialogs.Instance.Progress(cfg);

            int distId = 0;
            // TryParse leaves distId at 0 when the ID is not numeric. For example, "12" gives 12
            // and "abc" gives 0.
            int.TryParse(SessionManager.CurrentUser.ID, out distId);
            
			// The server checks are repeated at submit time because the unfocus results are only
			// shown on screen, not stored.
			if (!await VerifyMobileNumber()) {
				dialog.Dispose();
				await UIUtils.ShowError(string.Format(AppStrings.AlertMobileNumberAlreadyRegistered, MobileNumber));
				return;			
			}
			
			// Verifies Email address as well
			if (await VerifyEmail() != VerificationStatus.Verified) {
				dialog.Dispose();
				await UIUtils.ShowError(string.Format(AppStrings.AlertEmailAlreadyRegistered, Email));
				return;
			}
            
            var response = await EngineerAPI.Create(new ServiceEngineer() {
                MobileNumber = this.MobileNumber,
                First_Name = this.FirstName,
                LastName = this.LastName,
                Is_Active = true,
                IsAvailable = true,
                Email = this.Email,
                DistributorIDId = distId,
                CountryName = this.Country,
                State = this.State,
                City = this.City
            }, PasswordUtils.getEncryptedPassword(this.Password));

            // The progress dialog is closed before either the success or the failure message is
            // shown.
            dialog.Dispose();
            if (response.IsSuccess) {
                await UIUtils.ShowInfo(AppStrings.AlertAccountCreated);
                await this.Navigation.PopAsync();
            } else {
                await UIUtils.ShowError(AppStrings.AlertAccountCreateFailed);
            }
        }

        /// <summary>
        /// Converts the picker's display name to the stored country name, reloads states and
        /// rebuilds the mobile length message for that country.
        /// </summary>
        private void countryPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (countryPicker.SelectedIndex >= 0)
            {
                Country = CountryUtil.GetNameByDisplayName(countryPicker.SelectedItem as string);
                LoadStates(this.Country);
                MobileLengthError = string.Format(AppStrings.Mobile_Length_Error, CountryUtil.GetMobileLength(this.Country));
                if (!string.IsNullOrEmpty(MobileNumber)) {
                    // This call is not awaited, so the handler returns while the mobile re-check
                    // runs against the new country's rules.
                    VerifyMobileNumber();
                }
            }
        }

        void StatePicker_SelectedIndexChanged(System.Object sender, System.EventArgs e)
        {
            State = StatePicker.SelectedItem as string;
            // Selecting a state reloads the city list and clears City until a new city is picked.
            City = null;
            // Goes through LoadCities, which reuses an open dialog in the same way LoadStates
            // does.
            LoadCities(State);
        }

        void CityPicker_SelectedIndexChanged(System.Object sender, System.EventArgs e)
        {
            // Setting City re-runs ValidateFields, so choosing the last city can be what enables
            // Submit.
            City = CityPicker.SelectedItem as string;
        }
    }
}
