/*
 * Gives sensor alerts to subscribers as an observable stream.
 */
using System;
using TorvoVik.Core.Models;

namespace TorvoVik.Core.Interfaces
{
    public interface IAlertService
    {
        IObservable<SensorAlert> GetAlerts();
    }
}
