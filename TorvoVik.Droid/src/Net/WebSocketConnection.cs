using System;
using System.Collections.Concurrent;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using SocketIOClient;
using TorvoVik.Core.Interfaces;

namespace TorvoVik.Droid.Net
{
    /// <summary>
    /// A Socket.IO connection to the sensor server that reconnects by itself. Each event's payload
    /// comes out as a JsonElement, whose ToString() is its JSON, and a null payload as null.
    /// </summary>
    public sealed class WebSocketConnection : IWebSocketConnection
    {
        readonly SocketIO _socket;
        readonly Subject<Unit> _connected = new Subject<Unit>();
        readonly Subject<Unit> _disconnected = new Subject<Unit>();
        readonly Subject<object> _errors = new Subject<object>();
        readonly ConcurrentDictionary<string, Subject<object>> _events = new ConcurrentDictionary<string, Subject<object>>();

        public WebSocketConnection(string url)
        {
            _socket = new SocketIO(url, new SocketIOOptions { Reconnection = true });
            _socket.OnConnected += (sender, args) => _connected.OnNext(Unit.Default);
            _socket.OnDisconnected += (sender, reason) => _disconnected.OnNext(Unit.Default);
            _socket.OnError += (sender, error) => _errors.OnNext(error);
            _socket.OnReconnectError += (sender, error) => _errors.OnNext(error.Message);
        }

        public bool IsConnected => _socket.Connected;

        public void Connect() => Report(_socket.ConnectAsync());

        public IObservable<Unit> GetConnected() => _connected.AsObservable();

        public IObservable<Unit> GetDisconnected() => _disconnected.AsObservable();

        public IObservable<object> GetError() => _errors.AsObservable();

        /// <summary>
        /// One handler per event name, shared by every subscriber.
        /// </summary>
        public IObservable<object> GetEvent(string name) =>
            _events.GetOrAdd(name, eventName =>
            {
                var subject = new Subject<object>();
                _socket.On(eventName, response =>
                    subject.OnNext(response.GetValue(0) is { ValueKind: not JsonValueKind.Null } payload ? (object)payload : null));
                return subject;
            }).AsObservable();

        /// <summary>
        /// The JSON goes out as an object, not as a string.
        /// </summary>
        public void SendEvent(string name, string json) =>
            Report(_socket.EmitAsync(name, JsonDocument.Parse(json).RootElement));

        void Report(System.Threading.Tasks.Task task) =>
            task.ContinueWith(t => _errors.OnNext(t.Exception.GetBaseException().Message),
                System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);

        public void Dispose()
        {
            _socket.Options.Reconnection = false;
            _socket.DisconnectAsync().ContinueWith(_ => _socket.Dispose());
        }
    }
}
