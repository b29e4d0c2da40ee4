/*
 * Shows a scrolling list of complaints for a query supplied by the controller. It loads the first
 * page on demand or when forced, and fetches more pages as the user scrolls to the end. The State
 * property switches the visible views: a full loading indicator, a footer spinner, the list or the
 * controller's empty message, or an error text. LoadComplaints enrolls the query with BatchHelper,
 * keeps the result in PreparedQuery and queries SharePointBroker. HandleListResponse then appends
 * the items, or pulls the next page through LoadMore when a page is empty. Tapped complaints are
 * passed on through ComplaintClickHandler.
 */
using Dorbelia.Model;
using Dorbelia.Pages.RSEPage;
using Dorbelia.Translations;
using Dorbelia.Utils;
using SharePointREST.Client;
using SharePointREST.List;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.Pages.Fragment
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ComplaintListView : ContentView
    {
        private PageState _pageState;
        private PageState State
        {
            get => _pageState;
            set
            {
                // While a full load is running, a request for another load or for a refresh is
                // dropped without touching the views or the stored state. Completed and Error
                // still get through.
                if (IsBusy)
                {
                    if (value == PageState.Loading || value == PageState.AsyncLoading || value == PageState.NeedRefresh)
                        return;
                }

                switch (value)
                {
                    // On Windows the loading message is shown as text in EmptyView, and ShowText
                    // also hides LoadingView. Other platforms show the spinner view instead.
                    case PageState.Loading:
                        ItemListView.IsVisible = false;
                        ItemListView.Footer = null;
                        if (UIUtils.IsWindows)
                            ShowText(AppStrings.Loading);
                        else
                        {
                            EmptyView.IsVisible = false;
                            LoadingView.IsVisible = true;
                        }
                        break;
                    // Leaves the existing list visible and only adds a spinner footer below the
                    // loaded items.
                    case PageState.AsyncLoading:
                        if (UIUtils.IsWindows)
                            ItemListView.Footer = new ContentView
                            {
                                Content = new ActivityIndicator
                                {
                                    IsVisible = true,
                                    IsRunning = true
                                },
                                HeightRequest = 100,
                                Padding = new Thickness(20, 10)
                            };
                        else
                            ItemListView.Footer = new ActivityIndicator
                            {
                                IsVisible = true,
                                IsRunning = true
                            };
                        break;
                    // Clears both indicators, then RefreshList picks between the list and the
                    // empty message.
                    case PageState.Completed:
                        LoadingView.IsVisible = false;
                        ItemListView.Footer = null;
                        RefreshList();
                        break;
                    case PageState.Error:
                        LoadingView.IsVisible = false;
                        ItemListView.Footer = null;
                        ShowText(AppStrings.Error);
                        break;
                }
                _pageState = value;
                // Only Loading marks the view busy, so any later state, including AsyncLoading,
                // clears the flag.
                IsBusy = value == PageState.Loading;
            }
        }
        private bool IsBusy;
        /// <summary>
        /// Result of enrolling the controller's query; its PageToken is where LoadMore starts the
        /// next page from.
        /// </summary>
        private SPQuery PreparedQuery;

        private void ShowText(string message)
        {
            EmptyView.Text = message;
            EmptyView.IsVisible = true;
            LoadingView.IsVisible = false;
        }

        private void RefreshList()
        {
            // Covers both a collection that was never created and one left empty by ForceLoad's
            // Clear.
            if (Complaints == null || Complaints.Count < 1)
            {
                ItemListView.IsVisible = false;
                EmptyView.Text = Controller.EmptyMessage;
                EmptyView.IsVisible = true;
            }
            else
            {
                ItemListView.IsVisible = true;
                EmptyView.IsVisible = false;
                ItemListView.ItemsSource = Complaints;
            }
        }

        private ObservableCollection<Complaint> Complaints;
        private ComplaintListController Controller;
        public ComplaintListView(ComplaintListController unAssignedListController)
        {
            InitializeComponent();
            Controller = unAssignedListController;
            // NeedRefresh has no branch in the setter, so this only records the state that
            // LoadOnDemand checks for.
            State = PageState.NeedRefresh;
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Set here rather than in the constructor because Controller supplies the item
            // template.
            ItemListView.ItemTemplate = Controller.ItemTemplate;
            ItemListView.ItemAppearing += ComplaintListView_ItemAppearing;
            ItemListView.ItemSelected += ItemSelected;
        }

        public event EventHandler<Complaint> ComplaintClickHandler;

        private void ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (!(e.SelectedItem is Complaint complaint))
            {
                return;
            }
            // Clearing the selection lets the same item be tapped again. The null selection this
            // raises returns early at the type check above.
            ItemListView.SelectedItem = null;
            ComplaintClickHandler.Invoke(this, complaint);
        }

        private async Task HandleListResponse(ListResponse<Complaint> response)
        {
            if (!response.IsSuccess)
            {
                State = PageState.Error;
            }
            else if (response.IsEmpty)
            {
                // An empty but successful page goes straight on to the next page. This repeats
                // until a page has items or LoadMore finds no next query.
                await LoadMore();
            }
            else
            {
                var items = response.Items;
                if (Complaints == null)
                {
                    // The first non-empty page creates the collection; later pages are added to
                    // the same instance, so the bound list updates in place.
                    Complaints = new ObservableCollection<Complaint>(items);
                }
                else
                {
                    items.ForEach(c =>
                    {
                        Complaints.Add(c);
                    });
                }
                State = PageState.Completed;
            }
        }

        public async Task ForceLoad(SPQuery query = null)
        {
            State = PageState.Loading;
            // Clears the items before reloading so new results are not appended after the old
            // ones.
            Complaints?.Clear();

            if (query != null)
            {
                Controller.Query = query;
            }
            else
            {
                // With no new query, resetting the paging fields makes the current query start
                // again from its first page.
                Controller.Query.NextQuery = null;
                Controller.Query.PageToken = null;
            }
            await LoadComplaints();
        }

        private async Task LoadComplaints()
        {
            PreparedQuery = await BatchHelper.Enroll<Complaint>(Controller.Query);
            var list = await SharePointBroker.QueryList<Complaint>(Controller.Query);
            await HandleListResponse(list);
        }

        public async Task LoadOnDemand()
        {
            // Loads only once, from the NeedRefresh state the view starts in; ForceLoad reloads at once.
            if (State == PageState.NeedRefresh)
            {
                State = PageState.Loading;
                await LoadComplaints();
            }
        }

        private async Task LoadMore()
        {
            // Gets the query for the page after PreparedQuery's token; null means there are no
            // more pages.
            var nextQuery = BatchHelper.GetNextQuery(PreparedQuery.PageToken);
            if (nextQuery != null)
            {
                // With nothing shown yet, the full loading view stays up instead of a footer
                // spinner.
                if (Complaints != null && Complaints.Count > 0)
                    State = PageState.AsyncLoading;
                var list = await SharePointBroker.QueryList<Complaint>(nextQuery);
                await HandleListResponse(list);
            }
            else
            {
                // Ends paging and shows whatever has been collected, or the empty message.
                State = PageState.Completed;
            }
        }

        /// <summary>
        /// Async void because it is an event handler, so exceptions from LoadMore are not returned
        /// to a caller.
        /// </summary>
        private async void ComplaintListView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            var item = e.Item as Complaint;
            // Paging is triggered only when the last collected item scrolls into view; appearances
            // while a page is still being fetched are ignored.
            if (State != PageState.AsyncLoading && Complaints != null && Complaints.LastOrDefault() == item)
            {
                await LoadMore();
            }
        }
    }
}
