/*
 * Shows a searchable, paged list of products, lets the user pick one, then passes the chosen
 * item's name, product code, title and id to the callback given at construction and leaves the
 * page. LoadOnDemand runs searches and loads the first page, replacing the list. LoadPaginatedList
 * appends later pages when the last row appears. Both run only while State is NeedRefresh. The
 * State setter refuses NeedRefresh or Loading while IsBusy, so a request in flight blocks new ones
 * until it ends in Completed or Error.
 */
using Dorbelia.Api;
using Dorbelia.Translations;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dorbelia.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ModelSelectionPage : ContentPage
    {
        /// <summary>
        /// Backing collection for the list view. It is replaced on each search and appended to for
        /// each further page.
        /// </summary>
        ObservableCollection<SeletableListViewItem> SelectableItemList;
        SeletableListViewItem _userSelectedItem;
        /// <summary>
        /// Link to the next page of results from the last response. Null means there is nothing
        /// more to page in.
        /// </summary>
        string NextOdataLink;
        /// <summary>
        /// Receives name, product code, title and id, in that order, when the user confirms.
        /// </summary>
        Action<string, string, string, string> onSelectionModel;
        RSEPage.PageState _pageState;

        /// <summary>
        /// The setter keeps AssignButton enabled only while an item is selected, so clearing the
        /// selection on a new search also disables confirming.
        /// </summary>
        SeletableListViewItem UserSelectedItem
        {
            get { return _userSelectedItem; }
            set { _userSelectedItem = value;
                AssignButton.IsEnabled = _userSelectedItem != null;
            }
        }

        public ModelSelectionPage(Action<string, string, string, string> onSelectionModel,
            string searchQuery)
        {
            this.onSelectionModel = onSelectionModel;
            // Set before InitializeComponent. This works only because the switch has no
            // NeedRefresh case, so no controls are touched yet; it also sets IsBusy to false.
            State = RSEPage.PageState.NeedRefresh;
            InitializeComponent();
            InitializeModelList();

            if (!string.IsNullOrEmpty(searchQuery))
            {
                ModelSearchView.Text = searchQuery;
            }

            if (Xamarin.Forms.Device.RuntimePlatform == Device.Android)
            {
                ModelSearchView.HeightRequest = 40;
            }
        }

        RSEPage.PageState State
        {
            get { return _pageState; }

            set {
                // Guard against overlapping loads. During Loading or AsyncLoading, a request to go
                // back to NeedRefresh is dropped, so the caller's later State == NeedRefresh check
                // fails and no second request starts. Completed, Error and Empty still pass and
                // end the busy period.
                if (IsBusy && (value == RSEPage.PageState.NeedRefresh || value == RSEPage.PageState.Loading))
                    return;
                
                switch (value)
                {
                    case RSEPage.PageState.Loading:
                        LoadingIndicator.IsVisible = true;
                        break;
                    case RSEPage.PageState.AsyncLoading:
                        SEListView.Footer = new ActivityIndicator() { IsVisible = true, IsRunning = true };
                        break;
                    case RSEPage.PageState.Completed:
                        // Reassigning the same collection after a page append is harmless. After a
                        // new search, this points the list at the freshly built collection.
                        SEListView.ItemsSource = SelectableItemList;
                        LoadingIndicator.IsVisible = false;
                        SEListView.Footer = null;
                        break;
                    case RSEPage.PageState.Error:
                        LoadingIndicator.IsVisible = false;
                        SEListView.Footer = null;
                        UIUtils.ShortToast(AppStrings.Server_Error);
                        break;
                    case RSEPage.PageState.Empty:
                        LoadingIndicator.IsVisible = false;
                        SEListView.Footer = null;
                        UIUtils.ShortToast(AppStrings.NoSearchResults);
                        break;
                }

                _pageState = value;
                // IsBusy is true only for the two loading states, and it is what the guard above
                // reads.
                IsBusy = (value == RSEPage.PageState.Loading || value == RSEPage.PageState.AsyncLoading);
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Loads only while State is NeedRefresh, so returning to the page after Completed or
            // Error does not reload.
            await LoadOnDemand();
        }

        async void Handle_TextChanged(object sender, TextChangedEventArgs e)
        {
            //Cleared Search Text
            if (string.IsNullOrWhiteSpace(e.NewTextValue))
            {
                // Clearing the search text reloads the unfiltered list with the empty text as the
                // query.
                State = RSEPage.PageState.NeedRefresh;
                await LoadOnDemand();
            }
        }

        public void InitializeModelList()
        {
            SEListView.ItemTemplate = new DataTemplate(typeof(UI.PumpModelListItem));

            //next page functionality 
            SEListView.ItemAppearing += async (sender, e) =>
            {
                SeletableListViewItem item = e.Item as SeletableListViewItem;
                // Paging starts only when the last row of the current collection appears and the
                // server gave a next link. If a load is already running, the NeedRefresh
                // assignment is ignored and LoadPaginatedList does nothing.
                if (SelectableItemList != null && SelectableItemList.Last() == item && NextOdataLink != null)
                {
                    State = RSEPage.PageState.NeedRefresh;
                    await LoadPaginatedList();
                }
            };
        }

        async Task LoadPaginatedList()
        {
            if (State == RSEPage.PageState.NeedRefresh)
            {
                State = RSEPage.PageState.AsyncLoading;

                WebResponse webResponse = await ProductsApi.ExecuteNextProductReqest(NextOdataLink);

                if (!webResponse.IsSuccess)
                {
                    State = RSEPage.PageState.Error;
                    return;
                }

                NextOdataLink = webResponse.Next;

                // Items are added one by one to the existing ObservableCollection, so the list
                // grows in place without being rebuilt.
                foreach (Product product in webResponse.Data as List<Product>)
                {
                    SelectableItemList.Add(new SeletableListViewItem()
                    {
                        Name = product.ProductName,
                        Id = product.Id.GetValueOrDefault().ToString(),
                        PhoneNumber = product.ProductCode,
                        IsSelected = false,
                        Title = product.Title,
                    });
                }
                State = RSEPage.PageState.Completed;
            }
        }

        async Task LoadOnDemand()
        {
            if (State == RSEPage.PageState.NeedRefresh)
            {
                // Cleared first so an old next link cannot be followed if this request fails.
                NextOdataLink = null;
                State = RSEPage.PageState.Loading;
                UserSelectedItem = null;
                
                WebResponse webResponse = await ProductsApi.GetAllProducts(
                   ModelSearchView.Text);
                
                if (!webResponse.IsSuccess)
                {
                    // On failure the page moves to Error, which hides the indicator, shows the
                    // message and clears IsBusy so later requests can run.
                    State = RSEPage.PageState.Error;
                    return;
                }

                NextOdataLink = webResponse.Next;

                List<SeletableListViewItem> modelListSource = (webResponse.Data as List<Product>).Select(se => new SeletableListViewItem()
                {
                    Name = se.ProductName,
                    Id = se.Id.GetValueOrDefault().ToString(),
                    PhoneNumber = se.ProductCode,
                    IsSelected = false,
                    Title = se.Title,
                }).ToList();

                // A new collection replaces the old one, dropping any earlier pages and IsSelected
                // flags.
                SelectableItemList = new ObservableCollection<SeletableListViewItem>(modelListSource);
                State = RSEPage.PageState.Completed;
            }
        }

        async void OnSearchAction(object sender, EventArgs e)
        {
            // Requires at least two characters: "a" shows the toast, while "ab" searches. The
            // check counts raw length, so two spaces also pass.
            if ((ModelSearchView.Text ?? string.Empty).Length <= 1)
            {
                UIUtils.ShortToast(AppStrings.MinModelSearch);
                return;
            }

            State = RSEPage.PageState.NeedRefresh;
            await LoadOnDemand();
        }

        void OnSEListItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            SeletableListViewItem selected = (e.SelectedItem as SeletableListViewItem);
            if (selected == null)
                return;

            // Clears the list view's own highlight so the same row can be tapped again; IsSelected
            // on the item shows the choice instead. Clearing it raises this handler again with
            // null, which the check above returns on.
            SEListView.SelectedItem = null;

            // Tapping the current choice keeps it; it does not toggle it off.
            if (selected == UserSelectedItem)
                return;

            if (UserSelectedItem != null)
            {
                UserSelectedItem.IsSelected = false;
            }

            selected.IsSelected = true;
            UserSelectedItem = selected;
            ModelSearchView.Unfocus();
        }

        void OnSelectTap(object sender, EventArgs args)
        {
            if (UserSelectedItem == null)
            {
                UIUtils.ShortToast("Please select a model");
                return;
            }

            // With no callback, nothing is reported and the page stays open.
            if (onSelectionModel != null)
            {
                onSelectionModel(UserSelectedItem.Name, UserSelectedItem.PhoneNumber, UserSelectedItem.Title, UserSelectedItem.Id);
                this.Navigation.PopAsync();
            }

        }
    }
}
