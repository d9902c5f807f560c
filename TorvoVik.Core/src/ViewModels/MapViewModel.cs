/*
 * Drives a map screen that shows sensors and user annotations. Map center, zoom and user location
 * live in BehaviorSubjects, exposed both as bindable properties and as observables. Center, zoom,
 * the sensor sort key and annotations are persisted through Akavache, and center, zoom and sort
 * key also go into the MvvmCross state bundle. The constructor wires up the commands and messenger
 * subscriptions. Prepare stores the navigation parameter, and Initialize then uses it to choose
 * the starting view and builds the sorted sensor list from the sensor service cache.
 */
using Akavache;
using DynamicData;
using DynamicData.Binding;
using TorvoVik.Core.Interfaces;
using TorvoVik.Core.Models;
using TorvoVik.Core.Services.Messages;
using Microsoft.AppCenter.Analytics;
using MvvmCross.Core.Navigation;
using MvvmCross.Core.ViewModels;
using MvvmCross.Plugins.Messenger;
using MvvmCross.Platform;
using MvvmCross.Platform.Logging;
using Plugin.Permissions.Abstractions;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows.Input;
using TorvoVik.Core.Helpers;
using ObservableExtensions = TorvoVik.Core.Helpers.ObservableExtensions;

namespace TorvoVik.Core.ViewModels
{
    public class MapViewModel : MvxReactiveViewModel, IMvxViewModel<MapViewModel.Nav>
    {
        private readonly IMvxLog _log;
        private readonly IMvxNavigationService _navService;
        private readonly IMvxMessenger _messenger;

        private readonly ISensorService _sensorService;
        
        /// <summary>
        /// The two sort keys: "Sensor Id" sorts by Id, and any other value sorts by latest alert
        /// time. Keys loaded from storage or from a bundle are applied only if they appear in this
        /// array.
        /// </summary>
        private static readonly string[] SensorSortByProperty =
        {
            "Sensor Id", "Last Alert",
        };

        /// <summary>
        /// Seeded with (0,0) so MapCenter has a value before anything is loaded. Initialize also
        /// stores this seed as "map_center" when nothing is cached yet.
        /// </summary>
        private readonly BehaviorSubject<GeoPosition> _geoPositionSubject =
            new BehaviorSubject<GeoPosition>(new GeoPosition(0, 0));

        private readonly ObservableAsPropertyHelper<GeoPosition> _geoPosition;

        /// <summary>
        /// Zoom 17 is the default, and Initialize stores it as "map_zoomlevel" on first run.
        /// </summary>
        private readonly BehaviorSubject<double> _zoomLevelSubject = new BehaviorSubject<double>(17);
        private readonly ObservableAsPropertyHelper<double> _zoomLevel;

        /// <summary>
        /// Seeded with null, so UserLocation stays null until a position is assigned.
        /// </summary>
        private readonly BehaviorSubject<GeoPosition> _userLocationSubject =
            new BehaviorSubject<GeoPosition>(null);

        private readonly ObservableAsPropertyHelper<bool> _hasLocationPermission;
        private readonly ObservableAsPropertyHelper<CoordinateSystem> _coordinateSystem;

        /// <summary>
        /// Keyed by Annotation.Key, so adding an annotation whose key already exists replaces it.
        /// The persisted copy uses the matching cache key "map_annotation_{Key}".
        /// </summary>
        private readonly SourceCache<Annotation, string> _annotations = new SourceCache<Annotation, string>(
            annotation => annotation.Key);

        private readonly MvxSubscriptionToken _addAnnotationToken;
        private readonly MvxSubscriptionToken _deleteAnnotationToken;

        private string _sensorSortBy = SensorSortByProperty[0];
        private Nav _navParameter;

        /// <summary>
        /// An empty placeholder, so bindings see a non-null collection until Initialize replaces it
        /// with the bound sorted list.
        /// </summary>
        private ReadOnlyObservableCollection<SensorViewModel> _sortedList =
            new ReadOnlyObservableCollection<SensorViewModel>(new ObservableCollection<SensorViewModel>());

