/*
 * Collects a customer's name, address, company type, email and map location, then registers a new
 * customer or updates the signed-in user's profile. The constructor picks the mode by whether a
 * session user exists. Every property setter re-runs enableRegisterButton, so the submit button
 * follows each edit. State and city pickers are filled by a RegionCache callback chain that shares
 * the dialog field. OnClickSubmit copies the properties onto CustomerReferance, sends it through
 * CustomerAPI and stores the result in the session.
 */
using System;
using Acr.UserDialogs;
using DorbeLia.Api;
using Dorbelia.Api;
using Dorbelia.Cache;
using Dorbelia.CustomView;
using Dorbelia.Res;
using Dorbelia.Session;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.Pages {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CustomerRegistrationPage : ContentPage {
		/// <summary>
		/// The customer being built. In edit mode it is read from the session, otherwise it is the
		/// constructor argument. After a successful registration it is replaced by the server's
		/// returned customer.
		/// </summary>
		private Customer CustomerReferance;
		/// <summary>
		/// The last location picked on the map page. It stays null until a pick, and then
		/// submission leaves the coordinates as they were.
		/// </summary>
		private MapTapEventArgs TapArgs;
		/// <summary>
		/// Progress dialog for the region lookup chain. LoadCities may replace it with a new one.
		/// </summary>
		private IProgressDialog dialog;
		/// <summary>
		/// Used for the submit progress dialog only.
		/// </summary>
		private ProgressDialogConfig config = new ProgressDialogConfig() {
			Title = AppStrings.Loading,
			IsDeterministic = false,
			MaskType = MaskType.None
		};

		private bool EditMode;

		public CustomerRegistrationPage(Customer customer)
		{
			this.InitializeComponent();
			if (UIUtils.IsTablet) {
				ContentView.WidthRequest = Dimen.TabletContentWidth;
				ContentView.HorizontalOptions = LayoutOptions.Center;
			}

			// In edit mode the customer argument is ignored.
			EditMode = SessionManager.CurrentUser != null;
			if (EditMode) {
				Title = AppStrings.Edit;
				CustomerReferance = SessionManager.ReadAsCustomer();
				RegisterButton.Text = AppStrings.Submit;
				EmailEntry.IsEnabled = true;
			} else {
				CustomerReferance = customer;
				// On registration the name comes from the passed customer and cannot be edited.
				FirstNameEntry.IsEnabled = false;
				LastNameEntry.IsEnabled = false;
				FirstNameEntry.Text = CustomerReferance.First_Name;
				LastNameEntry.Text = CustomerReferance.LastName;
			}

			BindingContext = this;

			// Each tap opens a new selection page and subscribes CustomerLocationSelected to its
			// OnSelectLocation event.
			var tapGestureRecognizer = new TapGestureRecognizer() {
				NumberOfTapsRequired = 1,
				Command = new Command(() => {
					DistributorLocationSelectionPage p = new DistributorLocationSelectionPage();
					p.OnSelectLocation += CustomerLocationSelected;
					Navigation.PushAsync(p);
				})
			};

			DistributorMapIcon.GestureRecognizers.Add(tapGestureRecognizer);

			// The email hint is shown only when the entry loses focus with a non-empty, invalid
			// address. The Email setter hides it again on the next change.
			EmailEntry.Unfocused += (sender, e) => {
				if (e.IsFocused==false && Email?.Length > 0) {
					if (CommonUtils.IsEmailAddress(Email) == false) {
						EmailHint.IsVisible = true;
					}
				}
			};

			// The Completed handlers move focus through the form. After Address2 focus goes to the
			// state picker, and after the pin it goes to the register button.
			FirstNameEntry.Completed += (s, e) => {
				LastNameEntry.Focus();
			};

			LastNameEntry.Completed += (s, e) => {
				CompanyNameEntry.Focus();
			};

			CompanyNameEntry.Completed += (s, e) => {
				Address1Entry.Focus();
			};

			Address1Entry.Completed += (s, e) => {
				Address2Entry.Focus();
			};

			Address2Entry.Completed += (s, e) => {
				StatePicker.Focus();
			};

			PinEntry.Completed += (s, e) => {
				RegisterButton.Focus();
			};

			// The email is prefilled in both modes.
			EmailEntry.Text = CustomerReferance.Email;
			// The profile is copied into the entries once, so a later state change keeps what the
			// user typed.
			if (EditMode) {
				FillInProfile();
			}

			// The lookups chain as countries, then states for the customer's country, then cities
			// for the customer's state. Each callback starts the next step only when its list is
			// non-empty, and disposes the progress dialog opened here where the chain ends.
			LoadAllCountries();
			// The picker starts with no selection. On registration this keeps the button disabled
			// until a company type is chosen.
			CompanyNamePicker.Items.Add(AppStrings.Home);
			CompanyNamePicker.Items.Add(AppStrings.Corporate);
			if (Device.RuntimePlatform == Device.UWP)
			{
				CompanyNamePicker.HeightRequest = 65;
			}
		}

		/// <summary>
		/// Opens the shared dialog before the first request so the whole chain runs under it.
		/// </summary>
		private void LoadAllCountries()
		{
			dialog = UIUtils.ShowProgressDialog(AppStrings.Updating_profile);
			RegionCache.GetAllCountries(OnCountriesLoaded);
		}

		/// <summary>
		/// Decides by the cached list's count, not by the success flag.
		/// </summary>
		public Boolean OnCountriesLoaded(Boolean success)
		{
			if (RegionCache.COUNTRIESLIST.Count > 0) {
				LoadStates(CustomerReferance.CountryName);
			} else {
				dialog.Dispose();
			}
			return false;
		}

		private void LoadStates(string countryName)
		{
			RegionCache.GetStates(countryName, OnStatesLoaded);
		}

		/// <summary>
		/// States are loaded for the stored customer's country. If the customer has no stored
		/// state, the chain ends here and the dialog is closed.
		/// </summary>
		public Boolean OnStatesLoaded(bool success)
		{
			if (RegionCache.STATES.Count > 0) {
				StatePicker.ItemsSource = RegionCache.StatesNameList;

				if (CustomerReferance.State==null) {
					dialog.Dispose();
					return false;
				}

				StatePicker.SelectedItem = State = CustomerReferance.State;
				LoadCities(CustomerReferance.State);
			} else {
				dialog.Dispose();
			}

			return false;
		}

		/// <summary>
		/// Opens a new dialog only if the shared one is no longer showing. For example, after the
		/// chain has finished, picking a state shows "Loading Cities...".
		/// </summary>
		private void LoadCities(string stateName)
		{
			if (!dialog.IsShowing) {
				dialog = UIUtils.ShowProgressDialog("Loading Cities...");
			}
			RegionCache.GetCities(stateName, OnCityLoaded);
		}

		public Boolean OnCityLoaded(bool success)
		{
			// The stored city is selected only for the stored state. The progress dialog is closed
			// whether or not cities arrive.
			if (RegionCache.CITIES.Count > 0) {
				CityPicker.ItemsSource = RegionCache.CitiesNameList;
				// Example: the stored state is A with city X. If the user picks state B, City
				// becomes null, which disables the button until a city is chosen.
				CityPicker.SelectedItem = City = State == CustomerReferance.State ? CustomerReferance.City : null;
			}
			dialog.Dispose();

			return false;
		}

		private void FillInProfile()
		{
			// The company-type picker is hidden in edit mode. This leaves its rules out of
			// enableRegisterButton, and the entry shows the saved company name. The entries are
			// bound OneWayToSource, so setting their Text also fills the backing properties that
			// enableRegisterButton checks.
			CompanyNamePicker.IsVisible = false;
			FirstNameEntry.Text = CustomerReferance.First_Name;
			LastNameEntry.Text = CustomerReferance.LastName;
			CompanyNameEntry.Text = CustomerReferance.CompanyName;
			Address1Entry.Text = CustomerReferance.AddressLine1;
			Address2Entry.Text = CustomerReferance.AddressLine2;
			PinEntry.Text = CustomerReferance.Pincode;
			// A null or empty location shows the select prompt. LocationName is copied either way,
			// so the button stays disabled until a location is picked.
			if (CustomerReferance.LocationName == null || CustomerReferance.LocationName == "") {
				SelectLocationLabel.Text = AppStrings.Select_Location;
			} else {
				SelectLocationLabel.Text = CustomerReferance.LocationName;
			}
			LocationName = CustomerReferance.LocationName;
			CompanyNameEntry.IsVisible = true;
		}

		/// <summary>
		/// Each setter stores its value and then re-evaluates the register button.
		/// </summary>
		public String Pin {
			get { return _pin; }
			set {
				this._pin = value;
				enableRegisterButton();
			}
		}

		public String City {
			get { return _city; }
			set {
				this._city = value;
				enableRegisterButton();
			}
		}

		public String State {
			get { return _state; }
			set {
				this._state = value;
				enableRegisterButton();
			}
		}

		public String CompanyName {
			get { return _companyName; }
			set {
				this._companyName = value;
				enableRegisterButton();
			}
		}

		public String LocationName {
			get { return _locationName; }
			set {
				this._locationName = value;
				enableRegisterButton();
			}
		}

		public String FirstName {
			get { return _firstName; }
			set {
				this._firstName = value;
				enableRegisterButton();
			}
		}

		public string LastName {
			get { return _lastName; }
			set {
				this._lastName = value;
				enableRegisterButton();
			}
		}

		public string Address1 {
			get { return _address1; }
			set {
				this._address1 = value;
				enableRegisterButton();
			}
		}

		public string Address2 {
			get { return _address2; }
			set {
				this._address2 = value;
				enableRegisterButton();
			}
		}

		/// <summary>
		/// Any change hides a stale email hint.
		/// </summary>
		public string Email {
			get { return _email; }
			set {
				_email = value;
				EmailHint.IsVisible = false;
				enableRegisterButton();
			}
		}

		/// <summary>
		/// The name check repeats a rule enableRegisterButton already enforces, as a guard before
		/// any network call.
		/// </summary>
		private async void OnClickSubmit(object sender, EventArgs e)
		{
			if (string.IsNullOrEmpty(FirstName) || string.IsNullOrEmpty(LastName) == true) {
				UIUtils.ShortToast(AppStrings.ToastCustomerNameEmpty);
				return;
			}

			// This local dialog shadows the field, so the region chain's dialog is left alone.
			IProgressDialog dialog = UserDialogs.Instance.Progress(config);

			CustomerReferance.First_Name = FirstName;
			CustomerReferance.LastName = LastName;
			// Is_Active is set only when registering.
			if (!EditMode) {
				CustomerReferance.Is_Active = true;
			}
			CustomerReferance.Pincode = Pin;
			CustomerReferance.AddressLine1 = Address1;
			CustomerReferance.AddressLine2 = Address2;
			CustomerReferance.Email = Email;
			// On registration an empty CompanyName means the Home type, so the picker's item text is
			// stored as the company name instead. In edit mode the picker is hidden and the entry's
			// text is stored as it is.
			CustomerReferance.CompanyName = CompanyName == "" && CompanyNamePicker.IsVisible ? CompanyNamePicker.SelectedItem.ToString() : CompanyName; ;
			CustomerReferance.LocationName = LocationName;
			CustomerReferance.City = City;
			CustomerReferance.State = State;

			// Coordinates are overwritten only if a map location was picked on this page.
			if (TapArgs != null) {
				CustomerReferance.Latitude = TapArgs.Position.Latitude;
				CustomerReferance.Longitude = TapArgs.Position.Longitude;
			}

			WebResponse response = null;
			if (EditMode) {
				response = await CustomerAPI.UpdateProfile(CustomerReferance);
			} else {
				response = await CustomerAPI.PostCustomer(CustomerReferance);
			}

			// If the call succeeds, the profile is stored and the platform is updated. In edit
			// mode the page is popped; on registration the main page is replaced by LandingPage.
			if (response.IsSuccess) {
				if (!EditMode) {
					CustomerReferance = response.Data as Customer;
				}
				SessionManager.StoreProfile(CustomerReferance);

				ProfileAPI.UpdateProfilePlatform();

				dialog.Dispose();
				if (EditMode) {
					UIUtils.ShortToast(AppStrings.Profile_update_success);
					await Navigation.PopAsync();
				} else {
					Application.Current.MainPage = new LandingPage();
				}
			} else {
				dialog.Dispose();
				UserDialogs.Instance.Alert(new AlertConfig() {
					Title = AppStrings.Alert,
					Message = AppStrings.Server_Error,
					OkText = AppStrings.OK
				});
			}
		}

		/// <summary>
		/// Expects the selection page to raise MapTapEventArgs. The location text fills both the
		/// label and LocationName.
		/// </summary>
		private void CustomerLocationSelected(object sender, EventArgs e)
		{
			TapArgs = (MapTapEventArgs)e;
			SelectLocationLabel.Text = TapArgs.Location;
			LocationName = TapArgs.Location;
		}

		/// <summary>
		/// The nested conditionals are true only when all eight required fields are non-empty. The
		/// email is optional but must be valid if given. While the picker is visible a type is
		/// required, and Corporate also needs a company name. Example: Corporate with an empty
		/// company name gives false.
		/// </summary>
		private void enableRegisterButton()
		{
			bool canRegister = FirstName?.Length > 0 ?
				LastName?.Length > 0 ?
				Pin?.Length > 0 ?
				City?.Length > 0 ?
				Address1?.Length > 0 ?
				Address2?.Length > 0 ?
				State?.Length > 0 ?
				LocationName?.Length > 0 : false : false : false : false : false : false : false;
			if (Email?.Length > 0) {
				canRegister &= CommonUtils.IsEmailAddress(this.Email);
			}
			if (CompanyNamePicker.IsVisible == true)
			{
				canRegister &= CompanyNamePicker?.SelectedIndex >= 0;
				if (CompanyNamePicker?.SelectedItem as String == AppStrings.Corporate) {
					canRegister &= CompanyName?.Length > 0;
				}
			}
			this.RegisterButton.IsEnabled = canRegister;
		}

		/// <summary>
		/// Switching type clears the company name. Choosing Home hides the entry and leaves
		/// CompanyName empty, so submit stores the picker's text instead.
		/// </summary>
		void CompanyNamePicker_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (AppStrings.Corporate.Equals(CompanyNamePicker?.SelectedItem.ToString()))
			{
				CompanyNameEntry.IsVisible = true;
				CompanyNameEntry.Text = "";

			}
			else {
				CompanyNameEntry.IsVisible = false;
				CompanyNameEntry.Text = "";
			}

			enableRegisterButton();

		}

		/// <summary>
		/// Picking a state reloads its cities.
		/// </summary>
		void StatePicker_SelectedIndexChanged(object sender, EventArgs e)
		{
			State = StatePicker.SelectedItem as String;
			LoadCities(State);
		}

		void CityPicker_SelectedIndexChanged(object sender, EventArgs e)
		{
			City = CityPicker.SelectedItem as String;
		}

		/// <summary>
		/// Both null and empty fail the Length &gt; 0 checks, so the button starts disabled.
		/// </summary>
		private string _locationName = null;
		private string _firstName = string.Empty;
		private string _lastName = string.Empty;
		private string _address1 = string.Empty;
		private string _address2 = string.Empty;
		private string _city = string.Empty;
		private string _pin = string.Empty;
		private string _email = string.Empty;
		private string _state = string.Empty;
		private string _companyName = string.Empty;
	}
}
