/*
 * Shows the product linked to a complaint. After the caller sets Complaint,
 * InitializePumpDetailPanel loads the linked customer-product records while a loading dialog is
 * up. It fills the image and labels from the first record and stores that record in
 * CustomerProduct. The detail section is made visible only when a record arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Acr.UserDialogs;
using Dorbelia.Api;
using Dorbelia.Model;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.DetailPanel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PumpDetailPanel : ContentView
    {
        /// <summary>
        /// Assigned only when a load returns at least one record, so a failed or empty load leaves
        /// the previous value.
        /// </summary>
        public CustomerAndProducts CustomerProduct;
        public PumpDetailPanel()
        {
            InitializeComponent();

        }

        public Complaint Complaint { get; set; }

        /// <summary>
        /// Complaint must be set before this call. With no linked id it returns at once, with no
        /// request and no dialog.
        /// </summary>
        public async System.Threading.Tasks.Task InitializePumpDetailPanel()
        {
            if (Complaint.CustomerAndProductIdId.HasValue)
            {
                Acr.UserDialogs.IProgressDialog dialog = CommonUtils.GetDialog(Translations.AppStrings.Loading);
                var response = await ProductsApi.GetCustomerAndProducts(Complaint.CustomerAndProductIdId.GetValueOrDefault());
                if (response.IsSuccess)
                {

                    // Data is used as a list, and only its first entry is shown.
                    List<CustomerAndProducts> cp = (List<CustomerAndProducts>)response.Data;
                    if (cp.Count > 0)
                    {
                        this.DetailPanel.IsVisible = true;
                        CustomerAndProducts data = cp.First();
                        // A record without an image path shows the bundled placeholder image.
                        ProductImage.Source = data.ImagePath ?? "place_holder.png";
                        ModelName.Text = data.ProductName;
                        ModelId.Text = data.IdentificationNumber;
                        ModelType.Text = data.IdentificationType;
                        CustomerProduct = data;
                        productCode.Text = data.ProductCodes;
                    }
                }
                // Runs after both successful and unsuccessful responses, so the dialog closes
                // either way.
                dialog.Dispose();
            }
        }
    }
}
