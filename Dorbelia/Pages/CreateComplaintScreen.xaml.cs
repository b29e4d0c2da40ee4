/*
 * Builds and submits a service complaint for the signed-in customer. The constructor seeds one
 * Complaint with the user's ID and an optional pump, fills the contact fields from the session
 * user and wires gestures and focus handlers. The distributor comes from LoadLastKnownPumpDetails
 * or from the map page through DistributorSelected, and both routes go through SetDistributor.
 * OnAppearing fills the pickers once; NavigateToMapView and UpdateComplaint index the same arrays,
 * so they rely on that first appearance. On submit, UpdateComplaint copies the form into the
 * complaint, the checks run, ComplaintAPI.CreateComplaint sends it, and on success
 * ComplaintCreated fires and the page pops.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Acr.UserDialogs;
using DorbeLia.Api;
using Dorbelia.Api;
using Dorbelia.CustomView;
using Dorbelia.Model;
using Dorbelia.Res;
using Dorbelia.Session;
using Dorbelia.Translations;
using Dorbelia.Utils;
using DorbeLia.API;
using Newtonsoft.Json;
using SharePointREST.Client;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Command = Xamarin.Forms.Command;

namespace Dorbelia.Pages
{
	public partial class CreateComplaintScreen : ContentPage
	{
        /// <summary>
        /// The single Complaint this page edits; each handler writes into this instance, and
        /// OnClickSubmit sends it as it stands.
        /// </summary>
        Complaint complaint;
        User User;
        public string CountryName { get; set; }
        /// <summary>
        /// OnAppearing runs again each time this page returns to the top, for example after the map
        /// or pump page is popped, so this flag keeps the picker setup to the first appearance.
        /// </summary>
        bool Launched = false;
        /// <summary>
        /// Set only by NavigateToMapView, so before the map is opened it holds the Position
        /// struct's default; UpdateComplaint and the profile update after submit both read it.
        /// </summary>
        Position SelectedPosition;
        CustomerAndProducts CustomerProduct;
        /// <summary>
        /// These arrays back the three pickers item for item, so a picker's SelectedIndex is also
        /// the index into its array.
        /// </summary>
        string[] AllMachineTypes;
        string[] AllRequestTypes;
        string[] AllRequestNatures;
        /// <summary>
        /// Records which source produced SelectedPosition; after a successful submit the position
        /// is written back to the user's profile only when this is CURRENT_LOCATION.
        /// </summary>
        LocationUtil.LOCATION_TYPE UserLocationType;

        /// <summary>
        /// When a CustomerAndProducts is passed, the complaint starts tied to that pump; int.Parse
        /// throws if the session user's ID is not numeric.
        /// </summary>
        public CreateComplaintScreen(CustomerAndProducts CustomerProduct = null)
        {
            this.InitializeComponent();
            this.CustomerProduct = CustomerProduct;
            this.User = SessionManager.CurrentUser;

            // OnClickSubmit rejects a DistributorIDId that is null or at most zero, so the -1 here
            // blocks sending until SetDistributor stores a real ID.
            complaint = new Complaint
            {
                DistributorIDId = -1,
                HasDocument = false,
                Escalated = false,
				CustomerIdId = int.Parse(User.ID)
			};

            if (CustomerProduct != null)
            {
                complaint.CustomerAndProductIdId = CustomerProduct.Id;
                complaint.ProductIdId = CustomerProduct.ProductIdId;
            }

            var tapGestureRecognizer = new TapGestureRecognizer()
            {
                NumberOfTapsRequired = 1,
                Command = new Command(NavigateToMapView)
            };

            if (UIUtils.IsTablet)
            {
                ContentView.WidthRequest = Dimen.TabletContentWidth;
                ContentView.HorizontalOptions = LayoutOptions.Center;
                SubmitButton.WidthRequest = Dimen.TabletContentWidth;
                SubmitButton.HorizontalOptions = LayoutOptions.Center;
            }

            ASPMapImageButton.GestureRecognizers.Add(tapGestureRecognizer);
            FillAddress();
            // Each Completed handler moves focus to the next field in form order, ending on the
            // submit button.
            ContactPersonNameEntry.Completed += (s, e) => {
                ContactPersonMobileEntry.Focus();
            };
            ContactPersonMobileEntry.Completed += (s, e) => {
                AddressEntry1.Focus();
            };
            AddressEntry1.Completed += (s, e) => {
                AddressEntry2.Focus();
            };
            AddressEntry2.Completed += (s, e) => {
                CityEntry.Focus();
            };
            CityEntry.Completed += (s, e) => {
                StateEntry.Focus();
            };
            StateEntry.Completed += (s, e) => {
                PinCodeEntry.Focus();
            };
            PinCodeEntry.Completed += (s, e) => {
                SubmitButton.Focus();
            };
            // Address fields start read-only; the edit tap below flips them, reading
            // ContactPersonMobileEntry.IsEnabled as the state of all of them because
            // EnableAddressEdit always sets them together.
            EnableAddressEdit(false);

            var tapEditRecognizer = new TapGestureRecognizer()
            {
                NumberOfTapsRequired = 1,
                Command = new Command(()=>
                {
                    EnableAddressEdit(!ContactPersonMobileEntry.IsEnabled);
                })
            };
            EditButton.GestureRecognizers.Add(tapEditRecognizer);

            SharePointClient.Initialize();
            // LoadLastKnownPumpDetails is async void, so the constructor does not wait for it and
            // the distributor label fills in once the request finishes.
            LoadLastKnownPumpDetails();

            // User can hide the info box by touching the submit button
            SubmitButton.Focused += (object s, FocusEventArgs a) =>{ infoBox.IsVisible = false; };
            SubmitButton.Unfocused += (object s, FocusEventArgs a) => { infoBox.IsVisible = false; };

            // Reset the text to empty upon focus and reshow placeholder text against focusing on another element
            DescriptionEntry.Focused+= (object s, FocusEventArgs a) => { if (DescriptionEntry.Text == AppStrings.PlaceholderDescription) { DescriptionEntry.Text = ""; } };
            DescriptionEntry.Unfocused += (object s, FocusEventArgs a) => { if (DescriptionEntry.Text == "") { DescriptionEntry.Text = AppStrings.PlaceholderDescription; } };
        }

        /// <summary>
        /// Opens the pump list for this complaint; the chosen pump comes back through
        /// OnPumpSelected.
        /// </summary>
        void OnEditTap (object sender, EventArgs e)
        {
            var page = new MyPumpsPage(complaint, false);
            page.OnPumpSelected = OnPumpSelected;
            Navigation.PushAsync(page);
        }

		/// <summary>
		/// Stores the chosen pump's IDs, waits for the detail panel to load, takes the panel's
		/// CustomerProduct as this page's pump, then asks for that pump's last known distributor;
		/// the button text follows the panel's visibility after loading.
		/// </summary>
		public async void OnPumpSelected(int customerProductId, int productId)
		{
            complaint.CustomerAndProductIdId = customerProductId;
            complaint.ProductIdId = productId;

			NonEditablePumpDetailPanel.Complaint = (complaint);
            NonEditablePumpDetailPanel.IsVisible = true;
            await NonEditablePumpDetailPanel.InitializePumpDetailPanel();
            this.CustomerProduct = NonEditablePumpDetailPanel.CustomerProduct;
            LoadLastKnownPumpDetails();

			if (NonEditablePumpDetailPanel.IsVisible)
			{
                buttonProductAdd.Text = AppStrings.Modify;
			}
			else
			{
                buttonProductAdd.Text = AppStrings.Add;
			}
		}

        /// <summary>
        /// Looks up the last known distributor for the current pump; with no pump both IDs go to
        /// the API as null. A distributor whose Is_Active is true or null is used, an inactive one
        /// or a failed response clears the selection.
        /// </summary>
        async void LoadLastKnownPumpDetails()
        {
            int? cpid = null;
            int? ServicePartnerIdID = null;

            if (this.CustomerProduct != null)
            {
                cpid = this.CustomerProduct.Id;
                ServicePartnerIdID = this.CustomerProduct.PurchasedFromServicePartnerIDId;
            }

            var response = await DorbeLia.Api.DistributorAPI.GetLastKnownDistributor(cpid, ServicePartnerIdID);
            if (response?.IsSuccess == true)
            {
                var distributor = response.Data as Distributor;

                if (distributor.Is_Active ?? true) SetDistributor(distributor);
                else SetDistributor(null);

                // With a pump, the machine type of its last complaint is preselected when found in
                // AllMachineTypes; IndexOf gives -1 for a missing complaint or an unknown
                // category, and the picker is then left unchanged.
                if (cpid != null)
                {
                    var complaint = await DorbeLia.API.ComplaintAPI.GetLastComplaint((int)cpid);
                    var index = Array.IndexOf(AllMachineTypes, complaint?.ProductCategory);
                    if (index >= 0) MachineTypePicker.SelectedIndex = index;
                }
            }
            else SetDistributor(null);
        }

        /// <summary>
        /// Picks the centre for the map page. A pump with non-zero coordinates is used directly and
        /// marked CURRENT_LOCATION. Otherwise the order is device location, stored user
        /// coordinates, geocoded city, then DEFAULT_POSITION, each tried only while the position is
        /// still EMPTY_POSITION.
        /// </summary>
        async void NavigateToMapView()
        {
            if (this.CustomerProduct != null && this.CustomerProduct.Longitude.GetValueOrDefault() != 0 && this.CustomerProduct.Latitude.GetValueOrDefault() != 0)
            {
                SelectedPosition = new Position((double)CustomerProduct.Latitude, (double)CustomerProduct.Longitude);
                UserLocationType = LocationUtil.LOCATION_TYPE.CURRENT_LOCATION;
            }
            else
            {
                var dialog = UIUtils.ShowProgressDialog(AppStrings.Fetching_Location);

                var User = SessionManager.CurrentUser;
                var isPermissionGranted = await LocationUtil.RequestLocationPermission();
                var isGPSEnabled = LocationUtil.IsGPSEnabled();

                bool userLocationPresent = User.Latitude != null && User.Longitude != null;

                // The page gives up only when the missing permission or GPS comes with no city
                // text and no stored coordinates; for example, with GPS off but stored coordinates
                // the user location is used instead.
                if (!isPermissionGranted && string.IsNullOrEmpty(CityEntry.Text) && !userLocationPresent)
                {
                    dialog.Dispose();
                    UIUtils.ShortToast(AppStrings.DistLocError1);
                    return;
                }
                if (!isGPSEnabled && string.IsNullOrEmpty(CityEntry.Text) && !userLocationPresent)
                {
                    dialog.Dispose();
                    UIUtils.ShortToast(AppStrings.DistLocError2);
                    return;
                }

                SelectedPosition = LocationUtil.EMPTY_POSITION;

                // Both flags are already plain bools, so the non-short-circuit & gives the same
                // result as &&.
                if (isPermissionGranted & isGPSEnabled)
                {
                    UserLocationType = LocationUtil.LOCATION_TYPE.CURRENT_LOCATION;
                    SelectedPosition = await LocationUtil.GetCurrentUserLocation();
                }

                if (SelectedPosition == LocationUtil.EMPTY_POSITION & userLocationPresent)
                {
                    UserLocationType = LocationUtil.LOCATION_TYPE.USER_LOCATION;
                    SelectedPosition = new Position((double)User.Latitude, (double)User.Longitude);
                }

                if (SelectedPosition == LocationUtil.EMPTY_POSITION && !string.IsNullOrEmpty(CityEntry.Text))
                {
                    UserLocationType = LocationUtil.LOCATION_TYPE.CITY_WIDE_LOCATION;
                    SelectedPosition = await LocationUtil.GeocodeCity(CityEntry.Text);
                }

                if (SelectedPosition == LocationUtil.EMPTY_POSITION)
                {
                    UserLocationType = LocationUtil.LOCATION_TYPE.DEFAULT_LOCATION;
                    SelectedPosition = LocationUtil.DEFAULT_POSITION;
                }

                dialog?.Dispose();
            }

            // The map gets the picked machine type and the current distributor ID, and reports a
            // choice through DistributorSelected.
            var page = new ASPMapPage(SelectedPosition, UserLocationType, MachineType.AsMachineType(AllMachineTypes[MachineTypePicker.SelectedIndex]), complaint.DistributorIDId);
            page.DistributorSelected += DistributorSelected;

            await Navigation.PushAsync(page);
        }

        void EnableAddressEdit(bool enable)
        {
            CountryPicker.IsEnabled = enable;
            ContactPersonNameEntry.IsEnabled = enable;
            ContactPersonMobileEntry.IsEnabled = enable;
            AddressEntry1.IsEnabled = enable;
            AddressEntry2.IsEnabled = enable;
            CityEntry.IsEnabled = enable;
            StateEntry.IsEnabled = enable;
            PinCodeEntry.IsEnabled = enable;
        }

        /// <summary>
        /// Copies the session user's contact details into the form; the country picker is filled
        /// first so the stored country, converted to its display name, can be selected.
        /// </summary>
        void FillAddress()
        {
            ContactPersonNameEntry.Text = User.ContactName();
            AddressEntry1.Text = User.AddressLine1;
            AddressEntry2.Text = User.AddressLine2;
            CityEntry.Text = User.City;
            StateEntry.Text = User.State;
            ContactPersonMobileEntry.Text = User.MobileNumber;
            PinCodeEntry.Text = User.PinCode;
            CountryUtil.FillPicker(CountryPicker);
            CountryPicker.SelectedItem = CountryUtil.GetDisplayNameByName(User.CountryName);
        }

        void DistributorSelected(object sender, EventArgs e)
        {
            var args = e as DistributorEventArgs;
            SetDistributor(args.distributor);
        }

        /// <summary>
        /// A null distributor clears the label and both IDs, which leaves DistributorIDId null and
        /// makes OnClickSubmit refuse to send.
        /// </summary>
        void SetDistributor(Distributor d)
        {
            DistributorNameLabel.Text = d?.DisplayName;
            complaint.DistributorIDId = d?.Id;
            complaint.RSEIDId = d?.RSEIDId;
        }

        public event EventHandler ComplaintCreated;

        /// <summary>
        /// UpdateComplaint runs first so the checks and the request see the current form. The
        /// checks run in a fixed order: distributor, contact fields, then mobile number, and each
        /// failure shows an error and returns before anything is sent.
        /// </summary>
        async void OnClickSubmit(object sender, EventArgs e)
        {
            UpdateComplaint();

            var countryIndex = CountryPicker.SelectedIndex;
            var name = ContactPersonNameEntry.Text;
            var mobile = ContactPersonMobileEntry.Text;
            var address1 = AddressEntry1.Text;
            var address2 = AddressEntry2.Text;
            var city = CityEntry.Text;
            var state = StateEntry.Text;
            var pincode = PinCodeEntry.Text;

            if (this.complaint.DistributorIDId == null || this.complaint.DistributorIDId <= 0)
            {
                await UIUtils.ShowError(AppStrings.SelectDistributor);

                // Scrolls the map button into view and pulses it to 1.5 times its size and back,
                // 100 ms each way, to show where a distributor is chosen.
                await RootScrollView.ScrollToAsync(ASPMapImageButton, ScrollToPosition.Center, true);
                await ASPMapImageButton.ScaleTo(1.5, 100);
                await ASPMapImageButton.ScaleTo(1, 100);
                return;
            }

            // Ask for contact info if any field is empty and neither a country nor a pump is selected
            if (string.IsNullOrEmpty(address1) || string.IsNullOrEmpty(mobile) || string.IsNullOrEmpty(address1) || string.IsNullOrEmpty(address2) || string.IsNullOrEmpty(city) || string.IsNullOrEmpty(state) || string.IsNullOrEmpty(pincode) || string.IsNullOrEmpty(name))
            {
                if (countryIndex == -1 && !NonEditablePumpDetailPanel.IsVisible)
                {
                    await UIUtils.ShowError(AppStrings.AlertCustomerContactInfoMissing);
                    return;
                }
            }

            // Only validate mobile number against the selected country
            if (!CountryUtil.ValidateMobile(CountryName, complaint.ContactPersonMobileNumber))
            {
                await UIUtils.ShowError(AppStrings.EnterMobile);
                return;
            }

            var Config = new ProgressDialogConfig()
            {
                Title = AppStrings.CreatingComplaint,
                IsDeterministic = false,
                MaskType = MaskType.Black
            };
            var dialog = Acr.UserDialogs.UserDialogs.Instance.Progress(Config);

            var response = await ComplaintAPI.CreateComplaint(complaint, DistributorNameLabel.Text);
            // The profile location is updated only after the complaint was created and only for a
            // CURRENT_LOCATION position; the cached user and saved profile change only when that
            // second call also succeeds.
            if (response.IsSuccess && UserLocationType == LocationUtil.LOCATION_TYPE.CURRENT_LOCATION)
            {
                var user = SessionManager.CurrentUser;
                var resp = await DorbeLia.Api.CustomerAPI.UpdateLatLongIfNotAvailable(user.ID, SelectedPosition.Latitude, SelectedPosition.Longitude);
                if (resp.IsSuccess)
                {
                    user.Latitude = SelectedPosition.Latitude;
                    user.Longitude = SelectedPosition.Longitude;
                    SessionManager.SaveProfile();
                }
            }

            dialog?.Dispose();
            var message = response.Message;
            var title = response.IsSuccess ? AppStrings.Info : AppStrings.Error;

            // IsAMCActive being false or null both lead to the AMC prompt; any other case shows a
            // plain alert, falling back to the retry text or an empty string when the response has
            // no message.
            if (response.IsSuccess && SessionManager.CurrentUser.IsAMCActive != true) await OnSuccess(title, message);
            else await UIUtils.ShowAlert(title, message ?? (response.IsRetry ? AppStrings.Retry : ""));

            // The event fires before the page is popped, so listeners are notified while this page
            // is still on the stack.
            if (response.IsSuccess == true)
            {
                ComplaintCreated?.Invoke(this, EventArgs.Empty);
                await Navigation.PopAsync();
            }
        }

        /// <summary>
        /// Shows the result together with the AMC offer; choosing OK sends the "RequestAMC" message
        /// with this page as sender, and cancelling sends nothing.
        /// </summary>
        async Task OnSuccess(string title, string message)
        {
            var confirmDialog = new ConfirmConfig
            {
                Title = title,
                Message = $"{message}\n{AppStrings.AMC_Message}",
                OkText = AppStrings.Raise_AMC,
                CancelText = AppStrings.Cancel,
            };

            var result = await UserDialogs.Instance.ConfirmAsync(confirmDialog);
            if (result == true) MessagingCenter.Send(this, "RequestAMC");
        }

        /// <summary>
        /// Copies the form into the complaint. The placeholder text counts as an empty description,
        /// and a chosen request nature is prefixed, so a nature shown as "Repair" with no text
        /// gives "Repair - ".
        /// </summary>
        void UpdateComplaint()
        {
            var desc = DescriptionEntry.Text;
            if (desc == AppStrings.PlaceholderDescription) desc = "";
            if (RequestServicePicker.SelectedIndex != -1)
            {
                string reqServ = RequestNature.AsRequestNature(AllRequestNatures[RequestServicePicker.SelectedIndex]).DisplayName + " - " + desc;
                desc = reqServ;
            }

            complaint.ComplaintDescription = desc;
            complaint.ContactPersonName = ContactPersonNameEntry.Text;
            complaint.ContactPersonMobileNumber = ContactPersonMobileEntry.Text;
            complaint.AddressLine1 = AddressEntry1.Text;
            complaint.AddressLine2 = AddressEntry2.Text;
            complaint.City = CityEntry.Text;
            complaint.State = StateEntry.Text;
            complaint.Pincode = PinCodeEntry.Text;

            complaint.CurrentStatus = ComplaintStatus.Assigned.Name;
            complaint.AssignedToRole = "Distributor";
            // A null DistributorIDId turns into an empty string here.
            complaint.AssignedToId = complaint.DistributorIDId.ToString();
            complaint.Email = User.Email;
            complaint.CountryName = CountryName;

            // Coordinates precedence: the map position unless it is DEFAULT_POSITION, then the
            // pump's coordinates whenever a pump is set, even if they are null. Only when both
            // values end up null or zero are the user's stored ones used; a latitude of 0 with a
            // longitude of 5 is kept.
            double? latitude = null, longitude = null;
            if (SelectedPosition != LocationUtil.DEFAULT_POSITION)
            {
                latitude = SelectedPosition.Latitude;
                longitude = SelectedPosition.Longitude;
            }

            if (CustomerProduct != null)
            {
                complaint.CustomerAndProductIdId = CustomerProduct.Id;
                complaint.ProductIdId = CustomerProduct.ProductIdId;
                complaint.PurchasedDistributorId = CustomerProduct.PurchasedFromServicePartnerIDId;

                latitude = CustomerProduct.Latitude;
                longitude = CustomerProduct.Longitude;
            }

            if (latitude.GetValueOrDefault() == 0 && longitude.GetValueOrDefault() == 0)
            {
                latitude = SessionManager.CurrentUser.Latitude;
                longitude = SessionManager.CurrentUser.Longitude;
            }

            complaint.Latitude = latitude;
            complaint.Longitude = longitude;
            // Both pickers are set to index 0 on first appearance, so these lookups expect
            // OnAppearing to have run before submit.
            complaint.ProductCategory = MachineType.AsMachineType(AllMachineTypes[MachineTypePicker.SelectedIndex]).SPName;
            complaint.ServiceNature = DorbeLia.Api.RequestType.AsRequestType(AllRequestTypes[ServiceNaturePicker.SelectedIndex]).Name;
        }

        /// <summary>
        /// On the first appearance the pickers are filled from their lists; the machine type and
        /// service nature start on their first item and the request nature starts unselected. A
        /// pump given to the constructor is shown in the detail panel here. The button text is
        /// refreshed on every appearance.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            if (!Launched)
            {
                Launched = true;

                AllMachineTypes = MachineType.GetList();
                foreach (string item in AllMachineTypes)
                {
                    MachineTypePicker.Items.Add(item);
                }

                MachineTypePicker.SelectedIndex = 0;

                AllRequestTypes = DorbeLia.Api.RequestType.GetList();
                foreach (string item in AllRequestTypes)
                {
                    ServiceNaturePicker.Items.Add(item);
                }

                ServiceNaturePicker.SelectedIndex = 0;

                AllRequestNatures = RequestNature.GetList();
                foreach (string item in AllRequestNatures)
                {
                    RequestServicePicker.Items.Add(item);
                }

                RequestServicePicker.SelectedIndex = -1;

                if (complaint.CustomerAndProductIdId != null)
                {
                    NonEditablePumpDetailPanel.Complaint = (complaint);
                    NonEditablePumpDetailPanel.IsVisible = true;
                    await NonEditablePumpDetailPanel.InitializePumpDetailPanel();
                }
            }

            if (NonEditablePumpDetailPanel.IsVisible)
            {
                buttonProductAdd.Text = AppStrings.Modify;
            }
            else
            {
                buttonProductAdd.Text = AppStrings.Add;
            }
        }

        /// <summary>
        /// Turns the picked display name back into the country name stored in CountryName, which is
        /// used for mobile validation and copied into the complaint.
        /// </summary>
        void OnCountrySelected(object sender, EventArgs e)
        {
            if (CountryPicker.SelectedIndex < 0) return;
            CountryName = CountryUtil.GetNameByDisplayName(CountryPicker.SelectedItem.ToString());
        }

        /// <summary>
        /// Picking a request nature resets the description to its placeholder and shows the hint
        /// for that field.
        /// </summary>
        void RequestServicePicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            DescriptionEntry.Text = AppStrings.PlaceholderDescription;
            ServiceRequestHint.IsVisible = true;
        }

        void CloseInfoBox(object sender, EventArgs e)
        {
            infoBox.IsVisible = false;
        }
    }
}
