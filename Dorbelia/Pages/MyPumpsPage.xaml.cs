/*
 * Shows a customer's pumps (customer products) in a paged, searchable list and lets the user add a
 * pump, start a complaint from a pump, or, when a complaint is given, choose one pump for it. The
 * constructor sets the state to NeedRefresh, and OnAppearing then runs LoadPumps, which fetches
 * the first page only in that state; scrolling to the last row pulls later pages through the next
 * OData link. The State property drives the loading indicator and list footer, and through IsBusy
 * it drops refresh requests made while a load is running. A chosen pump goes either to the
 * OnPumpSelected callback or to the server as the complaint's pump.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Dorbelia.Api;
using Dorbelia.Model;
using Dorbelia.Session;
using Dorbelia.Translations;
using Dorbelia.UI;
using Dorbelia.Utils;
using Xamarin.Forms;

namespace Dorbelia.Pages
{
    public partial class MyPumpsPage : ContentPage
    {
        /// <summary>
        /// Null when the page lists pumps from the menu; when set, rows become selectable and pumps
        /// are loaded for the complaint's customer.
        /// </summary>
        private Complaint Complaint;
        /// <summary>
        /// Raw server records behind PumpList, kept so a row can be mapped back to its full record
        /// by Id.
        /// </summary>
        private List<CustomerAndProducts> CustomerProductList;
        private SelectablePumpItem _userSelectedItem;
        private SelectablePumpItem UserSelectedItem
        {
            get { return _userSelectedItem; }
            // The select button's enabled state follows this value, so clearing it also disables
            // the button.
            set
            {
                _userSelectedItem = value;
                SelectPumpButton.IsEnabled = _userSelectedItem != null;
            }
        }
        private bool FromPumpEditPage;

        /// <summary>
        /// Takes the selected row's Id and its ProductId (0 when missing).
        /// </summary>
        public Action<int, int> OnPumpSelected { get; set; }

        public MyPumpsPage() : this(null, false) { }

        ObservableCollection<SelectablePumpItem> PumpList = new ObservableCollection<SelectablePumpItem>();
        public MyPumpsPage(Complaint complaint, bool fromComplaintEditPage)
        {
            InitializeComponent();
            Complaint = complaint;
            FromPumpEditPage = fromComplaintEditPage;
            InitializeMyPumpListList();

            ToolbarItems.Add(new ToolbarItem
            {
                Icon = "add.png",
                Text = "Create",
                Command = new Command(() =>
                {
                    // The new pump belongs to the complaint's customer ("0" if the complaint has
                    // no customer id) or else to the current user; OnAddNewPump reloads the list
                    // afterwards.
                    Navigation.PushAsync(new AddPumpPage(Complaint != null ? Complaint.CustomerIdId.GetValueOrDefault().ToString() : SessionManager.CurrentUser.ID, OnAddNewPump));

                })
            });
            if (Complaint != null && OnPumpSelected != null)
                Title = AppStrings.CustomerPumps;
            // Makes the first OnAppearing call load the list, because LoadPumps only runs in this
            // state.
            State = RSEPage.PageState.NeedRefresh;

            if (Device.RuntimePlatform == "Android")
                SearchView.HeightRequest = 40;

        }

        private string NextOdataLink;
        /// <summary>
        /// Appends the page at NextOdataLink to both lists. It acts only in NeedRefresh, so a call
        /// made during another load does nothing.
        /// </summary>
        async Task LoadPaginatedList()
        {
            if (State == RSEPage.PageState.NeedRefresh)
            {
                State = RSEPage.PageState.AsyncLoading;
                var response = await ProductsApi.ExecuteNextReqest(NextOdataLink);
                if (!response.IsSuccess)
                    State = RSEPage.PageState.Error;
                else
                {
                    // Stores the following page's link; once the server returns null, no further
                    // page is requested.
                    NextOdataLink = response.Next;
                    foreach (var cp in response.Data as List<CustomerAndProducts>)
                    {
                        CustomerProductList.Add(cp);
                        PumpList.Add(new SelectablePumpItem()
                        {
                            ImagePath = cp.ImagePath ?? "place_holder.png",
                            IdentificationNumber = cp.IdentificationNumber,
                            IdentificationType = cp.IdentificationType,
                            ProductName = cp.ProductName,
                            ProductId = cp.ProductIdId,
                            InvoiceNo = cp.InvoiceNo,
                            Id = cp.Id.GetValueOrDefault(),
                            ProductCode = cp.ProductCodes
                        });
                    }
                    State = RSEPage.PageState.Completed;
                }
            }
        }

        public void InitializeMyPumpListList()
        {
            // Each cell gets the create-complaint handler and a flag that is true when no
            // complaint is given.
            MyPumpList.ItemTemplate = new DataTemplate(() => { return new MyPumpsCell(onCreateComplaintClick, Complaint == null); });

            MyPumpList.ItemAppearing += async (sender, e) =>
            {
                var item = e.Item as SelectablePumpItem;
                // Starts the next page only when the last row scrolls into view and another page
                // exists.
                if (PumpList != null && PumpList.Last() == item && NextOdataLink != null)
                {
                    State = RSEPage.PageState.NeedRefresh;
                    await LoadPaginatedList();
                }
            };
        }

        private RSEPage.PageState _pageState;
        RSEPage.PageState State
        {
            get { return _pageState; }
            set
            {
                // Example: while a page is loading (AsyncLoading), setting NeedRefresh is ignored
                // and the state stays AsyncLoading, so a second fetch cannot start.
                if (IsBusy && (value == RSEPage.PageState.Loading || value == RSEPage.PageState.NeedRefresh))
                    return;

                switch (value)
                {
                    case RSEPage.PageState.Loading:
                        LoadingIndicator.IsVisible = true;
                        break;
                    case RSEPage.PageState.AsyncLoading:
                        MyPumpList.Footer = new ActivityIndicator { IsVisible = true, IsRunning = true };
                        break;
                    case RSEPage.PageState.Completed:
                        // ItemsSource is rebound here because LoadPumps replaces PumpList with a
                        // new collection.
                        MyPumpList.ItemsSource = PumpList;
                        LoadingIndicator.IsVisible = false;
                        MyPumpList.Footer = null;
                        break;
                    case RSEPage.PageState.Error:
                        LoadingIndicator.IsVisible = false;
                        MyPumpList.Footer = null;
                        UIUtils.ShortToast(AppStrings.Server_Error);
                        break;
                    case RSEPage.PageState.Empty:
                        LoadingIndicator.IsVisible = false;
                        MyPumpList.Footer = null;
                        UIUtils.ShortToast(AppStrings.NoSearchResults);
                        break;
                }
                _pageState = value;
                // Busy only during Loading or AsyncLoading; this is what the guard above checks.
                IsBusy = value == RSEPage.PageState.Loading || value == RSEPage.PageState.AsyncLoading;
            }
        }

        void PumpListItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var SelectedItem = e.SelectedItem as SelectablePumpItem;
            if (SelectedItem == null)
                return;
            ((ListView)sender).SelectedItem = null;
            // Rows are only selectable when choosing a pump for a complaint; otherwise tapping a
            // row does nothing here.
            if (Complaint != null)
            {
                // Tapping the already selected row leaves the selection unchanged.
                if (SelectedItem == UserSelectedItem)
                    return;
                if (UserSelectedItem != null)
                    UserSelectedItem.IsSelected = false;
                UserSelectedItem = SelectedItem;
                UserSelectedItem.IsSelected = true;
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await LoadPumps();
        }

        async Task LoadPumps()
        {
            if (State == RSEPage.PageState.NeedRefresh)
            {
                State = RSEPage.PageState.Loading;
                // Resetting the link means a fresh load starts again from the first page.
                NextOdataLink = null;

                // Cleared before the fetch so the selection is rebuilt from the new rows below.
                UserSelectedItem = null;
                var user = SessionManager.CurrentUser;
                // Pumps are fetched for the customer (from the menu) or when a complaint is given;
                // otherwise the list is left unchanged and the state still goes to Completed.
                if (user.Role == Session.Role.Customer || Complaint != null)
                {
                    var response = await ProductsApi.GetCustomerProducts(
                        Complaint != null ? Complaint.CustomerIdId.GetValueOrDefault().ToString() : user.ID,
                        SearchView.Text);
                    if (!response.IsSuccess)
                    {
                        State = RSEPage.PageState.Error;
                        return;
                    }
                    else
                    {
                        // The fetched page replaces the earlier records; paging then appends to
                        // this list.
                        CustomerProductList = response.Data as List<CustomerAndProducts>;
                        NextOdataLink = response.Next;
                        if (CustomerProductList.Count > 0)
                        {
                            PumpList = new ObservableCollection<SelectablePumpItem>(CustomerProductList.Select(se => new SelectablePumpItem()
                            {

                                ImagePath = se.ImagePath ?? "place_holder.png",
                                IdentificationNumber = se.IdentificationNumber,
                                IdentificationType = se.IdentificationType,
                                ProductName = se.ProductName,
                                ProductId = se.ProductIdId,
                                InvoiceNo = se.InvoiceNo,
                                Id = se.Id.GetValueOrDefault(),
                                ProductCode = se.ProductCodes
                            }).ToList());
                            if (Complaint != null)
                            {
                                if (Complaint.CustomerAndProductIdId.HasValue)
                                {
                                    // First throws when no row has the complaint's pump id; the
                                    // empty catch leaves UserSelectedItem null so the fallback
                                    // below applies. Example: the complaint refers to pump 7 but
                                    // the first page lacks it, so the first row is selected
                                    // instead.
                                    try
                                    {
                                        UserSelectedItem = PumpList.First(item => item.Id == Complaint.CustomerAndProductIdId);
                                    }
                                    catch
                                    {

                                    }
                                }
                                if (UserSelectedItem == null)
                                    UserSelectedItem = PumpList.First();
                                SelectPumpButton.IsVisible = true;
                                UserSelectedItem.IsSelected = true;

                            }
                        }
                        // Runs even when nothing matched, so an empty result shows the empty text
                        // instead of the list.
                        ShowHideStatusView();
                    }
                }
                State = RSEPage.PageState.Completed;
            }
        }



        async void OnSearchAction(object sender, EventArgs e)
        {
            // Needs at least two characters; "a" only shows a toast and keeps the current list.
            if (SearchView.Text == null || SearchView.Text.Length <= 1)
            {
                UIUtils.ShortToast(AppStrings.MinModelSearch);
                return;
            }
            State = RSEPage.PageState.NeedRefresh;
            await LoadPumps();
        }

        async void Handle_TextChanged(object sender, TextChangedEventArgs e)
        {

            // Fires when the search box is cleared, reloading the list without the search filter.
            if (e.OldTextValue != null && e.NewTextValue != null && e.NewTextValue == "")
            {
                State = RSEPage.PageState.NeedRefresh;
                await LoadPumps();
            }
        }

        private void ShowHideStatusView()
        {

            // Example: zero records shows EmptyText and hides the list; its wording depends on
            // whether a search text is present.
            var empty = CustomerProductList == null || CustomerProductList.Count == 0;
            if (string.IsNullOrEmpty(SearchView.Text))
                EmptyText.Text = AppStrings.NoPumps;
            else
                EmptyText.Text = AppStrings.NoSearchResults;
            EmptyText.IsVisible = empty;
            MyPumpList.IsVisible = !empty;
        }

        public async void OnAddNewPump(CustomerAndProducts product)
        {
            State = RSEPage.PageState.NeedRefresh;
            // Clears the search so the reload is not filtered.
            SearchView.ClearValue(SearchBar.TextProperty);
            await LoadPumps();
            // In complaint mode the first row becomes the selection, replacing any earlier one.
            if (Complaint != null && PumpList?.Count > 0)
            {
                if (UserSelectedItem != null)
                    UserSelectedItem.IsSelected = false;
                UserSelectedItem = PumpList.First();
                PumpList.First().IsSelected = true;
                SelectPumpButton.IsVisible = true;
            }
            ShowHideStatusView();
        }

        public void onCreateComplaintClick(SelectablePumpItem cp)
        {
            // Looks up the full record by the row's Id to open the complaint screen for that pump.
            CreateComplaintScreen screen = new CreateComplaintScreen(CustomerProductList.First(item => item.Id == cp.Id));
            screen.ComplaintCreated += OnComplaintCreated;

            Navigation.PushAsync(screen);
        }
        private void OnComplaintCreated(object sender, EventArgs e)
        {

            // Once a complaint is created, the app switches its main menu to the complaints
            // section.
            DorbeliaNavigator.SelectMasterItem("complaints");


        }

        private async void SelectPumpButton_Clicked(object sender, EventArgs e)
        {

            if (UserSelectedItem == null)
            {
                UIUtils.ShortToast("Please select any pump");
                return;
            }

            // With a callback set, the caller gets the choice and this page only closes; nothing
            // is sent to the server here.
            if (OnPumpSelected != null)
            {
                OnPumpSelected(UserSelectedItem.Id, UserSelectedItem.ProductId.GetValueOrDefault());
                await Navigation.PopAsync();
            }
            else
            {
                var dialog = UIUtils.ShowProgressDialog(AppStrings.Loading);
                // Links the chosen pump and its product (0 when missing) to the existing complaint
                // on the server.
                var response = await DorbeLia.API.ComplaintAPI.AddCustomerProductRelation(Complaint.Id, UserSelectedItem.Id, UserSelectedItem.ProductId.GetValueOrDefault());


                // The progress dialog is closed before the result is checked, so it closes on
                // failure too.
                dialog.Dispose();
                if (response.IsSuccess)
                {
                    // Updates the local complaint to match the server and notifies "PumpSelected"
                    // subscribers with the pump id.
                    Complaint.CustomerAndProductIdId = UserSelectedItem.Id;
                    MessagingCenter.Send(this, "PumpSelected", UserSelectedItem.Id);
                    await UIUtils.ShowAlert(AppStrings.Alert, AppStrings.AlertPumpSelected);
                    if (FromPumpEditPage)
                    {
                        // Removes the page below this one, so the pop returns two levels. Example:
                        // stack [List, Edit, Pumps] becomes [List, Pumps], then popping lands on
                        // List.
                        Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
                    }
                    await Navigation.PopAsync();
                }
                else
                {
                    await UIUtils.ShowError(AppStrings.Server_Error);
                }
            }
        }
    }

}
