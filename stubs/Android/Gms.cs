// Plain stand-in for Google Play services (Android.Gms.Maps, Android.Gms.Location): a map whose
// camera and visible region follow MoveCamera and AnimateCamera, markers a run can find and tap,
// and a fused location provider that delivers the fixes a run feeds the device.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.Gms.Maps.Model;
using Android.OS;
using Android.Views;
using StandIn;

namespace Android.Gms.Common.Apis
{
    public class GoogleApiClient
    {
    }
}

namespace Android.Gms.Maps.Model
{
    public class LatLng : Java.Lang.Object
    {
        /// <summary>
        /// Latitude and longitude are kept exactly as given, while Google Maps clamps latitude to
        /// between -90 and 90 and wraps longitude into -180 to 180.
        /// </summary>
        public LatLng(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public class LatLngBounds : Java.Lang.Object
    {
        public LatLngBounds(LatLng southwest, LatLng northeast)
        {
            Southwest = southwest;
            Northeast = northeast;
        }

        public LatLng Southwest { get; }
        public LatLng Northeast { get; }
    }

    public class VisibleRegion
    {
        public VisibleRegion(LatLngBounds bounds) => LatLngBounds = bounds;

        public LatLngBounds LatLngBounds { get; }
    }

    public class CameraPosition
    {
        public CameraPosition(LatLng target, float zoom)
        {
            Target = target;
            Zoom = zoom;
        }

        public LatLng Target { get; }
        public float Zoom { get; }

        public class Builder
        {
            readonly CameraPosition _position;
            public Builder(CameraPosition position) => _position = position;
            public CameraPosition Build() => new CameraPosition(_position.Target, _position.Zoom);
        }
    }

    public class MarkerOptions : Java.Lang.Object
    {
        internal LatLng Position;
        internal string Title, Snippet;

        public MarkerOptions SetPosition(LatLng position) { Position = position; return this; }
        public MarkerOptions SetTitle(string title) { Title = title; return this; }
        public MarkerOptions SetSnippet(string snippet) { Snippet = snippet; return this; }
    }

    public class Marker : Java.Lang.Object
    {
        readonly GoogleMap _map;

        internal Marker(GoogleMap map, MarkerOptions options)
        {
            _map = map;
            Position = options.Position;
            Title = options.Title;
            Snippet = options.Snippet;
        }

        public LatLng Position { get; set; }
        public string Title { get; set; }
        public string Snippet { get; set; }
        public Java.Lang.Object Tag { get; set; }
        public bool IsInfoWindowShown { get; private set; }

        public void ShowInfoWindow() => IsInfoWindowShown = true;
        public void HideInfoWindow() => IsInfoWindowShown = false;
        public void Remove() => _map.RemoveMarker(this);
    }
}

namespace Android.Gms.Maps
{
    using View = Android.Views.View;
    public interface IOnMapReadyCallback
    {
        void OnMapReady(GoogleMap googleMap);
    }

    public class GoogleMapOptions : Java.Lang.Object
    {
        /// <summary>
        /// Both options are ignored here and each call returns this unchanged, while Google Maps
        /// records them for the map it builds.
        /// </summary>
        public GoogleMapOptions InvokeCompassEnabled(bool enabled) => this;
        public GoogleMapOptions InvokeMapType(int mapType) => this;
    }

    public class CameraUpdate : Java.Lang.Object
    {
        internal Func<CameraPosition, CameraPosition> Apply;
    }

    public static class CameraUpdateFactory
    {
        public static CameraUpdate NewLatLngZoom(LatLng latLng, float zoom) => new CameraUpdate { Apply = _ => new CameraPosition(latLng, zoom) };
        public static CameraUpdate NewLatLng(LatLng latLng) => new CameraUpdate { Apply = c => new CameraPosition(latLng, c.Zoom) };
        public static CameraUpdate NewCameraPosition(CameraPosition position) => new CameraUpdate { Apply = _ => position };
    }

    public class Projection
    {
        internal Projection(VisibleRegion region) => VisibleRegion = region;

