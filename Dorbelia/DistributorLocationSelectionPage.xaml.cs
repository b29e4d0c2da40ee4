/*
 * Lets the user pick a location by tapping a map and passes the tapped result to subscribers of
 * OnSelectLocation. The constructor hooks the map's Tapped event and gets a permission checker. On
 * appearing, the map centers on a default region and then moves to the device location. A tap
 * shows its location text and stores the tap's arguments, and the select button raises
 * OnSelectLocation with them and then closes the page.
 */
using System;
using Dorbelia.IoC;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DistributorLocationSelectionPage : ContentPage
    {
        /// <summary>
        /// Holds the last accepted tap and stays null until one arrives.
        /// </summary>
        private MapTapEventArgs MapTapArgs;

        private IPermissionChecker permissionChecker;

        public event EventHandler<MapTapEventArgs> OnSelectLocation;

        public DistributorLocationSelectionPage()
        {
            InitializeComponent();

            DistributorLocationMap.Tapped += DistributorLocationSelected;

            permissionChecker = DependencyService.Get<IPermissionChecker>();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            //Must postpone initial move after page is shown, otherwise Android may endup in wrong bounds
            //size when calculations occur
            Device.StartTimer(TimeSpan.FromMilliseconds(50), () =>
            {
                DistributorLocationMap.MoveToRegion(Xamarin.Forms.Maps.MapSpan.FromCenterAndRadius(LocationUtil.DEFAULT_POSITION, Xamarin.Forms.Maps.Distance.FromMiles(LocationUtil.DEFAULT_LOCATION_DISTANCE)));

                return false;
            });

            await MapUtils.MoveToCurrentLocation(this, DistributorLocationMap, permissionChecker);

            //Android doesn't immediately render location pin, so need to trigger refresh
            if (Device.RuntimePlatform == Device.Android)
            {
                DistributorLocationMap.Refresh();
            }
        }

        private async void DistributorLocationSelected(object sender, EventArgs e)
        {
            MapTapEventArgs args = (MapTapEventArgs)e;
            
            // Only an empty string returns here; a null Location gives null, which does not equal
            // 0, so it is shown and stored.
            if(args.Location?.Length == 0)
            {
                return;
            }

            LocationText.Text = args.Location;

            LocationLayout.IsVisible = true;
            LocationLayout.Opacity = 0;
            await LocationLayout.FadeTo(1, 500);

            // This is set only after the 500 ms fade ends, so a select click during the fade uses
            // the previous tap.
            MapTapArgs = args;
        }

        public void OnSelectClick(object sender, EventArgs e)
        {
            // Without a subscriber or a stored tap, the click does nothing and the page stays
            // open.
            if(OnSelectLocation != null && MapTapArgs != null)
            {
                OnSelectLocation(this, MapTapArgs);

                Navigation.PopAsync();
            }
        }
    }
}
