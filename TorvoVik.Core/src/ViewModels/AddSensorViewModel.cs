/*
 * Runs a form that creates a sensor from an id and coordinates. Id validity is derived reactively
 * (non-blank and absent from the sensor cache) and combined with the base class's longitude and
 * latitude checks to gate the Save command. Save calls EmplaceAsync and closes the view on
 * success; on failure it logs, shows an alert, and closes once the alert is dismissed. GPS fixes
 * are marshalled to the main thread and written into whichever coordinate format is shown, unless
 * a save is already running. Prepare pre-fills the id from the navigation parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using TorvoVik.Core.Interfaces;
using Splat;
using TorvoVik.Core.Helpers;
using MvvmCross.Core.ViewModels;
using MvvmCross.Core.Navigation;
using MvvmCross.Platform;
using ReactiveUI;
using System.Reactive.Threading.Tasks;
using System.Reactive;
using MvvmCross.Platform.Core;
using MvvmCross.Platform.Logging;
using Plugin.Permissions.Abstractions;

namespace TorvoVik.Core.ViewModels
{
    public class AddSensorViewModel : CoordinateEntryViewModel, IMvxViewModel<AddSensorViewModel.NavObject>
    {
        readonly IMvxLog _log;
        readonly ISensorService _sensorService;
        readonly IDialogAlertService _dialogService;

        string _id;
        public bool HasLocationPermission => _hasLocationPermission.Value;

        public string Id {
            get => _id;
            set => this.SetProperty(ref _id, value);
        }

        public bool IsIdValid => _isIdValid.Value;
        public string IdError => _idError.Value;

        public bool IsSaving => _isSaving.Value;
        public override bool IsValid => _isValid.Value;

        public ReactiveCommand<Unit, Unit> Save { get; }
        public ReactiveCommand<Unit, bool> RequestLocationPermission { get; }
        readonly ObservableAsPropertyHelper<bool> _isSaving;
        readonly ObservableAsPropertyHelper<bool> _isValid;
        readonly ObservableAsPropertyHelper<bool> _isIdValid;
        readonly ObservableAsPropertyHelper<string> _idError;
        /// <summary>
        /// Holds the last result of RequestLocationPermission, so it stays false until that command
        /// has completed once.
        /// </summary>
        readonly ObservableAsPropertyHelper<bool> _hasLocationPermission;


        public static NavObject NavigateWith(string sensorId)
            => new NavObject() { SensorId = sensorId };

        public AddSensorViewModel(IMvxLogProvider logProvider, IUserSettingsService settingsService,
                                  ISensorService sensorService, IDialogAlertService dialogAlertService)
            : base(settingsService)
        {
            _log = logProvider.GetLogFor<AddSensorViewModel>();
            _sensorService = sensorService;
            _dialogService = dialogAlertService;
            // The check reruns only when Id changes, not when the cache changes. For example, "
            // " is invalid, and an id already in SensorCache is invalid.
            _isIdValid = this.WhenAnyValue(x => x.Id)
                .Select(id => !string.IsNullOrWhiteSpace(id)
                              && !_sensorService.SensorCache.Lookup(id).HasValue)
                .ToProperty(this, x => x.IsIdValid);
            // canSave is true only when all three flags are true. It feeds both IsValid and Save's
            // enablement, so the two always agree.
            var canSave = this.WhenAnyValue(x => x.IsIdValid, x => x.IsLongitudeValid, x => x.IsLatitudeValid,
                                            (id, lon, lat) => id && lon && lat);
            _isValid = canSave.ToProperty(this, x => x.IsValid);
            Save = ReactiveCommand.CreateFromObservable(SaveImpl, canSave);
            // On failure, the view closes only after the alert's observable emits, so the user
            // sees the message first.
            Save.ThrownExceptions.Subscribe(ex => {
                _log.ErrorException("Save failed.", ex);
                _dialogService.Alert("Could not send to server.  Queueing changes.",
                                     "Error Saving", "OK").Subscribe(_ => {
                    Mvx.Resolve<IMvxNavigationService>().Close(this);
                });
            });
            // UpdateCoordinatesFromGps reads IsSaving to drop late GPS fixes while this is true.
            _isSaving = Save.IsExecuting.ToProperty(this, vm => vm.IsSaving);
            Save.Subscribe(_ => {
                Mvx.Resolve<IMvxNavigationService>().Close(this);
            });
            RequestLocationPermission = ReactiveCommand.CreateFromTask(_ => Core.Helpers.PermissionsHelper.RequestPermission(Permission.Location, "Location information is needed to fill in sensor coordinates"));
            _hasLocationPermission = RequestLocationPermission.ToProperty(this, vm => vm.HasLocationPermission);
            RequestLocationPermission.ThrownExceptions.Subscribe(ex => {
                _log.ErrorException($"Location Permission Error {ex.Message}", ex);
            });
            // Skip(1) drops the value computed from the initial Id (null at construction), so no
            // error shows before the Id first changes. A valid Id maps to null, clearing the
            // message.
            _idError = this.WhenAnyValue(x => x.IsIdValid)
                .Skip(1)
                .Select(valid => valid ? null : "Id must not be blank and must not already exist")
                .ToProperty(this, x => x.IdError);
            // Every IdError change, including back to null, calls the base OnError for "Id".
            this.WhenAnyValue(x => x.IdError).Subscribe(_ => OnError("Id"));
        }

        public void Prepare(NavObject parameter)
        {
            // Setting Id here re-runs the id validation, so a null or cached SensorId leaves Save
            // disabled.
            Id = parameter.SensorId;
        }

        /// <summary>
        /// FirstAsync ends the observable after the task's single Unit, so each Save run completes
        /// once.
        /// </summary>
        IObservable<Unit> SaveImpl()
            => _sensorService.EmplaceAsync(new Models.Sensor(Id, Latitude.Value, Longitude.Value))
                             .ToObservable()
                             .FirstAsync();

        public void UpdateCoordinatesFromGps(double latitude, double longitude)
        {
            MvxSingleton<IMvxMainThreadDispatcher>.Instance.RequestMainThreadAction(() =>
            {
                // Ignores the fix once saving has started, so the coordinates being sent stay
                // unchanged.
                if (IsSaving)
                {
                    // too late
                    return;
                }
                // Only the fields of the format currently shown are written; if no format flag is
                // set, the fix is discarded.
                if (ShowWgs84)
                {
                    Latitude = latitude;
                    Longitude = longitude;
                }
                else if (ShowUtm)
                {
                    // The UTM result fills zone, hemisphere, easting from X and northing from Y.
                    var pos = GeoConversions.LatLonToUtm(latitude, longitude);
                    UtmZone = pos.Zone;
                    IsNorthernHemisphere = pos.IsNorthernHemisphere;
                    Easting = pos.X;
                    Northing = pos.Y;
                }
                else if (ShowMgrs)
                {
                    var pos = GeoConversions.LatLonToMgrs(latitude, longitude);
                    Mgrs = pos.ToString();
                }
            }, true);
        }

        protected override List<string> GetErrorsForProperty(string propertyName)
        {
            var list = base.GetErrorsForProperty(propertyName);
            // A null or empty property name asks for all errors, so the Id error is added
            // unconditionally; for "Id" it is added only when a message is present.
            if (string.IsNullOrEmpty(propertyName) || (propertyName == "Id" && !string.IsNullOrEmpty(IdError)))
            {
                list.Add(IdError);
            }
            return list;
        }

        /// <summary>
        /// Carries the sensor id from NavigateWith into Prepare.
        /// </summary>
        public class NavObject
        {
            public string SensorId { get; set; }
        }
    }
}