        public MapViewModel(
            IMvxLogProvider logProvider,
            IMvxNavigationService navigationService,
            IMvxMessenger messenger,
            ISensorService sensorService)
        {
            _log = logProvider.GetLogFor(nameof(MapViewModel));
            _navService = navigationService;
            _sensorService = sensorService;
            _messenger = messenger;

            // After this call the MapCenter getter returns the subject's latest value, and the
            // setter feeds the same subject.
            _geoPositionSubject.ToProperty(this, vm => vm.MapCenter,
                out _geoPosition);

            _zoomLevelSubject.ToProperty(this, vm => vm.MapZoomLevel,
                out _zoomLevel);

            ShowEmplaceCommand = new MvxAsyncCommand(async () =>
            {
                await _navService.Navigate<EmplaceViewModel>();
            });

            // Centers the map on the selected sensor's coordinates and leaves the zoom unchanged.
            SensorItemSelected = ReactiveCommand.Create<SensorViewModel>(svm =>
            {
                MapCenter = new GeoPosition(svm.Latitude, svm.Longitude);
            });

            FlyToLocation = new MvxCommand<GeoPosition>(gp =>
            {
                Analytics.TrackEvent(nameof(FlyToLocation));
                MapCenter = gp;
            });

            // Writes center and zoom under the same keys that Initialize reads back on the next
            // start.
            SaveMapData = new MvxCommand(async () =>
            {
                await BlobCache.LocalMachine.InsertObject("map_center", MapCenter);
                await BlobCache.LocalMachine.InsertObject("map_zoomlevel", MapZoomLevel);
            });

            RequestLocationPermission = ReactiveCommand.CreateFromTask(_ =>
                PermissionsHelper.RequestPermission(Permission.Location,
                "Location information is needed to show your location on the map."));

            // HasLocationPermission holds the result of the last run of the command and is false
            // until a run completes.
            RequestLocationPermission.ToProperty(this, vm => vm.HasLocationPermission,
                out _hasLocationPermission, false, false);

            // Errors from the permission request are logged here. Without a subscriber, ReactiveUI
            // would route them to its default exception handler.
            RequestLocationPermission.ThrownExceptions.Subscribe(ex =>
            {
                _log.ErrorException("Location Permission Error", ex);
            });

            // Repeated values are dropped, and changes are raised on the main thread. The property
            // reads Wgs84 until the settings service emits.
            Mvx.Resolve<IUserSettingsService>()
                .CoordinateSystem
                .DistinctUntilChanged()
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, vm => vm.CoordinateSystem, out _coordinateSystem, CoordinateSystem.Wgs84);

            // Updates the in-memory cache first, then persists the annotation so the GetAllObjects
            // call in Initialize restores it on the next load.
            _addAnnotationToken = _messenger.Subscribe<AddAnnotationMessage>(async msg =>
            {
                Analytics.TrackEvent("AddAnnotation");
                _annotations.AddOrUpdate(msg.Annotation);
                await BlobCache.LocalMachine.InsertObject($"map_annotation_{msg.Annotation.Key}",
                    msg.Annotation);
            });

            // Removes the annotation from memory and then deletes its persisted copy under the
            // same key scheme.
            _deleteAnnotationToken = _messenger.Subscribe<DeleteAnnotationMessage>(async msg =>
            {
                Analytics.TrackEvent("DeleteAnnotation");
                _annotations.Remove(msg.Annotation);
                await BlobCache.LocalMachine.Invalidate($"map_annotation_{msg.Annotation.Key}");
            });
        }

        /// <summary>
        /// Only stores the parameter; Initialize acts on it, so this must run first.
        /// </summary>
        public void Prepare(Nav parameter)
        {
            _navParameter = parameter;
        }

