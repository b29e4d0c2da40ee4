/*
 * Centres a Xamarin.Forms map on the device's position and computes great-circle distances between
 * coordinates. MoveToCurrentLocation first settles location permission, checking through the
 * injected IPermissionChecker on Windows and through the Permissions plugin elsewhere. It then
 * reads one position from the Geolocator plugin and hands it to MoveToLocation, which zooms to a
 * fixed radius around it. When permission is refused or reading the position throws, the user sees
 * a platform-specific alert instead. SpanDistance and its degree/radian helpers do not touch the
 * map.
 */
using System;
using System.Threading.Tasks;
using Dorbelia.Api;
using Dorbelia.IoC;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Plugin.Geolocator;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace Dorbelia
{

    public static class MapUtils
    {
        /// <summary>
        /// Radius in miles of the region shown around a centre point; MoveToLocation uses it for
        /// every move.
        /// </summary>
        static float DISTANCE_MILES = 100;

        public static async Task MoveToCurrentLocation(Page page,Map map,IPermissionChecker permissionChecker)
        {

            bool hasPermission = false;
            if (UIUtils.IsWindows)
            {
                hasPermission = await permissionChecker.HasLocationPermission();
            }
            else
            {
                var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location);
                hasPermission = status == PermissionStatus.Granted;
            }
            // Both permission-check branches converge here: a status that is not granted leads to
            // one runtime request before giving up.
            if (!hasPermission)
            {
                var status = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Location);
                hasPermission = status[Permission.Location] == PermissionStatus.Granted;
            }
            if (hasPermission)
            {
                
                try
                {
                    var position = await CrossGeolocator.Current.GetPositionAsync();

                    if (position != null)
                    {
                        MoveToLocation(new Position(position.Latitude,position.Longitude),map);
                    }
                }
                catch (Exception)
                {
                    // Any exception from reading the position is swallowed and replaced by the
                    // platform's alert; platforms other than these three get no message.
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        await UIUtils.ShowAlert("Geo location",AppStrings.AlertLocationServicesAndroid);
                    }
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        await UIUtils.ShowAlert("Geo location", AppStrings.AlertLocationServicesiOS);
                        
                    }
                    if (Device.RuntimePlatform == Device.UWP)
                    {
                        await UIUtils.ShowAlert("Geo location", AppStrings.AlertLocationServicesUWP);
                        
                    }
                }
                
            }
            else
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    await UIUtils.ShowAlert("Geo location", AppStrings.AlertLocationServicesAndroid);
                }
                if (Device.RuntimePlatform == Device.iOS)
                {
                    await UIUtils.ShowAlert("Geo location", AppStrings.AlertLocationServicesiOS);

                }
                if (Device.RuntimePlatform == Device.UWP)
                {
                    await UIUtils.ShowAlert("Geo location", AppStrings.AlertLocationServicesUWP);

                }
            }
			
        }

        public static void MoveToLocation(Position position,Map map)
        {
            
                
            var span = MapSpan.FromCenterAndRadius(position, Distance.FromMiles(DISTANCE_MILES));
            // The move runs once, 50 ms later, on the device timer; returning false stops the
            // timer after its first tick.
            Device.StartTimer(TimeSpan.FromMilliseconds(50), () =>
            {
                map.MoveToRegion(span);
                        return false;
                    });
               
        }
        
        /// <summary>
        /// Spherical law of cosines: the arc in degrees times 60 gives nautical miles, times 1.1515
        /// gives statute miles, and times 1.609344 gives kilometres. Example: two equator points
        /// one degree of longitude apart give acos(cos 1°) = 1°, so 60 × 1.1515 × 1.609344 ≈ 111.19
        /// km.
        /// </summary>
        public static double SpanDistance(double lat1, double lon1, double lat2, double lon2)
        {
            var theta = lon1 - lon2;
            var dist = rad2deg(Math.Acos(Math.Sin(deg2rad(lat1)) * Math.Sin(deg2rad(lat2)) +
                                 Math.Cos(deg2rad(lat1)) * Math.Cos(deg2rad(lat2)) * Math.Cos(deg2rad(theta)))) * 60 *
                       1.1515
                       * 1.609344;
            return (dist);
        }

        private static double deg2rad(double deg)
        {
            return deg * Math.PI / 180.0;
        }

        private static double rad2deg(double rad)
        {
            return rad / Math.PI * 180.0;
        }

    }
}
