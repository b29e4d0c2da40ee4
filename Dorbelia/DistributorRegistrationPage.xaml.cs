/*
 * Drives a form page that either registers a new distributor or edits the signed-in one, depending
 * on whether a session user exists. On open it fills the fields from the distributor model and
 * then chains region loading: countries first, then states for the model's country, then cities
 * for its state. Each step starts from the previous callback, and all of them share one progress
 * dialog field. Each property setter re-runs a single validity check that enables or disables the
 * register button. Submitting copies the form onto the model and posts or updates it; when the
 * saved distributor is flagged ISSE, it also creates or updates a matching service engineer before
 * storing the session profile and navigating away.
 */
using System;

using Xamarin.Forms;
using Acr.UserDialogs;
using Dorbelia.Utils;
using Dorbelia;
using Dorbelia.Cache;
using Dorbelia.Translations;
using Dorbelia.Session;
using Dorbelia.Pages;
using Dorbelia.Api;
using DorbeLia.Api;
using Dorbelia.CustomView;

namespace Dorbelia
{
    public partial class DistributorRegistrationPage : ContentPage
    {
        /// <summary>
        /// The point picked on the location map. It stays null until a selection arrives, and a new
        /// registration cannot be submitted without it.
        /// </summary>
        MapTapEventArgs TapArgs;
        bool EditMode = false;
        /// <summary>
        /// Shared by the country, state and city callbacks, so whichever callback ends the chain
        /// disposes the dialog that LoadAllCountries or LoadCities opened.
        /// </summary>
        IProgressDialog dialog;
        /// <summary>
        /// Used only by the submit dialog.
        /// </summary>
        ProgressDialogConfig config = new ProgressDialogConfig()
        {
            Title = AppStrings.Loading,
            IsDeterministic = false,
            MaskType = MaskType.None
        };

        /// <summary>
        /// The model the form edits and submit sends. It comes from the argument for a new
        /// registration, or from the stored profile when editing.
        /// </summary>
        Dorbelia.Model.Distributor DistributorReferance;

        #region Entry Properties
        private string _firstName = string.Empty;
        private string _lastName = string.Empty;
        private string _address1 = string.Empty;
        private string _address2 = string.Empty;
        private string _city = string.Empty;
        private string _pin = string.Empty;
        private string _password = string.Empty;
        private string _retypePassword = string.Empty;
        private string _email = string.Empty;
        private string _state = string.Empty;

        #endregion Entry Properties


        public DistributorRegistrationPage(Dorbelia.Model.Distributor distributor)
        {
            InitializeComponent();
            //Configure view if its tablet
            if (UIUtils.IsTablet)
            {
                this.ContentView.WidthRequest = Res.Dimen.TabletContentWidth;
                this.ContentView.HorizontalOptions = LayoutOptions.Center;
            }

            // A signed-in session means editing. The model comes from the stored profile instead
            // of the argument, and the password fields are hidden because the validity check skips
            // passwords in this mode.
            EditMode = SessionManager.CurrentUser != null;
            if (EditMode)
            {
                DistributorReferance = SessionManager.ReadAsDistributorProfile();
                PasswordEntry.IsVisible = false;
                RetypePasswordEntry.IsVisible = false;
                SelectLocationLabel.Text = DistributorReferance.LocationName;
                this.Title = AppStrings.Edit;
                RegisterButton.Text = AppStrings.Submit;
            }
            else
            {
                this.DistributorReferance = distributor;
            }


            // Fills entries through the property setters, which is why each setter can evaluate
            // the register button this early.
            LoadAllCountries();

            //Sets Data Context
            this.BindingContext = this;

            //Setup gesture recognizers on location map icon
            var LongPressGesture = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(() =>
                {
                    // A fresh selection page is pushed on each tap. Its OnSelectLocation event
                    // hands the chosen point to DistributorLocationSelected.
                    var search = new DistributorLocationSelectionPage();
                    search.OnSelectLocation += DistributorLocationSelected;
                    Navigation.PushAsync(search);

                })
            };
            DistributorMapIcon.GestureRecognizers.Add(LongPressGesture);

            AddPasswordListener();

            FirstNameEntry.Completed += (s, e) => { LastNameEntry.Focus(); };
            LastNameEntry.Completed += (s, e) => { Address1Entry.Focus(); };
            Address1Entry.Completed += (s, e) => { Address2Entry.Focus(); };
            Address2Entry.Completed += (s, e) => { StatePicker.Focus(); };
            // In edit mode the pin entry ends the focus chain with Done, because the password
            // entries are hidden. Otherwise focus moves through both password fields to the
            // button.
            if (EditMode)
            {
                PinEntry.ReturnType = CustomReturnType.Done;
                PinEntry.Completed += (s, e) => { RegisterButton.Focus(); };

            }
            else
            {
                PinEntry.Completed += (s, e) => { PasswordEntry.Focus(); };
                PasswordEntry.Completed += (s, e) => { RetypePasswordEntry.Focus(); };
                RetypePasswordEntry.Completed += (s, e) => { RegisterButton.Focus(); };
            }


        }

