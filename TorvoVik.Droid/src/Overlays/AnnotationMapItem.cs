using System;
using System.ComponentModel;
using System.Reactive.Linq;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using TorvoVik.Core.Models;

namespace TorvoVik.Droid.Overlays
{
    /// <summary>
    /// The map marker of one annotation, titled with its text; it follows the annotation's edits
    /// and goes from the map on Dispose.
    /// </summary>
    public sealed class AnnotationMapItem : IDisposable
    {
        const string TagPrefix = "annotation:";
        readonly Marker _marker;
        readonly IDisposable _subscription;

        public AnnotationMapItem(GoogleMap map, Annotation model)
        {
            Model = model;
            _marker = map.AddMarker(new MarkerOptions()
                .SetPosition(new LatLng(model.Latitude, model.Longitude))
                .SetTitle(model.Text));
            _marker.Tag = new Java.Lang.String(TagPrefix + model.Key);
            _subscription = Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                    h => model.PropertyChanged += h, h => model.PropertyChanged -= h)
                .Subscribe(_ =>
                {
                    _marker.Position = new LatLng(model.Latitude, model.Longitude);
                    _marker.Title = model.Text;
                });
        }

        public Annotation Model { get; }

        public static bool CheckTag(Java.Lang.Object tag) => tag?.ToString().StartsWith(TagPrefix, StringComparison.Ordinal) == true;

        /// <summary>
        /// The annotation's key, from a tag that CheckTag accepts.
        /// </summary>
        public static string ParseTag(string tag) => tag.Substring(TagPrefix.Length);

        public void Dispose()
        {
            _subscription.Dispose();
            _marker.Remove();
        }
    }
}
