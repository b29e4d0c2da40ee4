/*
 * A form page for requesting AMC on a product. Tapping the search layout opens a model picker that
 * reports the choice back through OnSelectionModel, while quantity and description bind to this
 * page's properties. Saving validates the input, sends the request under a progress dialog, and
 * pops the page on success.
 */
using System;
using Acr.UserDialogs;
using Dorbelia.Api;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AMCRequestScreen : ContentPage
    {
        private string _quantity;
        private string _description;
        public string ProductId { get; set; }

        public string Quantity
        {
            get => _quantity;
            set => _quantity = value;
        }

        public string Description
        {
            get => _description;
            set => _description = value;
        }

        public AMCRequestScreen()
        {
            InitializeComponent();
            // Binding to the page itself lets the XAML fields write through Quantity and
            // Description.
            BindingContext = this;
            SearchLayout.GestureRecognizers.Add(new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(HandleModelSearch)
            });
        }

        private void HandleModelSearch()
        {
            Navigation.PushAsync(new ModelSelectionPage(OnSelectionModel, ""));
        }

        public void OnSelectionModel(string modelName, string productCode, string title, string productId)
        {
            // Only title and productId are kept, and modelName and productCode are ignored.
            ModelEntry.Text = title;
            ProductId = productId;
        }

        private async void OnClickSave(object sender, EventArgs e)
        {
            // ProductId stays null until a model is picked.
            if (string.IsNullOrEmpty(ProductId))
            {
                UIUtils.ShortToast("Please select the product");
                return;
            }

            // Quantity must parse as a positive int, so "0", "-2" and "abc" are all rejected, and
            // the original string is what gets sent.
            if (string.IsNullOrEmpty(Quantity) || !int.TryParse(Quantity, out int q) || q <= 0)
            {
                UIUtils.ShortToast("Please enter quantity");
                return;
            }

            var loadingDialog = UIUtils.ShowProgressDialog("Loading");
            try
            {
                await AMCApi.RequestAMC(ProductId, Quantity, Description);
            }
            catch (Exception)
            {
                UIUtils.ShortToast(AppStrings.Server_Error);
                // On failure the page stays open and nothing is sent again.
                return;
            }
            finally
            {
                // Dispose runs whether or not RequestAMC throws, because it is in a finally block.
                loadingDialog.Dispose();
            }
            // This is reached only after a successful request.
            UIUtils.ShortToast("Done");
            await Navigation.PopAsync();
        }
    }
}
