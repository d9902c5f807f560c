/*
 * Hosts a Google map in a child SupportMapFragment, with a bottom sheet holding the current
 * location, altitude and a list of visible sensors. Marker taps, map long presses and info-window
 * clicks are turned into dialogs or a delete message. When the camera goes idle, the map's visible
 * bounds become predicates that filter the view model's sensor and annotation caches. The filtered
 * items are turned into map items on the main thread and cached by id, so marker tags can be
 * looked up. Location permission is checked in OnResume and again when the map is ready; a grant
 * turns on the map's my-location layer and starts a LocationProvider, while OnPause stops it. The
 * bottom-sheet layout callback waits for both a measured header and a ready map before it attaches
 * the padding callback.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Android.OS;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V4.View;
using Android.Support.V7.Widget;
using Android.Support.V7.Widget.Helper;
using Android.Views;
using Android.Widget;
using DynamicData;
using DynamicData.Kernel;
using TorvoVik.Core;
using TorvoVik.Core.Helpers;
using TorvoVik.Core.Models;
using TorvoVik.Core.Services.Messages;
using TorvoVik.Core.ViewModels;
using TorvoVik.Droid.Adapters;
using TorvoVik.Droid.Overlays;
using TorvoVik.Droid.Views.Utils;
using MvvmCross.Binding.BindingContext;
using MvvmCross.Binding.Droid.BindingContext;
using MvvmCross.Droid.Support.V4;
using MvvmCross.Droid.Support.V7.RecyclerView;
using MvvmCross.Droid.Views.Attributes;
using MvvmCross.Plugins.Messenger;
using ReactiveUI;
using Android.Gms.Maps;
using System.Reactive.Subjects;
using System.Collections.Specialized;
using Android.Locations;
using Android.Gms.Location;
using MvvmCross.Platform;
using MvvmCross.Platform.Logging;
using Android.Content.Res;
using Android.Gms.Maps.Model;
using System.Reactive;
using System.Windows.Input;

namespace TorvoVik.Droid.Views
{
    [MvxFragmentPresentation(typeof(MainViewModel), Resource.Id.content_frame, false)]
    [Register("com.ara.torvovik.views.MapViewFragment")]
    public class MapViewFragment : MvxFragment<MapViewModel>
    {
        /// <summary>
        /// Owns the observable caches of visible sensors and annotations; everything in it is
        /// disposed in OnDestroy.
        /// </summary>
        readonly CompositeDisposable _itemSubscriptions = new CompositeDisposable();
        /// <summary>
        /// Owns the gesture, camera and my-location subscriptions made in WireUpMap, including the
        /// nested ones made when the map becomes ready.
        /// </summary>
        readonly CompositeDisposable _mapSubscriptions = new CompositeDisposable();
        /// <summary>
        /// Starts as false, so bounds filtering is live from the beginning; while true, the
        /// visible-bounds stream goes quiet and the filters keep their last predicate.
        /// </summary>
        readonly ISubject<bool> _ignoreVisibleBoundsChecks = new BehaviorSubject<bool>(false);
        /// <summary>
        /// Keyed by the id parsed from a marker tag; assigned only inside the map-ready handler.
        /// </summary>
        IObservableCache<SensorMapItem, string> _visibleSensors;
        IObservableCache<AnnotationMapItem, string> _visibleAnnotations;
        MapObservableProvider _mapProvider;
        TextView _locationTextView;
        TextView _altitudeTextView;

        /// <summary>
        /// One shared high-accuracy request with a one-second interval, reused by every
        /// LocationProvider that StartLocationUpdates creates.
        /// </summary>
        readonly LocationRequest _locationRequest = new LocationRequest()
            .SetInterval((long)TimeSpan.FromSeconds(1).TotalMilliseconds)
            .SetFastestInterval((long)TimeSpan.FromSeconds(1).TotalMilliseconds)
            .SetPriority(LocationRequest.PriorityHighAccuracy);
        LocationProvider _locationProvider;

        /// <summary>
        /// Combined with the map-ready stream to set MyLocationEnabled; as a BehaviorSubject it
        /// hands its latest value to a map that becomes ready later.
        /// </summary>
        readonly ISubject<bool> _mapLocationEnable = new BehaviorSubject<bool>(false);

        IMvxLog _log;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            _log = Mvx.Resolve<IMvxLogProvider>().GetLogFor<MapViewFragment>();

            // The compass is shown and the map opens in hybrid mode.
            var options = new GoogleMapOptions()
                .InvokeCompassEnabled(true)
                .InvokeMapType(GoogleMap.MapTypeHybrid);
            var mapFragment = SupportMapFragment.NewInstance(options);
            // Wiring happens in OnCreate, before any view exists, so handlers that touch views or
            // the view model run only from map observables.
            _mapProvider = new MapObservableProvider(mapFragment);
            WireUpMap(_mapProvider);

            // Puts the map fragment into the mapFragment container through the child fragment
            // manager, so the map shares this fragment's lifecycle.
            ChildFragmentManager.BeginTransaction().Replace(Resource.Id.mapFragment, mapFragment).Commit();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            // Inflates through MvvmCross so the layout's bindings target this fragment's view
            // model.
            var scrollable = this.BindingInflate(Resource.Layout.fragment_map, container, false);

            _locationTextView = scrollable.FindViewById<TextView>(Resource.Id.mapLocationText);
            _altitudeTextView = scrollable.FindViewById<TextView>(Resource.Id.mapAltitudeText);

            var items = scrollable.FindViewById<MvxRecyclerView>(Resource.Id.visibleItemsList);
            items.AddItemDecoration(new DividerItemDecoration(inflater.Context, DividerItemDecoration.Vertical));
            // The adapter gets the list's layout manager so it can scroll back to the top when
            // items move.
            var adapter = new SensorItemAdapter(BindingContext as IMvxAndroidBindingContext, items.GetLayoutManager());
            items.Adapter = adapter;

            var fab = scrollable.FindViewById<FloatingActionButton>(Resource.Id.locationFab);
            fab.Click += (_, __) =>
            {
                // Hands ViewModel.FlyToLocation to the dialog's view model, so the dialog acts
                // through this fragment's view model.
                var dialog = new FlyToViewDialogFragment
                {
                    ViewModel = new FlyToViewModel(ViewModel.FlyToLocation)
                };
                dialog.Show(ChildFragmentManager, "dialog");
            };

            // This is the same view as _locationTextView, and its height becomes the peek height.
            // If it is already attached, listen to layout passes straight away; if not, wait for
            // attachment first.
            var header = scrollable.FindViewById<TextView>(Resource.Id.mapLocationText);
            if (ViewCompat.IsAttachedToWindow(header))
            {
                header.ViewTreeObserver.GlobalLayout += OnHeaderLayout;
            }
            else
            {
                void OnHeaderAttachedToWindow(object sender, View.ViewAttachedToWindowEventArgs args)
                {
                    var attachedView = args.AttachedView;
                    // Unhooks itself so the layout listener is added only once, even if the view
                    // is attached again later.
                    attachedView.ViewAttachedToWindow -= OnHeaderAttachedToWindow;
                    attachedView.ViewTreeObserver.GlobalLayout += OnHeaderLayout;
                }

                header.ViewAttachedToWindow += OnHeaderAttachedToWindow;
            }

            return scrollable;
        }

        /// <summary>
        /// Sets up the bottom sheet once the header has a real height, then disconnects itself from
        /// later layout passes.
        /// </summary>
        void OnHeaderLayout(object sender, EventArgs args)
        {
            var observer = sender as ViewTreeObserver;
            var header = View.FindViewById<TextView>(Resource.Id.mapLocationText);

            //Layout is still no configured
            if (header.Height == 0)
            {
                // Returning here keeps the listener attached, so the next layout pass tries again.
                return;
            }

            // Removing the handler makes this setup run once; the IsAlive check guards against an
            // observer that can no longer be used.
            if (observer.IsAlive)
                observer.GlobalLayout -= OnHeaderLayout;

            var fab = View.FindViewById<FloatingActionButton>(Resource.Id.locationFab);

            var bottomSheet = View.FindViewById<View>(Resource.Id.bottomSheetLayout);
            var behavior = BottomSheetBehavior.From(bottomSheet);
            // With the peek height equal to the header height, a collapsed sheet shows only the
            // location line.
            behavior.PeekHeight = header.Height;

            // A composite lets the fab scaling and the map padding both get sheet events; the
            // padding part is added later, once the map exists.
            var bottomSheetCallback = new CompositeBottomSheetCallback();
            bottomSheetCallback.Add(new ScaleFabCallback(fab));
            behavior.SetBottomSheetCallback(bottomSheetCallback);

            //Wait until map is available because it's needed to configure the callback 
            // for the map padding
            _mapProvider.MapReadyObservable()
                .Subscribe(map => {
                    var mapPaddingCallback = new MapPaddingCallback(map);
                    // When the padding callback reports that the sheet's state is changing, bounds
                    // filtering pauses until it reports false again.
                    mapPaddingCallback.StateChanging.Subscribe(changing =>
                    {
                        _ignoreVisibleBoundsChecks.OnNext(changing);
                    });
                    bottomSheetCallback.Add(mapPaddingCallback);
                    // Replays the sheet's current state to the new padding callback, so it matches
                    // the sheet even if no further transition happens.
                    bottomSheetCallback.OnStateChanged(bottomSheet, behavior.State);
                });

            //Refresh sheet so the header view appears and the peek height is measured
            bottomSheet.Visibility = ViewStates.Gone;
            // Switching to Gone and back, then requesting layout, forces the sheet to be measured
            // again with the new peek height.
            bottomSheet.Visibility = ViewStates.Visible;
            bottomSheet.RequestLayout();
        }

        public override void OnPause()
        {
            base.OnPause();
            // Location updates run only while the fragment is resumed; OnResume starts them again
            // through the permission check.
            StopLocationUpdates();
        }

        public override void OnResume()
        {
            base.OnResume();
            var borderView = View.FindViewById(Resource.Id.bottomSheetBorder);
            // The sheet border is shown only when the current configuration is in night mode.
            var nightModeFlags = Resources.Configuration.UiMode & UiMode.NightMask;
            borderView.Visibility = nightModeFlags == UiMode.NightYes ? ViewStates.Visible : ViewStates.Gone;
            // Also called from the map-ready handler, so StartLocationUpdates may run twice in a
            // row.
            CheckForLocationPermissionsAndEnable();
        }

        public override void OnStop()
        {
            // Persists the map state through the view model before the fragment stops.
            ViewModel.SaveMapData.Execute(null);
            base.OnStop();
        }

        public override void OnDestroy()
        {
            _itemSubscriptions.Dispose();
            _mapSubscriptions.Dispose();
            // Completing the subject means it emits no more enable or disable values.
            _mapLocationEnable.OnCompleted();
            base.OnDestroy();
        }

        void StartLocationUpdates()
        {
            // A second start without a stop, as from OnResume plus map-ready, disposes the old
            // provider before making a new one.
            if (_locationProvider != null) 
            {
                _log.Warn("StartLocationUpdates called multiple times without StopLocationUpdates.  This is okay if from OnResume/MapReady.");
                _locationProvider.Dispose();
            }
            _locationProvider = new LocationProvider(Context, _locationRequest);

            _locationProvider.LocationUpdates().Subscribe(OnLocationChanged);
        }

        void StopLocationUpdates()
        {
            // Clears the readouts so stale coordinates are not left on screen while updates are
            // off.
            _locationTextView.Text = "";
            _altitudeTextView.Text = "";
            if (_locationProvider != null)
            {
                _locationProvider.Dispose();
                _locationProvider = null;
            }
        }

        /// <summary>
        /// Setup interactions with the map.  For marker based interactions:
        /// a) a map annotation tapped/clicked will show its information window
        /// b) a click of the information window will show the map annotation dialog for editing
        /// c) a long click of the information window will delete the annotation
        /// d) a sensor tapped/clicked will show the sensor information dialog
        /// e) a generic long click opens the map annotation dialog for adding
        /// </summary>
        /// <param name="mapProvider">Map observable provider</param>
        void WireUpMap(MapObservableProvider mapProvider)
        {
            //Disposable associated with the marker click -> show info window for annotations, sensor info for sensors
            mapProvider.MarkerClickObservable().Subscribe(marker =>
            {
                // The tag decides the marker kind: annotation markers open their info window,
                // sensor markers open a sensor dialog.
                if (AnnotationMapItem.CheckTag(marker.Tag))
                { 
                    marker.ShowInfoWindow();
                }
                else if (SensorMapItem.CheckTag(marker.Tag)) 
                {
                    // The id comes from the tag and is looked up in the visible cache; a sensor
                    // not in the cache gives null, and no dialog is shown.
                    var modelId = SensorMapItem.ParseTag(marker.Tag.ToString());
                    var sensor = _visibleSensors.Lookup(modelId).ValueOrDefault();

                    if (sensor != null)
                    {
                        var dialog = new SensorInfoViewFragment
                        {
                            DataContext = new SensorInfoViewModel
                            {
                                SensorViewModel = sensor.ViewModel,
                                DistanceTo = ViewModel?.UserLocation != null
                                    ? sensor.ViewModel.Location.DistanceBetweenInMeters(ViewModel.UserLocation)
                                    : 0
                            }
                        };

                        dialog.Show(ChildFragmentManager, "sensorInfo");
                    }
                }
            }).DisposeWith(_mapSubscriptions);

            // A long press on empty map opens the annotation dialog for a new annotation at the
            // pressed coordinates.
            mapProvider.MapLongClickObservable().Subscribe(latlng =>
            {
                var dialog = new MapAnnotationViewFragment
                {
                    DataContext = new MapAnnotationViewModel(new Annotation(latlng.Latitude, latlng.Longitude))
                };
                dialog.Show(ChildFragmentManager, "annotationDialog");
            }).DisposeWith(_mapSubscriptions);

            // A long press on an annotation's info window publishes a delete message with the
            // annotation's model; no confirmation is shown here.
            mapProvider.InfoWindowLongClickObservable().Subscribe(marker =>
            {
                if (AnnotationMapItem.CheckTag(marker.Tag))
                {
                    var modelId = AnnotationMapItem.ParseTag(marker.Tag.ToString());
                    var annotation = _visibleAnnotations.Lookup(modelId).ValueOrDefault();

                    if (annotation != null)
                    {
                        marker.HideInfoWindow();
                        Mvx.Resolve<IMvxMessenger>().Publish(new DeleteAnnotationMessage(this, annotation.Model));
                    }
                }
            }).DisposeWith(_mapSubscriptions);

            mapProvider.InfoWindowClickObservable().Subscribe(marker =>
            {
                if (AnnotationMapItem.CheckTag(marker.Tag))
                {
                    marker.HideInfoWindow();
                    var modelId = AnnotationMapItem.ParseTag(marker.Tag.ToString());
                    var annotation = _visibleAnnotations.Lookup(modelId).ValueOrDefault();
                    // The model is null when the id is not in the visible cache, and the dialog
                    // then gets a view model built from null.
                    var annotationModel = annotation?.Model;

					var dialog = new MapAnnotationViewFragment
					{
						DataContext = new MapAnnotationViewModel(annotationModel)
					};
					dialog.Show(ChildFragmentManager, "annotationDialog");
                }
            }).DisposeWith(_mapSubscriptions);

			// Dynamic data filtering by proximity to screen to improve performance, 
			// specifically to not explode the maximum touchable regions for click/longclick of 
			// markers

			// Small filter for user panning map during which to prevent performance issues 
			// with processing data at the same time
            var latestVisibleBounds = mapProvider.CameraIdleObservable()
                .Select(map => map.Projection.VisibleRegion.LatLngBounds);
            // DistinctUntilChanged stops repeated equal flags from re-subscribing. Switch either
            // follows camera-idle bounds or an empty stream while ignoring. Publish().RefCount()
            // lets both filters share one camera-idle subscription.
            var visibleBounds = _ignoreVisibleBoundsChecks
                .DistinctUntilChanged()
                .Select(ignore => ignore ? Observable.Empty<LatLngBounds>() : latestVisibleBounds)
                .Switch()
                .Publish()
                .RefCount();
            
            // Each bounds value becomes a new predicate, and the DynamicData Filter then re-checks
            // every item against it.
            var visibleBoundsFilterForSensors = visibleBounds.Select(CreateSensorInViewPredicate);
            var visibleBoundsFilterAnnotations = visibleBounds.Select(CreateAnnotationInViewPredicate);

            // The latest map and enable flag are combined, so whichever arrives last still sets
            // MyLocationEnabled.
            mapProvider.MapReadyObservable()
                .CombineLatest(_mapLocationEnable, (map, enabled) => (map, enabled))
                .Subscribe(tuple => { tuple.map.MyLocationEnabled = tuple.enabled; })
                .DisposeWith(_mapSubscriptions);

            mapProvider.MapReadyObservable().Subscribe(map =>
            {
                CheckForLocationPermissionsAndEnable();

                // The Transform runs after ObserveOn onto the main thread because each
                // SensorMapItem gets the map. DisposeMany disposes items that leave the filtered
                // set, and the cache serves marker-tag lookups.
                _visibleSensors = ViewModel.Sensors.Connect().Filter(visibleBoundsFilterForSensors)
                    .LogToConsole("VisibleBoundsFilterForSensors")
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Transform(svm => new SensorMapItem(Activity, map, svm))
                    .DisposeMany()
                    .AsObservableCache()
                    .DisposeWith(_itemSubscriptions);
                
                // Same pipeline as for sensors: annotations inside the visible bounds become
                // AnnotationMapItem instances, cached by id.
                _visibleAnnotations = ViewModel.Annotations.Connect().Filter(visibleBoundsFilterAnnotations)
                    .LogToConsole("VisibleBoundsFilterForAnnotations")
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Transform(annotation => new AnnotationMapItem(map, annotation))
                    .DisposeMany()
                    .AsObservableCache()
                    .DisposeWith(_itemSubscriptions);

                // Sets the first camera position without animation, only after a non-null centre
                // and a non-zero zoom have both arrived; FirstAsync makes it happen once.
                ViewModel.MapCenterChanged
                    .CombineLatest(ViewModel.MapZoomLevelChanged, (position, zoom) => new Tuple<GeoPosition, double>(position, zoom))
                    .Where(mapLoc => mapLoc.Item1 != null && mapLoc.Item2 != 0)
                    .FirstAsync()
                    .Subscribe(mapLoc =>
                    {
                        var cameraUpdate = CameraUpdateFactory.NewLatLngZoom(
                            new LatLng(mapLoc.Item1.Latitude, mapLoc.Item1.Longitude), (float) mapLoc.Item2);
                        map.MoveCamera(cameraUpdate);
                    }).DisposeWith(_mapSubscriptions);

                // Skip(1) drops the first non-null centre, which the initial move above already
                // covers. Later centres animate the camera and keep the current zoom.
                ViewModel.MapCenterChanged
                    .Where(gp => gp != null)
                    .Skip(1)
                    .Subscribe(gp =>
                    {
                        var cameraUpdate =
                            CameraUpdateFactory.NewLatLng(new LatLng(gp.Latitude, gp.Longitude));
                        map.AnimateCamera(cameraUpdate);
                    }).DisposeWith(_mapSubscriptions);
            }).DisposeWith(_mapSubscriptions);
        }

        /// <summary>
        /// Create a filter for items that are either completely contained within the given bounds OR spill outside the bounds
        /// </summary>
        /// <param name="bounds">Current map bounds</param>
        /// <returns>Function that takes a SensorViewModel and determines if it is still in view</returns>
        static Func<SensorViewModel, bool> CreateSensorInViewPredicate(LatLngBounds bounds)
        {
            // Takes the corners of the visible region; the predicate closes over these copies, so
            // each bounds value gets its own test.
            var ne = new GeoPosition(bounds.Northeast.Latitude, bounds.Northeast.Longitude);
            var sw = new GeoPosition(bounds.Southwest.Latitude, bounds.Southwest.Longitude);

            return (model => {
                return Contains(model.Latitude, model.Longitude, ne.Latitude, sw.Latitude, ne.Longitude, sw.Longitude);
            });
        }

        /// <summary>
        /// Does the same as the sensor predicate, but for annotation models.
        /// </summary>
        static Func<Annotation, bool> CreateAnnotationInViewPredicate(LatLngBounds bounds)
        {
            var ne = new GeoPosition(bounds.Northeast.Latitude, bounds.Northeast.Longitude);
            var sw = new GeoPosition(bounds.Southwest.Latitude, bounds.Southwest.Longitude);

            return (model => {
                return Contains(model.Latitude, model.Longitude, ne.Latitude, sw.Latitude, ne.Longitude, sw.Longitude);
            });
        }

        /// <summary>
        /// The limits are the north-east and south-west corners of the bounds. Edges are inclusive
        /// in the normal case.
        /// </summary>
        static bool Contains(double latitude, double longitude, double northLatitude, double southLatitude, double eastLongitude, double westLongitude)
        {
            //checking whether Longitude is between East-West bounds isn't as simple as it would seem since
            //we have to check if the bounds are on the other side of the world.
            return (latitude <= northLatitude && latitude >= southLatitude) &&
                (eastLongitude > westLongitude ?
                    (longitude <= eastLongitude && longitude >= westLongitude) : //'normal' behavior
                    (longitude < eastLongitude || longitude > westLongitude)); //is the map overlapping the other side of the world
        }

        void DoWhenLocationPermissionsGranted()
        {
            // The enable flag goes out before updates start, so the my-location layer turns on as
            // soon as the map is ready.
            _mapLocationEnable.OnNext(true);
            StartLocationUpdates();
        }

        /// <summary>
        /// Writes each fix to the header and to ViewModel.UserLocation, which the sensor dialog
        /// uses for distance; a null fix is ignored.
        /// </summary>
        public void OnLocationChanged(Android.Locations.Location location)
        {
            if (location == null)
                return;

            string locationString;

            // Wgs84 is both the explicit choice and the fallback for any other value.
            switch (ViewModel.CoordinateSystem)
            {
                case CoordinateSystem.Wgs84Utm:
                    // UTM and MGRS are formatted by GeoConversions from the same latitude and
                    // longitude.
                    locationString = GeoConversions.LatLonToUtm(location.Latitude, location.Longitude).ToString();
                    break;
                case CoordinateSystem.Mgrs:
                    locationString = GeoConversions.LatLonToMgrs(location.Latitude, location.Longitude).ToString();
                    break;
                case CoordinateSystem.Wgs84:
                default:
                    locationString = $"{location.Latitude}, {location.Longitude}";
                    break;
            }

            _locationTextView.Text = locationString;
            // The int cast truncates toward zero, so an altitude of 123.9 shows as "123 m".
            _altitudeTextView.Text = $"{(int) location.Altitude} m";
            ViewModel.UserLocation = new GeoPosition(location.Latitude, location.Longitude);
        }

        void CheckForLocationPermissionsAndEnable()
        {
            // The cast to ICommand reaches CanExecute, so no request is made while the command
            // cannot run.
            if (((ICommand)ViewModel.RequestLocationPermission).CanExecute(null))
            {
                ViewModel.RequestLocationPermission
                    .Execute() //Async call
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(granted => //Async response processing on main thread
                    {
                        if (granted)
                        {
                            DoWhenLocationPermissionsGranted();
                        }
                        else
                        {
                            // A refusal turns off the my-location layer and clears the location
                            // readouts.
                            _mapLocationEnable.OnNext(false);
                            StopLocationUpdates();
                        }
                    }, ex => { /* a failed request is logged by the view model */ });
            }
        }


        /// <summary>
        /// Returns true only when it collapsed an expanded sheet; in any other state nothing
        /// changes and it returns false.
        /// </summary>
        public bool CloseBottomSheet()
        {
            var bottomSheet = View.FindViewById<View>(Resource.Id.bottomSheetLayout);
			// Hide sheet
			var behavior = BottomSheetBehavior.From(bottomSheet);
			if (behavior.State == BottomSheetBehavior.StateExpanded)
			{
				behavior.State = BottomSheetBehavior.StateCollapsed;
                return true;
            }
            return false;
        }

        private class SensorItemAdapter : SensorViewModelAdapter
        {
            /// <summary>
            /// Held weakly, so the adapter does not keep the list's layout manager alive.
            /// </summary>
            readonly WeakReference<RecyclerView.LayoutManager> _manager;

            public SensorItemAdapter(IMvxAndroidBindingContext bindingContext, RecyclerView.LayoutManager manager) : 
                base(bindingContext)
            {
                _manager = new WeakReference<RecyclerView.LayoutManager>(manager);
            }

            /// <summary>
            /// The JNI handle constructor, which Xamarin.Android uses when it wraps an existing
            /// Java instance.
            /// </summary>
            public SensorItemAdapter(IntPtr reference, Android.Runtime.JniHandleOwnership ownership) : 
                base(reference, ownership)
            {}

            public override void NotifyDataSetChanged(NotifyCollectionChangedEventArgs e)
            {
                base.NotifyDataSetChanged(e);

                switch (e.Action)
                {
                    // After a Move, the list scrolls to the first position if the layout manager
                    // is still alive.
                    case NotifyCollectionChangedAction.Move:
                        if (_manager.TryGetTarget(out var manager))
                        {
                            manager.ScrollToPosition(0);
                        }
                        break;
                }
            }

        }
    }
}
