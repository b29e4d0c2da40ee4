/*
 * Shows one of several complaint lists, chosen by the page mode. It loads the first page when the
 * page appears and appends further pages as the user scrolls. A single State property drives the
 * screen: each load step assigns it, and its setter switches between the loading view, the footer
 * spinner, the empty view and the list, and drops some transitions while a full load runs.
 * OnAppearing and the detail page's change event both reach LoadOnDemand, which fetches only when
 * State is NeedRefresh. Paging follows the next link that each response returns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Dorbelia.Api;
using Dorbelia.Model;
using Dorbelia.Translations;
using Dorbelia.UI;
using Dorbelia.Utils;
using DorbeLia.API;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using WebResponse = Dorbelia.Api.WebResponse;
using Logger = Utils.Logger;

namespace Dorbelia.Pages.RSEPage
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RSEComplaintsListPage : ContentPage
    {
        #region Declarations
        /// <summary>
        /// Fixed at construction; it selects the title, the empty text, the row template and which
        /// API call loads the data.
        /// </summary>
        private readonly RSEPageMode PageMode;
        private bool isBusy;
        private PageState _pageState;
        /// <summary>
        /// Next-page link from the latest response; null means there are no more pages, and that
        /// stops ItemAppearing from paging.
        /// </summary>
        private string NextOdataLink;
        /// <summary>
        /// Null until the first successful load. A full load replaces it with a new collection and
        /// paging appends to it; it is bound as the list's ItemsSource.
        /// </summary>
        private ObservableCollection<Complaint> Complaints;
        #endregion
        /// <summary>
        /// Every load step goes through this setter, so the visible views always follow the stored
        /// state.
        /// </summary>
        private PageState State
        {
            get => _pageState;
            set
            {
                // IsBusy is the page's own flag and is true only while State is Loading. During a
                // full load the setter drops Complete, AsyncLoading and NeedRefresh without
                // storing them, so neither paging nor a refresh can start until Completed or Error
                // arrives.
                if (IsBusy)
                    switch (value)
                    {
                        case PageState.Complete:
                        case PageState.AsyncLoading:
                        case PageState.NeedRefresh:
                            return;
                    }

                // NeedRefresh has no case here and changes no views; it is only stored.
                switch (value)
                {
                    case PageState.Loading:
                        LoadingView.IsVisible = true;
                        EmptyView.IsVisible = false;
                        ComplaintListView.IsVisible = false;
                        ComplaintListView.Footer = null;
                        break;
                    case PageState.AsyncLoading:
                        ComplaintListView.Footer = new ActivityIndicator {IsVisible = true, IsRunning = true};
                        break;
                    case PageState.Completed:
                        LoadingView.IsVisible = false;
                        ComplaintListView.Footer = null;
                        // RefreshList decides whether the list or the empty view is shown.
                        RefreshList();
                        break;
                    // The error reuses the empty view, whose text InitPage set for the mode.
                    case PageState.Error:
                        LoadingView.IsVisible = false;
                        ComplaintListView.Footer = null;
                        ShowText(AppStrings.Error);
                        break;
                }

                _pageState = value;
                // This runs after the switch, so any accepted state other than Loading clears the
                // busy flag.
                IsBusy = value == PageState.Loading;
            }
        }

        public RSEComplaintsListPage(RSEPageMode _pageMode)
        {
            InitializeComponent();
            PageMode = _pageMode;
            // Marks the page as needing data so the first OnAppearing performs the initial load;
            // the constructor itself fetches nothing.
            State = PageState.NeedRefresh;
            InitPage();
            InitListView();
        }

        /// <summary>
        /// The customer or distributor whose requests are listed in BROWSE_REQUESTS_MODE. It must
        /// be set before the page appears, or the load in that mode pops the page.
        /// </summary>
        public RSEBrowseListItem RSEBrowseListItem { get; set; }

        private void InitPage()
        {
            // A mode without a case keeps the default title and empty text.
            switch (PageMode)
            {
                case RSEPageMode.ESCALATION_MODE:
                    Title = AppStrings.EscalatedIssues;
                    EmptyView.Text = AppStrings.NoEscalationsFound;
                    break;
                case RSEPageMode.ASSIGNED_SELF_MODE:
                    Title = AppStrings.AssignedSelf;
                    EmptyView.Text = AppStrings.RSENoAssignedIssues;
                    break;
                case RSEPageMode.ASSIGNED_DISTRIBUTOR_MODE:
                    Title = AppStrings.AssignedDistb;
                    EmptyView.Text = AppStrings.DistributorNoAssignedIssues;
                    break;
                case RSEPageMode.LOW_RATING_MODE:
                    Title = AppStrings.LowRatings;
                    EmptyView.Text = AppStrings.NoLowRatedIssues;
                    break;
                case RSEPageMode.FOC_MODE:
                    Title = AppStrings.Tile_FOC_Requests;
                    EmptyView.Text = AppStrings.NoFocRequests;
                    break;
                case RSEPageMode.BROWSE_REQUESTS_MODE:
                    Title = AppStrings.Requests;
                    EmptyView.Text = AppStrings.NoRequestsFound;
                    break;
                case RSEPageMode.SPARE_SHORTAGE_ISSUES:
                    Title = AppStrings.Tile_Spare_required;
                    EmptyView.Text = AppStrings.NoRequestsFound;
                    break;
                case RSEPageMode.HIGH_PRIORITY_ISSUES:
                    Title = AppStrings.Tile_High_priority;
                    EmptyView.Text = AppStrings.NoPriorityIssues;
                    break;
                case RSEPageMode.RESOLVED_ISSUES:
                    Title = AppStrings.Tile_Resolved;
                    EmptyView.Text = AppStrings.NoResolvedIssues;
                    break;
            }
        }

        private void InitListView()
        {
            if (PageMode == RSEPageMode.ESCALATION_MODE)
                ComplaintListView.ItemTemplate = new DataTemplate(() =>
                {
                    // Escalation rows get MODE_RSE_ESCALATED as the second argument and all other modes get 0. Each
                    // row's feedback action opens the rating page for that complaint.
                    return new SEComplaintListItem(complaint => { FeedbackButtonClicked(complaint); },
                        SEComplaintListItem.MODE_RSE_ESCALATED);
                });
            else
                ComplaintListView.ItemTemplate = new DataTemplate(() =>
                {
                    return new SEComplaintListItem(complaint => { FeedbackButtonClicked(complaint); },
                        0);
                });
            // Paging is driven by rows scrolling into view.
            ComplaintListView.ItemAppearing += ComplaintListView_ItemAppearing;
        }

        private async void ComplaintListView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            var current = e.Item as Complaint;
            // Pages only when the appearing row is the last loaded complaint, a next link exists
            // and no page fetch is running. With 20 loaded rows, showing row 20 triggers a fetch
            // and showing row 19 does not. Setting NeedRefresh first lets LoadPaginatedList pass
            // its own check; during a full load the setter ignores it and nothing is fetched.
            if (Complaints != null && Complaints.Last() == current && NextOdataLink != null &&
                State != PageState.AsyncLoading)
            {
                State = PageState.NeedRefresh;
                await LoadPaginatedList();
            }
        }

        private async Task LoadPaginatedList()
        {
            if (State == PageState.NeedRefresh)
            {
                State = PageState.AsyncLoading;
                var response = await ComplaintAPI.ExecuteNextReqest(NextOdataLink);
                // On failure the state returns to Completed with NextOdataLink unchanged, so
                // bringing the last row into view again retries the same link.
                if (!response.IsSuccess)
                {
                    UIUtils.ShortToast(AppStrings.Server_Error);
                    State = PageState.Completed;
                    return;
                }

                NextOdataLink = response.Next;
                // Appending grows the bound collection in place; Completed then reassigns it as
                // ItemsSource.
                foreach (var complaint in (List<Complaint>) response.Data) Complaints.Add(complaint);
                State = PageState.Completed;
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Fetches only when State is NeedRefresh, so returning from a pushed page reloads only
            // if the detail page raised its change event.
            await LoadOnDemand();
        }

        private async Task LoadOnDemand()
        {
            if (State == PageState.NeedRefresh)
            {
                // Loading hides the list and the empty view and shows the loading view while the
                // request runs.
                State = PageState.Loading;
                await LoadComplaints();
            }
        }

        private async Task LoadComplaints()
        {
            WebResponse response = null;
            // A mode without a case leaves response null, which ends in the Error state.
            switch (PageMode)
            {
                case RSEPageMode.ESCALATION_MODE:
                    response = await ComplaintAPI.GetRSEEscalatedIssues();
                    break;
                case RSEPageMode.ASSIGNED_SELF_MODE:
                    response = await ComplaintAPI.GetRSESelfIssues();
                    break;
                case RSEPageMode.ASSIGNED_DISTRIBUTOR_MODE:
                    response = await ComplaintAPI.GetDistributorIssues();
                    break;
                case RSEPageMode.LOW_RATING_MODE:
                    response = await ComplaintAPI.GetLowRatedIssues();
                    break;
                case RSEPageMode.FOC_MODE:
                    response = await ComplaintAPI.GetFOCIssues();
                    break;
                case RSEPageMode.HIGH_PRIORITY_ISSUES:
                    response = await ComplaintAPI.GetHighPriorityIssues();
                    break;
                case RSEPageMode.SPARE_SHORTAGE_ISSUES:
                    response = await ComplaintAPI.GetSpareOnHoldIssues();
                    break;
                case RSEPageMode.BROWSE_REQUESTS_MODE:
                    if (RSEBrowseListItem == null)
                    {
                        UIUtils.ShortToast(AppStrings.Server_Error);
                        // After the pop, response stays null, so the Error state below is still
                        // set.
                        await Navigation.PopAsync();
                    }
                    else
                    {
                        // The flag is true when the item's role equals the localized customer
                        // string, and false for any other role.
                        response = await ComplaintAPI.GetIssuesByCustomerOrDistributor(RSEBrowseListItem.Id,
                            RSEBrowseListItem.Role.Equals(AppStrings.Customer));
                    }

                    break;
                case RSEPageMode.RESOLVED_ISSUES:
                    response = await ComplaintAPI.GetResolvedIssues();
                    break;
            }

            if (response == null || !response.IsSuccess)
            {
                State = PageState.Error;
            }
            else
            {
                // A new collection replaces the old one, and paging restarts from this response's
                // next link.
                Complaints = new ObservableCollection<Complaint>(response.Data as List<Complaint>);
                NextOdataLink = response.Next;
                Logger.WriteLine("Total result count >> " + Complaints.Count);
                State = PageState.Completed;
            }
        }

        private void ShowText(string message)
        {
            // The empty view shows the text InitPage set for the mode.
            ComplaintListView.IsVisible = false;
            EmptyView.IsVisible = true;
        }

        private void RefreshList()
        {
            // Both a null collection and zero items lead to the empty view.
            if (Complaints == null || Complaints.Count < 1)
            {
                ShowText(AppStrings.Empty_History);
                return;
            }

            ComplaintListView.IsVisible = true;
            EmptyView.IsVisible = false;
            // After paging this reassigns the same instance that is already bound.
            ComplaintListView.ItemsSource = Complaints;
        }

        public void FeedbackButtonClicked(Complaint complaint)
        {
            // Not awaited; the method returns before the modal page is shown.
            Navigation.PushModalAsync(new RatingPage(complaint));
        }

        private void ComplaintListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing SelectedItem at the end raises this handler again with null, which this
            // return ignores; the clearing also lets the same row be tapped again.
            if (e.SelectedItem == null) return;
            var page = new ComplaintDetailsPage2(e.SelectedItem as Complaint, false);
            // The detail page's change event triggers a reload of this list.
            page.ChangeListener += Page_ChangeListener;
            Navigation.PushAsync(page);
            ComplaintListView.SelectedItem = null;
        }

        private void Page_ChangeListener(object sender, EventArgs e)
        {
            // Forces a full reload from the first page. If a full load is already running, the
            // setter ignores NeedRefresh and LoadOnDemand does nothing.
            State = PageState.NeedRefresh;
            LoadOnDemand();
        }
    }
}
