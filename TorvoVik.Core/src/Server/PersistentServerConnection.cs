/*
 * Keeps one websocket at a time and exposes its connection state and server events as Rx streams.
 * Each stream starts from a replay subject holding the newest socket and uses Switch, so a later
 * ChangeConnectionParameters call moves all of them to the new socket without anyone
 * resubscribing. Until that method runs once, the streams stay silent and AskForSensors sends
 * nothing. Event payloads are turned into typed values with Json.NET. Every public stream except
 * Configuration is shared through Publish and RefCount.
 */
using TorvoVik.Core.Interfaces;
using TorvoVik.Core.Models;
using MvvmCross.Platform;
using MvvmCross.Platform.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace TorvoVik.Core.Server
{
    public sealed class PersistentServerConnection : IPersistentServerConnection
    {
        private readonly IMvxLog _log;

        /// <summary>
        /// This is the socket last pushed into _activeConnectionStream, and it stays null until the
        /// first ChangeConnectionParameters call.
        /// </summary>
        private IWebSocketConnection _connection;
        /// <summary>
        /// Holds the error-logging subscription made in the constructor.
        /// </summary>
        private IDisposable _disp;

        /// <summary>
        /// It holds only the newest socket and replays it to each new subscriber, so a stream built
        /// after a url change still starts on the current socket.
        /// </summary>
        private readonly ReplaySubject<IWebSocketConnection> _activeConnectionStream =
            new ReplaySubject<IWebSocketConnection>(1);

        internal PersistentServerConnection()
        {
            _log = Mvx.Resolve<IMvxLogProvider>().GetLogFor(nameof(PersistentServerConnection));
            // When a new socket arrives, Switch drops the old socket's error stream, so only the
            // current socket's errors are logged.
            _disp = _activeConnectionStream.Select(c => c.GetError())
                .Switch()
                .Subscribe((error) =>
                {
                    _log.Error("Error from Server Connection {0}", error);
                });
        }

        internal void ChangeConnectionParameters(string url)
        {
            _log.Info("ChangeConnectionParameters {0}", url);
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("ChangeConnectionParameters", new Dictionary<string, string>
            {
                { "Url", url }
            });

            // The old socket is disposed before its replacement is built, and the first call has
            // none to dispose.
            _connection?.Dispose();
            _connection = Mvx.Resolve<IWebSocketConnectionFactoryService>().CreateFor(url);
            // The new socket is published before Connect, so every Switch has already moved to its
            // event streams when connecting begins.
            _activeConnectionStream.OnNext(_connection);
            _connection.Connect();
        }

        /// <summary>
        /// Each call builds a new pipeline. Publish and RefCount share one upstream subscription
        /// among that returned observable's subscribers and drop it when the last one leaves.
        /// </summary>
        public IObservable<Unit> GetConnected() =>
            _activeConnectionStream.Select(socketConnection =>
                {
                    // IsConnected is read when the socket is delivered, which gives an immediate
                    // signal to a subscriber that arrives once the link is already up. For a
                    // socket pushed by ChangeConnectionParameters, the flag is read before Connect
                    // is called.
                    var first = Observable.Return(socketConnection.IsConnected).Where(connected => connected).Select(_ => Unit.Default);
                    var second = socketConnection.GetConnected().Publish().RefCount();
                    return Observable.Merge(first, second);
                })
                .Switch()
                .Publish()
                .RefCount();

        public IObservable<Unit> GetDisconnected() =>
            _activeConnectionStream.Select(socketConnection =>
                {
                    // This mirrors GetConnected: a socket whose flag is false when it is delivered
                    // produces one signal at once, before any of its own disconnect events.
                    var first = Observable.Return(socketConnection.IsConnected).Where(connected => !connected).Select(_ => Unit.Default);
                    var second = socketConnection.GetDisconnected().Publish().RefCount();
                    return Observable.Merge(first, second);
                })
                .Switch()
                .Publish()
                .RefCount();

        public async Task AskForSensors()
        {
            _log.Info("AskForSensors");
            // FirstOrDefaultAsync takes the first value the token stream emits and then completes,
            // rather than following later changes.
            var token = await Mvx.Resolve<IUserSettingsService>()
                .AuthorizationToken
                .FirstOrDefaultAsync();
            // With no socket created yet, the request is not sent.
            _connection?.SendEvent("get_sensors", "{\"token\":\"" + token + "\"}");
        }

        /// <summary>
        /// Each "sensor_list" event gives a full replacement list; null payloads are skipped, and so
        /// is a malformed one: Retry subscribes again to the current socket's events.
        /// </summary>
        public IObservable<IList<Sensor>> AllSensors() => 
            _activeConnectionStream.Select(c => c.GetEvent("sensor_list"))
                .Switch()
                .Where(data => data != null)
                .Select(data => JsonConvert.DeserializeObject<List<SensorData>>(data.ToString()))
                .Select(list =>
                {
                    _log.Info("AllSensors");
                    return list.Select(sensorData => sensorData.ToSensor()).ToList();
                })
                .Retry()
                .Publish()
                .RefCount();

        /// <summary>
        /// Null payloads are skipped. Errors are not forwarded to the observer: a bad payload is
        /// dropped and Retry subscribes again, so later updates still arrive.
        /// </summary>
        public IObservable<SensorData> SensorUpdates() => 
            Observable.Create<SensorData>(o =>
                {
                    var disp = _activeConnectionStream
                        .Select(c => c.GetEvent("sensor_updated"))
                        .Switch()
                        .Where(data => data != null)
                        .Select(data => JsonConvert.DeserializeObject<SensorData>(data.ToString()))
                        .Retry()
                        .Subscribe(o.OnNext);
                    // Disposing this ends the inner subscription once RefCount drops to zero.
                    return new CompositeDisposable(disp);
                })
                .Publish()
                .RefCount();

        /// <summary>
        /// Like SensorUpdates, null payloads are skipped and a bad payload is dropped.
        /// </summary>
        public IObservable<SensorAlert> AlertStream() =>
            Observable.Create<SensorAlert>(o =>
                {
                    var disp = _activeConnectionStream
                        .Select(c => c.GetEvent("sensor_alert"))
                        .Switch()
                        .Where(data => data != null)
                        .Select(data => JsonConvert.DeserializeObject<SensorAlertData>(data.ToString()))
                        .Retry()
                        .Subscribe(data =>
                            {
                                // The millisecond timestamp becomes a UTC DateTimeOffset.
                                o.OnNext(new SensorAlert(data.Id, data.Status, data.Persistent, FromUnixTimeMilliseconds(data.TimeStamp)));
                            });
                    return new CompositeDisposable(disp);
                })
                .Publish()
                .RefCount();

        /// <summary>
        /// Converts Unix epoch milliseconds to a UTC DateTimeOffset. For example, 1500 gives 1500 ×
        /// 10,000 = 15,000,000 ticks past the epoch, which is 1970-01-01 00:00:01.5 +00:00.
        /// </summary>
        private static DateTimeOffset FromUnixTimeMilliseconds(long milliseconds)
        {
            // Values outside the range a DateTimeOffset can represent throw, and the message names
            // both bounds.
            if (milliseconds < -62135596800000L || milliseconds > 253402300799999L)
            {
                throw new ArgumentOutOfRangeException(nameof(milliseconds),
                    string.Format("Valid values are between {0} and {1}, inclusive.", -62135596800000L,
                        253402300799999L));
            }
            return new DateTimeOffset(milliseconds * TimeSpan.TicksPerMillisecond + DateTimeOffset.UnixEpoch.Ticks, TimeSpan.Zero);
        }
                
        /// <summary>
        /// Emits the "id" field of each deletion payload as a string; a payload without one is
        /// dropped.
        /// </summary>
        public IObservable<string> SensorDeletions() =>
            Observable.Create<string>(o =>
                {
                    // A null payload makes data.ToString() throw, so Retry drops it in the same
                    // way as a payload without an id.
                    var disp = _activeConnectionStream
                        .Select(c => c.GetEvent("sensor_deleted"))
                        .Switch()
                        .Select(data => JToken.Parse(data.ToString()))
                        .Select(token => token["id"].ToString())
                        .Retry()
                        .Subscribe(o.OnNext);
                    return new CompositeDisposable(disp);
                })
                .Publish()
                .RefCount();

        /// <summary>
        /// Each field that is missing or will not convert falls back to 0 or false on its own, so a
        /// partly filled configuration still comes through, and an unreadable one is dropped. This
        /// stream is not shared, so each subscriber has its own subscription.
        /// </summary>
        public IObservable<ServerConfiguration> Configuration() =>
            Observable.Create<ServerConfiguration>(o =>
                {
                    // Parsing happens before Retry, so only text that cannot be parsed is dropped,
                    // and the per-field defaults below handle everything else.
                    var disp = _activeConnectionStream
                        .Select(c => c.GetEvent("configuration"))
                        .Switch()
                        .Select(data => JToken.Parse(data.ToString()))
                        .Retry()
                        .Subscribe(tokens =>
                            {
                                _log.Info("Configuration");
                                // These defaults remain when a field is absent: a missing key
                                // makes the indexer return null, ToObject then throws, and the
                                // empty catch swallows it.
                                int serverApi = 0, restApi = 0;
                                bool usesGcm = false;
                                try
                                {
                                    serverApi = tokens["server_api"].ToObject<int>();
                                }
                                catch
                                {
                                    // ignored
                                }
                                try
                                {
                                    restApi = tokens["rest_api"].ToObject<int>();
                                }
                                catch
                                {
                                    // ignored
                                }
                                try
                                {
                                    usesGcm = tokens["use_gcm"].ToObject<bool>();
                                }
                                catch
                                {
                                    // ignored
                                }
                                // For example, {"server_api": 2} yields ServerApi 2, HttpApi 0 and
                                // UsesGcm false.
                                o.OnNext(new ServerConfiguration
                                {
                                    ServerApi = serverApi,
                                    HttpApi = restApi,
                                    UsesGcm = usesGcm
                                });
                            });
                        return new CompositeDisposable(disp);
                });


    }

    /// <summary>
    /// Shape of a sensor_alert payload as Json.NET reads it. TimeStamp is in Unix milliseconds and
    /// is converted in AlertStream.
    /// </summary>
    public sealed class SensorAlertData
    {
        public string Id { get; set; }
        public string Status { get; set; }
        public bool Persistent { get; set; }
        public long TimeStamp { get; set; }
    }

    /// <summary>
    /// Shape of each sensor_list entry and of each sensor_updated payload.
    /// </summary>
    public sealed class SensorData
    {
        public string Id { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public int Battery { get; set; }
        public string Status { get; set; }
        public double Snr { get; set; }
        public int ErrorCount { get; set; }

        /// <summary>
        /// The comparison is ordinal and ignores case, so "Online" counts, while a null or any
        /// other Status gives false.
        /// </summary>
        [JsonIgnore]
        public bool IsOnline => string.Compare(Status, "online", StringComparison.OrdinalIgnoreCase) == 0;
    }
   
}
