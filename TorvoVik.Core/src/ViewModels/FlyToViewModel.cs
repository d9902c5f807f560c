/*
 * Collects a latitude and longitude and, on request, hands them as a GeoPosition to the fly
 * command supplied by the creator, but only if that command accepts it.
 */
using ReactiveUI;
using MvvmCross.Platform;
using TorvoVik.Core.Interfaces;
using TorvoVik.Core.Models;
using MvvmCross.Plugins.Messenger;
using System.Reactive;
using MvvmCross.Core.ViewModels;
using System.Reactive.Linq;

namespace TorvoVik.Core.ViewModels
{
    public class FlyToViewModel : CoordinateEntryViewModel 
    {
        private readonly ObservableAsPropertyHelper<bool> _isValid;
        private readonly MvxCommand<GeoPosition> _flyCommand;

        public FlyToViewModel(MvxCommand<GeoPosition> flyCommand) : base(Mvx.Resolve<IUserSettingsService>())
        {
            _flyCommand = flyCommand;

            // Both coordinates start empty, so the user enters them from scratch.
            Latitude = null;
            Longitude = null;

            // The entry counts as valid only when both coordinates are valid. With
            // deferSubscription true, this combination starts on the first read of IsValid.
            _isValid = this.WhenAnyValue(x => x.IsLongitudeValid, x => x.IsLatitudeValid,
                (lon, lat) => lon && lat)
                .ToProperty(this, x => x.IsValid, deferSubscription: true);
        }

        /// <summary>
        /// Both coordinates must hold values, because Value is read directly. The position is
        /// dropped without notice when the command's CanExecute refuses it.
        /// </summary>
        public void FlyToLatLon()
        {
            var position = new GeoPosition(Latitude.Value, Longitude.Value);
            if (_flyCommand.CanExecute(position))
                _flyCommand.Execute(position);
        }

        public override bool IsEditable => true;

        public bool IsSaving => false;

        public override bool IsValid => _isValid.Value;
    }
}
