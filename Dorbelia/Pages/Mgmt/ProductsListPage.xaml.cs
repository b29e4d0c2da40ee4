/*
 * Manages a product list page that pairs a batched product list with a banner for the product most
 * recently added or edited. The constructor adds the toolbar items, subscribes to edits sent by
 * the search page, builds the list view with OnProductChanged as its change callback, and wires
 * the banner's tap handlers. Every change report, whether from the list, a details page or the
 * search flow, goes through OnProductChanged. That method records the product, fills and shows the
 * banner, and reloads the list. OnAppearing asks the list to load products on demand each time the
 * page is shown.
 */
using System;
using Dorbelia.Api;
using Dorbelia.Translations;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.Pages.Mgmt
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProductsListPage : ContentPage
    {
        private ProductListView ListView;
        /// <summary>
        /// Product last reported through OnProductChanged, which the banner's view tap reopens;
        /// null until the first change arrives.
        /// </summary>
        private Product RecentUpdatedProduct;

        public ProductsListPage()
        {
            this.InitializeComponent();
            LoadToolBarItems();

            // Products edited after a search arrive as a message from ProductSearchPage and are
            // always reported as edits.
            MessagingCenter.Subscribe<ProductSearchPage, Product>(this, "ProductEditedAfterSearch", async (s, e) => {
                OnProductChanged(e, true);
            });

            ListView = new ProductListView
            {
                OnProductChangeNotify = OnProductChanged,
                PreparedQuery = ProductQueries.BatchedProductsQuery()
            };

            // Sets the list state to NeedRefresh before the view is added and before the first
            // OnAppearing load.
            ListView.State = RSEPage.PageState.NeedRefresh;
            ContentRoot.Children.Add(ListView);

            AddListeners();
        }

        private void AddListeners()
        {
            var RecentViewTapped = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(() =>
                {
                    if (RecentActionView.IsVisible)
                    {
                        RecentActionView.IsVisible = false;
                    }
                })
            };

            var ViewRecentItemTapped = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(() =>
                {
                    // Nothing has been reported yet, so there is no product to open.
                    if (RecentUpdatedProduct == null)
                    {
                        return;
                    }

                    ProductDetailsPage page = new ProductDetailsPage(RecentUpdatedProduct.Id.Value);
                    // Edits made on the reopened page come back here, so the banner and list
                    // update again.
                    page.OnProductChangeNotify = OnProductChanged;
                    Navigation.PushAsync(page);
                })
            };

            this.DismissRecentItem.GestureRecognizers.Add(RecentViewTapped);
            this.ViewRecentItem.GestureRecognizers.Add(ViewRecentItemTapped);
        }

        private void OnProductChanged(Product RecentProduct, bool isEdited)
        {
            RecentUpdatedProduct = RecentProduct;

            ProductTitleLabel.Text = RecentUpdatedProduct.Title;
            ProductCodeLabel.Text = RecentUpdatedProduct.ProductCode;
            ProductNameLabel.Text = RecentUpdatedProduct.ProductName;
            // true selects the updated text and false the added text.
            RecentActionLabel.Text = isEdited ? AppStrings.ProductDetailsUpdated : AppStrings.ProductAdded;

            RecentActionView.IsVisible = true;
            // Reloads the list with a newly built batched query.
            ListView.ForceLoad(ProductQueries.BatchedProductsQuery());
        }

        private async void LoadProductsOnDemand()
        {
            await ListView.LoadProductsOnDemand();
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, including returns from pushed pages.
            LoadProductsOnDemand();
        }

        private void LoadToolBarItems()
        {
            ToolbarItems.Add(new ToolbarItem
            {
                Icon = "ic_search_white.png",
                Text = AppStrings.Search,
                Command = new Command(() =>
                {
                    Navigation.PushAsync(new ProductSearchPage());
                })
            });

            ToolbarItems.Add(new ToolbarItem
            {
                Icon = "add.png",
                Text = AppStrings.Add,
                Command = new Command(() =>
                {
                    OnClickCreate();
                })
            });
        }

        private void OnClickCreate()
        {
            // The Add toolbar item passes -1 instead of an existing product id.
            var page = new ProductDetailsPage(-1);
            page.OnProductChangeNotify = OnProductChanged;
            Navigation.PushAsync(page);
        }
    }
}
