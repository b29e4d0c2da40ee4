/*
 * Builds a management dashboard page whose tiles are created and loaded by a DashboardManager tied
 * to this page. The constructor adds sync and search toolbar items. For users whose role isn't
 * Regional_Service_Manager, it fills the tiles at once. Regional service managers first wait for
 * the region cache, whose callback moves to the main thread to either pick their single region or
 * show a region picker. Every reload goes through LoadOnDemand, which uses the page's IsBusy flag
 * to skip overlapping loads. The current user's RegionID in the session is the shared state the
 * picker writes before the tiles are rebuilt.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Acr.UserDialogs;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

using Dorbelia.Translations;
using Dorbelia.Pages.RSEPage;
using Dorbelia.Model;
using Dorbelia.Session;
using Dorbelia.Cache;
using Dorbelia.Utils;
using Dorbelia.Res;
using System.Collections.Generic;

namespace Dorbelia.Pages.Mgmt
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SummaryPage : ContentPage
    {
        /// <summary>
        /// Created in the constructor with this page and used by every later load and tile rebuild.
        /// </summary>
        DashboardManager DashboardManager;

        public SummaryPage()
        {
            InitializeComponent();

            if (UIUtils.IsTablet)
            {
                // On tablets the content gets a fixed width and is centered instead of stretching
                // across the screen.
                RootLayout.WidthRequest = Dimen.DashboardContentWidth;
                RootLayout.HorizontalOptions = LayoutOptions.Center;
            }

            if (UIUtils.IsWindows)
            { 
                RegionNameLabel.IsVisible = false;
            }

            ToolbarItems.Add(new ToolbarItem
            {
                Icon = (FileImageSource)"ic_sync.png",
                Text = AppStrings.Sync,
                Command = new Command(async () =>
                {
                    await LoadOnDemand();
                })
            });

            ToolbarItems.Add(new ToolbarItem
            {
                Icon = (FileImageSource)"ic_search_white.png",
                Text = AppStrings.Search,
                Command = new Command(async () =>
                {
                    await Navigation.PushAsync(new RSERequestSearchPage());
                })
            });
            
			//Tiles
            this.DashboardManager = new DashboardManager(this);


            
            //add which page will be display by the condition
            if (SessionManager.CurrentUser.Role != Role.Regional_Service_Manager)
            {
                this.DashboardManager.FillInTiles(RootLayout);
            }
            else
            {
                // Region cache loading runs outside the constructor. IsBusy stays true until
                // SetupRegionPicker clears it, so LoadOnDemand calls from OnAppearing in the
                // meantime return without loading.
                Task.Factory.StartNew(async () =>
                {
                    IsBusy = true;
                    await RegionCache.CacheOnDemand(onRegionsLoaded);
                });
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            await LoadOnDemand();
        }

		public bool onRegionsLoaded(bool success)
		{
            // The callback is not assumed to run on the UI thread, so picker and layout changes
            // are posted there.
            Device.BeginInvokeOnMainThread(() =>
            {
                SetupRegionPicker(success);
            });
			return false;
		}

        public async void SetupRegionPicker(bool success)
        {
            IsBusy = false;
            User user = SessionManager.CurrentUser;
            if (user.Role == Role.Regional_Service_Manager && user.Regions != null)
            {
                // With exactly one region there is nothing to choose: the picker row is hidden,
                // the session region is set, and the tiles are built and loaded directly.
                if (user.Regions.Length == 1)
                {
                    RootLayout2.IsVisible = false;

                    SessionManager.CurrentUser.RegionID = SessionManager.CurrentUser.Regions[0];

                    this.DashboardManager.FillInTiles(RootLayout);
                    await LoadOnDemand();
                }
                else
                {
                    RootLayout2.IsVisible = true;

                    var regions = new List<RegionItem>();
                    foreach (var item in user.Regions)
                    {
                        // Only assigned regions that are found in the cache and have a non-null
                        // Country are offered; ids missing from the cache are dropped without
                        // notice.
                        var region = RegionCache.REGIONS.FirstOrDefault(c => c.Id == item && c.Country != null);
                        if (region != null)
                        {
                            regions.Add(region);
                        }
                    }
                    countryPicker.ItemsSource = regions;
                    countryPicker.ShowAsLabel = true;

                    // A non-negative RegionID restores an earlier choice. The loop keeps the last
                    // matching index, so Regions [4, 9] with RegionID 9 selects index 1. If no
                    // listed region matches, SelectedIndex is left unchanged.
                    if (SessionManager.CurrentUser.RegionID >= 0)
                    {
                        for (int i = 0; i < regions.Count; i++)
                        {
                            int id = regions.ElementAtOrDefault(i).Id;
                            if (id == SessionManager.CurrentUser.RegionID)
                            {
                                countryPicker.SelectedIndex = i;
                            }
                        }
                    }
                    else
                    {
                        countryPicker.SelectedIndex = 0;

                    }
                }
            }
        }

        async Task LoadOnDemand()
        {
            // Returns at once while another load, or the region cache wait, holds IsBusy, so
            // repeated sync taps don't start parallel loads.
            if (IsBusy == true) return;
            IsBusy = true;

            await this.DashboardManager.LoadAll();

            IsBusy = false;
        }

        async void OnChangeRegionPicker(object sender, EventArgs e)
        {
            var selectedItem = countryPicker.SelectedItem as RegionItem;
            if (selectedItem != null)
            {
                SessionManager.CurrentUser.RegionID = selectedItem.Id;

                // The existing tiles are cleared first so FillInTiles doesn't add a second set
                // beside the old ones.
                RootLayout.Children.Clear();
                this.DashboardManager.FillInTiles(RootLayout);

                await LoadOnDemand();
            }
        }
    }
}
