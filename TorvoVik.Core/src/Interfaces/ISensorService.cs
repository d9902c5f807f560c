/*
 * Sensor state and its edits: a cache of sensors keyed by string, a list of pending updates, a
 * stream telling whether updates are being sent, and asynchronous emplace, delete, cancel and
 * alert-clearing operations.
 */
using System;
using System.Threading.Tasks;
using DynamicData;
using TorvoVik.Core.Models;

namespace TorvoVik.Core.Interfaces
{
    public interface ISensorService
    {
        IObservableCache<Sensor, string> SensorCache { get; }
        IObservableList<PendingSensorUpdate> PendingSensorUpdates { get; }
        IObservable<bool> SendingSensorUpdates { get; }
        Task EmplaceAsync(Sensor sensor);
        Task DeleteSensorAsync(Sensor sensor);
        Task CancelPendingOperation(PendingSensorUpdate pendingSensorUpdate);
        Task ClearSensorAlert(Sensor sensor);
    }
}
