// Stands in for Google Play services (Android.Gms.Maps: the map's markers kept in memory) and Firebase.Iid (the installation's token kept in $DEVICE_DIR).
using System;
using System.Collections.Generic;
using System.IO;
using Android.Gms.Maps.Model;
using AndroidDevice;

namespace Android.Gms.Maps.Model
{
    public class LatLng : Java.Lang.Object
    {
        public LatLng(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public class BitmapDescriptor : Java.Lang.Object
    {
        internal BitmapDescriptor(float hue)
        {
            Hue = hue;
        }

        public float Hue { get; }
    }

    public static class BitmapDescriptorFactory
    {
        public const float HueRed = 0f;
        public const float HueGreen = 120f;
        public const float HueBlue = 240f;

        public static BitmapDescriptor DefaultMarker()
        {
            return new BitmapDescriptor(HueRed);
        }

        public static BitmapDescriptor DefaultMarker(float hue)
        {
            return new BitmapDescriptor(hue);
        }
    }

    public class MarkerOptions : Java.Lang.Object
    {
        internal LatLng Position;
        internal string Title;
        internal string Snippet;
        internal BitmapDescriptor Icon = BitmapDescriptorFactory.DefaultMarker();

        public MarkerOptions SetPosition(LatLng latlng)
        {
            Position = latlng;
            return this;
        }

        public MarkerOptions SetTitle(string title)
        {
            Title = title;
            return this;
        }

        public MarkerOptions SetSnippet(string snippet)
        {
            Snippet = snippet;
            return this;
        }

        public MarkerOptions SetIcon(BitmapDescriptor icon)
        {
            Icon = icon;
            return this;
        }
    }

    public class Marker : Java.Lang.Object
    {
        internal Marker(string id, MarkerOptions options)
        {
            Id = id;
            Position = options.Position;
            Title = options.Title;
            Snippet = options.Snippet;
            Icon = options.Icon;
        }

        public string Id { get; }
        public LatLng Position { get; }
        public string Title { get; }
        public string Snippet { get; }
        public BitmapDescriptor Icon { get; }
    }
}

namespace Android.Gms.Maps
{
    public class MapView : Android.Views.View
    {
        public MapView(Android.Content.Context context) : base(context)
        {
            // The map exists as soon as the view is built, whereas Play services hands it over
            // later through GetMapAsync.
            Map = new GoogleMap();
        }

        internal GoogleMap Map { get; }
    }

    public class GoogleMap : Java.Lang.Object
    {
        readonly List<Marker> markers = new List<Marker>();
        int nextId;

        public IReadOnlyList<Marker> Markers => markers;

        public event EventHandler<InfoWindowClickEventArgs> InfoWindowClick;

        public event EventHandler<MapClickEventArgs> MapClick;

        public Marker AddMarker(MarkerOptions options)
        {
            var marker = new Marker("m" + nextId++, options);
            markers.Add(marker);
            return marker;
        }

        public void Clear()
        {
            markers.Clear();
        }

        // The person taps a marker's info window.
        public void ClickInfoWindow(Marker marker)
        {
            InfoWindowClick?.Invoke(this, new InfoWindowClickEventArgs(marker));
        }

        // The person taps the map at a point.
        public void Click(LatLng point)
        {
            MapClick?.Invoke(this, new MapClickEventArgs(point));
        }

        public class MapClickEventArgs : EventArgs
        {
            public MapClickEventArgs(LatLng point)
            {
                Point = point;
            }

            public LatLng Point { get; }
        }

        public class InfoWindowClickEventArgs : EventArgs
        {
            public InfoWindowClickEventArgs(Marker marker)
            {
                Marker = marker;
            }

            public Marker Marker { get; }
        }
    }
}

namespace Firebase.Iid
{
    public class FirebaseInstanceId : Java.Lang.Object
    {
        static readonly object Gate = new object();

        public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();

        internal static string TokenFile => Path.Combine(Phone.DeviceDir, "firebase-token");

        // Made once per installation and kept on the device.
        public string Token
        {
            // A token is made and returned on the first read, where Firebase can return null until
            // one is ready.
            get
            {
                lock (Gate)
                {
                    if (File.Exists(TokenFile))
                        return File.ReadAllText(TokenFile).Trim();
                    var token = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_')
                        + ":APA91b" + Guid.NewGuid().ToString("N");
                    Directory.CreateDirectory(Phone.DeviceDir);
                    File.WriteAllText(TokenFile, token);
                    return token;
                }
            }
        }
    }

    public class FirebaseInstanceIdService : Android.App.Service
    {
        public virtual void OnTokenRefresh()
        {
        }
    }
}
