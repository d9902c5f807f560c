using System;
using System.Reactive;

namespace TorvoVik.Core.Interfaces
{
    /// <summary>
    /// One socket to the sensor server. GetEvent yields each payload of the named event; its
    /// ToString() is the payload's JSON.
    /// </summary>
    public interface IWebSocketConnection : IDisposable
    {
        bool IsConnected { get; }
        void Connect();
        IObservable<Unit> GetConnected();
        IObservable<Unit> GetDisconnected();
        IObservable<object> GetError();
        IObservable<object> GetEvent(string name);
        void SendEvent(string name, string json);
    }
}