        void LoadAllCountries()
        {
            // The dialog is disposed by the country, state or city callbacks, on the paths they reach.
            dialog = UIUtils.ShowProgressDialog(AppStrings.Updating_profile);
            FillEntries();
            // OnCountriesLoaded ignores its success flag and only checks whether the cached
            // country list is non-empty.
            RegionCache.GetAllCountries(OnCountriesLoaded);
        }

        /// <summary>
        /// Continues the chain only when countries exist. Otherwise loading ends here and the
        /// dialog is closed. Every path returns false.
        /// </summary>
        public bool OnCountriesLoaded(bool success)
        {
            if (RegionCache.COUNTRIESLIST.Count > 0)
            {
                LoadStates(DistributorReferance.CountryName);
            }
            else
            {
                dialog.Dispose();
            }
            return false;
        }

        void LoadStates(String countryName)
        {
            RegionCache.GetStates(countryName, OnStatesLoaded);
        }
        public bool OnStatesLoaded(bool success)
        {
            if (RegionCache.STATES.Count > 0)
            {
                StatePicker.ItemsSource = RegionCache.StatesNameList;
                // With no stored state, loading stops with the picker filled but nothing selected.
                // State then stays empty and the register button stays disabled.
                if (DistributorReferance.State == null)
                {
                    dialog.Dispose();
                    return false;
                }
                // Setting State here lets both the validity check and the city filter in
                // OnCityLoaded see the stored state.
                this.StatePicker.SelectedItem = State = DistributorReferance.State;
                LoadCities(DistributorReferance.State);
            }
            else
            {
                dialog.Dispose();
            }
            return false;
        }

        void LoadCities(String stateName)
        {
            // When the current dialog is not showing, for example because the user picks a state
            // after loading finished, a new one is opened for the city request. A dialog that is
            // still showing is reused, and OnCityLoaded closes it.
            if (!dialog.IsShowing)
            {
                dialog = UIUtils.ShowProgressDialog("Loading Cities...");
            }
            RegionCache.GetCities(stateName, OnCityLoaded);
        }


        public bool OnCityLoaded(bool success)
        {
            // The dialog is closed whether or not cities come back.
            if (RegionCache.CITIES.Count > 0)
            {
                CityPicker.ItemsSource = RegionCache.CitiesNameList;
                // The stored city is selected only for the stored state. It may be absent from the
                // list; the picker then shows no selection, but City still holds the stored value.
                this.CityPicker.SelectedItem = City = State == DistributorReferance.State ? DistributorReferance.City : null;
            }
            dialog.Dispose();
            return false;
        }

        /// <summary>
        /// Copies stored values into the bound properties. State and City are not set here; they
        /// come from the region callbacks. A null model leaves every field at its empty default.
        /// </summary>
        void FillEntries()
        {
            if (DistributorReferance == null)
                return;
            FirstName = DistributorReferance.ContactPersonFirstName;
            LastName = DistributorReferance.ContactPersonLastName;
            Address1 = DistributorReferance.AddressLine1;
            Address2 = DistributorReferance.AddressLine2;
            Pin = DistributorReferance.Pincode;
            Email = DistributorReferance.Email;
        }

        #region Properties
        public string RetypePassword
        {
            get { return _retypePassword; }
            // Any change hides the mismatch hint until the retype entry loses focus again.
            set
            {
                _retypePassword = value;
                RepeatPasswordHint.IsVisible = false;
                enableSubmitButton();
            }
        }

        public string Password
        {
            get { return _password; }
            // Any change hides the length hint until the password entry loses focus again.
            set { _password = value; PasswordHint.IsVisible = false; enableSubmitButton(); }
        }
        public string Pin
        {
            get { return _pin; }
            set { _pin = value; enableSubmitButton(); }
        }
        public string City
        {
            get { return _city; }
            set { _city = value; enableSubmitButton(); }
        }

        public string FirstName
        {
            get { return _firstName; }
            set { _firstName = value; enableSubmitButton(); }
        }

        public string LastName
        {
            get { return _lastName; }
            set { _lastName = value; enableSubmitButton(); }
        }

