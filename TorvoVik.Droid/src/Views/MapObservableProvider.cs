/*
 * Turns a Google Maps support fragment's asynchronous map loading and its map events into Rx
 * observables. The constructor requests the map once, and the callback pushes the ready map into a
 * one-item replay subject, so a subscriber receives it whenever it subscribes. Each event method
 * wraps that subject in Observable.Create and, once the map arrives, attaches a handler to one map
 * event and forwards a value from its arguments. Disposing a subscription removes that handler
 * again, and each subscriber gets its own handler.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Runtime;
using Java.Lang;

namespace TorvoVik.Droid.Views
{
    public class MapObservableProvider
    {
        /// <summary>
        /// Bridges the Java map-ready callback to Rx. It derives from Java.Lang.Object so it can be
        /// handed to the Java side, and it does nothing but forward the map into the subject it was
        /// given.
        /// </summary>
        private class MapReadyCallback : Java.Lang.Object, IOnMapReadyCallback
        {
            private readonly ISubject<GoogleMap> _subject;

            public MapReadyCallback(ISubject<GoogleMap> subject) => _subject = subject;
            /// <summary>
            /// The Xamarin runtime uses this form when it needs a managed wrapper around an
            /// existing Java object. The constructor above is the one this class itself uses.
            /// </summary>
            public MapReadyCallback(IntPtr ptr, JniHandleOwnership ownership) : base(ptr, ownership)
            {
            }

            public void OnMapReady(GoogleMap googleMap) => _subject.OnNext(googleMap);
        }

        /// <summary>
        /// A buffer size of 1 keeps only the latest map. A subscriber that arrives after OnMapReady
        /// gets it immediately, and one that arrives earlier simply waits.
        /// </summary>
        private readonly ISubject<GoogleMap> _mapSubject = new ReplaySubject<GoogleMap>(1);

        public MapObservableProvider(SupportMapFragment supportMapFragment)
        {
            // Loading starts as soon as the provider exists. Until the callback fires, every event
            // observable below stays silent, because SelectMany has no map to attach a handler to.
            supportMapFragment.GetMapAsync(new MapReadyCallback(_mapSubject));
        }

        public IObservable<GoogleMap> MapReadyObservable() => _mapSubject.AsObservable();

        /// <summary>
        /// Observable.Create attaches the handler only per subscription. The IDisposable returned
        /// by Subscribe tears down both the map subscription and the MarkerClick handler.
        /// </summary>
        public IObservable<Marker> MarkerClickObservable() =>
            Observable.Create<Marker>(
                markerObs =>
                    MapReadyObservable()
                        .SelectMany(
                            map =>
                                Observable.FromEventPattern<GoogleMap.MarkerClickEventArgs>(
                                        h => map.MarkerClick += h,
                                        h => map.MarkerClick -= h)
                                    .Select(e => e.EventArgs))
                        .Subscribe(
                            args =>
                            {
                                markerObs.OnNext(args.Marker);
                                // Marks the click as consumed after subscribers have seen it. In
                                // Google Maps, consuming a marker click suppresses the default
                                // behaviour of moving the camera to the marker and opening its
                                // info window.
                                args.Handled = true;
                            }));

        /// <summary>
        /// Emits only the tapped geographic point and drops the rest of the event arguments.
        /// </summary>
        public IObservable<LatLng> MapClickObservable() =>
            Observable.Create<LatLng>(
                obs =>
                    MapReadyObservable()
                        .SelectMany(
                            map =>
                                Observable.FromEventPattern<GoogleMap.MapClickEventArgs>(
                                        h => map.MapClick += h,
                                        h => map.MapClick -= h)
                                    .Select(e => e.EventArgs))
                        .Subscribe(args => obs.OnNext(args.Point)));

        public IObservable<LatLng> MapLongClickObservable() =>
            Observable.Create<LatLng>(
                longClickObs =>
                    MapReadyObservable()
                        .SelectMany(
                            map =>
                                Observable.FromEventPattern<GoogleMap.MapLongClickEventArgs>(
                                        h => map.MapLongClick += h,
                                        h => map.MapLongClick -= h)
                                    .Select(e => e.EventArgs))
                        .Subscribe(args => longClickObs.OnNext(args.Point)));

        public IObservable<Marker> InfoWindowClickObservable() =>
            Observable.Create<Marker>(
                obs =>
                    MapReadyObservable()
                        .SelectMany(
                            map =>
                                Observable.FromEventPattern<GoogleMap.InfoWindowClickEventArgs>(
                                        h => map.InfoWindowClick += h,
                                        h => map.InfoWindowClick -= h)
                                    .Select(e => e.EventArgs))
                        .Subscribe(args => obs.OnNext(args.Marker)));

        public IObservable<Marker> InfoWindowLongClickObservable() =>
            Observable.Create<Marker>(
                obs =>
                    MapReadyObservable()
                        .SelectMany(
                            map =>
                                Observable.FromEventPattern<GoogleMap.InfoWindowLongClickEventArgs>(
                                        h => map.InfoWindowLongClick += h,
                                        h => map.InfoWindowLongClick -= h)
                                    .Select(e => e.EventArgs))
                        .Subscribe(args => obs.OnNext(args.Marker)));

        public IObservable<Marker> InfoWindowCloseObservable() =>
            Observable.Create<Marker>(
                obs =>
                    MapReadyObservable()
                        .SelectMany(
                            map =>
                                Observable.FromEventPattern<GoogleMap.InfoWindowCloseEventArgs>(
                                                h => map.InfoWindowClose += h,
                                                h => map.InfoWindowClose -= h)
                                    .Select(e => e.EventArgs))
                        .Subscribe(args => obs.OnNext(args.Marker))
            );

        /// <summary>
        /// The event is reduced to Unit.Default because no payload is forwarded. Expect many
        /// emissions while the camera is moving during a single gesture or animation.
        /// </summary>
        public IObservable<Unit> CameraMoveObservable() =>
            Observable.Create<Unit>(
                obs =>
                    MapReadyObservable()
                        .SelectMany(map => Observable
                            .FromEventPattern(h => map.CameraMove += h, h => map.CameraMove -= h))
                        .Subscribe(_ => obs.OnNext(Unit.Default))
            );

        /// <summary>
        /// Forwards the event's integer reason code without translating it, so callers must compare
        /// it against the Google Maps reason constants themselves.
        /// </summary>
        public IObservable<int> CameraMoveStartedObservable() =>
            Observable.Create<int>(
                obs =>
                    MapReadyObservable()
                        .SelectMany(
                            map =>
                                Observable.FromEventPattern<GoogleMap.CameraMoveStartedEventArgs>(
                                                h => map.CameraMoveStarted += h,
                                                h => map.CameraMoveStarted -= h)
                                    .Select(e => e.EventArgs))
                        .Subscribe(args => obs.OnNext(args.Reason))
            );

        public IObservable<Unit> CameraMoveCancelledObservable() =>
            Observable.Create<Unit>(
                obs =>
                    MapReadyObservable()
                        .SelectMany(map => Observable
                            .FromEventPattern(h => map.CameraMoveCanceled += h, h => map.CameraMoveCanceled -= h))
                        .Subscribe(args => obs.OnNext(Unit.Default))
            );

        /// <summary>
        /// Emits the map itself rather than Unit, so a subscriber can read the settled camera
        /// position from it. Select returns the same map instance the handler was attached to.
        /// </summary>
        public IObservable<GoogleMap> CameraIdleObservable() =>
            Observable.Create<GoogleMap>(obs =>
                MapReadyObservable()
                    .SelectMany(map =>
                        Observable
                            .FromEventPattern(h => map.CameraIdle += h, h => map.CameraIdle -= h)
                            .Select(_ => map)
                    ).Subscribe(obs.OnNext));
    }
}
