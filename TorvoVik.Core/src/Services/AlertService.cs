/*
 * Feeds alerts from two sources into one stream: messenger alerts go into a subject, which
 * GetAlerts merges with the server connection's alert stream, dropping any alert equal to the one
 * just before it.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using TorvoVik.Core.Interfaces;
using TorvoVik.Core.Models;
using TorvoVik.Core.Services.Messages;
using MvvmCross.Platform;
using MvvmCross.Plugins.Messenger;

namespace TorvoVik.Core.Services
{
  public class AlertService : IAlertService
  {
    private readonly MvxSubscriptionToken _alertMessageToken;
    /// <summary>
    /// A plain subject has no replay, so alerts arriving before anyone subscribes are lost.
    /// </summary>
    private readonly ISubject<SensorAlert> _sensorAlertSubject = new Subject<SensorAlert>();

    public AlertService()
    {
      var messengerService = Mvx.Resolve<IMvxMessenger>();
      _alertMessageToken = messengerService.SubscribeOnThreadPoolThread<SensorAlertMessage>(
        msg => _sensorAlertSubject.OnNext(msg.Alert));
    }

    public IObservable<SensorAlert> GetAlerts()
    {
      return Mvx.Resolve<IServerConnectionService>()
        .Connection
        .AlertStream()
        .Merge(_sensorAlertSubject)
        .DistinctUntilChanged();
    }
  }
}
