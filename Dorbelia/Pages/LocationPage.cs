/*
 * Shows a map centred on one given position with a single pin labelled with the given name and
 * address.
 */
using System;
using Dorbelia.Res;
using Dorbelia.Utils;
using DorbeLia.Api;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;
using Dorbelia.Translations;

namespace Dorbelia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LocationPage : ContentPage
    {
        string Name, Address;
        Position Position;
        /// <summary>
        /// The lang argument is used as the longitude of the position.
        /// </summary>
        public LocationPage(double lat, double lang, string name, string address)
        {
            InitializeComponent();
            Position = new Position(lat, lang);
            Name = name;
            Address = address;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // OnAppearing runs each time the page shows again. The pin count check limits the
            // region move, pin and distributor load to the first appearance.
            if (MapView.Pins.Count == 0)
            {
                MapView.MoveToRegion(
                        MapSpan.FromCenterAndRadius(Position, Distance.FromMiles(LocationUtil.LOCATION_DISTANCE_CLOSE))
                );
                // The label falls back to an empty string when no name was given.
                var pin = new Pin()
                {
                    Type = PinType.Place,
                    Position = Position,
                    Label = Name ?? string.Empty,
                    Address = Address,
                };
                MapView.AddPin(pin, 0, null);
                if (Device.RuntimePlatform == "Android")
                {
                    // On Android the page waits behind a progress dialog for all distributors to
                    // load before refreshing the map.
                    var dialog = Utils.UIUtils.ShowProgressDialog(AppStrings.Loading);
                    await DistributorAPI.GetAllDistributors();
                    dialog.Dispose();
                }
                MapView.Refresh();

            }

        }
    }
}