        public VisibleRegion VisibleRegion { get; }
    }

    /// <summary>
    /// The map of a screen 1080 by 1920 pixels in Web Mercator tiles of 256 pixels.
    /// </summary>
    public class GoogleMap : Java.Lang.Object
    {
        public const int MapTypeHybrid = 4;
        const double Width = 1080, Height = 1920;

        public class MarkerClickEventArgs : EventArgs
        {
            public Marker Marker { get; set; }
            public bool Handled { get; set; }
        }

        public class MapClickEventArgs : EventArgs
        {
            public LatLng Point { get; set; }
        }

        public class MapLongClickEventArgs : EventArgs
        {
            public LatLng Point { get; set; }
        }

        public class InfoWindowClickEventArgs : EventArgs
        {
            public Marker Marker { get; set; }
        }

        public class InfoWindowLongClickEventArgs : EventArgs
        {
            public Marker Marker { get; set; }
        }

        public class InfoWindowCloseEventArgs : EventArgs
        {
            public Marker Marker { get; set; }
        }

        public class CameraMoveStartedEventArgs : EventArgs
        {
            public int Reason { get; set; }
        }

        readonly List<Marker> _markers = new List<Marker>();

        public event EventHandler<MarkerClickEventArgs> MarkerClick;
        public event EventHandler<MapClickEventArgs> MapClick;
        public event EventHandler<MapLongClickEventArgs> MapLongClick;
        public event EventHandler<InfoWindowClickEventArgs> InfoWindowClick;
        public event EventHandler<InfoWindowLongClickEventArgs> InfoWindowLongClick;
        public event EventHandler<InfoWindowCloseEventArgs> InfoWindowClose;
        public event EventHandler CameraMove;
        public event EventHandler<CameraMoveStartedEventArgs> CameraMoveStarted;
        public event EventHandler CameraMoveCanceled;
        public event EventHandler CameraIdle;

        public CameraPosition CameraPosition { get; private set; } = new CameraPosition(new LatLng(0, 0), 2);
        public bool MyLocationEnabled { get; set; }
        public IReadOnlyList<Marker> Markers => _markers;

        public Projection Projection
        {
            get
            {
                var scale = 256 * Math.Pow(2, CameraPosition.Zoom);
                var x = (CameraPosition.Target.Longitude + 180) / 360 * scale;
                var sin = Math.Sin(CameraPosition.Target.Latitude * Math.PI / 180);
                var y = (0.5 - Math.Log((1 + sin) / (1 - sin)) / (4 * Math.PI)) * scale;
                double Lon(double px) => px / scale * 360 - 180;
                double Lat(double py) => Math.Atan(Math.Sinh(Math.PI * (1 - 2 * py / scale))) * 180 / Math.PI;
                return new Projection(new VisibleRegion(new LatLngBounds(
                    new LatLng(Lat(y + Height / 2), Lon(x - Width / 2)),
                    new LatLng(Lat(y - Height / 2), Lon(x + Width / 2)))));
            }
        }

        public Marker AddMarker(MarkerOptions options)
        {
            var marker = new Marker(this, options);
            _markers.Add(marker);
            return marker;
        }

        internal void RemoveMarker(Marker marker) => _markers.Remove(marker);

        /// <summary>
        /// Padding is ignored in this stub, while Google Maps uses it to inset its controls and the
        /// camera's centre.
        /// </summary>
        public void SetPadding(int left, int top, int right, int bottom) { }

        public void MoveCamera(CameraUpdate update) => Move(update);

        public void AnimateCamera(CameraUpdate update) => Move(update);