        public string Address1
        {
            get { return _address1; }
            set { _address1 = value; enableSubmitButton(); }
        }

        public string Address2
        {
            get { return _address2; }
            set { _address2 = value; enableSubmitButton(); }
        }

        public string Email
        {
            get { return _email; }
            // Any change hides the email hint until the entry loses focus again with an invalid
            // address.
            set { _email = value; EmailHint.IsVisible = false; enableSubmitButton(); EmailHint.IsVisible = false; }
        }
        public string State { get => _state; set { _state = value; enableSubmitButton(); } }

        #endregion Properties

        #region Entry Events
        /// <summary>
        /// Recomputes whether the form can be submitted from the current property values. It runs
        /// on every setter and on location selection.
        /// </summary>
        void enableSubmitButton()
        {

            // Null-conditional lengths compare as false when null. In edit mode this is skipped
            // entirely, so neither passwords nor a map location are required.
            bool passwordValid = EditMode || (RetypePassword?.Length >= Constants.PASSWORD_MIN && Password?.Length >= Constants.PASSWORD_MIN && RetypePassword.Equals(Password) && TapArgs != null);

            // Every text field must be non-empty, Address2 included, and the email must pass
            // CommonUtils.IsEmailAddress. A single empty field keeps the button disabled.
            bool euro = passwordValid && (Pin?.Length > 0 &&
                City?.Length > 0 &&
                FirstName?.Length > 0 &&
                LastName?.Length > 0 &&
                Address1?.Length > 0 &&
                Address2?.Length > 0 &&
                State?.Length > 0 &&
                CommonUtils.IsEmailAddress(Email));
            // Only writes IsEnabled when the value actually changes.
            if (this.RegisterButton.IsEnabled != euro)
                this.RegisterButton.IsEnabled = euro;
        }

        void AddPasswordListener()
        {
            // The three handlers show hints only when focus leaves a field. The property setters
            // hide the hints again on the next edit.
            PasswordEntry.Unfocused += (sender, e) =>
            {
                if (!e.IsFocused)
                {
                    // A null Password compares as false, so the hint shows only for a shorter
                    // non-null value, such as an empty string when the minimum is positive.
                    if (Password?.Length < Constants.PASSWORD_MIN)
                    {
                        PasswordHint.IsVisible = true;
                    }
                }
            };

            RetypePasswordEntry.Unfocused += (sender, e) =>
            {
                if (!e.IsFocused)
                {
                    // A mismatch is flagged only when both fields have text, so leaving the retype
                    // field empty shows nothing.
                    if (Password?.Length > 0 && RetypePassword?.Length > 0 && !RetypePassword.Equals(Password))
                    {
                        RepeatPasswordHint.IsVisible = true;
                    }
                }
            };

            EmailEntry.Unfocused += (sender, e) =>
            {
                if (!e.IsFocused)
                {
                    if (!CommonUtils.IsEmailAddress(Email))
                    {
                        EmailHint.IsVisible = true;
                    }
                }
            };
        }

