/*
 * Shows a paged list of requested spare items fetched from a SharePoint list, and drives all
 * loading, error and empty UI through the State property. ForceLoad or LoadProductsOnDemand starts
 * a fetch: the prepared query is enrolled and queried, and HandleListResponse appends the returned
 * rows as numbered SpareItem entries to one ObservableCollection bound to the ListView. Empty
 * pages and scrolling to the last row both go through LoadMore. LoadMore asks BatchHelper for the
 * next query from the page token and feeds the response back into HandleListResponse. IsBusy, set
 * by the State setter, keeps a second load from starting while Loading or AsyncLoading is in
 * effect.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.ObjectModel;
using Dorbelia.Api;
using Dorbelia.Utils;
using SharePointREST.Client;
using SharePointREST.List;
using Dorbelia.Translations;
using Dorbelia.UI;

namespace Dorbelia.Pages.Fragment
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SpareDetailListView : ContentView
    {
        /// <summary>
        /// True only while State is Loading or AsyncLoading; the State setter recomputes it after
        /// every accepted change.
        /// </summary>
        bool IsBusy;
        private ObservableCollection<SpareItem> SpareList;
        public SPQuery PreparedQuery;
        public ContentView Footer;
        private RSEPage.PageState pageState;
        /// <summary>
        /// While busy, requests for Loading, AsyncLoading or NeedRefresh are dropped without
        /// changing state, so only Completed or Error can end a load. For example, LoadMore's
        /// AsyncLoading request during an initial Loading is ignored, and the full-page indicator
        /// stays up.
        /// </summary>
        public RSEPage.PageState State
        {
            get
            {
                return pageState;
            }
            set
            {
                if (IsBusy)
                {
                    if (value == RSEPage.PageState.Loading || value == RSEPage.PageState.AsyncLoading
                        || value == RSEPage.PageState.NeedRefresh) return;
                }

                switch (value)
                {
                    case RSEPage.PageState.Loading:
                        this.ShowLoading();
                        break;
                    case RSEPage.PageState.AsyncLoading:
                        // On Windows the spinner is wrapped in a padded 140-unit ContentView kept
                        // in Footer; other platforms get a bare ActivityIndicator.
                        if (UIUtils.IsWindows)
                        {
                            this.Footer = new ContentView
                            {
                                HeightRequest = 140,
                                Content = new ActivityIndicator
                                {
                                    IsVisible = true,
                                    IsRunning = true
                                }
                            };
                            this.Footer.Padding = new Thickness(20, 10);
                            SpareListView.Footer = Footer;
                        }
                        else
                            this.SpareListView.Footer = new ActivityIndicator { IsVisible = true, IsRunning = true };
                        break;
                    case RSEPage.PageState.Completed:
                        LoadingView.IsVisible = false;
                        if (SpareListView.Footer != null)
                        {
                            SpareListView.Footer = null;
                        }
                        RefreshList();
                        break;
                    // The footer is collapsed to zero height rather than removed, then the error
                    // text replaces the list message.
                    case RSEPage.PageState.Error:
                        LoadingView.IsVisible = false;
                        if (SpareListView.Footer != null)
                        {
                            ((SpareListView.Footer as View).HeightRequest) = 0;
                        }
                        this.ShowText(AppStrings.Error);
                        break;
                }
                // Stored after the switch even for NeedRefresh, which has no UI case and only
                // marks that the next LoadProductsOnDemand call should fetch.
                pageState = value;
                IsBusy = value == RSEPage.PageState.Loading || value == RSEPage.PageState.AsyncLoading;
            }
        }
        public SpareDetailListView()
        {
            this.InitializeComponent();
            // NeedRefresh has no UI effect here, so the view waits idle until a load is requested.
            State = RSEPage.PageState.NeedRefresh;
            InitListView();

        }
        private string _message;
        public string Message
        {
            get { return _message; }
            set
            {
                _message = value;
                // Null or empty text hides the empty-state label; any other text shows it.
                if ((value == null) || (value.Length == 0))
                {
                    EmptyView.IsVisible = false;
                    return;
                }
                EmptyView.IsVisible = true;
                EmptyView.Text = value;
            }
        }

        public async Task LoadProductsOnDemand()
        {

            // Only a NeedRefresh state starts a load, so repeated calls after a finished load do
            // nothing until ForceLoad resets the state.
            if (State == RSEPage.PageState.NeedRefresh)
            {
                State = RSEPage.PageState.Loading;
                if (SpareList != null)
                {
                    this.SpareList.Clear();
                }
                await LoadSpareList();

            }
        }
        public void ClearSpareList()
        {
            if (this.SpareList != null)
                this.SpareList.Clear();
        }
        private void InitListView()
        {
            this.SpareList = new ObservableCollection<SpareItem>();

            SpareListView.ItemTemplate = new DataTemplate(() => new SpareDetailsListItem());

            SpareListView.ItemAppearing += SpareListView_ItemAppearing;
            SpareListView.ItemSelected += OnSpareSelected;
        }

        private async Task LoadSpareList()
        {
            // The enrolled query replaces PreparedQuery because LoadMore later reads its
            // PageToken.
            this.PreparedQuery = await BatchHelper.Enroll<RequestedSpareItem>(this.PreparedQuery);
            ListResponse<RequestedSpareItem> response = await SharePointBroker.QueryList<RequestedSpareItem>(this.PreparedQuery);
            await HandleListResponse(response);


        }
        private async Task HandleListResponse(ListResponse<RequestedSpareItem> response)
        {
            var responsesuccess = response.IsSuccess;
            if (responsesuccess == false)
            {
                State = RSEPage.PageState.Error;
                return;
            }
            // An empty page is not shown as "no products"; the next page is fetched instead, and
            // the load completes only when no next query exists.
            if (response.IsEmpty)
            {
                await LoadMore();
                return;
            }

            var spareResults = response.Items;
            if (this.SpareList == null)
            {
                this.SpareList = new ObservableCollection<SpareItem>();
                int serial = 1;
                foreach (var spare in spareResults)
                {
                    this.SpareList.Add(new SpareItem
                    {
                        SerialNumber = serial++,
                        Id = spare.SpareId.Id,
                        SpareCode = spare.SpareId.SpareCode,
                        SpareDescription = spare.SpareId.SpareDescription,
                        Title = spare.SpareId.Title,
                        RequiredQuantitiy = spare.Quantity,
                        Price = spare.UnitPrice
                    });

                }
            }
            else
            {
                // Serial numbers continue from the current count: with 3 rows listed, a page of 2
                // items gets serials 4 and 5.
                int serial = this.SpareList.Count + 1;
                spareResults.ForEach((spare) =>
                {
                    this.SpareList.Add(new SpareItem
                    {
                        SerialNumber = serial++,
                        Id = spare.SpareId.Id,
                        SpareCode = spare.SpareId.SpareCode,
                        SpareDescription = spare.SpareId.SpareDescription,
                        Title = spare.SpareId.Title,
                        RequiredQuantitiy = spare.Quantity,
                        Price = spare.UnitPrice
                    });
                });
            }
            State = RSEPage.PageState.Completed;
        }
        private async Task LoadMore()
        {
            // A null next query means there are no more pages, which completes the load and lets
            // RefreshList decide between the list and the no-products message.
            SPQuery query = BatchHelper.GetNextQuery(this.PreparedQuery.PageToken);
            if (query != null)
            {
                // The footer spinner is only requested when rows are already shown; the first load
                // keeps the full-page indicator.
                if (SpareList != null && SpareList.Count > 0)
                {
                    State = RSEPage.PageState.AsyncLoading;
                }
                ListResponse<RequestedSpareItem> response = await SharePointBroker.QueryList<RequestedSpareItem>(query);
                await HandleListResponse(response);
            }
            else
            {
                State = RSEPage.PageState.Completed;
            }

        }
        private void ShowLoading()
        {
            // On UWP, loading is shown as text in the empty-state label instead of the loading
            // view.
            if (Xamarin.Forms.Device.RuntimePlatform == Device.UWP)
            {
                Message = AppStrings.Loading + "…";
            }
            else
            {
                LoadingView.IsVisible = true;
                EmptyView.IsVisible = false;
            }
            SpareListView.IsVisible = false;
            SpareListView.Footer = null;


        }
        private void RefreshList()
        {
            // Completed with no rows shows the no-products message instead of an empty list.
            if (this.SpareList == null || this.SpareList.Count < 1)
            {
                string message = AppStrings.NoProductsFound;
                this.ShowText(message);
                return;
            }
            SpareListView.IsVisible = true;
            EmptyView.IsVisible = false;
            SpareListView.ItemsSource = SpareList;

        }
        private void OnSpareSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
                return;




            if (!(e.SelectedItem is SpareItem))
            {
                return;
            }

            // Clearing the selection keeps rows from staying highlighted; the resulting
            // ItemSelected event with a null item returns at the first check.
            SpareListView.SelectedItem = null;
        }
        private void ShowText(string message)
        {
            Message = message;
        }
        /// <summary>
        /// Declared async void because it is an event handler; it triggers the next page when the
        /// last row scrolls into view.
        /// </summary>
        async void SpareListView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            var item = e.Item as SpareItem;
            // Reaching the last row requests the next page; the request is skipped if a load is
            // still running.
            if (!IsBusy && SpareList != null && SpareList.LastOrDefault() == item)
            {
                await LoadMore();
            }
        }
        /// <summary>
        /// A null query is stored as is. If a load is running, the NeedRefresh request is ignored
        /// by the State setter, so LoadProductsOnDemand does nothing.
        /// </summary>
        public async Task ForceLoad(SPQuery query = null)
        {
            this.PreparedQuery = query;

            State = RSEPage.PageState.NeedRefresh;

            await LoadProductsOnDemand();
        }

        /// <summary>
        /// Returns the same collection instance bound to the ListView, so changes to it appear in
        /// the list.
        /// </summary>
        public ObservableCollection<SpareItem> GetSpareList()
        {
            return SpareList;
        }
    }
}
