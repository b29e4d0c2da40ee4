/*
 * Shows a scrolling list of customers or distributors and loads further pages as the user reaches
 * the end of the list. The caller sets RequestType, NextOdataLink and BrowseListResults before the
 * page appears, and a null BrowseListResults makes the page show an error and close itself. When
 * the last row appears, LoadPaginatedList fetches the page at NextOdataLink and appends its rows.
 * The State property records this and shows a footer spinner. Tapping a row opens the complaint
 * list for that user.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using DorbeLia.Api;
using Dorbelia.Api;
using Dorbelia.Translations;
using Dorbelia.UI;
using Dorbelia.Utils;
using Dorbelia.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.Pages.RSEPage
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RSEBrowseListPage : ContentPage
    {
        BrowseRequestType _requestType;
        /// <summary>
        /// The value also picks which API LoadPaginatedList calls and which model type it casts the
        /// response to.
        /// </summary>
        public BrowseRequestType RequestType
        {
            get => _requestType;
            set
            {
                _requestType = value;
                Title = _requestType == BrowseRequestType.CUSTOMER ? AppStrings.Customers : AppStrings.Distributors;
            }
        }



        PageState _pageState;
        /// <summary>
        /// While IsBusy, requests to move to Loading or NeedRefresh are dropped. A scroll to the
        /// end during a running load therefore leaves State at AsyncLoading, and LoadPaginatedList,
        /// which needs NeedRefresh, returns without starting a second request.
        /// </summary>
        PageState State
        {
            get => _pageState;
            set
            {
                if (IsBusy && (value == PageState.Loading || value == PageState.NeedRefresh))
                {
                    return;
                }

                switch (value)
                {
                    case PageState.AsyncLoading:
                        CustomerList.Footer = new ActivityIndicator { IsVisible = true, IsRunning = true };
                        break;
                    case PageState.Completed:
                    case PageState.Error:
                        CustomerList.Footer = null;
                        break;
                }

                _pageState = value;
                // Only Loading and AsyncLoading count as busy, so Completed, Error and NeedRefresh
                // all let the next page load start.
                IsBusy = (value == PageState.Loading || value == PageState.AsyncLoading);
            }
        }

        ObservableCollection<RSEBrowseListItem> _browseListResults;
        /// <summary>
        /// A non-null collection binds the list and hooks the end-of-list handler. Setting null
        /// changes nothing on screen.
        /// </summary>
        public ObservableCollection<RSEBrowseListItem> BrowseListResults
        {
            get => _browseListResults;
            set
            {
                _browseListResults = value;
                if (_browseListResults != null)
                {
                    CustomerList.IsVisible = true;
                    CustomerList.ItemTemplate = new DataTemplate(typeof(RSEBrowseListCell));
                    CustomerList.ItemsSource = _browseListResults;
                    CustomerList.ItemAppearing += async (sender, e) =>
                    {
                        // A row triggers a load only when it equals the collection's last element.
                        if (e.Item is RSEBrowseListItem listItem && _browseListResults != null && _browseListResults.Last() == listItem)
                        {
                            // A null link means the server reported no further pages.
                            if (NextOdataLink != null)
                            {
                                State = PageState.NeedRefresh;
                                await LoadPaginatedList();
                            }
                        }
                    };
                }
            }
        }
        async Task LoadPaginatedList()
        {
            if (State == PageState.NeedRefresh)
            {
                State = PageState.AsyncLoading;

                // Both APIs follow the stored next link instead of rebuilding the query.
                var response = RequestType == BrowseRequestType.CUSTOMER ?
                    await CustomerAPI.ExecuteNextReqest(NextOdataLink) :
                    await DistributorAPI.ExecuteNextReqest(NextOdataLink);
                if (!response.IsSuccess)
                {
                    // On failure NextOdataLink is kept. When the last row appears again, the same
                    // page is requested again.
                    State = PageState.Error;
                }
                else
                {
                    // The link is replaced before rows are appended. A null Next stops all further
                    // loading.
                    NextOdataLink = response.Next;
                    // Customer rows take MobileNumber as the phone. Distributor rows take
                    // ContactNumber and also carry SAPID.
                    var results = RequestType == BrowseRequestType.CUSTOMER ?
                        ((List<Customer>)response.Data).Select(listItem => new RSEBrowseListItem
                        {
                            Name = listItem.DisplayName,
                            Id = listItem.Id,
                            Email = listItem.Email,
                            PhoneNumber = listItem.MobileNumber,
                            Role = AppStrings.Customer,
                        }).ToList() :
                        ((List<Model.Distributor>)response.Data).Select(listItem => new RSEBrowseListItem
                        {
                            Name = listItem.DisplayName,
                            Id = listItem.Id,
                            Email = listItem.Email,
                            PhoneNumber = listItem.ContactNumber,
                            Role = AppStrings.Distributor,
                            SAPID = listItem.SAPID
                        }).ToList();

                    foreach (var result in results)
                    {
                        // Rows are added one by one to the bound collection, so the list grows in
                        // place and keeps its scroll position.
                        BrowseListResults.Add(result);
                    }
                    State = PageState.Completed;
                }
            }
        }

        public string NextOdataLink { get; set; }

        public RSEBrowseListPage()
        {
            InitializeComponent();
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();
            // A null value means the caller had no results to give, so the user gets a
            // server-error toast and the page is popped.
            if (BrowseListResults == null)
            {
                UIUtils.ShortToast(AppStrings.Server_Error);
                Navigation.PopAsync();
            }
        }

        void OnSelectItem(object sender, SelectedItemChangedEventArgs e)
        {
            if (!(e.SelectedItem is RSEBrowseListItem listItem))
            {
                return;
            }

            // Clearing the selection lets the same row be tapped again after returning.
            CustomerList.SelectedItem = null;
            var page = new XComplaintListPage(new SummaryItem
            {
                CellType = Cell.CellType.NORMAL,
                Name = AppStrings.Browse,
                Query = ComplaintQueries.ComplaintsByUser(listItem.Role, listItem.Id),
                EmptyMessage = AppStrings.NoRequestsFound
            });

            Navigation.PushAsync(page);
        }
    }
}
