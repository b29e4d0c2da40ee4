// Stands in for the Plugin.Geolocator package: the device's position is the one the person sets (DEVICE_GPS="lat,lng", or "off" for none).
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class GeolocationException : Exception
    {
        public GeolocationException(string message) : base(message)
        {
        }
    }

    public interface IGeolocator
    {
        double DesiredAccuracy { get; set; }
        bool IsGeolocationEnabled { get; }
        Task<Position> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null, bool includeHeading = false);
    }
}

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        public static IGeolocator Current { get; } = new GeolocatorImplementation();
    }

    public class GeolocatorImplementation : IGeolocator
    {
        public static Position DevicePosition { get; set; } = Parse(Environment.GetEnvironmentVariable("DEVICE_GPS"));

        // "lat,lng" in invariant culture; null, "" or "off" give no position.
        public static Position Parse(string text)
        {
            var parts = (text ?? string.Empty).Split(',');
            double latitude, longitude;
            if (parts.Length == 2
                && double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out latitude)
                && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out longitude))
                return new Position(latitude, longitude);
            return null;
        }

        public double DesiredAccuracy { get; set; } = 100;

        public bool IsGeolocationEnabled => DevicePosition != null;

        /// <summary>
        /// Timeout, token and includeHeading are ignored, and DesiredAccuracy has no effect. The
        /// call completes at once from DevicePosition, whereas the real plugin waits for a location
        /// fix and honours the timeout and cancellation.
        /// </summary>
        public Task<Position> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null, bool includeHeading = false)
        {
            var position = DevicePosition;
            if (position == null)
                return Task.FromException<Position>(new GeolocationException("Position unavailable: the device's location is off"));
            return Task.FromResult(new Position(position.Latitude, position.Longitude));
        }
    }
}