        public override async Task Initialize()
        {
            await base.Initialize();
            // Wraps each sensor from the service cache in a SensorViewModel. Sensors must exist
            // before the sort pipeline below connects to it.
            Sensors = _sensorService.SensorCache
                .Connect()
                .Transform(sensor => new SensorViewModel(sensor))
                .AsObservableCache();

            // Load sortby
            try
            {
                // The key "SensorSortBy" matches nameof(SensorSortBy), which the setter writes to.
                // A missing key makes GetObject fail, and the empty catch then keeps the default
                // "Sensor Id".
                var sortBy = await BlobCache.UserAccount.GetObject<string>("SensorSortBy");
                if (SensorSortByProperties.Contains(sortBy))
                {
                    SensorSortBy = sortBy;
                }
            }
            catch
            {
                
            }

            // Sort on sortby 
            var sortExpressionComparer = this.WhenValueChanged(x => x.SensorSortBy)
                .Select(s => s == SensorSortByProperty[0] ?
                SortExpressionComparer<SensorViewModel>.Ascending(svm => svm.AlertState == Detection.NotTriggered).ThenByAscending(svm => svm.Id) :
                SortExpressionComparer<SensorViewModel>.Ascending(svm => svm.AlertState == Detection.NotTriggered).ThenByDescending(svm => (svm.LastAlertTime ?? default(DateTimeOffset))))
                ;
            // Emits whenever any sensor's LastAlertTime changes, which makes the sort re-run.
            // Passing false skips the values the sensors have at subscription time.
            var comparerObservable = Sensors.Connect().WhenValueChanged(svm => svm.LastAlertTime, false)
                .Select(c => Unit.Default);
            // Both comparers sort on AlertState == NotTriggered ascending, so triggered sensors
            // (false) come first. "Sensor Id" then orders by Id. Otherwise the newest alert comes
            // first, and a null time counts as the minimum. Example: A triggered at 10:00, B not
            // triggered, C triggered at 11:00 gives C, A, B. _cleanup keeps this subscription.
            _cleanup =
                Sensors.Connect()
                    .Sort(sortExpressionComparer, comparerObservable)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Bind(out var sortedList)
                    .Subscribe();
            // Replacing the placeholder through SetProperty raises a change so the view rebinds to
            // the live list.
            SortedSensorList = sortedList;

            // Restores every annotation persisted by the add handler.
            _annotations.PopulateFrom(BlobCache.LocalMachine.GetAllObjects<Annotation>());

            // Navigation coordinates take precedence and reset the zoom to 17. Otherwise the
            // cached center and zoom are restored.
            if (_navParameter != null && _navParameter.StartAtCoordinates)
            {
                MapCenter = new GeoPosition(_navParameter.StartingLatitude, _navParameter.StartingLongitude);
                MapZoomLevel = 17;
            }
            else
            {
                // Returns the cached center, or stores and returns the current subject value
                // ((0,0) on first run). FirstAsync takes a single value.
                BlobCache.LocalMachine
                    .GetOrCreateObject("map_center", () => _geoPositionSubject.Value)
                    .FirstAsync()
                    .LogToConsole("map_center")
                    .Subscribe(gp => MapCenter = gp);

                BlobCache.LocalMachine
                    .GetOrCreateObject("map_zoomlevel", () => _zoomLevelSubject.Value)
                    .FirstAsync()
                    .LogToConsole("map_zoomlevel")
                    .Subscribe(zoom => MapZoomLevel = zoom);
            }
            
        }

        protected override void SaveStateToBundle(IMvxBundle bundle)
        {
            base.SaveStateToBundle(bundle);
            // A null center is saved as 0,0.
            bundle.Data["Latitude"] = (MapCenter?.Latitude ?? 0).ToString();
            bundle.Data["Longitude"] = (MapCenter?.Longitude ?? 0).ToString();
            bundle.Data["Zoom"] = MapZoomLevel.ToString();

            bundle.Data[nameof(SensorSortBy)] = SensorSortBy;
        }

        protected override void ReloadFromBundle(IMvxBundle state)
        {
            base.ReloadFromBundle(state);
            // A parse that fails leaves the value at 0, so a bad zoom string restores zoom 0.
            double.TryParse(state.Data["Latitude"], out var lat);
            double.TryParse(state.Data["Longitude"], out var lng);
            double.TryParse(state.Data["Zoom"], out var zoom);
            MapCenter = new GeoPosition(lat, lng);
            MapZoomLevel = zoom;

            var sortBy = state.Data[nameof(SensorSortBy)];
            // A sort key that is not in the list is ignored, and the current sort stays.
            if (SensorSortByProperties.Contains(sortBy))
            {
                SensorSortBy = sortBy;
            }
        }

