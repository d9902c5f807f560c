using System;
using Android.App;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using ReactiveUI;
using TorvoVik.Core.ViewModels;

namespace TorvoVik.Droid.Overlays
{
    /// <summary>
    /// The map marker of one sensor, titled with its id and showing its alert state; it moves
    /// with the sensor and goes from the map on Dispose.
    /// </summary>
    public sealed class SensorMapItem : IDisposable
    {
        const string TagPrefix = "sensor:";
        readonly Marker _marker;
        readonly IDisposable _subscription;

        public SensorMapItem(Activity activity, GoogleMap map, SensorViewModel viewModel)
        {
            ViewModel = viewModel;
            _marker = map.AddMarker(new MarkerOptions()
                .SetPosition(new LatLng(viewModel.Latitude, viewModel.Longitude))
                .SetTitle(viewModel.Id));
            _marker.Tag = new Java.Lang.String(TagPrefix + viewModel.Id);
            _subscription = viewModel.WhenAnyValue(vm => vm.Location, vm => vm.AlertState, (location, alert) => (location, alert))
                .Subscribe(item => activity.RunOnUiThread(() =>
                {
                    _marker.Position = new LatLng(item.location.Latitude, item.location.Longitude);
                    _marker.Snippet = item.alert.ToString();
                }));
        }

        public SensorViewModel ViewModel { get; }

        public static bool CheckTag(Java.Lang.Object tag) => tag?.ToString().StartsWith(TagPrefix, StringComparison.Ordinal) == true;

        /// <summary>
        /// The sensor's id, from a tag that CheckTag accepts.
        /// </summary>
        public static string ParseTag(string tag) => tag.Substring(TagPrefix.Length);

        public void Dispose()
        {
            _subscription.Dispose();
            _marker.Remove();
        }
    }
}
