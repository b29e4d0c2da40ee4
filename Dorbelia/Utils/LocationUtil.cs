/*
 * Location services: permission checks, a GPS fix reused for two minutes, city geocoding, EXIF
 * coordinate conversion and great-circle distance. GetCurrentUserLocation is the only method that
 * changes the shared state, the cached UserLocation and its LastSyncTime. EMPTY_POSITION serves as
 * the "no result" value for both GPS and geocoding, so callers compare against it rather than
 * expect null or an exception.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Acr.UserDialogs;
using ExifLib;
using Dorbelia.Api;
using Dorbelia.IoC;
using Dorbelia.Model;
using Dorbelia.Translations;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Position = Xamarin.Forms.Maps.Position;
using Dorbelia.Pages;

namespace Dorbelia.Utils
{
    public static class LocationUtil
    {
        public enum LOCATION_TYPE
        {
            DEFAULT_LOCATION    = 0,
            USER_LOCATION       = 1,
            CURRENT_LOCATION    = 2,
            CITY_WIDE_LOCATION  = 3,
        }

        /// <summary>
        /// Sentinel for "no position"; a real fix at exactly (0, 0) is treated the same way by the
        /// cache check.
        /// </summary>
        public static Position EMPTY_POSITION = new Position(0, 0);
        public static Position DEFAULT_POSITION = new Position(22.9734, 78.6569);
        public static int DEFAULT_LOCATION_DISTANCE = 700;
        public static int LOCATION_DISTANCE_CLOSE = 100;

        /// <summary>
        /// Starts as EMPTY_POSITION, so the first GetCurrentUserLocation call always queries the
        /// device even though LastSyncTime already looks recent.
        /// </summary>
        private static Position UserLocation = EMPTY_POSITION;
        private static DateTime LastSyncTime = DateTime.Now;

        /// <summary>
        /// CITY_WIDE_LOCATION gives 100 km; every other type, USER_LOCATION included, gives 20 km.
        /// </summary>
        public static double GetProximityKM(LOCATION_TYPE type)
        {
            switch (type)
            {
                case LOCATION_TYPE.CITY_WIDE_LOCATION:
                    return 100; // 100kms.
                
                case LOCATION_TYPE.CURRENT_LOCATION:
                case LOCATION_TYPE.DEFAULT_LOCATION:
                default:
                    return 20; // 20kms.
            }
        }

        /// <summary>
        /// Same split as GetProximityKM: 1 for city-wide and 0.2 for all other types.
        /// </summary>
        public static double GetProximity(LOCATION_TYPE type)
        {
            switch (type)
            {
                case LOCATION_TYPE.CITY_WIDE_LOCATION:
                    return 1;
                
                case LOCATION_TYPE.CURRENT_LOCATION:
                case LOCATION_TYPE.DEFAULT_LOCATION:
                default:
                    return 0.2;
            }
        }

        /// <summary>
        /// On UWP the platform IPermissionChecker only checks and never prompts. Elsewhere the
        /// status is checked first, the user is asked only when it is not Granted, and the Location
        /// answer decides the result.
        /// </summary>
        public static async Task<bool> RequestLocationPermission()
        {
            bool authorized = false;
            var permission_checker = DependencyService.Get<IPermissionChecker>();
            if(UIUtils.IsWindows)
                authorized = await permission_checker.HasLocationPermission();
            else
            {
                authorized = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location)
                                == PermissionStatus.Granted;
                if (!authorized)
                {
                    authorized = (await CrossPermissions.Current.RequestPermissionsAsync(Permission.Location))[Permission.Location] 
                                == PermissionStatus.Granted;
                }
            }
            return authorized;
        }

        public static bool IsGPSEnabled()
        {
            return CrossGeolocator.Current.IsGeolocationEnabled;
        }

        /// <summary>
        /// A cached fix is returned while it is non-empty and at most two minutes old. Otherwise a
        /// fix is requested with 100 m desired accuracy and a 60-second timeout, and only a
        /// successful fix updates the cache. A null result or any exception returns EMPTY_POSITION
        /// and leaves the earlier cache untouched.
        /// </summary>
        public static async Task<Position> GetCurrentUserLocation()
        {
            // I am not telling to update case of PC but it doenst takes much time. so it will work.
            if(UserLocation != EMPTY_POSITION && (DateTime.Now - LastSyncTime) <= TimeSpan.FromMinutes(2))
                return UserLocation;

            try
            {
                IGeolocator locator = CrossGeolocator.Current;
                locator.DesiredAccuracy = 100; //100 meters

                Plugin.Geolocator.Abstractions.Position position = await locator.GetPositionAsync(TimeSpan.FromSeconds(60));
                
                if (position != null)
                {
                    UserLocation = new Position(position.Latitude, position.Longitude);
                    LastSyncTime = DateTime.Now;
                    return UserLocation;
                }

                return EMPTY_POSITION;
            }
            catch (Exception exp)
            {
                Debug.WriteLine("GetCurrentUserLocation Exception: " + exp.ToString());            
                return EMPTY_POSITION;
            }
        }

        public static double GetLatitude(double[] gpsLatitude, ExifGpsLatitudeRef gpsLatitudeRef)
        {
            // Converts degrees, minutes and seconds to decimal degrees; the array needs at least
            // three entries. Example: [12, 30, 36] gives 12 + 0.5 + 0.01 = 12.51, and a South
            // reference makes it -12.51.
            double latitude = gpsLatitude[0] + gpsLatitude[1] / 60 + gpsLatitude[2] / 3600;

            return (gpsLatitudeRef.Equals(ExifGpsLatitudeRef.South) ? -latitude : latitude);
        }

        public static double GetLongitude(double[] gpsLongitude, ExifGpsLongitudeRef gpsLongitudeRef)
        {
            // Same conversion as GetLatitude, negated for a West reference.
            double longitude = gpsLongitude[0] + gpsLongitude[1] / 60 + gpsLongitude[2] / 3600;

            return (gpsLongitudeRef.Equals(ExifGpsLongitudeRef.West) ? -longitude : longitude);
        }

        public static async Task<Position> GeocodeCity(string cityName)
        {
            double? latitude = null;
            double? longitude = null;

            var geoCoder = new Geocoder();
            var positions = await geoCoder.GetPositionsForAddressAsync(cityName);
            // Only the first geocoder result is used. An empty result leaves both values null and
            // returns EMPTY_POSITION.
            foreach (var position in positions)
            {
                latitude = position.Latitude;
                longitude = position.Longitude;
                break;
            }

            if (latitude != null && longitude != null)
                   return new Position((double)latitude, (double)longitude);

            return EMPTY_POSITION;
        }

        public static double GetDistance(double latitude, double longitude, double otherLatitude, double otherLongitude)
        {
            // Haversine formula on a sphere of radius 6,376,500 m, so the result is in metres;
            // num3 is the longitude difference in radians. Example: points one degree of latitude
            // apart on one meridian give about 0.017453 × 6,376,500 ≈ 111,290 m.
            var d1 = latitude * (Math.PI / 180.0);
            var num1 = longitude * (Math.PI / 180.0);
            var num2 = otherLatitude * (Math.PI / 180.0);
            var num3 = otherLongitude * (Math.PI / 180.0) - num1;
            var d2 = Math.Pow(Math.Sin((num2 - d1) / 2.0), 2.0) + Math.Cos(d1) * Math.Cos(num2) *
                     Math.Pow(Math.Sin(num3 / 2.0), 2.0);

            return (6376500.0 * (2.0 * Math.Atan2(Math.Sqrt(d2), Math.Sqrt(1.0 - d2))));
        }
    }
}