        public GeoPosition MapCenter
        {
            get => _geoPosition.Value;

            // Unlike the zoom setter, this setter pushes and raises a change even when the value
            // equals the current one.
            set
            {
                _geoPositionSubject.OnNext(value);
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Subscribers receive the current center first, because the source is a BehaviorSubject.
        /// </summary>
        public IObservable<GeoPosition> MapCenterChanged => _geoPositionSubject.AsObservable();

        public double MapZoomLevel
        {
            get => _zoomLevel.Value;

            set
            {
                // Equal values are skipped, so neither the subject nor PropertyChanged sees a
                // repeat.
                if (value != MapZoomLevel)
                {
                    _zoomLevelSubject.OnNext(value);
                    RaisePropertyChanged();
                }
            }
        }

        public IObservable<double> MapZoomLevelChanged => _zoomLevelSubject.AsObservable();

        public GeoPosition UserLocation
        {
            get => _userLocationSubject.Value;

            set
            {
                // Assignments equal to the current value by != cause no emission.
                if (value != UserLocation)
                {
                    _userLocationSubject.OnNext(value);
                    RaisePropertyChanged();
                }
            }
        }

        public IObservable<GeoPosition> UserLocationChanged => _userLocationSubject.AsObservable();

        public bool HasLocationPermission => _hasLocationPermission.Value;

        public CoordinateSystem CoordinateSystem => _coordinateSystem.Value;

        public ICommand SaveMapData { get; }

        public IObservableCache<SensorViewModel, string> Sensors { get; private set; }

        public string[] SensorSortByProperties => SensorSortByProperty;

        public string SensorSortBy
        {
            get => _sensorSortBy;
            set
            {
                // Persists only when SetProperty reports an actual change. The new key also
                // reaches the sort pipeline through WhenValueChanged.
                if (SetProperty(ref _sensorSortBy, value))
                {
                    BlobCache.UserAccount.InsertObject(nameof(SensorSortBy), value);
                }
            }
        }

        public ReadOnlyObservableCollection<SensorViewModel> SortedSensorList
        {
            get => _sortedList;
            private set => SetProperty(ref _sortedList, value);
        }

        public ReactiveCommand<SensorViewModel, Unit> SensorItemSelected { get; }

        public IMvxAsyncCommand ShowEmplaceCommand { get; }

        public ReactiveCommand<Unit, bool> RequestLocationPermission { get; }

        /// <summary>
        /// Returns a read-only view, so callers cannot change the annotations directly; changes go
        /// through the messenger messages.
        /// </summary>
        public IObservableCache<Annotation, string> Annotations => _annotations.AsObservableCache();

        public MvxCommand<GeoPosition> FlyToLocation { get; }

        private MvxCommand _clearAlerts;

        /// <summary>
        /// Created on first access and reused afterwards. ToArray takes a snapshot before any
        /// ResetAlert runs, so changes to SortedSensorList during the loop do not affect the
        /// enumeration.
        /// </summary>
        public MvxCommand ClearAlerts => _clearAlerts ?? (_clearAlerts = new MvxCommand(() =>
                                             {
                                                 foreach (
                                                     var sensorViewModel in
                                                         SortedSensorList.Where(svm => svm.AlertState != Detection.NotTriggered)
                                                             .ToArray())
                                                 {
                                                     // Sensors whose ResetAlert cannot execute keep their
                                                     // alert.
                                                     if (sensorViewModel.ResetAlert.CanExecute(null))
                                                     {
                                                         sensorViewModel.ResetAlert.Execute(null);
                                                     }
                                                 }
                                             }));

        /// <summary>
        /// Holds the subscription that keeps SortedSensorList bound to Sensors.
        /// </summary>
        private IDisposable _cleanup;

        #region Inner classes

        /// <summary>
        /// Navigation parameter for this view model. When StartAtCoordinates is true, the map opens
        /// at the given latitude and longitude with zoom 17; otherwise the coordinates are ignored.
        /// </summary>
        public class Nav
        {
            public bool StartAtCoordinates { get; set; }
            public double StartingLatitude { get; set; }
            public double StartingLongitude { get; set; }
        }

        #endregion
    }
}
