/*
 * A Forms map that turns a tap at a coordinate into one labelled pin and a Tapped event. OnTap
 * shows a progress dialog while MapsApi.getLocality looks up a place name. A non-empty name
 * replaces all existing pins with one at the coordinate and is passed to Tapped along with the
 * position. An empty or null result shows an alert instead. Refresh raises a property change under
 * the name "Refresh".
 */
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using System;
using Acr.UserDialogs;
using Plugin.Connectivity;
using Dorbelia.Translations;
using Dorbelia.Utils;

namespace Dorbelia
{
    public class TapToPinMap : Map
    {
        public event EventHandler<MapTapEventArgs> Tapped;

        Geocoder MapGeoCoder = new Geocoder();
        private ProgressDialogConfig config = new ProgressDialogConfig
        {
            Title = AppStrings.Loading,
            IsDeterministic = false,
            MaskType = MaskType.None
        };

        public TapToPinMap(MapSpan region) : base(region)
        {
        }

        public TapToPinMap() : base()
        {
        }

        /// <summary>
        /// Does nothing when no handler is subscribed, so no lookup runs. It is async void, so
        /// callers cannot await it.
        /// </summary>
        public async void OnTap(Position coordinate)
        {
            if (Tapped == null)
            {
                return;
            }

            MapTapEventArgs eventArgs = null;

            using (UserDialogs.Instance.Progress(config))
            {
                var locality = await MapsApi.getLocality(coordinate);

                // The null-conditional makes a null locality compare as false, so both null and an
                // empty string lead to the alert.
                if (locality?.Length > 0)
                {
                    var pin = new Pin()
                    {
                        Label = locality,
                        Type = PinType.Place,
                        Position = coordinate
                    };

                    Pins.Clear();
                    Pins.Add(pin);

                    eventArgs = new MapTapEventArgs()
                    {
                        Location = locality,
                        Position = coordinate
                    };
                }
            }

            // Raised after the using block has disposed the progress dialog, so handlers and the
            // alert run once it is gone.
            if (eventArgs != null) Tapped(this, eventArgs);
            else
            {
                UserDialogs.Instance.Alert(new AlertConfig
                {
                    Title = AppStrings.Alert,
                    Message = AppStrings.Select_Valid_Location,
                    OkText = AppStrings.OK
                });
            }
        }

        public void Refresh()
        {
            OnPropertyChanged("Refresh");
        }
    }

    /// <summary>
    /// Carries the tapped position and the locality string that was used as the pin's label.
    /// </summary>
    public class MapTapEventArgs : EventArgs
    {
        public Position Position { get; set; }
        public string Location { get; set; }
    }
}
