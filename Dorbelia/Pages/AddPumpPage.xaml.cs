using ExifLib;
using FFImageLoading.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Acr.UserDialogs;
using PCLStorage;
using Dorbelia.Session;
using static Dorbelia.Res.Dimen;
using Dorbelia.Api;
using Dorbelia.Model;
using Plugin.Permissions.Abstractions;
using Plugin.Permissions;
using Plugin.Media;
using DorbeLia.API;
using DorbeLia.Api;
using System.Threading.Tasks;

namespace Dorbelia.Pages
{
    public partial class AddPumpPage : ContentPage
    {
        string PictureUri; // full path where image was taken
        string CustomerId; // Customer Id

        CustomerAndProducts CustomerProduct; // represents pump information
        public string PurchasedFrom { get; set; } // represents servicepartner or distributor name
        public int DistributorId { get; set; } // represents servicepartner or distributor Id

        public DateTime DateOfPurchase { get; set; }

        string[] IdTypes;

        public string ProductCode { get; set; }

        public string DistributorName { get; set; }

        public string _model;
        public string _invoice;


        /// <summary>
        /// The Save button is enabled while either the model or the invoice number is non-empty.
        /// Both entries bind OneWayToSource, so every keystroke runs this setter and re-evaluates
        /// the button; an empty model with an invoice still enables saving.
        /// </summary>
        public string Model { get { return _model; } set { _model = value; SaveBtn.IsEnabled = value?.Length > 0 || InvoiceNo?.Length > 0; } }

        public string InvoiceNo { get { return _invoice; } set { _invoice = value; SaveBtn.IsEnabled = value?.Length > 0 || Model?.Length > 0; } }


        Action<CustomerAndProducts> onAddCustomerProduct; // Callback method called after the pump information is saved

        Model.Complaint Complaint; // gets passed from MyProductsPage

