/*
 * Wraps a Sensor for display. Most properties read straight through to it, and a few turn raw
 * values into a detection kind, signal bars or a colour. PropertyChanged events from the sensor
 * are re-raised on the UI thread under the matching view-model names. An acknowledgement timeout
 * flag turns true two minutes after the alert time while an alert is active, and ResetAlert asks
 * the sensor service to clear the alert.
 */
using System;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using TorvoVik.Core.Interfaces;
using TorvoVik.Core.Models;
using MvvmCross.Platform;
using MvvmCross.Platform.UI;
using ReactiveUI;

namespace TorvoVik.Core.ViewModels
{
  public class SensorViewModel : ReactiveObject
  {
    private static readonly IObservable<bool> ObservableTrue = Observable.Return(true);
    private static readonly IObservable<bool> ObservableFalse = Observable.Return(false);
    private static readonly TimeSpan AckCooldownPeriod = TimeSpan.FromMinutes(2);

    private readonly ObservableAsPropertyHelper<bool> _isAckTimedOut;
    private System.Windows.Input.ICommand _resetAlert;
    private readonly IDisposable _subscription;

    private static Detection ToDetection(string sensorAlertState)
    {
      // Matching ignores case, and null or any unknown text gives NotTriggered.
      switch (sensorAlertState?.ToLowerInvariant())
      {
        case "footsteps":
          return Detection.Footsteps;
        case "vehicle":
          return Detection.Vehicle;
        case "activity":
          return Detection.Activity;
        case "tamper":
          return Detection.Tamper;
        default:
          return Detection.NotTriggered;
      }
    }
    
    public SensorViewModel(Sensor sensor)
    {
      Sensor = sensor ?? throw new ArgumentNullException(nameof(sensor));

      _subscription = Observable.FromEventPattern<PropertyChangedEventArgs>(Sensor, "PropertyChanged")
        .ObserveOn(RxApp.MainThreadScheduler)
        .Subscribe(propertyChangedArgs =>
        {
          var propName = propertyChangedArgs.EventArgs.PropertyName;
          switch (propName)
          {
            case "Id":
            case "Battery":
            case "AlertState":
            case "LastAlertTime":
            case "IsOnline":
            case "IsInPersistence":
              this.RaisePropertyChanged(propName);
              break;
            case "Latitude":
            case "Longitude":
              this.RaisePropertyChanged(propName);
              this.RaisePropertyChanged(nameof(Location));
              break;
            case "LastTransmissionSnr":
              this.RaisePropertyChanged(nameof(SignalStrength));
              break;
            case "LastTransmissionErrorCount":
              this.RaisePropertyChanged(nameof(SignalColor));
              break;
            default:
              // An empty or null name means every property changed, so it is passed on; other
              // unlisted names are ignored.
              if (string.IsNullOrEmpty(propName))
                this.RaisePropertyChanged(propName);
              break;
          }
        });

      
      // Each change of alert state or time starts a new timer, and Switch drops the previous one.
      // For an active alert at time T, the flag becomes false, then true at T plus two minutes, or
      // at once if that moment has passed. With no active alert it stays false. Sensors without an
      // alert time emit nothing here.
      this.WhenAnyValue(x => x.AlertState, x => x.LastAlertTime)
        .Where(t => t.Item2 != null)
        .Select(t =>
        {
          if (t.Item1 != Detection.NotTriggered)
            return ObservableFalse
              .Concat(ObservableTrue.Delay(t.Item2.Value.Add(AckCooldownPeriod), RxApp.MainThreadScheduler));
          return ObservableFalse;
        })
        .Switch()
        .StartWith(false)
        .ToProperty(this, x => x.IsAcknowledgementTimedOut, out _isAckTimedOut, false, true);
    }

    protected Sensor Sensor { get; }

    public string Id => Sensor.Id;

    public double Latitude => Sensor.Latitude;
    public double Longitude => Sensor.Longitude;

    public GeoPosition Location => new GeoPosition(Sensor.Latitude, Sensor.Longitude);

    public double Battery => Sensor.Battery;

    public Detection AlertState => ToDetection(Sensor.AlertState);

    public DateTimeOffset? LastAlertTime =>
      Sensor.LastAlertTime == DateTimeOffset.MinValue ? null : Sensor.LastAlertTime;

    public bool IsOnline => Sensor.IsOnline;
    public bool IsInPersistence => Sensor.IsInPersistence;

    public int SignalStrength
    {
      get
      {
        // Maps SNR to 0–4 bars: for example, 0 gives 0, 17 gives 2, and 25 or more gives 4.
        var snr = Sensor.LastTransmissionSnr;
        if (snr == 0) return 0;
        if (snr < 15) return 1;
        if (snr < 20) return 2;
        if (snr < 25) return 3;
        return 4;
      }
    }

    public MvxColor SignalColor
    {
      get
      {
        var errorCount = Sensor.LastTransmissionErrorCount;
        // No errors gives green, one or two give yellow, and three or more give red.
        if (errorCount == 0)
          return MvxColors.Green;
        return errorCount < 3 ? MvxColors.Yellow : MvxColors.Red;
      }
    }

    public bool IsAcknowledgementTimedOut => _isAckTimedOut.Value;

    public System.Windows.Input.ICommand ResetAlert =>
      _resetAlert ?? (_resetAlert = ReactiveCommand.CreateFromTask(async () =>
      {
        await Mvx.Resolve<ISensorService>().ClearSensorAlert(Sensor);
      }, this.WhenAnyValue(x => x.AlertState).Select(detection => detection != Detection.NotTriggered)));
  }
}
