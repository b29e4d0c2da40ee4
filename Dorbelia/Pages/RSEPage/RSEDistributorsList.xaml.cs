/*
 * Shows the current user's distributors in a list, fetched through the API when the page appears
 * or on pull-to-refresh. The private State property drives every view change: setting it toggles
 * the loading indicator, list and empty view, and also sets IsBusy. LoadOnDemand checks State
 * before calling LoadDistributors, which sets State to Error, Empty or Completed from the
 * response.
 */
using System;
using System.Collections.Generic;
using Dorbelia.Model;
using Dorbelia.Api;
using DorbeLia.Api;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dorbelia.Utils;
using Dorbelia.Session;
using Dorbelia.UI;
using System.Threading.Tasks;
using Dorbelia.Translations;

namespace Dorbelia.Pages.RSEPage
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RSEDistributorsList : ContentPage
    {
        private PageState _pageState;
        private List<Distributor> DistributorList;

        public RSEDistributorsList()
        {
            InitializeComponent();
                      
            DistListView.ItemTemplate = new DataTemplate(typeof(RSEDistributorCell));
            // Starting in NeedRefresh lets the first OnAppearing trigger a fetch.
            State = PageState.NeedRefresh;

            // Pull-to-refresh forces NeedRefresh so LoadOnDemand fetches even after Completed or
            // Error, then clears IsRefreshing to stop the spinner; during a running load
            // NeedRefresh is ignored, so no second fetch starts.
            DistListView.RefreshCommand = new Command( async () =>
            {
                State = PageState.NeedRefresh;
                await LoadOnDemand();
                DistListView.IsRefreshing = false;

            });
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();
            await LoadOnDemand();
        }

        /// <summary>
        /// Clears the selection so no row stays highlighted after a tap.
        /// </summary>
        void ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
        }

       
        private PageState State
        {
            get { return _pageState; }
            set
            {
                // While a load runs, moves to Loading or NeedRefresh are dropped so a second fetch
                // cannot start; Completed, Error and Empty still apply.
                if (IsBusy)
                {
                    if (value == PageState.Loading || value == PageState.NeedRefresh)
                    {
                        return;
                    }
                }

                switch (value)
                {
                    case PageState.Loading:
                        LoadingIndicator.IsVisible = true;
                        break;
                    case PageState.Completed:
                        LoadingIndicator.IsVisible = false;
                        DistListView.IsVisible = true;
                        EmptyView.IsVisible = false;
                        // Binds the list that LoadDistributors stored just before setting
                        // Completed.
                        DistListView.ItemsSource = this.DistributorList;
                        break;
                    case PageState.Error:
                        LoadingIndicator.IsVisible = false;
                        // Error hides only the indicator, leaving the list and empty view as they
                        // were.
                        UIUtils.ShortToast(AppStrings.Server_Error);
                        break;
                    // Empty hides the list and shows the message; Completed reverses this,
                    // so the list is shown again after a later non-empty load.
                    case PageState.Empty:
                        LoadingIndicator.IsVisible = false;
                        DistListView.IsVisible = false;
                        EmptyView.IsVisible = true;
                        break;
                }
                _pageState = value;

                //Make page busy if it is loading.
                IsBusy = value == PageState.Loading;
            }
        }

        private async Task LoadOnDemand()
        {
            // NeedRefresh or Empty starts a fetch; after Completed or Error, returning to the
            // page does not reload unless pull-to-refresh sets NeedRefresh again.
            if (State == PageState.NeedRefresh || State == PageState.Empty)
            {
                State = PageState.Loading;
                await LoadDistributors();
            }
        }

        private async Task LoadDistributors()
        {
            // Requests distributors for the signed-in user's ID.
            WebResponse responseJson = await DistributorAPI.GetDistributorForRSE(SessionManager.CurrentUser.ID);

            if (!responseJson.IsSuccess)
            {
                State = PageState.Error;
                return;
            }
            // Data is cast to List<Distributor>; a Count of zero shows the empty view instead of
            // the list.
            DistributorList = (List<Distributor>)responseJson.Data;
            if (DistributorList.Count == 0)
            {
                State = PageState.Empty;
                return;
            }

            State = PageState.Completed;
        }
    }
}
