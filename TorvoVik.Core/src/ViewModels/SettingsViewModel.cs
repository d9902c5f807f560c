/*
 * Exposes four user settings for two-way binding. Each getter reads an ObservableAsPropertyHelper
 * fed by the matching observable on the settings service. Each setter writes through the service's
 * setter when the value differs, then raises PropertyChanged. A read therefore depends on the
 * service's stream, not on what was last assigned here.
 */
using TorvoVik.Core.Interfaces;
using TorvoVik.Core.Models;
using MvvmCross.Core.ViewModels;
using ReactiveUI;

namespace TorvoVik.Core.ViewModels
{
  public class SettingsViewModel : MvxReactiveViewModel
  {
    private readonly IUserSettingsService _userSettingsService;
    private readonly ObservableAsPropertyHelper<string> _tellaroServerAddress;
    private readonly ObservableAsPropertyHelper<DayNightMode> _dayNightMode;
    private readonly ObservableAsPropertyHelper<CoordinateSystem> _coordinateSystem;
    private readonly ObservableAsPropertyHelper<string> _authorizationToken;


    public SettingsViewModel(IUserSettingsService settingsService)
    {
      _userSettingsService = settingsService;
      try
      {
        this.WhenAnyObservable(x => x._userSettingsService.TellaroServerAddress)
          .ToProperty(this, x => x.TellaroServerAddress, out _tellaroServerAddress);

        this.WhenAnyObservable(x => x._userSettingsService.AuthorizationToken)
          .ToProperty(this, x => x.AuthorizationToken, out _authorizationToken);

        // Until the service emits, DayNightMode reads SystemDefault and CoordinateSystem reads
        // Wgs84, while the string settings read null.
        this.WhenAnyObservable(x => x._userSettingsService.DayNightModeTheme)
          .ToProperty(this, x => x.DayNightMode, out _dayNightMode, DayNightMode.SystemDefault);

        this.WhenAnyObservable(x => x._userSettingsService.CoordinateSystem)
          .ToProperty(this, x => x.CoordinateSystem, out _coordinateSystem, CoordinateSystem.Wgs84);
      }
      catch (System.Exception)
      {
      }
    }

    public string TellaroServerAddress
    {
      get => _tellaroServerAddress.Value;
      set
      {
        // The comparison skips the service call and the change event when the value is already
        // current. The helper changes only when the service's stream emits, so right after this
        // the getter can still return the old value until that emission arrives.
        if (value != TellaroServerAddress)
        {
          _userSettingsService.SetTellaroServerAddress(value);
          RaisePropertyChanged(nameof(TellaroServerAddress));
        }
      }
    }

    public string AuthorizationToken
    {
      get => _authorizationToken.Value;
      set
      {
        if (value != AuthorizationToken)
        {
          _userSettingsService.SetAuthorizationToken(value);
          RaisePropertyChanged(nameof(AuthorizationToken));
        }
      }
    }

    public DayNightMode DayNightMode
    {
      get => _dayNightMode.Value;
      set
      {
        if (value != DayNightMode)
        {
          _userSettingsService.SetDayNightModeTheme(value);
          RaisePropertyChanged(nameof(DayNightMode));
        }
      }
    }

    public CoordinateSystem CoordinateSystem
    {
      get => _coordinateSystem.Value;
      set
      {
        if (value != CoordinateSystem)
        {
          _userSettingsService.SetCoordinateSystem(value);
          RaisePropertyChanged(nameof(CoordinateSystem));
        }
      }
    }
  }
}