        /// <summary>
        /// The camera is at its new place at once; the map reports it idle right after.
        /// </summary>
        void Move(CameraUpdate update)
        {
            CameraPosition = update.Apply(CameraPosition);
            Device.Current.MainLooper.Post(() => CameraIdle?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// The user taps a marker: without a handler that takes the tap, its info window opens.
        /// </summary>
        public void ClickMarker(Marker marker)
        {
            var args = new MarkerClickEventArgs { Marker = marker };
            MarkerClick?.Invoke(this, args);
            // When the tap is not handled, Google Maps also moves the camera to the marker; this
            // stub only opens the info window.
            if (!args.Handled)
                marker.ShowInfoWindow();
        }

        public void LongClickMap(LatLng point) => MapLongClick?.Invoke(this, new MapLongClickEventArgs { Point = point });
        public void ClickInfoWindow(Marker marker) => InfoWindowClick?.Invoke(this, new InfoWindowClickEventArgs { Marker = marker });
        public void LongClickInfoWindow(Marker marker) => InfoWindowLongClick?.Invoke(this, new InfoWindowLongClickEventArgs { Marker = marker });
    }

    public class SupportMapFragment : Support.V4.App.Fragment
    {
        readonly List<IOnMapReadyCallback> _callbacks = new List<IOnMapReadyCallback>();

        public GoogleMap Map { get; private set; }

        /// <summary>
        /// The options are dropped here, while Play services builds the map with them.
        /// </summary>
        public static SupportMapFragment NewInstance(GoogleMapOptions options) => new SupportMapFragment();

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) =>
            new Widget.FrameLayout(inflater.Context);

        /// <summary>
        /// The map is handed over once the fragment has its view, and reports its camera idle.
        /// </summary>
        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            Map ??= new GoogleMap();
            foreach (var callback in _callbacks)
                callback.OnMapReady(Map);
            _callbacks.Clear();
            Map.MoveCamera(CameraUpdateFactory.NewCameraPosition(Map.CameraPosition));
        }

        public void GetMapAsync(IOnMapReadyCallback callback)
        {
            if (Map != null)
                callback.OnMapReady(Map);
            else
                _callbacks.Add(callback);
        }
    }
}

namespace Android.Gms.Location
{
    public class LocationRequest : Java.Lang.Object
    {
        public const int PriorityHighAccuracy = 100;

        /// <summary>
        /// Interval, fastest interval and priority are all ignored and each call returns this,
        /// while Play services uses them to set how often and how precisely fixes come.
        /// </summary>
        public LocationRequest SetInterval(long millis) => this;
        public LocationRequest SetFastestInterval(long millis) => this;
        public LocationRequest SetPriority(int priority) => this;
    }

    public class LocationResult : Java.Lang.Object
    {
        public LocationResult(Locations.Location location) => LastLocation = location;

        public Locations.Location LastLocation { get; }
    }

    public class LocationCallbackResultEventArgs : EventArgs
    {
        public LocationCallbackResultEventArgs(LocationResult result) => Result = result;

        public LocationResult Result { get; }
    }

    public class LocationCallback : Java.Lang.Object
    {
        public event EventHandler<LocationCallbackResultEventArgs> LocationResult;

        internal void Raise(Locations.Location location) => LocationResult?.Invoke(this, new LocationCallbackResultEventArgs(new LocationResult(location)));
    }

    public static class LocationServices
    {
        public static FusedLocationProviderClient GetFusedLocationProviderClient(Context context) => new FusedLocationProviderClient();
    }

    public class FusedLocationProviderClient : Java.Lang.Object
    {
        static readonly List<LocationCallback> Active = new List<LocationCallback>();

        /// <summary>
        /// The request and looper are ignored. Fixes come only when the device feeds one, and then
        /// go to every registered callback at once, not at the requested interval on the given
        /// looper as in Play services.
        /// </summary>
        public Task RequestLocationUpdates(LocationRequest request, LocationCallback callback, Android.OS.Looper looper)
        {
            Active.Add(callback);
            return Task.CompletedTask;
        }

        public Task RemoveLocationUpdates(LocationCallback callback)
        {
            Active.Remove(callback);
            return Task.CompletedTask;
        }

        internal static void Deliver(Locations.Location location)
        {
            foreach (var callback in Active.ToList())
                callback.Raise(location);
        }
    }
}

namespace Android.OS
{
    public class Looper
    {
    }
}
