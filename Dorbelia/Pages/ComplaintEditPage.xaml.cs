/*
 * Lets a user edit an existing complaint's request type, usage type and assigned distributor, then
 * sends only the changed fields to the server. The constructor starts loading the current
 * distributor and the customer product, and fills both pickers. Picker changes go through the
 * NewRequestType and NewUsageType setters, which turn the submit button on or off. When the new
 * usage type is outside the assigned distributor's expertise, the user must pick a new distributor
 * from a map page before submitting. On a successful submit, a timeline entry is logged for each
 * change and the page is closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FFImageLoading.Forms;
using Dorbelia.Api;
using Dorbelia.Model;
using Dorbelia.Session;
using Dorbelia.Translations;
using Dorbelia.Utils;
using DorbeLia.Api;
using DorbeLia.API;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;

namespace Dorbelia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ComplaintEditPage : ContentPage
    {
        private Complaint Complaint;
        private bool CanEditUsageType;
        private CustomerAndProducts CustomerProduct;
        /// <summary>
        /// Request type and usage type as they were when the page opened; every change check
        /// compares against these.
        /// </summary>
        private string OldRequestType;
        private string OldUsageType;

        /// <summary>
        /// Distributor assigned before the first change made on this page; it stays null until
        /// SelectedDistributor is set a second time, and submit compares its Id with the current
        /// selection to detect reassignment.
        /// </summary>
        private Distributor RecentDistributor;
        /// <summary>
        /// True while the chosen usage type is outside the selected distributor's expertise; submit
        /// stays off until a new distributor is selected.
        /// </summary>
        private bool NeedDistributorChange;

        /// <summary>
        /// Picker item lists; a picker's SelectedIndex indexes these arrays, so they must stay in
        /// the same order as the picker items.
        /// </summary>
        private string[] AllMachineTypes;
        private string[] AllRequestTypes;
        /// <summary>
        /// Map centre and its source kind, passed to the map page when choosing a distributor.
        /// </summary>
        private Position SelectedPosition;
        private LocationUtil.LOCATION_TYPE UserLocationType;

        private string newRequestType;

        public string NewRequestType
        {
            get { return newRequestType; }
            set
            {
                newRequestType = value;
                // Submit is allowed only if the request type differs from the original and no
                // distributor change is pending.
                CanSubmit = !OldRequestType.Equals(value) && !NeedDistributorChange;
            }
        }

        private string newUsageType;

        public string NewUsageType
        {
            get { return newUsageType; }
            set
            {
                newUsageType = value;
                // A usage type the current distributor supports can be submitted directly;
                // otherwise the distributor panel switches to choose mode and submit is blocked
                // until a new distributor is picked.
                if (!OldUsageType.Equals(value))
                {
                    if (SelectedDistributor != null && SelectedDistributor.Expertise.Contains(value))
                    {
                        CanSubmit = true;
                    }
                    else
                    {
                        EnableDistributorModification(true);
                        NeedDistributorChange = true;
                        CanSubmit = false;
                    }
                }
                else
                {
                    // Reverting to the original usage type restores the original distributor.
                    // Assigning through the setter leaves RecentDistributor as is because it is
                    // not null, so it must be cleared afterwards.
                    if (RecentDistributor != null)
                    {
                        SelectedDistributor = RecentDistributor;
                        RecentDistributor = null;
                    }
                    LoadDistributorInfo(RecentDistributor ?? SelectedDistributor);
                    EnableDistributorModification(false);
                    NeedDistributorChange = false;
                    // With the usage type back to the original, only a request type change can
                    // enable submit.
                    CanSubmit = !OldRequestType.Equals(NewRequestType);
                }
            }
        }

        private Distributor selectedDistributor;

        public Distributor SelectedDistributor
        {
            get { return selectedDistributor; }

            set
            {
                // The first assignment, from FetchDistributor, finds both values null, so
                // RecentDistributor stays null. The next assignment, from the map page, stores the
                // fetched distributor here as the original.
                if (RecentDistributor == null)
                {
                    RecentDistributor = SelectedDistributor;
                }
                selectedDistributor = value;
                DistributorInfoLayout.IsVisible = true;
                DetailPanelHeader.Text = AppStrings.ServicePartnerDetails;
                LoadDistributorInfo(value);
                // Picking a distributor resolves a pending usage-type conflict, so submit becomes
                // available.
                if (NeedDistributorChange)
                {
                    CanSubmit = true;
                    NeedDistributorChange = false;
                }
            }
        }

        private bool canSubmit;

        public bool CanSubmit
        {
            get { return canSubmit; }
            set
            {
                // Keeps the button state in step with the flag so every setter that changes
                // CanSubmit also updates the UI.
                SubmitButton.IsEnabled = value;
                canSubmit = value;
            }
        }

        public ComplaintEditPage(Complaint complaint, bool canEditUsageType)
        {
            // FetchDetails is not awaited, so LoadPickers runs while the distributor and product
            // requests are still pending.
            InitializeComponent();
            Complaint = complaint;
            CanEditUsageType = canEditUsageType;

            Title = complaint.ComplaintID;
            OldRequestType = complaint.ServiceNature;
            OldUsageType = complaint.ProductCategory;

            FetchDetails();
            LoadPickers();

        }

        /// <summary>
        /// Submits the modified complaint details
        /// </summary>
        private async void OnSubmitClicked(object sender, EventArgs e)
        {
            var dialog = UIUtils.ShowProgressDialog(AppStrings.Loading);
            // Only changed values go into the field map. The picker's selected entry is converted
            // to the stored name form (Name / SPName) before it is sent.
            var fields = new Dictionary<string, string>();
            if (!OldRequestType.Equals(NewRequestType))
            {
                fields.Add("ServiceNature", RequestType.AsRequestType(AllRequestTypes[RequestTypePicker.SelectedIndex]).Name);
            }

            if (!OldUsageType.Equals(NewUsageType))
            {
                fields.Add("ProductCategory", MachineType.AsMachineType(AllMachineTypes[UsageTypePicker.SelectedIndex]).SPName);
            }
            // Reassignment sets the distributor as both the distributor and the assignee, sets the
            // role, and clears the service engineer by sending null for ServiceEngineerIdId.
            if (RecentDistributor != null && RecentDistributor.Id != SelectedDistributor.Id)
            {
                fields.Add("DistributorIDId", SelectedDistributor.Id.ToString());
                fields.Add("AssignedToId", SelectedDistributor.Id.ToString());
                fields.Add("AssignedToRole", "Distributor");
                fields.Add("ServiceEngineerIdId", null);
            }

            // Audit data for the update: the current user's ID, the UTC time and the current role.
            dynamic time = new
            {
                UpdatedPersonID = SessionManager.CurrentUser.ID,
                UpdatedDate = DateTime.UtcNow,
                UpdatedBy = UserRoles.MyRole()
            };
            WebResponse complaintResponse = await ComplaintAPI.EditComplaintDetails(Complaint.Id, time, fields);

            // Timeline entries are written only after the server accepts the edit. On failure the
            // page stays open so the user can retry.
            if (complaintResponse.IsSuccess)
            {
                LogUpdates();
                await Navigation.PopAsync();
            }
            else
            {
                UIUtils.ShortToast(AppStrings.Error);
            }
            dialog?.Dispose();
        }

        /// <summary>
        /// Logs updates made to timeline
        /// </summary>
        private void LogUpdates()
        {
            // Each remark is formatted with the new display name first and the old display name
            // second. The same change tests as OnSubmitClicked are used, so the logged changes
            // match the submitted ones.
            if (!OldRequestType.Equals(NewRequestType))
            {
                string remarks = string.Format(
                     AppStrings.RequestTypeRemarks,
                        RequestType.AsRequestType(AllRequestTypes[RequestTypePicker.SelectedIndex]).DisplayName,
                        RequestType.GetDisplayName(OldRequestType));
                TimeLineAPI.LogComplaintUpdated(Complaint, "UpdatedRequestType", remarks);
            }

            if (!OldUsageType.Equals(NewUsageType))
            {
                string remarks = string.Format(
                    AppStrings.UsageTypeRemarks,
                     MachineType.AsMachineType(AllMachineTypes[UsageTypePicker.SelectedIndex]).DisplayName,
                        MachineType.GetDisplayName(OldUsageType));
                TimeLineAPI.LogComplaintUpdated(Complaint, "UpdatedUsageType", remarks);
            }

            // A distributor change is logged as a reassignment, using the complaint's previous
            // status and the new distributor's name.
            if (RecentDistributor != null && RecentDistributor.Id != SelectedDistributor.Id)
            {
                TimeLineAPI.LogReassignForExpertise(Complaint.Id, Complaint.OldStatus, SelectedDistributor.DistributorName);
            }
        }

        /// <summary>
        /// Runs the two requests one after the other behind a single progress dialog, and closes
        /// the dialog when both finish.
        /// </summary>
        private async void FetchDetails()
        {
            var dialog = UIUtils.ShowProgressDialog(AppStrings.Loading);
            await FetchDistributor();
            await FetchCustomerProduct();
            dialog?.Dispose();
        }

        private async System.Threading.Tasks.Task FetchDistributor()
        {
            // Uses the first distributor in the response. An empty list or a failed response
            // leaves SelectedDistributor null, and NewUsageType then treats any changed usage type
            // as needing a new distributor.
            WebResponse distributorResponse = await DistributorAPI.GetDistributor(Complaint.DistributorID.Id);

            if (distributorResponse.IsSuccess && distributorResponse.Data != null)
            {
                List<Model.Distributor> distributorList = (List<Model.Distributor>)distributorResponse.Data;
                if (distributorList.Count > 0)
                {
                    SelectedDistributor = distributorList.FirstOrDefault();
                    LoadDistributorInfo(SelectedDistributor);
                }
            }
        }

        private async System.Threading.Tasks.Task FetchCustomerProduct()
        {
            // The customer product is fetched only when the complaint references one; it supplies
            // coordinates for the map in OnModifyClicked.
            if (Complaint.CustomerAndProductIdId.HasValue)
            {
                WebResponse customerProductQueryResponse = await ProductsApi.GetCustomerAndProducts(Complaint.CustomerAndProductIdId.GetValueOrDefault());
                if (customerProductQueryResponse.IsSuccess && customerProductQueryResponse.Data != null)
                {
                    List<CustomerAndProducts> customerProductList = (List<CustomerAndProducts>)customerProductQueryResponse.Data;
                    if (customerProductList.Count > 0)
                    {
                        CustomerProduct = customerProductList.FirstOrDefault();
                    }
                }
            }
        }

        /// <summary>
        /// Load handle the pickers with request and usage type
        /// </summary>
        private void LoadPickers()
        {
            // Both pickers are preselected with the display name of the complaint's stored value,
            // so the items must be added before SelectedItem is set.
            AllMachineTypes = MachineType.GetList();
                foreach (var type in AllMachineTypes)
                {
                    UsageTypePicker.Items.Add(type);
                }
                UsageTypePicker.SelectedItem = MachineType.GetDisplayName(Complaint.ProductCategory);
                // Usage type is editable only for the four listed roles, and only while the
                // complaint is Assigned or the caller passed canEditUsageType.
                UsageTypePicker.IsEnabled = (UserRoles.MyRole().Equals("Regional Service Manager") || UserRoles.MyRole().Equals("Regional Service Engineer") ||
                                            UserRoles.MyRole().Equals("Management") || UserRoles.MyRole().Equals("Team Support") )
                                            && (Complaint.CurrentStatus.Equals(ComplaintStatus.Assigned.Name) || CanEditUsageType);

            AllRequestTypes = RequestType.GetList();
            foreach (var type in AllRequestTypes)
            {
                RequestTypePicker.Items.Add(type);
            }
            RequestTypePicker.SelectedItem = RequestType.GetDisplayName(Complaint.ServiceNature);
            // Request type is editable for any role except Customer, and only while the complaint
            // is Assigned and has no FOC status.
            RequestTypePicker.IsEnabled = !UserRoles.MyRole().Equals("Customer") && Complaint.CurrentStatus.Equals(ComplaintStatus.Assigned.Name)
                                            && Complaint.FOCStatus == null;
        }

        private void LoadDistributorInfo(Model.Distributor distributor)
        {
            // A null distributor leaves the current panel contents unchanged.
            if (distributor == null) return;
            ContactPersonName.Text = distributor.ContactPersonFirstName + " " +
                            distributor.ContactPersonLastName;
            DistributorNameLabel.Text = distributor.ContactNumber + " - " + distributor.DistributorName;
            string expertise = string.Empty;
            // Joins expertise areas with commas, e.g. ["A", "B"] gives "A, B", and shows the
            // result in the label beneath the name.
            foreach (string area in distributor.Expertise)
            {
                expertise = string.IsNullOrEmpty(expertise) ? area : expertise + ", " + area;
            }
            DistributorMobileLabel.Text = expertise;
            SetProfilePicutre(distributor.ProfilePicture);
        }

        private void SetProfilePicutre(string profilePicture)
        {
            // A null picture path falls back to the bundled avatar, which is also shown if loading
            // fails.
            CachedImage userImage = new CachedImage
            {
                HeightRequest = 64,
                WidthRequest = 64,
                Source = profilePicture ?? "avatar_asp.png",
                VerticalOptions = LayoutOptions.Center,
                ErrorPlaceholder = "avatar_asp.png",
            };

            // Both outcomes hide the loading indicator, and they do it on the main thread because
            // image events may arrive on another thread.
            userImage.Success += (object sender, FFImageLoading.Forms.CachedImageEvents.SuccessEventArgs e) =>
            {
                Device.BeginInvokeOnMainThread(() => { LoadingIndicator.IsVisible = false; });
            };

            userImage.Error += (object sender, FFImageLoading.Forms.CachedImageEvents.ErrorEventArgs e) =>
            {
                Device.BeginInvokeOnMainThread(() => { LoadingIndicator.IsVisible = false; });
            };

            // Replaces the first child of the image layout, so that layout must already contain at
            // least one child.
            DistributorImageLayout.Children[0] = userImage;
        }

        /// <summary>
        /// When Usage type of the Machine Type changed
        /// </summary>
        private void OnUsageTypeChanged(object sender, EventArgs e)
        {
            // Converts the picker's display entry to its stored SPName so it can be compared with
            // OldUsageType.
            NewUsageType = MachineType.AsMachineType(AllMachineTypes[UsageTypePicker.SelectedIndex]).SPName;
        }

        /// <summary>
        /// Enable distributor modification if any modifications
        /// </summary>
        private void EnableDistributorModification(bool isEnable)
        {
            // True enables the modify button and hides the current distributor details behind a
            // prompt to choose one; false does the reverse.
            ModifyButton.IsEnabled = isEnable;
            DistributorInfoLayout.IsVisible = !isEnable;
            DetailPanelHeader.Text = isEnable ? AppStrings.SPChooseMessage : AppStrings.ServicePartnerDetails;
        }

        /// <summary>
        /// When Request Type of the Complaint changed
        /// </summary>
        private void OnRequestTypeChanged(object sender, EventArgs e)
        {
            // Stores the stored Name form, matching how OldRequestType is kept.
            NewRequestType = RequestType.AsRequestType(AllRequestTypes[RequestTypePicker.SelectedIndex]).Name;
        }

        /// <summary>
        /// When Modify Button is clicked
        /// </summary>   
        private async void OnModifyClicked(object sender, EventArgs e)
        {
            // The customer product's coordinates are used only if both are non-zero; a missing
            // value counts as zero, so e.g. latitude 12.9 with no longitude falls back to
            // SetUserLocationAndType.
            if (CustomerProduct != null && CustomerProduct.Longitude.GetValueOrDefault() != 0 && CustomerProduct.Latitude.GetValueOrDefault() != 0)
            {
                SelectedPosition = new Position((double)CustomerProduct.Latitude, (double)CustomerProduct.Longitude);
                UserLocationType = LocationUtil.LOCATION_TYPE.CURRENT_LOCATION;
            }
            else
            {
                await SetUserLocationAndType();
            }

            // The map page receives the currently selected usage type so it can search by that
            // machine type. Its DistributorSelected event feeds back into SelectedDistributor.
            ASPMapPage mapPage = new ASPMapPage(SelectedPosition, UserLocationType, MachineType.AsMachineType(AllMachineTypes[UsageTypePicker.SelectedIndex]));
            mapPage.DistributorSelected += OnDistributorSelected;
            await Navigation.PushAsync(mapPage);
        }
        private async System.Threading.Tasks.Task SetUserLocationAndType()
        {
            var dialog = UIUtils.ShowProgressDialog(AppStrings.Fetching_Location);
            var user = SessionManager.CurrentUser;
            var permission = await LocationUtil.RequestLocationPermission();
            var gpsEnabled = LocationUtil.IsGPSEnabled();
            var locationUpdated = user.Latitude != null && user.Longitude != null;
            // Stops with a toast when location permission is denied, or GPS is off, and neither
            // the customer's city nor the user's stored coordinates are available.
            if (!permission && string.IsNullOrEmpty(Complaint.CustomerId.City) && !locationUpdated)
            {
                dialog.Dispose();
                UIUtils.ShortToast(AppStrings.DistLocError1);
                return;
            }
            else if (!gpsEnabled && string.IsNullOrEmpty(Complaint.CustomerId.City) && !locationUpdated)
            {
                dialog.Dispose();
                UIUtils.ShortToast(AppStrings.DistLocError2);
                return;
            }
            else
            {
                // EMPTY_POSITION marks "not yet found": each later step runs only while the
                // position still equals it.
                SelectedPosition = LocationUtil.EMPTY_POSITION;
            }
            // Sources are tried in this order: device GPS, the user's stored coordinates, the
            // geocoded customer city, then a default position. For example, with permission
            // granted but GPS off and stored coordinates present, the result is USER_LOCATION.
            if (permission && gpsEnabled)
            {
                UserLocationType = LocationUtil.LOCATION_TYPE.CURRENT_LOCATION;
                SelectedPosition = await LocationUtil.GetCurrentUserLocation();
            }
            if (SelectedPosition == LocationUtil.EMPTY_POSITION && locationUpdated)
            {
                UserLocationType = LocationUtil.LOCATION_TYPE.USER_LOCATION;
                SelectedPosition = new Position((double)user.Latitude, (double)user.Longitude);
            }
            if (SelectedPosition == LocationUtil.EMPTY_POSITION && !string.IsNullOrEmpty(Complaint.CustomerId.City))
            {
                UserLocationType = LocationUtil.LOCATION_TYPE.CITY_WIDE_LOCATION;
                SelectedPosition = await LocationUtil.GeocodeCity(Complaint.CustomerId.City);
            }
            if (SelectedPosition == LocationUtil.EMPTY_POSITION)
            {
                UserLocationType = LocationUtil.LOCATION_TYPE.DEFAULT_LOCATION;
                SelectedPosition = LocationUtil.DEFAULT_POSITION;
            }
            dialog?.Dispose();
        }
        private void OnDistributorSelected(object sender, EventArgs e)
        {
            // The map page is expected to raise DistributorSelected with DistributorEventArgs; the
            // cast throws for any other argument type.
            DistributorEventArgs args = (DistributorEventArgs)e;
            // Assigning through the setter records the original distributor, refreshes the panel
            // and clears a pending usage-type conflict.
            SelectedDistributor = args.distributor;
        }

    }
}
