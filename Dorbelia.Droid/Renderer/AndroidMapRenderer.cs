/*
 * Redraws Google Map markers for a DistributorMap when a "Reload" property change arrives,
 * coloring each pin by selection and availability. It also maps info-window taps back to a
 * distributor id. The pin list read during a redraw is kept in a field so the click handler can
 * match markers against it by position.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Dorbelia.CustomView;
using Dorbelia.Droid.Renderer;
using Xamarin.Forms.Maps.Android;

namespace Dorbelia.Droid.Renderer
{
    public class AndroidMapRenderer : MapRenderer
    {
        /// <summary>
        /// Replaced on each reload; it can be null if the element has no pins.
        /// </summary>
        List<CustomPin> customPins;
        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName.Equals("Reload") && Control != null && Element != null && NativeMap != null)
            {
                // Removing the handler before adding it keeps exactly one subscription across
                // repeated reloads.
                NativeMap.InfoWindowClick -= NativeMap_InfoWindowClick;
                NativeMap.InfoWindowClick += NativeMap_InfoWindowClick;

                // All markers are removed first, so pins from the previous reload don't linger.
                NativeMap.Clear();

                customPins = (Element as DistributorMap).XPins;
                var selected = (Element as DistributorMap).SelectedId;
                if (customPins != null)
                {

                    foreach (var item in customPins)
                    {
                        var marker = new MarkerOptions();
                        marker.SetPosition(new Android.Gms.Maps.Model.LatLng(item.Pin.Position.Latitude, item.Pin.Position.Longitude));
                        marker.SetTitle(item.Pin.Label);
                        marker.SetSnippet(item.Pin.Address);
                        // The selected distributor is blue; other pins are green when IsAvailabe
                        // is true and red otherwise.
                        if (item.DistributorID == selected)
                        {
                            BitmapDescriptor icon = BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueBlue);
                            marker.SetIcon(icon);
                        }
                        else
                        {
                            BitmapDescriptor icon = item.IsAvailabe == true ? 
                                BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueGreen) : BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueRed);
                            marker.SetIcon(icon);
                        }

                        NativeMap.AddMarker(marker);
                    }
                }
            }

        }

        private void NativeMap_InfoWindowClick(object sender, GoogleMap.InfoWindowClickEventArgs e)
        {
            var marker = e.Marker;

            // Markers carry no id, so the pin is found by exact coordinate equality; when two pins
            // share a spot, the first one in list order wins.
            var customPin = customPins.Where(x => x.Pin.Position.Latitude == marker.Position.Latitude &&
            x.Pin.Position.Longitude == marker.Position.Longitude).FirstOrDefault();

            // Taps on unmatched markers are ignored, and nothing is raised when no listener is
            // set.
            if (customPin != null)
                (Element as DistributorMap).BaloonClickListener?.Invoke(this, customPin.DistributorID);
        }
    }
}
