/*
 * Shows a paged, selectable list of spare items fetched from SharePoint with a query set by the
 * caller. ForceLoad stores PreparedQuery and resets State to NeedRefresh, and LoadProductsOnDemand
 * then enrolls the query with BatchHelper and fetches the first page. HandleListResponse appends
 * items, or calls LoadMore for the next page when a page is empty, and scrolling to the last row
 * also calls LoadMore. The State setter drives the loading view, footer spinner, empty text and
 * list visibility, and keeps IsBusy on during loads so repeated load states are dropped. Selection
 * is tracked through each item's IsSelected flag, not the ListView's own selection.
 */
using DorbeLia.Api;
using Dorbelia.Pages.RSEPage;
using Dorbelia.Utils;
using Dorbelia.UI;
using Newtonsoft.Json;
using SharePointREST.Client;
using SharePointREST.List;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dorbelia.Cache;
using Dorbelia.Pages.Fragment;
using Dorbelia.Api;

namespace Dorbelia.Pages.Fragment
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SparesListView : ContentView
    {
        /// <summary>
        /// True while State is Loading or AsyncLoading. Only the State setter and ForceLoad change
        /// it.
        /// </summary>
        bool IsBusy;

        /// <summary>
        /// Besides driving the first page, this is compared against after each fetch so that
        /// responses for a replaced query are discarded.
        /// </summary>
        public SPQuery PreparedQuery;

        public ContentView Footer;
        ObservableCollection<SpareItem> SpareList;
        /// <summary>
        /// The one item whose IsSelected flag is currently true, or null when none is.
        /// </summary>
        public SpareItem SelectedSpareItem;

        PageState pageState;

        public PageState State
        {
            get
            {
                return pageState;
            }
            set
            {
                // While busy, Loading, AsyncLoading and NeedRefresh return before pageState
                // changes. Completed and Error always pass, and only they end the busy period.
                if (IsBusy)
                    if (value == PageState.Loading ||
                         value == PageState.AsyncLoading ||
                         value == PageState.NeedRefresh)
                        return;
                switch (value)
                {
                    case PageState.Loading:
                        ShowLoading();
                        break;
                    case PageState.AsyncLoading:
                        // Windows gets a padded 140-high container for the spinner; other
                        // platforms get the bare indicator as the footer.
                        if (UIUtils.IsWindows)
                        {
                            Footer = new ContentView
                            {
                                HeightRequest = 140,
                                Content = new ActivityIndicator { IsVisible = true, IsRunning = true }
                            };
                            Footer.Padding = new Thickness(20, 10);
                            SpareListView.Footer = Footer;
                        }
                        else
                            SpareListView.Footer = new ActivityIndicator { IsVisible = true, IsRunning = true };
                        break;
                    case PageState.Completed:
                        LoadingView.IsVisible = false;
                        if (SpareListView.Footer != null)
                            SpareListView.Footer = null;
                        RefreshList();
                        break;
                    case PageState.Error:
                        LoadingView.IsVisible = false;
                        // On error the footer is collapsed to zero height rather than removed.
                        // Both footers set above are Views, so the cast holds for them.
                        if (SpareListView.Footer != null)
                            (SpareListView.Footer as View).HeightRequest = 0;
                        ShowText(Translations.AppStrings.Error);
                        break;
                    default:
                        break;
                }
                // Runs for every value not dropped above, including NeedRefresh, which changes no
                // UI.
                pageState = value;
                IsBusy = value == PageState.Loading || value == PageState.AsyncLoading;
            }
        }

        string _message;
        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                _message = value;
                // A null or empty message hides EmptyView; any other text shows it.
                if (Message == null || Message.Length == 0)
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


        public SparesListView()
        {
            InitializeComponent();
            // IsBusy is still false here, so NeedRefresh is accepted and the first
            // LoadProductsOnDemand call will load.
            State = PageState.NeedRefresh;
            InitListView();
        }

        public async Task LoadProductsOnDemand()
        {
            // Loading is set before any await, so IsBusy is already on when ItemAppearing fires
            // during the fetch.
            if (State == PageState.NeedRefresh)
            {
                State = PageState.Loading;
                if(SpareList != null)
                SpareList.Clear();
                await LoadSpareList();
            }
        }

        /// <summary>
        /// Empties the items without changing State, so a later load is not triggered by this.
        /// </summary>
        public void ClearSpareList()
        {
            if (SpareList != null)
                SpareList.Clear();
        }

        private void InitListView()
        {
            SpareList = new ObservableCollection<SpareItem>();
            SpareListView.ItemTemplate = new DataTemplate(() => new SpareListItem());
            SpareListView.ItemAppearing += SpareListView_ItemAppearing;
            SpareListView.ItemSelected += OnSpareSelected;
        }

        async Task LoadSpareList()
        {
            // BatchHelper.Enroll sets the query's PageToken in place, and LoadMore later reads it
            // for the next page.
            SPQuery query = PreparedQuery;
            await BatchHelper.Enroll<SpareItem>(query);
            ListResponse<SpareItem> response = await SharePointBroker.QueryList<SpareItem>(query);
            if (query != PreparedQuery) return; // a ForceLoad replaced the query meanwhile
            await HandleListResponse(response);
        }

        async Task HandleListResponse(ListResponse<SpareItem> response)
        {
            if (!response.IsSuccess)
            {
                State = PageState.Error;
            }
            else if (response.IsEmpty)
            {
                // An empty page does not end loading. LoadMore and this method call each other
                // until a page has items or GetNextQuery returns null.
                await LoadMore();
            }
            else
            {
                List<SpareItem> spares = response.Items;
                // SpareList is created in InitListView, so items are normally appended. A new
                // collection is made only if it is null.
                if (SpareList == null)
                {
                    SpareList = new ObservableCollection<SpareItem>(spares);
                }
                else
                {
                    spares.ForEach((spare) =>
                    {
                        SpareList.Add(spare);
                    });
                }
                // Completed also clears IsBusy and rebinds ItemsSource through RefreshList.
                State = PageState.Completed;
            }
        }

        async Task LoadMore()
        {
            // Pages are always chained from PreparedQuery's token; QueryList moves that token's
            // entry on to the page just fetched, so each call builds the following page.
            SPQuery nextQuery = BatchHelper.GetNextQuery(PreparedQuery.PageToken);
            if (nextQuery != null)
            {
                // The footer spinner is requested only when rows are already listed. While still
                // busy from Loading, the setter drops this request anyway.
                if (SpareList != null && SpareList.Count > 0)
                    State = PageState.AsyncLoading;
                ListResponse<SpareItem> response = await SharePointBroker.QueryList<SpareItem>(nextQuery);
                if (nextQuery != PreparedQuery) return; // a ForceLoad replaced the query meanwhile
                await HandleListResponse(response);
            }
            else
            {
                // A null next query means there are no more pages.
                State = PageState.Completed;
            }
        }


        void ShowLoading()
        {
            // UWP shows the loading text through EmptyView; other platforms show LoadingView. Both
            // hide the list and its footer.
            if(Device.RuntimePlatform == Device.UWP)
            {
                Message = Dorbelia.Translations.AppStrings.Loading + "…";
            }
            else
            {
                LoadingView.IsVisible = true;
                EmptyView.IsVisible = false;
            }
            SpareListView.IsVisible = false;
            SpareListView.Footer = null;
        }

        void RefreshList()
        {
            // A null or empty collection shows the NoProductsFound text instead of the list.
            if (SpareList==null || SpareList.Count < 1)
            {
                string defaultMessage = Translations.AppStrings.NoProductsFound;
                ShowText(defaultMessage);
            }
            else
            {
                SpareListView.IsVisible = true;
                EmptyView.IsVisible = false;
                // The same collection is reassigned on each Completed; ObservableCollection
                // already reports appends.
                SpareListView.ItemsSource = SpareList;
            }
        }


        void ShowText(string message)
        {
            Message = message;
        }


        private async void SpareListView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            SpareItem item = e.Item as SpareItem;
            // Reaching the last item triggers the next page; the busy guard drops this while a
            // load is already running.
            if (!IsBusy && SpareList != null && SpareList.LastOrDefault() == item)
            {
                await LoadMore();
            }
        }

        void OnSpareSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
            {
                return;
            }
            // Selections that are not SpareItem objects are ignored.
            SpareItem selectedItem = e.SelectedItem as SpareItem;
            if (selectedItem == null)
            {
                // Nothing to do
                return;
            }
            else if (selectedItem == SelectedSpareItem)
            {
                // We don't care about an already selected item
                return;
            }
            // Deselect Old
            if (SelectedSpareItem != null)
            {
                SelectedSpareItem.IsSelected = false;
            }
            // Select New
            selectedItem.IsSelected = true;
            SelectedSpareItem = selectedItem;
            // Clearing the ListView's selection lets the same row raise ItemSelected again, with
            // the highlight coming from IsSelected. The null-selection event this raises is caught
            // by the early return at the top.
            SpareListView.SelectedItem = null;
        }

        //wrappers
        public async Task ForceLoad(SPQuery query = null)
        {
            // IsBusy is cleared first so NeedRefresh and Loading are accepted even while an
            // earlier load runs. That load's response then fails the PreparedQuery check and is
            // dropped.
            PreparedQuery = query;
            IsBusy = false;
            State = PageState.NeedRefresh;
            await LoadProductsOnDemand();
        }      

        /// <summary>
        /// Only the item flag and field are reset; the ListView's own selection is already kept
        /// null by OnSpareSelected.
        /// </summary>
        public void ClearSelection()
        {
            if (SelectedSpareItem != null)
            {
                SelectedSpareItem.IsSelected = false;
                SelectedSpareItem = null;
            }
        }
    }
}