        /// <summary>
        /// Handles submit button click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        async void OnClickSubmit(object sender, EventArgs e)
        {
            // This local dialog hides the field used by region loading. Each branch below disposes
            // it, either directly or through NavigateToHomePage.
            IProgressDialog dialog = Acr.UserDialogs.UserDialogs.Instance.Progress(config);
            DistributorReferance.ContactPersonFirstName = FirstName;
            DistributorReferance.ContactPersonLastName = LastName;
            DistributorReferance.City = City;
            DistributorReferance.Pincode = Pin;
            DistributorReferance.AddressLine1 = Address1;
            DistributorReferance.AddressLine2 = Address2;
            DistributorReferance.State = State;


            // New registrations are activated and carry the encrypted password and email. In edit
            // mode, the email and password already on the model are left as they were.
            if (!EditMode)
            {
                DistributorReferance.Is_Active = true;
                DistributorReferance.IsAvailable = true;
            }

            if (!EditMode)
            {
                DistributorReferance.Password = PasswordUtils.getEncryptedPassword(Password);
                DistributorReferance.Email = Email;
            }

            // Location is overwritten only when a point was picked on this page. Otherwise the
            // model keeps its existing coordinates and name.
            if (TapArgs != null)
            {
                DistributorReferance.Latitude = TapArgs.Position.Latitude;
                DistributorReferance.Longitude = TapArgs.Position.Longitude;
                DistributorReferance.LocationName = TapArgs.Location;
            }

            WebResponse webResponse = null;
            if (EditMode)
            {
                webResponse = await DistributorAPI.UpdateProfile(DistributorReferance);
            }
            else
            {
                webResponse = await DistributorAPI.PostDistributor(DistributorReferance);
            }

            // A null response fails this comparison and takes the error branch.
            if (webResponse?.IsSuccess == true)
            {

                if (!EditMode)
                {
                    // The unboxing cast throws when the data is not a boxed Int32.
                    DistributorReferance.Id = (Int32)webResponse.Data;
                }
                else
                {
                    if (webResponse.IsSuccess)
                        DistributorReferance = webResponse.Data as Dorbelia.Model.Distributor;
                }
                // A distributor flagged ISSE also needs a service engineer record. It is built
                // from the same form values and linked through DistributorIDId.
                if (DistributorReferance != null && DistributorReferance.ISSE == true)
                {
                    DorbeLia.Api.ServiceEngineer anEngineer = new DorbeLia.Api.ServiceEngineer
                    {
                        MobileNumber = DistributorReferance.MobileNumber,
                        First_Name = FirstName,
                        LastName = LastName,
                        Is_Active = true,
                        AddressLine1 = Address1,
                        AddressLine2 = Address2,
                        IsAvailable = false,
                        Pincode = Pin,
                        State = State,
                        Email = Email,
                        City = City,
                        CountryName = DistributorReferance.CountryName,
                        DistributorIDId = DistributorReferance.Id
                    };

                    WebResponse webResponseSE;
                    string SEID = null;
                    // Editing reuses the engineer id held by the session user. A new engineer's id
                    // comes back as a string in the response data.
                    if (EditMode)
                    {
                        anEngineer.Id = SessionManager.CurrentUser.SEID;
                        SEID = anEngineer.Id;
                        webResponseSE = await EngineerAPI.UpdateProfile(anEngineer);
                    }
                    else
                    {
                        webResponseSE = await EngineerAPI.Create(anEngineer, PasswordUtils.getEncryptedPassword(Password) + "1");

                    }

                    if (webResponseSE?.IsSuccess == true)
                    {
                        if (!EditMode)
                        {
                            SEID = (String)webResponseSE.Data;
                        }


                        // The profile is stored here and stored again with the same SEID inside
                        // NavigateToHomePage.
                        SessionManager.StoreProfile(DistributorReferance, SEID);

                        ProfileAPI.UpdateProfilePlatform();
                        NavigateToHomePage(dialog, SEID);
                    }
                    else
                    {
                        dialog.Dispose();
                        UserDialogs.Instance.Alert(new AlertConfig
                        {
                            Title = AppStrings.Alert,
                            Message = AppStrings.Server_Error,
                            OkText = AppStrings.OK
                        });
                        return;

                    }
                }
                else
                {

                    SessionManager.StoreProfile(DistributorReferance, null);

                    ProfileAPI.UpdateProfilePlatform();
                    NavigateToHomePage(dialog);
                }

            }
            else
            {
                dialog.Dispose();
                UserDialogs.Instance.Alert(new AlertConfig
                {
                    Title = AppStrings.Alert,
                    Message = AppStrings.Server_Error,
                    OkText = AppStrings.OK
                });
                return;

            }
        }

        /// <summary>
        /// Closes the submit dialog before navigating. Editing pops back to the previous page. A
        /// new registration replaces the main page with LandingPage, discarding the current
        /// navigation stack.
        /// </summary>
        async void NavigateToHomePage(IProgressDialog dialog, String SEID = null)
        {
            dialog.Dispose();
            SessionManager.StoreProfile(DistributorReferance, SEID);
            if (EditMode)
            {
                UIUtils.ShortToast(AppStrings.Profile_update_success);
                await Navigation.PopAsync();

            }
            else
            {
                Application.Current.MainPage = new Dorbelia.Pages.LandingPage();
            }
        }
        /// <summary>
        /// The cast throws if the event arguments are not MapTapEventArgs.
        /// </summary>
        void DistributorLocationSelected(Object sender, EventArgs e)
        {
            TapArgs = (MapTapEventArgs)e;
            SelectLocationLabel.Text = TapArgs.Location;

            // Re-checking is needed because a chosen location is one of the conditions for a new
            // registration.
            this.enableSubmitButton();
        }

        /// <summary>
        /// Each state change loads that state's cities. OnCityLoaded then selects the stored city
        /// only for the stored state; for any other state it sets City to null.
        /// </summary>
        void StatePicker_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            State = StatePicker.SelectedItem as string;
            LoadCities(State);
        }

        /// <summary>
        /// The as cast leaves City null when nothing is selected, which the validity check treats
        /// as a missing value.
        /// </summary>
        void CityPicker_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            City = CityPicker.SelectedItem as string;
        }

        #endregion Entry Events

    }

}
