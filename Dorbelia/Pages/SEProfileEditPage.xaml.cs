/*
 * Lets the signed-in user edit their own profile and send it to an update API chosen by their
 * role. The constructor fills the entries from the session user, then chains cached region loads:
 * countries, then states for the stored country, then cities for the stored state. Each callback
 * starts the next step or closes the shared progress dialog where the chain stops. Properties
 * bound through BindingContext recheck the Submit button on every set, and the picker handlers
 * copy selections into State and City. After a successful submit the returned profile is stored in
 * the session and the page is popped.
 */
using System;
using Xamarin.Forms;
using Dorbelia.Model;
using DorbeLia.Api;
using Dorbelia.Session;
using Dorbelia.Api;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;
using Dorbelia.Translations;
using Dorbelia.CustomView;
using Dorbelia.Cache;
using Dorbelia.Utils;
using Dorbelia.Res;

namespace Dorbelia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SEProfileEditPage : ContentPage
    {
        /// <summary>
        /// The session user at construction time. Its values fill the form, its State is compared
        /// in OnCityLoaded, and its ID goes into the update request.
        /// </summary>
        private User Profile;
        /// <summary>
        /// Shared by the region-load callbacks. SubmitButton_Clicked uses its own local dialog and
        /// leaves this field alone.
        /// </summary>
        private IProgressDialog dialog;
        public SEProfileEditPage()
        {
            InitializeComponent();
            Profile = SessionManager.CurrentUser;
            // RSE users have a single name field. enableSubmitButton skips the LastName check for
            // this role to match.
            if (SessionManager.CurrentUser.Role == Role.RSE)
            {
                LastNameEntry.IsVisible = false;
                FirstNameEntry.Placeholder = "Name";
            }
           
            if (UIUtils.IsTablet)
            {
                ContentView.WidthRequest = Dimen.TabletContentWidth;
                ContentView.HorizontalOptions = LayoutOptions.Center;
            }

            // The Return key moves focus to the next field: Address2 goes to the state picker and
            // Pin goes to Submit.
            FirstNameEntry.Completed += (s, e) => LastNameEntry.Focus();
            LastNameEntry.Completed += (s, e) => Address1Entry.Focus();
            Address1Entry.Completed += (s, e) => Address2Entry.Focus();
            Address2Entry.Completed += (s, e) => StatePicker.Focus();
            PinEntry.Completed += (s, e) => SubmitButton.Focus();

            BindingContext = this;
            LoadAllCountries();
        }

        private void LoadAllCountries()
        {
        // Opened here and closed by whichever callback ends the load chain. The fields are
        // filled once here, so later city loads do not overwrite what the user typed.
        dialog = UIUtils.ShowProgressDialog(AppStrings.Updating_profile);
            FillProfile();
            RegionCache.GetAllCountries(OnCountriesLoaded);
        }

        /// <summary>
        /// The success flag is ignored and the decision rests only on the cached country count.
        /// Every path returns false.
        /// </summary>
        public bool OnCountriesLoaded(bool success)
        {
            if (RegionCache.COUNTRIESLIST.Count > 0)
            {
                // States are always requested for the stored country name, since the page offers
                // no way to pick a country.
                LoadStates(Profile.CountryName);
            }
            else
            {
                dialog.Dispose();
            }

            return false;
        }

        private void LoadStates(string countryName)
        {
            RegionCache.GetStates(countryName, OnStatesLoaded);
        }

        public bool OnStatesLoaded(bool success)
        {
            if (RegionCache.STATES.Count > 0)
            {
                StatePicker.ItemsSource = RegionCache.StatesNameList;
                // With no stored state, the chain ends here and no city is selected.
                if(Profile.State == null)
                {
                    dialog.Dispose();
                    return false;
                }
                // Assigning through the State property also reruns enableSubmitButton.
                StatePicker.SelectedItem = State = Profile.State;
                LoadCities(Profile.State);

            }
            else
            {
                dialog.Dispose();
            }

            return false;
        }

        private void LoadCities(string stateName)
        {
            // When the first chain has already closed the dialog, as after the user picks a state,
            // a new one is opened so the city load still shows progress.
            if (!dialog.IsShowing)
            {
                dialog = UIUtils.ShowProgressDialog("Loading Cities...");
            }
            RegionCache.GetCities(stateName, OnCityLoaded);
        }

        public bool OnCityLoaded(bool success)
        {
            // The stored city is selected only for the stored state. The progress dialog is closed
            // whether or not cities arrive.
            if (RegionCache.CITIES.Count > 0)
            {
                CityPicker.ItemsSource = RegionCache.CitiesNameList;
                // Example: the stored state is "A" with city "X". If the user picks "B", City
                // becomes null and Submit stays disabled until a city is picked. Picking "A" again
                // reselects "X".
                CityPicker.SelectedItem = City = State == Profile.State ? Profile.City : null;
            }
            dialog.Dispose();

            return false;
        }

        /// <summary>
        /// Email is shown here but is never part of any update request.
        /// </summary>
        private void FillProfile()
        {
            FirstNameEntry.Text = Profile.FirstName;
            LastNameEntry.Text = Profile.LastName;
            Address1Entry.Text = Profile.AddressLine1;
            Address2Entry.Text = Profile.AddressLine2;
            PinEntry.Text = Profile.PinCode;
            EmailEntry.Text = Profile.Email;
        }

        /// <summary>
        /// The backing fields start empty, so Submit stays disabled until every required value is
        /// set.
        /// </summary>
        string _firstName = string.Empty;
        string _lastName = string.Empty;
        string _address1 = string.Empty;
        string _address2 = string.Empty;
        string _pin = string.Empty;
        string _email = string.Empty;
        string _state = string.Empty;
        string _city = string.Empty;

        /// <summary>
        /// These setters raise no change notification. Their only side effect is to recheck whether
        /// Submit can be enabled.
        /// </summary>
        public string Pin
        {
            get
            {
                return _pin;
            }
            set
            {
                _pin = value;
                enableSubmitButton();
            }
        }

        public string State
        {
            get
            {
                return _state;
            }
            set
            {
                _state = value;
                enableSubmitButton();
            }
        }

        public string City
        {
            get
            {
                return _city;
            }
            set
            {
                _city = value;
                enableSubmitButton();
            }
        }

        public string FirstName
        {
            get
            {
                return _firstName;
            }
            set
            {
                _firstName = value;
                enableSubmitButton();
            }
        }

        public string LastName
        {
            get
            {
                return _lastName;
            }
            set
            {
                _lastName = value;
                enableSubmitButton();
            }
        }

        public string Address1
        {
            get
            {
                return _address1;
            }
            set
            {
                _address1 = value;
                enableSubmitButton();
            }
        }

        public string Address2
        {
            get
            {
                return _address2;
            }
            set
            {
                _address2 = value;
                enableSubmitButton();
            }
        }

        public string Email
        {
            get
            {
                return _email;
            }
            set
            {
                _email = value;
                enableSubmitButton();
            }
        }

        private void enableSubmitButton()
        {
            // A null value makes the lifted comparison false. For example, Pin == null gives null
            // > 0, which is false, so Submit stays off. Address2 is required, and Email must pass
            // CommonUtils.IsEmailAddress.
            bool enable = Pin?.Length > 0 && City?.Length > 0 && FirstName?.Length > 0  && Address1?.Length > 0 && Address2?.Length > 0 && State?.Length > 0 && CommonUtils.IsEmailAddress(Email);

            // Only roles other than RSE also require a last name.
            if (SessionManager.CurrentUser.Role != Role.RSE)
            {
                enable = enable && LastName?.Length > 0;
            }

            SubmitButton.IsEnabled = enable;
        }

        async void SubmitButton_Clicked(object sender, EventArgs e)
        {
            // This local dialog hides the field of the same name, so the region-load dialog is not
            // affected.
            var dialog = UIUtils.ShowProgressDialog(AppStrings.Updating_profile);
            var user = SessionManager.CurrentUser;

            WebResponse response = null;
            // A role not listed here leaves response null, so nothing is sent and the dialog just
            // closes. SE sends Profile.ID as it is. The other roles need it as an int, and
            // int.Parse throws if the ID is not numeric.
            switch(user.Role)
            {
                case Role.SE:
                    response = await EngineerAPI.UpdateProfile(new ServiceEngineer
                    {
                        Id = Profile.ID,
                        First_Name = FirstName,
                        LastName = LastName,
                        AddressLine1 = Address1,
                        AddressLine2 = Address2,
                        City = City,
                        State = State,
                        Pincode = Pin
                    });
                    break;
                case Role.Regional_Service_Manager:
                case Role.Management:
                case Role.Team_Support:
                    response = await ManagementAPI.UpdateProfile(new Management
                    {
                        Id = int.Parse(Profile.ID),
                        First_Name = FirstName,
                        LastName = LastName,
                        AddressLine1 = Address1,
                        AddressLine2 = Address2,
                        City = City,
                        State = State,
                        Pincode = Pin
                    });
                    break;
                case Role.RSE:
                    response = await RSEAPI.UpdateProfile(new RSE
                    {
                        Id = int.Parse(Profile.ID),
                        RSEName = FirstName,
                        AddressLine1 = Address1,
                        AddressLine2 = Address2,
                        City = City,
                        State = State,
                        Pincode = Pin
                    });
                    break;
            }

            // If the call fails or no call was made, the page stays open and no message is shown.
            // Only the dialog is closed.
            if (response != null && response.IsSuccess)
            {
                switch (user.Role)
                {
                    case Role.SE:
                        // The as cast yields null if Data is not of the type for that role.
                        SessionManager.StoreProfile(response.Data as ServiceEngineer);
                        break;
                    case Role.Regional_Service_Manager:
                    case Role.Management:
                    case Role.Team_Support:
                        SessionManager.StoreProfile(response.Data as Management);
                        break;
                    case Role.RSE:
                        SessionManager.StoreProfile(response.Data as RSE);
                        break;
                }

                UIUtils.ShortToast(AppStrings.Profile_update_success);
                // The page is popped before the dialog is disposed below.
                await Navigation.PopAsync();
            }

            dialog.Dispose();
        }

        /// <summary>
        /// A new state triggers a city reload. City is not cleared here; OnCityLoaded resets it
        /// when the state differs from the stored one.
        /// </summary>
        void StatePicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            var value = StatePicker.SelectedItem as string;
            State = value;
            LoadCities(State);
        }

        /// <summary>
        /// Selecting a city reruns the Submit check through the City setter.
        /// </summary>
        void CityPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            var value = CityPicker.SelectedItem as string;
            City = value;
        }
    }
}
