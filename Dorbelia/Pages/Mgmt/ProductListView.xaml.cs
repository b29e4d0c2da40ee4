/*
 * Pages a SharePoint product list into a Xamarin.Forms ListView: the first batch loads on demand,
 * and further batches load as the last row scrolls into view. The State setter drives the screen
 * (spinner or text, footer indicator, bound list, error text) and derives IsBusy, which blocks
 * overlapping loads. LoadProducts enrolls the query through BatchHelper and runs it.
 * HandleListResponse either appends the items or, on an empty page, follows the page token through
 * LoadMore until a page has items or no next query exists. Selecting a row opens a details page
 * that carries the change callback.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SharePointREST.Client;

using Dorbelia.Utils;
using Dorbelia.Translations;

using Dorbelia.Api;
using Dorbelia.UI;
using PageState = Dorbelia.Pages.RSEPage.PageState;

namespace Dorbelia.Pages.Mgmt
{
    // Product - Selection and Management
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProductListView : ContentView
    {
        #region Private Members
        /// <summary>
        /// Written only by the State setter, and true only while the state is None or AsyncLoading;
        /// it gates both state changes and scroll-triggered loads.
        /// </summary>
        private bool IsBusy;

        /// <summary>
        /// Created on the first non-empty response and appended to afterwards; Clear keeps the same
        /// instance, so it can stay bound as ItemsSource.
        /// </summary>
        private ObservableCollection<Product> ProductsList; // list of products

        private string _message;
        #endregion

        #region Public Members
        /// <summary>
        /// Replaced by the result of BatchHelper.Enroll before the first query; LoadMore reads its
        /// PageToken to find the next page.
        /// </summary>
        public SPQuery PreparedQuery;

        public ContentView Footer;

        /// <summary>
        /// Passed on to each ProductDetailsPage opened from this list.
        /// </summary>
        public Action<Product, bool> OnProductChangeNotify;
        #endregion

        #region Public Properties
        private PageState pageState;
        public PageState State
        {
            get { return pageState; }
            set
            {
                // While busy, None, AsyncLoading and NeedRefresh are dropped without being stored,
                // so the previous state remains; Loading, Completed and Error always apply.
                if (IsBusy && (value == PageState.None || value == PageState.AsyncLoading || value == PageState.NeedRefresh))
                    return;

                switch (value)
                {
                    case PageState.Loading: // show loading animation on the screen
                        ShowLoading();
                        break;
                    case PageState.AsyncLoading:
                        // On Windows the indicator is wrapped in a 140-high padded ContentView
                        // kept in the public Footer field; elsewhere the bare indicator becomes
                        // the footer.
                        if (UIUtils.IsWindows)
                        {
                            Footer = new ContentView
                            {
                                HeightRequest = 140,
                                Content = new ActivityIndicator()
                                {
                                    IsVisible = true,
                                    IsRunning = true
                                }
                            };
                            Footer.Padding = new Thickness(20, 10);
                            ProductsListView.Footer = Footer;
                        }
                        else
                        {
                            ProductsListView.Footer = new ActivityIndicator()
                            {
                                IsVisible = true,
                                IsRunning = true
                            };
                        }
                        break;

                    // Removes the footer spinner and binds or replaces the list, or shows the
                    // no-products text.
                    case PageState.Completed: // hide loading animation and show something there
                        LoadingView.IsVisible = false;
                        if (ProductsListView.Footer != null)
                        {
                            ProductsListView.Footer = null;
                        }
                        RefreshList();
                        break;
                    case PageState.Error: // Oops, something wrong!
                        LoadingView.IsVisible = false;
                        // The footer is collapsed to zero height instead of removed; both footers
                        // assigned in this setter are Views, so the cast holds for them.
                        if (ProductsListView.Footer != null)
                        {
                            (ProductsListView.Footer as View).HeightRequest = 0;
                        }

                        ShowText(AppStrings.Error);
                        break;
                }

                pageState = value;
                // Computed after storing the new state, e.g. AsyncLoading sets IsBusy true, so
                // ItemAppearing cannot start a second LoadMore until Completed or Error arrives.
                IsBusy = (pageState == PageState.None || pageState == PageState.AsyncLoading); // true to none and asyncloading, false to others
            }
        }

        public string Message
        {
            get { return _message; }
            set
            {
                _message = value;
                // A null or empty message hides EmptyView, and its old text is left in place.
                if (value == null || value.Length == 0)
                {
                    EmptyView.IsVisible = false;
                }
                else
                {
                    EmptyView.IsVisible = true;
                    EmptyView.Text = value;
                }
            }
        }
        #endregion

        /// <summary>
        /// InitializeComponent must run first because the State and Message setters touch named
        /// controls; NeedRefresh matches no switch case, so it only stores the state and leaves
        /// IsBusy false.
        /// </summary>
        public ProductListView() { InitializeComponent(); State = PageState.NeedRefresh; InitListView(); }
        
        public async Task LoadProductsOnDemand()
        {
            // After a load the state is Completed or Error, so repeated calls do nothing until
            // ForceLoad sets NeedRefresh again.
            if (State == PageState.NeedRefresh)
            {
                State = PageState.Loading;
                if (ProductsList != null) { ProductsList.Clear(); }
                await LoadProducts();
            }
        }

        public void ClearProducts()
        {
            if (ProductsList != null)
            {
                ProductsList.Clear();
            }
        }
        private void InitListView()
        {
            ProductsListView.ItemTemplate = new DataTemplate(() => { return new ProductListItem(); });
            ProductsListView.ItemAppearing += ProductListView_ItemAppearing;
            ProductsListView.ItemSelected += OnProductClicked;
        }

        private async Task LoadProducts()
        {
            PreparedQuery = await BatchHelper.Enroll<Product>(PreparedQuery);
            var reply = await SharePointREST.List.SharePointBroker.QueryList<Product>(PreparedQuery);
            await HandleListResponse(reply);
        }
        private async Task HandleListResponse(SharePointREST.List.ListResponse<Dorbelia.Api.Product> response)
        {
            if (!response.IsSuccess)
            {
                State = PageState.Error;
            }

            else
            {
                // An empty page does not end the load: LoadMore fetches the next page, and this
                // recursion repeats until items arrive or no next query exists.
                if (response.IsEmpty) { await LoadMore(); return; }
                List<Product> items = response.Items;
                if (ProductsList == null)
                {
                    // Later batches are added one by one so the ObservableCollection notifies the
                    // bound ListView.
                    ProductsList = new ObservableCollection<Product>(items);
                }
                else { items.ForEach(item => ProductsList.Add(item)); }

                State = PageState.Completed;
            }
        }
        // if that pagetoken (or next page) doesn't exist, no loading procedure, indicating that is the finishing point.
        // Else it's amid of list, need refreshing
        private async Task LoadMore()
        {
            // A null result means there is no further page, and the load ends as Completed.
            var nextQuery = BatchHelper.GetNextQuery(PreparedQuery.PageToken);
            if (nextQuery != null)
            {
                // The footer spinner appears only when rows are already shown; an initial load
                // keeps the full-screen loading view.
                if (ProductsList != null && ProductsList.Count > 0)
                {
                    State = PageState.AsyncLoading; // trigger the event of the state change
                }

                var reply = await SharePointREST.List.SharePointBroker.QueryList<Product>(nextQuery);
                await HandleListResponse(reply);
            }
            else
            {
                State = PageState.Completed;
            }
        }
        private void ShowLoading()
        {
            // UWP shows the loading text in EmptyView instead of LoadingView; on every platform
            // the list is hidden and its footer removed.
            if (Device.RuntimePlatform == Device.UWP)
            {
                Message = AppStrings.Loading + "…";
            }
            else
            {
                LoadingView.IsVisible = true;
                EmptyView.IsVisible = false;
            }
            ProductsListView.IsVisible = false;
            ProductsListView.Footer = null;
        }
        private void RefreshList()
        {
            // With no items the list stays hidden and only the no-products text shows.
            if (ProductsList == null || ProductsList.Count < 1)
            {
                string text = AppStrings.NoProductsFound;
                ShowText(text);
                return;
            }

            ProductsListView.IsVisible = true;
            EmptyView.IsVisible = false;
            ProductsListView.ItemsSource = ProductsList;
        }
        private void ShowText(string message)
        {
            Message = message;
        }

        private async void ProductListView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            var product = e.Item as Product;
            // Loads more only when the row that appeared is the last one in the collection; when
            // no next page exists, LoadMore just sets Completed again.
            if (!IsBusy && ProductsList != null && ProductsList.LastOrDefault() == product)
            {
                await LoadMore();
            }
        }

        private void OnProductClicked(object sender, SelectedItemChangedEventArgs e)
        {
            // Resetting SelectedItem below raises ItemSelected again with null, which this return
            // ignores.
            if (e.SelectedItem == null) { return; }

            ProductDetailsPage product = new ProductDetailsPage((e.SelectedItem as Product).Id.Value)
            {
                OnProductChangeNotify = OnProductChangeNotify
            };
            // The push is not awaited, and the selection is cleared at once so the same row can be
            // tapped again.
            Navigation.PushAsync(product);

            ProductsListView.SelectedItem = null;
        }

        public async Task ForceLoad(SPQuery query = null)
        {
            // The query is replaced before the state change, so LoadProducts enrolls the new
            // query.
            PreparedQuery = query;
            State = PageState.NeedRefresh;
            await LoadProductsOnDemand();
        }
    }
}
