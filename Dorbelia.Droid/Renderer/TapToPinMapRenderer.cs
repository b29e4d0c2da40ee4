using Android.Gms.Maps;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Maps.Android;

namespace Dorbelia.Droid.Renderer
{
    /// <summary>
    /// Hands a tap on the map to TapToPinMap.OnTap with the tapped position.
    /// </summary>
    public class TapToPinMapRenderer : MapRenderer
    {
        protected override void OnMapReady(GoogleMap map)
        {
            base.OnMapReady(map);
            map.MapClick += (sender, e) => (Element as TapToPinMap)?.OnTap(new Position(e.Point.Latitude, e.Point.Longitude));
        }
    }
}