        public AddPumpPage(string customerId, Action<CustomerAndProducts> onAddCustomerProduct)
        {
            this.onAddCustomerProduct = onAddCustomerProduct;
            InitializeComponent();
            // Hidden until the user picks the entry for a partner not in the list.
            DistributorNameEntry.IsVisible = false; // in case of No requested service partner in dropdown

            BindingContext = this;

            CustomerId = customerId;

            if (Utils.UIUtils.IsTablet)
            {
                ContentView.WidthRequest = TabletContentWidth;
                ContentView.HorizontalOptions = LayoutOptions.Center;
            }


            PrimaryImageContainer.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    await OnAddPrimaryImage(); // take a geotagged picture
                })
            });

            SearchModel.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                NumberOfTapsRequired = 1,
                Command = new Command(HandleModelSearch)
            });

            SearchModelServicePartner.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                NumberOfTapsRequired = 1,
                Command = new Command(HandleModelSearchForServicePartner)
            });

            // Purchase dates in the future cannot be picked.
            PurchaseDatePicker.MaximumDate = DateTime.Today;
            InitIdTypePicker();
            PurchaseDatePicker.Date = DateTime.Now;
        }

        /// <summary>
        /// Edit constructor: runs the add-mode setup first, then fills the fields from the existing
        /// record.
        /// </summary>
        public AddPumpPage(string customerId, Action<CustomerAndProducts> onAddCustomerProduct, CustomerAndProducts customerProduct, Model.Complaint complaint) : this(customerId, onAddCustomerProduct)
        {
            this.CustomerProduct = customerProduct; // initializes editpump
            this.Complaint = complaint; // it is used to update complaint customernandproductid and productid;
            InitEditPanel(); // if its coming via editpump page
        }

        void InitEditPanel()
        {
            if (CustomerProduct != null)
            {
                Title = Translations.AppStrings.EditPump; // Edit pump
                if (CustomerProduct.ImagePath != null)
                { // if user has uploaded pumpimages we load that image, the add picture panel will
                  // get hidden
                    AddPicContainer.IsVisible = false; // hide container for add picture text
                    PrimaryImageLayout.IsVisible = true; // Show primary image holder
                    PrimaryImageHolder.Source = CustomerProduct.ImagePath; //set product image source
                }
                if (CustomerProduct.IdentificationNumber != null)
                { // identification number and its type
                    IdNumberEntry.Text = CustomerProduct.IdentificationNumber; // load id number
                    // The stored type is a request name, so each display name is converted back to
                    // find its index; FindIndex gives -1 if none matches.
                    IdTypePicker.SelectedIndex = Array.FindIndex(IdTypes, x => Api.IdentificationType.AsRequestType(x).Name.Equals(CustomerProduct.IdentificationType));
                }
                InvoiceEntry.Text = CustomerProduct.InvoiceNo ?? "";
                PurchasedFromEntry.Text = CustomerProduct.PurchasedFrom ?? "";
                DistributorId = CustomerProduct.PurchasedFromServicePartnerIDId ?? 0; // seller kept on save
                // Selecting the display name directly overrides the index set above, including
                // when no identification number is stored.
                IdTypePicker.SelectedItem = Api.IdentificationType.GetDisplayName(CustomerProduct.IdentificationType);


                if (CustomerProduct.ProductId != null)
                {
                    string pc = null; // product code
                    CustomerProduct.ProductId.TryGetValue("ProductCode", out pc).ToString(); // get productcode
                    productCode.Text = pc; // display product code
                }

                // set date of purchase
                if (CustomerProduct.DateOfPurchase == null)
                {
                    PurchaseDatePicker.Date = DateTime.Now;
                }
                else
                {
                    // The stored value is UTC, so it is converted back to local time before being
                    // shown, matching the conversion made on save.
                    PurchaseDatePicker.Date = CustomerProduct.DateOfPurchase.Value.ToLocalTime();
                }

                ModelEntry.Text = CustomerProduct.ProductName; // model name
                                                               // add back button
                ToolbarItems.Add(new ToolbarItem
                {
                    Icon = "list_select_back.png",
                    Text = "Pump list",
                    Command = new Command(() =>
                    {
                        // Opens the pump list again carrying the complaint, so another pump can be
                        // chosen for it.
                        Navigation.PushAsync(new MyPumpsPage(Complaint, true));
                    })
                });
            }
        }

        void InitIdTypePicker()
        {
            IdTypes = IdentificationType.GetList();
            foreach (var type in IdTypes)
            {
                IdTypePicker.Items.Add(type);
            }
            // A type is always selected, so SelectedIndex is valid when saving.
            IdTypePicker.SelectedIndex = 0; // select the first type
        }

        void HandleModelSearch()
        {
            Navigation.PushAsync(new ModelSelectionPage(OnSelectionModel, ModelEntry.Text));
        }



        void HandleModelSearchForServicePartner()
        {

            // search for distributor or service partner
            Navigation.PushAsync(new DistributorListPage(OnSelectionServicePartnerName));
        }

        // model info selection callback method
        public void OnSelectionModel(string modelName, string productId, string title, string id)
        {
            ModelEntry.Text = title; // set title in model field
            // The product code goes into the hidden label, which is what the save lookup reads.
            productCode.Text = productId; // set product id
            ProductCode = productId; // save product id
            DescEntry.Text = productId; // save product id
            DescEntry.IsVisible = true; // show descentry field
            DescEntry.IsEnabled = false; // disable editing for model fields
        }

        // callback when user has selected a distributor or service partner, if its no requested service partner , the user supplies 
        // the distributor or service partner name manually
        public void OnSelectionServicePartnerName(SeletableDistributorItem distributor)
        {
            PurchasedFromEntry.Text = distributor.Name; // disitrbutor or service partner
            DistributorId = distributor.Id; // distributor id selected
            // An id of -1 is the entry for a service partner not in the list, whose name the user
            // types in; any positive id is a known partner.
            if (DistributorId == -1)
            {
                DistributorNameEntry.IsVisible = true; // if user select requested service partner , they have to supply the name manually
            }

            if (DistributorId > 0) // a known distributor or service partner was selected
                DistributorNameEntry.IsVisible = false; // hide distributor name entry
        }

        async Task OpenCamera(double? latitude, double? longitude)
        {
            try
            {
                // The provider stamps the given latitude and longitude into the picture; a null
                // result means no picture was taken, and the page stays unchanged.
                var result = await DependencyService.Get<ICameraProvider>().TakePictureAsync(latitude, longitude); // take picture tagged with lat,lng
                if (result != null)
                { // image not null
                    PrimaryImageLayout.IsVisible = true;
                    AddPicContainer.IsVisible = false;
                    PrimaryImageHolder.Source = result.Image; // set image source from camera
                    // PictureUri being set is what makes OnClickSave upload the photo.
                    PictureUri = result.FileUri; // file path of image
                }
            }
            catch (Exception ex)
            {
                Utils.UIUtils.ShortToast(Translations.AppStrings.Error_geotag_picture);
            }
        }

        async void OnClickSave(object sender, EventArgs e)
        {


            // purchased from is required when identifying by warranty card
            if (string.IsNullOrEmpty(PurchasedFromEntry.Text))
            {
                if (IdTypePicker.SelectedItem.Equals(IdentificationType.IdentificationTypeWarrantyCardNo.DisplayName))
                {
                    await ShowErrorDialog(Translations.AppStrings.Message_purchasedFrom);
                    return;
                }
            }
            else if (PurchasedFrom.Contains("Unknown"))
            {
                PurchasedFrom = DistributorNameEntry.Text;
            }


            // show progress dialog
            IProgressDialog dialog = CommonUtils.GetDialog(Translations.AppStrings.Loading);

            int? productId = null;
            string pumpTitle = null;
            // if model info is supplied include that into customernandproducts model
            if (!string.IsNullOrEmpty(ModelEntry.Text))
            {
                // The product is looked up by the code held in the label, not by the model text;
                // the label is filled either from an existing record or by OnSelectionModel.
                var response = await Api.ProductsApi.GetProduct(productCode.Text);
                if (response.IsSuccess)
                {
                    var ps = response.Data as List<Product>; // get product 
                    if (ps == null || ps.Count == 0)
                    {
                        await ShowErrorDialog(Translations.AppStrings.FillValidModel, dialog); // if no products are found , return add pump page
                        return;
                    }

                    // use the first product found

                    productId = ps.First().Id;
                    pumpTitle = ps.First().Title;

                }
                else
                {
                    await ShowErrorDialog(Translations.AppStrings.Server_Error, dialog);
                    return;
                }
            }

            //initializes customernproducts model
            CustomerAndProducts cp = CustomerProduct == null ? new CustomerAndProducts() : CustomerProduct;
            // int.Parse throws on a non-numeric customer id; nothing here catches it, and inside
            // an async void handler the exception is not returned to any caller.
            cp.CustomerIdId = int.Parse(CustomerId);
            // DateOfPurchase is bound TwoWay to the date picker, which yields a local date at
            // midnight; converting to UTC can move the stored value to the previous or next
            // calendar day, e.g. midnight in UTC+2 becomes 22:00 the day before.
            cp.DateOfPurchase = DateOfPurchase.ToUniversalTime(); // universal time is saved in database

            cp.PurchasedFrom = PurchasedFrom;
            cp.InvoiceNo = InvoiceNo;
            cp.IdentificationNumber = IdNumberEntry.Text;
            // IdTypes and the picker items are filled in the same order by InitIdTypePicker, so
            // the selected index maps straight back to the stored type. Changing the picker items
            // without changing IdTypes would save the wrong identification type.
            cp.IdentificationType = IdentificationType.AsRequestType(IdTypes[IdTypePicker.SelectedIndex]).Name;
            cp.PurchasedFromServicePartnerIDId = DistributorId;


            // use title product code if user has search and found the wanted pump
            if (productId != null)
            {
                cp.ProductIdId = productId;
                cp.ProductStatID = productId;
                cp.ProductName = pumpTitle;

                // Detect duplicate pump error here before proceeding
                // 1. we fetch list of customernproducts from server based on customer id and product id
                // 2. if its editpump panel we remove the customeranproducts previous set of information

                var duplicateCheckResult = await ProductsApi.GetCustomerAndProducts(cp.CustomerIdId.GetValueOrDefault(), cp.ProductIdId.GetValueOrDefault());
                // If the duplicate check cannot be fetched the save stops instead of risking a
                // duplicate.
                if (duplicateCheckResult.IsSuccess)
                {
                    var list = duplicateCheckResult.Data as List<CustomerAndProducts>;
                    if (list != null && list.Count > 0)
                    {

                        // when in editPanel duplicate check based on identification number ignores current customernproducts record
                        if (CustomerProduct != null)
                        {
                            // In edit mode the record being edited is dropped from the list first;
                            // otherwise it would always match itself and every edit would report a
                            // duplicate pump.
                            list.RemoveAll(p => p.Id == CustomerProduct.Id);
                        }

                        // show user must provide idnumber warning , if the same model is already registered
                        if (list.Count > 0 && string.IsNullOrEmpty(cp.IdentificationNumber))
                        {
                            await ShowErrorDialog(Translations.AppStrings.AddIdNumber, dialog);
                            return;
                        }

                        // find a model whose id number and identification type matches the existing one, show error
                        var result = list.Where(s => s.IdentificationNumber != null && s.IdentificationNumber.Equals(cp.IdentificationNumber) &&
                                s.IdentificationType != null && s.IdentificationType.Equals(cp.IdentificationType));

                        if (result != null && result.FirstOrDefault() != null)
                        {
                            await ShowErrorDialog(Translations.AppStrings.DuplicatePumpEntry, dialog); // id number entry cannot be same
                            return;
                        }

                    }
                }
                else
                {
                    await ShowErrorDialog(Translations.AppStrings.Server_Error, dialog); // error fetching list
                    return;
                }
            }
            // upload primary image if exists
            if (PictureUri != null)
            {
                if (await UploadImage(dialog, cp) == false)
                {
                    return; // server error
                }
            }
            //add customernproducts
            await AddCustomerProduct(dialog, cp);
        }

        async Task AddCustomerProduct(IProgressDialog dialog, CustomerAndProducts cp)
        {
            WebResponse response = null;
            if (CustomerProduct != null)
            {
                response = await ProductsApi.UpdateModelInfo(cp); // update pump info
            }
            else
            {
                response = await ProductsApi.AddCustomerAndProducts(cp); // add new pump
            }
            if (response != null && response.IsSuccess)
            {

                // When the page was opened from a complaint, the complaint is pointed at this
                // customer product and product after a successful save; the result of that update
                // is not checked.
                if (Complaint != null)
                {
                    await ComplaintAPI.UpdateComplaint(new Model.Complaint { Id = Complaint.Id, CustomerAndProductIdId = cp.Id, ProductIdId = cp.ProductIdId }); // update complaint customernandproductid and productid
                }

                // The callback always gets null rather than the saved record, so callers can only
                // use it as a signal to refresh.
                onAddCustomerProduct(null);
                await AddCustomerLatLong(cp);
                dialog.Dispose();
                // show alert box of "success" message
                if (CustomerProduct != null)
                {
                    await Utils.UIUtils.ShowInfo(Translations.AppStrings.UpdateSuccess);
                }
                else
                {
                    await Utils.UIUtils.ShowInfo(Translations.AppStrings.PumpSucess);
                }
                await Navigation.PopAsync(); // close addpump page
            }
            else
            {
                await ShowErrorDialog(Translations.AppStrings.Server_Error, dialog);
            }

        }

        // add camera location to customer profile
        async Task AddCustomerLatLong(CustomerAndProducts cp)
        {
            // Returns only when both coordinates are missing; if just one is present the other is
            // sent as 0 through GetValueOrDefault.
            if (!cp.Latitude.HasValue && !cp.Longitude.HasValue)
            {
                return;
            }
            var response = await CustomerAPI.UpdateLatLongIfNotAvailable(CustomerId, cp.Latitude.GetValueOrDefault(), cp.Longitude.GetValueOrDefault());
            if (!response.IsSuccess || response.Data == null)
            {
                return;
            }
            // update current user session 
            var user = SessionManager.CurrentUser;
            // The session copy is updated only when the page is editing the signed-in user's own
            // customer record.
            if (user.ID.Equals(CustomerId)) // if the current user is the customer
            {
                user.Latitude = cp.Latitude.GetValueOrDefault();
                user.Longitude = cp.Longitude.GetValueOrDefault();
                SessionManager.SaveProfile();
            }

        }

        async Task<bool> UploadImage(IProgressDialog dialog, CustomerAndProducts cp)
        {


            IFile file = null; // ifile reference
            // On UWP the picture path is a full file path; on Android and iOS it is resolved
            // inside local storage.
            if (Device.RuntimePlatform == "UWP")
            {
                file = await FileSystem.Current.GetFileFromPathAsync(PictureUri); // get file reference
            }
            else
            {
                file = await FileSystem.Current.LocalStorage.GetFileAsync(PictureUri); // android,ios
            }

            using (System.IO.Stream fileStream = await file.OpenAsync(FileAccess.Read)) // gets stream from image
            {
                // The GPS tags are read from the photo file itself, not from the position fetched
                // before opening the camera, so the saved coordinates are the ones embedded in the
                // image.
                JpegInfo tagsFromJpegFile = ExifReader.ReadJpeg(fileStream); // exif jpg library

                var photoLatitude = Utils.LocationUtil.GetLatitude(tagsFromJpegFile.GpsLatitude, tagsFromJpegFile.GpsLatitudeRef); // get lat from image
                var photoLongitude = Utils.LocationUtil.GetLongitude(tagsFromJpegFile.GpsLongitude, tagsFromJpegFile.GpsLongitudeRef); // get lng from image


                // The same stream is passed to the upload after ExifReader has read from it; its
                // position is not reset here.
                var response = await ProductsApi.UploadProductImage(fileStream, PictureUri); // upload image
                if (response.IsSuccess)
                {
                    cp.ImagePath = response.Data as string; // save image path
                    // Latitude and longitude are set only after a successful upload, so
                    // AddCustomerLatLong has something to send only when a new photo was uploaded.
                    cp.Latitude = photoLatitude; // save in database
                    cp.Longitude = photoLongitude; // save it database
                    return true;
                }
                else
                {
                    await ShowErrorDialog(Translations.AppStrings.Server_Error, dialog); // error uploading image
                }

            }
            // False means the upload failed and the error was already shown, so the save stops.
            return false;
        }

        /** include geo coordinates to image for image verification **/
        async Task OnAddPrimaryImage()
        {

            // show progress dialog (firing location services, if successful open the camera)
            var config = new ProgressDialogConfig()
            {
                Title = Translations.AppStrings.Fetching_Location,
                IsDeterministic = false,
                MaskType = MaskType.None
            };
            IProgressDialog dialog = UserDialogs.Instance.Progress(config);
            // Storage permission is checked before location; on refusal the location-services
            // message for the running platform is shown.
            if (!await CommonUtils.RequestFilePermission())
            {
                dialog.Dispose();
                if (Device.RuntimePlatform == "Android")
                {
                    await ShowErrorDialog(Translations.AppStrings.AlertLocationServicesAndroid, dialog);
                }
                if (Device.RuntimePlatform == "iOS")
                {
                    await ShowErrorDialog(Translations.AppStrings.AlertLocationServicesiOS, dialog);
                }
                if (Device.RuntimePlatform == "UWP")
                {
                    await ShowErrorDialog(Translations.AppStrings.AlertLocationServicesUWP, dialog);
                }

                return;
            }

            if (await Utils.LocationUtil.RequestLocationPermission())
            {

                if (!Utils.LocationUtil.IsGPSEnabled())
                {
                    if (Device.RuntimePlatform == "Android")
                    {
                        await ShowErrorDialog(Translations.AppStrings.AlertLocationServicesAndroid, dialog);
                    }
                    if (Device.RuntimePlatform == "iOS")
                    {
                        await ShowErrorDialog(Translations.AppStrings.AlertLocationServicesiOS, dialog);
                    }
                    if (Device.RuntimePlatform == "UWP")
                    {
                        await ShowErrorDialog(Translations.AppStrings.AlertLocationServicesUWP, dialog);
                    }
                    return;
                }




                var position = await Utils.LocationUtil.GetCurrentUserLocation(); // get current user location
                // EMPTY_POSITION is the value returned when no location could be obtained; the
                // camera is never opened without a position.
                if (position.Equals(Utils.LocationUtil.EMPTY_POSITION))
                {
                    await ShowErrorDialog(Translations.AppStrings.CameraLocation, dialog); // show error message
                    return;
                }

                double? latitude = position.Latitude;
                double? longitude = position.Longitude;

                if (latitude == null || longitude == null)
                {
                    await ShowErrorDialog(Translations.AppStrings.CameraLocation, dialog);// show error message
                    return;
                }

                // Camera permission is requested only when not already granted, and the result of
                // the request replaces the checked status.
                var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Camera);
                if (status != PermissionStatus.Granted)
                {
                    var results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Camera });
                    status = results[Permission.Camera];
                }

                if (status != PermissionStatus.Granted)
                {

                    await ShowErrorDialog(Translations.AppStrings.NoCameraPerm, dialog);
                    return;
                }

                await CrossMedia.Current.Initialize();

                if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
                {
                    await ShowErrorDialog(Translations.AppStrings.NoCameraAvailable, dialog);
                    return;
                }
                // The progress dialog is closed before the camera opens so it does not sit over
                // the camera screen.
                dialog.Dispose();
                await OpenCamera(latitude, longitude);

            }
            else
            {
                if (Device.RuntimePlatform == "Android")
                {
                    await ShowErrorDialog(Translations.AppStrings.AlertLocationServicesAndroid, dialog);

                }
                if (Device.RuntimePlatform == "iOS")
                {
                    await ShowErrorDialog(Translations.AppStrings.AlertLocationServicesiOS, dialog);
                }
                if (Device.RuntimePlatform == "UWP")
                {
                    await ShowErrorDialog(Translations.AppStrings.AlertLocationServicesUWP, dialog);

                }
            }

        }

        /// <summary>
        /// Disposing the progress dialog first keeps it from covering the error message; dialog is
        /// optional for callers that have none open.
        /// </summary>
        async Task ShowErrorDialog(string message, IProgressDialog dialog = null)
        {
            if (dialog != null)
            {
                dialog.Dispose();
            }
            await Utils.UIUtils.ShowError(message); // show error message
        }


    }

}
