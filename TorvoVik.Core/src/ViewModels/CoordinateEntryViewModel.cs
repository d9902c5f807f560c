/*
 * Converts a coordinate entered as latitude and longitude, UTM fields or MGRS text into checked
 * latitude and longitude values, using the coordinate system from the user settings to decide
 * which form applies. The settings value sets three Show flags. The UTM or MGRS pipeline then
 * writes Latitude and Longitude through GeoConversions. Range checks on those two values produce
 * error strings, which are reported through INotifyDataErrorInfo. Subclasses supply IsValid, which
 * drives HasErrors.
 */
using System;
using ReactiveUI;
using TorvoVik.Core.Interfaces;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;
using TorvoVik.Core.Models;
using TorvoVik.Core.Helpers;
using System.Linq.Expressions;
using System.Linq;
using System.Reactive.Linq;

namespace TorvoVik.Core.ViewModels
{
    public abstract class CoordinateEntryViewModel : MvxReactiveViewModel, INotifyDataErrorInfo
    {
        readonly ObservableAsPropertyHelper<bool> _isLatitudeValid;
        readonly ObservableAsPropertyHelper<string> _latitudeError;

        readonly ObservableAsPropertyHelper<bool> _isLongitudeValid;
        readonly ObservableAsPropertyHelper<string> _longitudeError;

        readonly ObservableAsPropertyHelper<bool> _hasErrors;

        readonly ObservableAsPropertyHelper<CoordinateSystem> _coordinateSystem;
        readonly ObservableAsPropertyHelper<bool> _showWgs84;
        readonly ObservableAsPropertyHelper<bool> _showMgrs;
        readonly ObservableAsPropertyHelper<bool> _showUtm;

        protected CoordinateEntryViewModel(IUserSettingsService settingsService)
        {
            // Repeated settings values are dropped, and updates are moved to the main thread
            // scheduler so bound views change there. The system is Wgs84 until the settings
            // service emits.
            _coordinateSystem = settingsService.CoordinateSystem
                .DistinctUntilChanged()
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, vm => vm.CoordinateSystem, CoordinateSystem.Wgs84, false);

            _showWgs84 = this.WhenAnyValue(x => x.CoordinateSystem, cs => cs == CoordinateSystem.Wgs84)
                            .ToProperty(this, x => x.ShowWgs84, false, false);

            _showUtm = this.WhenAnyValue(x => x.CoordinateSystem, cs => cs == CoordinateSystem.Wgs84Utm)
                            .ToProperty(this, x => x.ShowUtm, false, false);

            _showMgrs = this.WhenAnyValue(x => x.CoordinateSystem, cs => cs == CoordinateSystem.Mgrs)
                            .ToProperty(this, x => x.ShowMgrs, false, false);


            // A null Longitude or Latitude makes the lifted comparisons false, so an empty field
            // counts as invalid. For example, 181 fails the longitude test and -90 passes the
            // latitude test.
            _isLongitudeValid = this.WhenAnyValue(x => x.Longitude, lon =>
                lon >= -180d && lon <= 180d).ToProperty(this, x => x.IsLongitudeValid, false, false);
            _isLatitudeValid = this.WhenAnyValue(x => x.Latitude, lat =>
                lat >= -90d && lat <= 90d).ToProperty(this, x => x.IsLatitudeValid, false, false);

            // Skip(1) drops the first computed value, so no message is shown at construction even
            // though the empty longitude is already invalid.
            _longitudeError = this.WhenAnyValue(x => x.IsLongitudeValid, valid => !valid)
                                .Skip(1)
                                .Select(err => err ? "Longitude must be between -180 and 180" : null)
                                .ToProperty(this, x => x.LongitudeError, (string)null);

            _latitudeError = this.WhenAnyValue(x => x.IsLatitudeValid, valid => !valid)
                                .Skip(1)
                                .Select(err => err ? "Latitude must be between -90 and 90" : null)
                                .ToProperty(this, x => x.LatitudeError, (string)null);

            // Runs only while UTM is selected. Any change to zone, hemisphere, northing or easting
            // rebuilds the position, with a missing easting or northing taken as 0, and overwrites
            // Latitude and Longitude. The Where drops the null returned for other systems.
            this.WhenAnyValue(x => x.ShowUtm, x => x.IsNorthernHemisphere, x => x.UtmZone, x => x.Northing, x => x.Easting, (showUtm, hemisphere, zone, northing, easting) => {
                if (showUtm)
                    return new UtmPosition(easting ?? 0, northing ?? 0, zone, IsNorthernHemisphere);
                return null;
            })
                .Where(utm => utm != null)
                .Subscribe(utm => {
                    var position = GeoConversions.UtmToLatLon(utm);
                    Latitude = position.Latitude;
                    Longitude = position.Longitude;
                });


