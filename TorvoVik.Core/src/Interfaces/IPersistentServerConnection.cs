/*
 * A server connection seen as streams: connect and disconnect signals, whole sensor lists, single
 * sensor updates, alerts, deletions given as strings and the server configuration. AskForSensors
 * is its only request.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;
using TorvoVik.Core.Models;
using TorvoVik.Core.Server;

namespace TorvoVik.Core.Interfaces
{
    public interface IPersistentServerConnection
    {
        IObservable<Unit> GetConnected();
        IObservable<Unit> GetDisconnected();
        Task AskForSensors();
        IObservable<IList<Sensor>> AllSensors();
        IObservable<SensorData> SensorUpdates();
        IObservable<SensorAlert> AlertStream();
        IObservable<string> SensorDeletions();
        IObservable<ServerConfiguration> Configuration();
    }
}
