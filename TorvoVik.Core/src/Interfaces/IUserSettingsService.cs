/*
 * Each setting is an observable with its own setter. Push-token registration takes
 * AuthorizationToken's first value, and the preference converters store the theme and coordinate
 * system as number text.
 */
using System;

namespace TorvoVik.Core.Interfaces
{
    public interface IUserSettingsService
    {
        IObservable<string> TellaroServerAddress { get; }
        void SetTellaroServerAddress(string value);
        IObservable<DayNightMode> DayNightModeTheme { get; }
        void SetDayNightModeTheme(DayNightMode mode);
        IObservable<CoordinateSystem> CoordinateSystem { get; }
        void SetCoordinateSystem(CoordinateSystem coordinateSystem);
        IObservable<string> AuthorizationToken { get; }
        void SetAuthorizationToken(string value);
    }
}
