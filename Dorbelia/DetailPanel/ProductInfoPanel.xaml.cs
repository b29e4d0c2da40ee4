/*
 * Shows the product linked to a complaint: it loads the record by the complaint's
 * customer-and-product id and fills the image and the name, identification number, identification
 * type and product code labels. Loading runs again when a "PumpSelected" message from MyPumpsPage
 * arrives or when the edit page's save callback fires, so Complaint must be set before either
 * happens. The loaded product is kept in a field that the edit tap and VerifyPumpDetails both
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.DetailPanel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProductInfoPanel : ContentView
    {
        /// <summary>
        /// Receives the image path and true; it is read only at load time, so it must be set before
        /// loading for the image tap to be wired.
        /// </summary>
        public Action<string, bool> OnTapAttachment { get; set; }
        public Model.Complaint Complaint { get; set; }
        /// <summary>
        /// Stays null until a load returns at least one record, and is never reset, so a later
        /// failed load keeps the previous product.
        /// </summary>
        Api.CustomerAndProducts product;
        public ProductInfoPanel()
        {
            InitializeComponent();
            AddProductImageListener();

            // subscribe to add pump event
            MessagingCenter.Subscribe<Pages.MyPumpsPage, int>(this, "PumpSelected",
                async (s, a) =>
                {
                    // The message payload is the chosen id, which overwrites the complaint's id
                    // before reloading.
                    Complaint.CustomerAndProductIdId = a;
                    await InitializePumpDetailPanel();
                }, null);
        }

        private void AddProductImageListener()
        {
            // Success and error both hide the spinner, so the tap check in the image command
            // passes whether or not the image loaded.
            ProductImage.Success += (sender, e) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    CellLoadingIndicator.IsVisible = false;
                });
            };
            ProductImage.Error += (sender, e) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    CellLoadingIndicator.IsVisible = false;
                });
            };
        }

        public async System.Threading.Tasks.Task InitializePumpDetailPanel()
        {
            var status = Complaint.CurrentStatus;
            // Shown only to non-customers while the status is neither Resolved nor Closed; for
            // example, a staff user on a Closed complaint gets no Edit button.
            EditButton.IsVisible = Session.SessionManager.CurrentUser.Role != Session.Role.Customer
                                && !status.Equals(Api.ComplaintStatus.Resolved.Name)
                                && !status.Equals(Api.ComplaintStatus.Closed.Name);

            if (!Config.AccessControl.CanEditProduct)
                EditButton.IsVisible = false;

            // With no id, nothing is fetched and the spinner is never shown.
            if (Complaint.CustomerAndProductIdId.HasValue)
            {
                LoadingIndicator.IsVisible = true;
                var response = await Api.ProductsApi.GetCustomerAndProducts(Complaint.CustomerAndProductIdId.Value);
                if (response.IsSuccess)
                {
                    var results = response.Data as List<Api.CustomerAndProducts>;
                    // An empty list leaves the detail panel's visibility and the labels unchanged.
                    if (results.Count > 0)
                    {
                        DetailPanel.IsVisible = true;
                        product = results.First();
                        CellLoadingIndicator.IsVisible = true;
                        ProductImage.Source = product.ImagePath ?? "place_holder.png";
                        ModelName.Text = product.ProductName;
                        ModelId.Text = product.IdentificationNumber;
                        ModelType.Text = Api.IdentificationType.GetDisplayName(product.IdentificationType);
                        productCode.Text = product.ProductCodes;

                        // Cleared first so repeated loads do not stack tap handlers on the image.
                        ProductImage.GestureRecognizers.Clear();
                        if (!string.IsNullOrEmpty(product.ImagePath) && OnTapAttachment != null)
                        {
                            var imageGestureRecognizer = new TapGestureRecognizer
                            {
                                NumberOfTapsRequired = 1,
                                Command = new Command(() =>
                                {
                                    // Taps are ignored while the image is still loading.
                                    if (!CellLoadingIndicator.IsVisible)
                                        OnTapAttachment.Invoke(product.ImagePath, true);
                                })
                            };
                            ProductImage.GestureRecognizers.Add(imageGestureRecognizer);
                        }                         

                    }
                }
                // Hidden even when the request fails.
                LoadingIndicator.IsVisible = false;
            }
        }

        void OnEditTap(object sender, EventArgs e)
        {
            // With a loaded product, the edit page gets the customer id, or 0 if it is null, and
            // OnSavePump so the panel reloads after saving; without one, the pump list opens.
            if (product != null)
                Navigation.PushAsync(new Pages.AddPumpPage(Complaint.CustomerIdId.GetValueOrDefault().ToString(), OnSavePump, product, Complaint));
            else
            {
                Navigation.PushAsync(new Pages.MyPumpsPage(Complaint, false));
            }
        }

        async void OnSavePump(Api.CustomerAndProducts obj)
        {
            await InitializePumpDetailPanel();
        }

        #region OnGoToProblemPage
        /// <summary>
        /// verify pump details
        /// </summary>
        public bool VerifyPumpDetails()
        {
            // Checks run in order and the first missing field shows its toast and returns false.
            if (product == null)
            {
                Utils.UIUtils.ShortToast(Translations.AppStrings.PumpNotFoundWarning);
                return false;
            }
            if (string.IsNullOrEmpty(product.ProductName))
            {
                Utils.UIUtils.ShortToast("Please add product model name to proceed");
                return false;
            }
            if (string.IsNullOrEmpty(product.IdentificationNumber))
            {
                Utils.UIUtils.ShortToast(Translations.AppStrings.PumpSerialNotFound);
                return false;
            }
            else if (string.IsNullOrEmpty(product.InvoiceNo))
            {
                Utils.UIUtils.ShortToast("Please add product invoice number to proceed");
                return false;
            }
            return true;
        }
        #endregion
    }
}
