/*
 * Searches products either by code or by name and shows the matches in a ProductListView hosted in
 * the Placeholder layout. A toolbar item flips SearchMode, and each flip relabels that item, the
 * search placeholder and the page title, then clears the query and the listed results. A search of
 * at least four characters builds a batched query for the current mode, hands it to the list view
 * and awaits the load. When the list reports a product change, the page pops itself and broadcasts
 * that product through MessagingCenter.
 */
using Dorbelia.Api;
using Dorbelia.Pages;
using Dorbelia.Utils;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dorbelia.Translations;

namespace Dorbelia.Pages.Mgmt
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProductSearchPage : ContentPage
    {
        private static int MODE_SEARCH_BY_CODE = 0;
        private static int MODE_SEARCH_BY_NAME = 1;
        private static int MINIMUM_SEARCH_QUERY_LENGTH = 4;

        private ProductListView ListView;

        private int searchMode;
        public int SearchMode
        {
            get { return searchMode; }
            set
            {
                // Any value other than MODE_SEARCH_BY_CODE counts as name mode; the toolbar item
                // always offers the other mode, so in code mode it shows the by-name label.
                if (value == MODE_SEARCH_BY_CODE)
                {
                    SearchBy.Icon = "text.png";
                    SearchBy.Text = AppStrings.ProductSearchByName;
                    SearchView.Placeholder = AppStrings.Product_Code;
                    Title = AppStrings.ProductSearchByCode;
                }
                else
                {
                    SearchBy.Icon = "number.png";
                    SearchBy.Text = AppStrings.ProductSearchByCode;
                    SearchView.Placeholder = AppStrings.ProductName;
                    Title = AppStrings.ProductSearchByName;
                }
                ClearSearchQueryAndResults();
                searchMode = value;
            }
        }
        void ClearSearchQueryAndResults()
        {
            SearchView.ClearValue(SearchBar.TextProperty);
            // Needed because the constructor first sets SearchMode before ListView is created.
            if(ListView != null)
            {
                ListView.ClearProducts();
            }
        }

        private ToolbarItem SearchBy;
        public ProductSearchPage()
        {
            // Created before SearchMode is first set, because the SearchMode setter writes to this
            // item.
            SearchBy = new ToolbarItem { Icon = "number.png", Text = AppStrings.ProductSearchByCode, };
            InitializeComponent();

            if (Device.RuntimePlatform == Device.Android)
            {
                SearchView.HeightRequest = 40;
            }
            SearchBy.Command = new Command(() => { SearchMode = SearchMode == MODE_SEARCH_BY_CODE ? MODE_SEARCH_BY_NAME : MODE_SEARCH_BY_CODE; });
            SearchMode = MODE_SEARCH_BY_CODE;

            ToolbarItems.Add(SearchBy);
            ListView = new ProductListView();
            Placeholder.Children.Add(ListView);
        }

        async void OnSearchAction(object sender, EventArgs e)
        {
            // For example, "ab1" (3 characters) gets the toast and the info view, while "ab12"
            // passes.
            if (SearchView.Text == null || SearchView.Text.Length < MINIMUM_SEARCH_QUERY_LENGTH)
            {
                UIUtils.ShortToast(AppStrings.MinimumSearch);
                InfoView.IsVisible = true;
            }
            else
            {
                InfoView.IsVisible = false;
                // The list view is reconfigured on every search with the query for the current
                // mode, the change callback and the NeedRefresh state, and only then loaded.
                ListView.PreparedQuery = SearchMode == MODE_SEARCH_BY_CODE ?
                        ProductQueries.BatchedSearchByProductCodeQuery(SearchView.Text) :
                        ProductQueries.BatchedSearchByProductNameQuery(SearchView.Text);
                ListView.OnProductChangeNotify = OnProductChanged;
                ListView.State = RSEPage.PageState.NeedRefresh;
                await ListView.LoadProductsOnDemand();
            }
        }

        void OnProductChanged(Product RecentProduct, bool isEdited)
        {
            Navigation.PopAsync();
            // Subscribers to "ProductEditedAfterSearch" with a ProductSearchPage sender receive
            // the changed product.
            MessagingCenter.Send<ProductSearchPage, Product>(this, "ProductEditedAfterSearch", RecentProduct);
        }
    }
}