            // The first two emissions of this pipeline are skipped, so no conversion and no MGRS
            // error happen for them.
            this.WhenAnyValue(x => x.ShowMgrs, x => x.Mgrs, (showMgrs, mgrs) => {
                if (showMgrs)
                    return MgrsPosition.FromString(mgrs);
                return null;
            })
                .Skip(2)
                .Subscribe(mgrs => {
                    // ShowMgrs is checked again because the selector also returns null when MGRS
                    // is not selected. That null must not be treated as a failed parse.
                    if (!ShowMgrs)
                        return;
                    if (mgrs == null)
                    {
                        MgrsError = "Error converting to MGRS";
                        // 9999 is outside both ranges, so a failed MGRS parse also makes the
                        // latitude and longitude checks fail.
                        Latitude = 9999;
                        Longitude = 9999;
                        return;
                    }

                    // A successful parse clears the MGRS message to an empty string rather than
                    // null.
                    MgrsError = "";
                    var position = GeoConversions.MgrsToLatLon(mgrs);
                    Latitude = position.Latitude;
                    Longitude = position.Longitude;
                });

            // HasErrors is the inverse of the subclass's IsValid. It only updates if the subclass
            // raises change notification for IsValid. The true argument defers the subscription
            // until HasErrors is first read.
            _hasErrors = this.WhenAnyValue(x => x.IsValid, valid => !valid)
                .ToProperty(this, x => x.HasErrors, false, true);

            // Each change to an error string, including the first value, raises ErrorsChanged for
            // the matching property name.
            this.WhenAnyValue(x => x.LatitudeError).Subscribe(_ => OnError("Latitude"));

            this.WhenAnyValue(x => x.LongitudeError).Subscribe(_ => OnError("Longitude"));
        }

        public CoordinateSystem CoordinateSystem { get { return _coordinateSystem.Value; } }
        public bool ShowWgs84 { get { return _showWgs84.Value; } }
        public bool ShowUtm { get { return _showUtm.Value; } }
        public bool ShowMgrs { get { return _showMgrs.Value; } }

        /// <summary>
        /// Returns true here. Subclasses may override it to return false.
        /// </summary>
        public virtual bool IsEditable
        {
            get { return true; }
        }

        double? _latitude;
        public double? Latitude
        {
            get { return _latitude; }
            set { SetProperty(ref _latitude, value); }
        }

        double? _longitude;
        public double? Longitude
        {
            get { return _longitude; }

            set { SetProperty(ref _longitude, value); }
        }

        public bool IsLatitudeValid
        {
            get { return _isLatitudeValid.Value; }
        }

        public string LatitudeError
        {
            get { return _latitudeError.Value; }
        }

        public bool IsLongitudeValid
        {
            get { return _isLongitudeValid.Value; }
        }

        public string LongitudeError
        {
            get { return _longitudeError.Value; }
        }

        /// <summary>
        /// Exposes the zone numbers that UtmPosition offers, for choosing a zone.
        /// </summary>
        public int[] UtmZones { get; } = UtmPosition.UtmZones;

        /// <summary>
        /// UTM entry starts in zone 1.
        /// </summary>
        int _utmZone = 1;
        public int UtmZone
        {
            get { return _utmZone; }
            set { SetProperty(ref _utmZone, value); }
        }

        bool _isNorthernHemisphere;
        public bool IsNorthernHemisphere
        {
            get { return _isNorthernHemisphere; }
            set { SetProperty(ref _isNorthernHemisphere, value); }
        }

        double? _northing;
        public double? Northing
        {
            get { return _northing; }
            set { SetProperty(ref _northing, value); }
        }

        double? _easting;
        public double? Easting
        {
            get { return _easting; }
            set { SetProperty(ref _easting, value); }
        }

        string _mgrs;
        public string Mgrs
        {
            get { return _mgrs; }
            set { SetProperty(ref _mgrs, value); }
        }

        string _mgrsError;
        public string MgrsError
        {
            get { return _mgrsError; }
            set { SetProperty(ref _mgrsError, value); }
        }

        public abstract bool IsValid { get; }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, a named property contributes its message only
        /// when that message is non-empty. A null or empty name adds both messages without that
        /// check. For example, asking for "Latitude" while LatitudeError is null returns an empty
        /// list.
        /// </summary>
        protected virtual List<string> GetErrorsForProperty(string propertyName)
        {
            var errors = new List<string>();
            var allProperties = string.IsNullOrEmpty(propertyName);
            if (allProperties || propertyName == nameof(Longitude) && !string.IsNullOrEmpty(LongitudeError))
                errors.Add(LongitudeError);

            if (allProperties || propertyName == nameof(Latitude) && !string.IsNullOrEmpty(LatitudeError))
                errors.Add(LatitudeError);

            return errors;
        }

        /// <summary>
        /// Subclasses can override GetErrorsForProperty to add errors for their own properties.
        /// This method returns that list as is.
        /// </summary>
        public virtual IEnumerable GetErrors(string propertyName)
        {
            return GetErrorsForProperty(propertyName);
        }

        /// <summary>
        /// This is protected so that subclasses can report changes to errors for their own
        /// properties.
        /// </summary>
        protected void OnError(string propertyName)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }

        public bool HasErrors
        {
            get { return _hasErrors.Value; }
        }

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;
    }
}
