/*
 * Keeps a live, keyed cache of sensors for the app and keeps it in line with a local Akavache
 * store and the server. At construction it loads stored sensors, then subscribes to several
 * streams: the full server list, single sensor updates from the server or the messenger, server
 * deletions, client alerts and connection events. Each handler changes the cache and then writes
 * the result back to the store. Store writes go through one semaphore, so a full-list rewrite and
 * a single-sensor write never run at the same time. Add and delete calls that fail are handed to a
 * pending-changes helper, which replays them on the next connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using TorvoVik.Core.Helpers;
using System.Reactive.Concurrency;

using Akavache;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using MvvmCross.Platform;
using MvvmCross.Platform.Core;
using MvvmCross.Platform.Logging;
using MvvmCross.Plugins.Messenger;
using TorvoVik.Core.Interfaces;
using TorvoVik.Core.Models;
using TorvoVik.Core.Server;
using ReactiveUI;
using Refit;
using TorvoVik.Core.Services.Messages;

namespace TorvoVik.Core.Services
{
    public class SensorService : ISensorService {
        private readonly IPersistentServerConnection _serverConnection;
        /// <summary>
        /// Sensors are keyed by Id, so AddOrUpdate with an existing id replaces that entry and
        /// notifies subscribers of an update.
        /// </summary>
        private readonly SourceCache<Sensor, string> _sensorCache = new SourceCache<Sensor, string> (sensor => sensor.Id);
        private readonly MvxSubscriptionToken _sensorUpdateToken;

        private readonly ISubject<SensorData> _sensorUpdateSubject = new Subject<SensorData>();
        /// <summary>
        /// Starts at false, so SendingSensorUpdates has a value from this side before any direct
        /// call runs.
        /// </summary>
        private readonly ISubject<bool> _sendingSensorUpdates = new BehaviorSubject<bool>(false);

        private readonly PendingSensorChangesToRemoteHelper _sensorRemoteHelper;
        private readonly IUserSettingsService _userSettingsService;
        private readonly IAlertService _alertService;
        private readonly IUserNotificationService _userNotificationService;
        private readonly IMvxLog _log;

        /// <summary>
        /// Has a count of one, so it works as an async mutex for every write this class makes to
        /// the local store.
        /// </summary>
        private readonly SemaphoreSlim _sensorSaveLock = new SemaphoreSlim(1);
        
        /// <summary>
        /// One read-only view of the cache, made once, so a read does not subscribe another copy.
        /// </summary>
        public IObservableCache<Sensor, string> SensorCache { get; }

        /// <summary>
        /// Passes the helper's list straight through; entries are added and removed by the helper
        /// when calls fail or are cancelled.
        /// </summary>
        public IObservableList<PendingSensorUpdate> PendingSensorUpdates => _sensorRemoteHelper.PendingUpdates;

        /// <summary>
        /// True while a direct add or delete call is in flight or while the helper is replaying
        /// queued changes. CombineLatest emits only once both sources have produced a value.
        /// </summary>
        public IObservable<bool> SendingSensorUpdates =>
            _sendingSensorUpdates.CombineLatest(_sensorRemoteHelper.PublishingRemoteChanges,
                    (direct, pendingChanges) => direct || pendingChanges).AsObservable ();


        public SensorService(
            IMvxLogProvider logProvider,
            IMvxMessenger messenger,
            IAlertService alertService,
            IUserSettingsService settingsService,
            IUserNotificationService notificationService
        ) {
            _log = logProvider.GetLogFor<SensorService> ();
            SensorCache = _sensorCache.AsObservableCache();
            _alertService = alertService;
            _userSettingsService = settingsService;
            _userNotificationService = notificationService;
            // The helper gets the same local store, so queued changes are kept on the device until
            // a connection sends them.
            _sensorRemoteHelper = new PendingSensorChangesToRemoteHelper(BlobCache.LocalMachine, _userSettingsService);
            
            // Set up a subscription to sensor updates from messenger.
            _sensorUpdateToken = messenger.SubscribeOnThreadPoolThread<SensorUpdateMessage> (message => _sensorUpdateSubject.OnNext (message.SensorData));

            // Load sensors from local store first
            BlobCache.LocalMachine.GetAllObjects<Sensor>()
                     .Subscribe(sensors =>
                     {
                         // The stopwatch only times the cache edit for the trace log; it has no
                         // effect on the data.
                         var stopwatch = Stopwatch.StartNew();
                         // Clear and add run in one Edit, so subscribers see a single change set
                         // instead of an empty cache followed by a refill.
                         _sensorCache.Edit(innerCache =>
                         {
                             innerCache.Clear();
                             innerCache.AddOrUpdate(sensors);
                         });
                         stopwatch.Stop();
                         _log.Trace($"Sensor Load from BlobCache took: {stopwatch.ElapsedMilliseconds} ms");
                     });

            // Load sensor state from backend
            _serverConnection = Mvx.Resolve<IServerConnectionService> ().Connection;

            // The configuration is used only for the trace log line.
            _serverConnection.Configuration ()
                             .Subscribe (configuration =>
                                 _log.Trace ($"Server API: {configuration.ServerApi} HTTP API: {configuration.HttpApi} Uses GCM: {configuration.UsesGcm}"));

            // this allows us to cache sensor alerts
            _serverConnection.AllSensors()
                             .LogToConsole("SensorService_AllSensors")
                             .Subscribe(async sensors =>
                             {
                                 var stopwatch = Stopwatch.StartNew();
                                 _sensorCache.Edit(inner =>
                                 {
                                     // Takes a snapshot of the alert fields held locally before
                                     // the cache is cleared, because the incoming server list
                                     // replaces every entry.
                                     var states = inner.Items.Select(s => new
                                     {
                                         s.Id,
                                         s.AlertState,
                                         s.IsInPersistence,
                                         s.LastAlertTime
                                     }).ToArray();

                                     // Sensors that are not in the new list are dropped. For
                                     // example, if the cache holds A and B and the server sends A
                                     // and C, the result is A and C.
                                     inner.Clear();
                                     inner.AddOrUpdate(sensors);

                                     // Puts the saved alert state, last alert time and persistence
                                     // flag back on ids found in both lists. In the example above,
                                     // A keeps its alert and C keeps whatever the server sent.
                                     foreach (var data in states)
                                     {
                                         var sensor = inner.Lookup(data.Id);
                                         // Ids that were removed by the new list have nothing to
                                         // restore and are skipped.
                                         if (!sensor.HasValue) continue;
                                         var s = sensor.Value;
                                         s.AlertState = data.AlertState;
                                         s.LastAlertTime = data.LastAlertTime;
                                         s.IsInPersistence = data.IsInPersistence;
                                     }
                                 });
                                 stopwatch.Stop();
                                 _log.Trace($"AllSensors took: {stopwatch.ElapsedMilliseconds} ms");

                                 // Rewrites the store only after the cache edit has finished, so
                                 // the store matches the list that was just loaded.
                                 await SaveNewSensorList(sensors).ConfigureAwait(false);
                             });

            // when a sensor is updated, either through a
            //    http event, or a local change, update the UI
            _serverConnection.SensorUpdates()
                             .Merge(_sensorUpdateSubject) // accept local sensor updates
                             .LogToConsole("SensorService_SensorUpdates")
                             .Subscribe (async updatedSensorInfo => {
                                 // An update for a known id changes the existing object in place.
                                 // An update for an unknown id creates a new sensor.
                                 var sensorInDb = _sensorCache.Lookup(updatedSensorInfo.Id);
                                 if (sensorInDb.HasValue) {
                                     var existingSensor = sensorInDb.Value;
                                     // The online flag is read before UpdateSensorWithData runs,
                                     // so that a power change can be detected afterwards.
                                     var oldOnline = existingSensor.IsOnline;
                                     updatedSensorInfo.UpdateSensorWithData(existingSensor);
                                     // Adding the same object again makes the cache signal an
                                     // update to subscribers; the in-place change alone would not.
                                     _sensorCache.AddOrUpdate(existingSensor);
                                     await SaveSensorToStore(existingSensor);

                                     if (oldOnline != updatedSensorInfo.IsOnline)
                                     {
                                         // The power-change notification runs on the main thread
                                         // dispatcher.
                                         Mvx.Resolve<IMvxMainThreadDispatcher>().RequestMainThreadAction(() =>
                                             _userNotificationService.NotifyOnPowerChange(existingSensor.Id, updatedSensorInfo.IsOnline), true);
                                     }
                                 }
                                 else {
                                     var newSensor = updatedSensorInfo.ToSensor();
                                     Add(newSensor);
                                     await SaveSensorToStore(newSensor).ConfigureAwait(false);
                                 }
                             });

            // when a sensor has been deleted on the backend, delete locally
            _serverConnection.SensorDeletions()
                             .ObserveOn(RxApp.MainThreadScheduler)
                             .LogToConsole("SensorService_SensorDeletions")
                             .Subscribe (async id => {
                                 // A null id is ignored, since it has no cache entry and no store
                                 // key.
                                 if (id == null) return;
                                 _sensorCache.Remove (id);
                                 // The key format must match the one SaveSensorToStore uses, or
                                 // the stored copy would stay and come back on the next local
                                 // load.
                                 await BlobCache.LocalMachine.Invalidate($"Sensor_{id}");
                             });

            // Accept client alerts too
            _alertService.GetAlerts()
                         .ObserveOn(RxApp.MainThreadScheduler)
                         .LogToConsole("SensorService_SensorAlerts")
                         .Subscribe(async alert =>
                         {
                             // The alert is tracked in analytics even when its sensor id is not in
                             // the cache.
                             Analytics.TrackEvent("SensorAlert", new Dictionary<string, string>
                             {
                                 ["Alert"] = alert.Alert,
                                 ["IsPersistent"] = alert.IsPersistent.ToString()
                             });
                             var sensorInDb = SensorCache.Lookup(alert.SensorId);
                             // Alerts for ids that are not in the cache are not stored, and no
                             // notification is raised for them.
                             if (sensorInDb.HasValue)
                             {
                                 var existingSensor = sensorInDb.Value;
                                 existingSensor.AlertState = alert.Alert;
                                 existingSensor.LastAlertTime = alert.Timestamp;
                                 existingSensor.IsInPersistence = alert.IsPersistent;
                                 await SaveSensorToStore(existingSensor);
                                 _userNotificationService.NotifyOnDetection(alert.SensorId, alert.Alert, alert.Timestamp);
                             }
                         });

            // Runs on every connection. Queued changes are sent first, and only then is the full
            // sensor list requested.
            _serverConnection.GetConnected()
                             .Subscribe(async _ =>
                             {
                                 // Refit builds the API client from the base URL that the
                                 // connection service resolves at this moment.
                                 var server = RestService.For<IEllebexServerApi>(Mvx.Resolve<IServerConnectionService>().Url);
                                 await _sensorRemoteHelper.SendPendingChanges(server).ConfigureAwait(continueOnCapturedContext: false);
                                 await _serverConnection.AskForSensors().ConfigureAwait(continueOnCapturedContext: false);
                             });
        }

        /// <summary>
        /// Adds a sensor to the backend.
        /// </summary>
        public async Task EmplaceAsync (Sensor sensor) {
            // The log and analytics calls run before the request, so they record attempts as well
            // as successes.
            _log.Info($"User Emplacing Sensor with ({sensor.Id}, {sensor.Latitude}, {sensor.Longitude})");
            Analytics.TrackEvent("EmplaceSensor");
            try
            {
                // Uses its own HttpClient with a five-second timeout. The using declaration
                // disposes it when the try block ends.
                using var client = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(5),
                    BaseAddress = new Uri(Mvx.Resolve<IServerConnectionService>().Url)
                };

                var server = RestService.For<IEllebexServerApi>(client);
                // Set before the token is read, so the sending flag also covers the time spent
                // waiting for the token.
                _sendingSensorUpdates.OnNext(true);
                var authToken = await _userSettingsService.AuthorizationToken.FirstOrDefaultAsync();
                await server.CreateSensor(authToken, new SensorDescriptor(sensor))
                            .ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception e)
            {
                // Id and coordinates are attached to the crash report to identify the sensor that
                // failed.
                var properties = new Dictionary<string, string>()
                {
                    ["Id"] = sensor.Id,
                    ["Latitude"] = sensor.Latitude.ToString(),
                    ["Longitude"] = sensor.Longitude.ToString()
                };
                Crashes.TrackError(e, properties);
                _log.ErrorException ($"Cound not emplace sensor {sensor?.Id} : EmplaceAsync : {e.Message}", e);
                // The sensor is queued for the next connection before the exception is rethrown,
                // so the caller's error does not lose the change.
                await _sensorRemoteHelper.EnqueueSensor (sensor)
                                         .ConfigureAwait(continueOnCapturedContext: false);
                // Rethrows through ExceptionDispatchInfo, which keeps the original stack trace,
                // unlike throw e.
                ExceptionDispatchInfo.Capture(e).Throw();
            }
            finally
            {
                // Runs on success and on failure, so the direct sending flag always returns to
                // false.
                _sendingSensorUpdates.OnNext(false);
            }
        }

        /// <summary>
        /// Deletes the sensor through the service.
        /// </summary>
        public async Task DeleteSensorAsync (Sensor sensor) {
            _log.Info("User Deleting Sensor " + sensor.Id);
            Analytics.TrackEvent("DeleteSensor");
            // The API client is built before the try block, so an error while building it is not
            // caught here and the pending-change fallback does not run.
            var server = RestService.For<IEllebexServerApi>(Mvx.Resolve<IServerConnectionService>().Url);
            try
            {
                _sendingSensorUpdates.OnNext(true);
                var authToken = await _userSettingsService.AuthorizationToken.FirstOrDefaultAsync();
                await server.DeleteSensor(authToken, sensor.Id)
                            .ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception e)
            {
                var properties = new Dictionary<string, string>()
                {
                    ["Id"] = sensor.Id,
                    ["Latitude"] = sensor.Latitude.ToString(),
                    ["Longitude"] = sensor.Longitude.ToString()
                };
                Crashes.TrackError(e, properties);
                _log.ErrorException ($"Could not delete sensor {sensor?.Id} : DeleteSensorAsync : {e.Message}", e);
                // The delete is queued for the next connection, and the exception is not rethrown,
                // so callers only see a failure through the logs and the pending list.
                await _sensorRemoteHelper.DeleteSensor(sensor)
                                         .ConfigureAwait(continueOnCapturedContext: false);
            }
            finally
            {
                // Resets the direct sending flag after either outcome of the delete call.
                _sendingSensorUpdates.OnNext(false);
            }
        }

        /// <summary>
        /// Uses the cache's key selector, so adding a sensor whose id already exists replaces that
        /// entry.
        /// </summary>
        void Add(Sensor sensor) => _sensorCache.AddOrUpdate(sensor);
        void Remove(Sensor sensor) => _sensorCache.Remove(sensor);

        /// <summary>
        /// Writes one sensor under the save lock. A storage error is reported and logged, not
        /// rethrown, since the update and alert handlers and the reset command that call this have
        /// no one to catch it; the lock is released either way.
        /// </summary>
        async Task SaveSensorToStore(Sensor sensor)
        {
            await _sensorSaveLock.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
            var key = $"Sensor_{sensor.Id}";
            try {
                // The key Sensor_{Id} is shared with the deletion handler and with
                // SaveNewSensorList.
                await BlobCache.LocalMachine.InsertObject(key, sensor).ToTask().ConfigureAwait(continueOnCapturedContext:false);
            }
            catch (Exception e)
            {
                var properties = new Dictionary<string, string>()
                {
                    ["Id"] = sensor.Id,
                    ["Latitude"] = sensor.Latitude.ToString(),
                    ["Longitude"] = sensor.Longitude.ToString()
                };
                Crashes.TrackError(e, properties);
                _log.ErrorException($"Could not store sensor {sensor.Id} : {e.Message}", e);
            }
            finally
            {
                _sensorSaveLock.Release();
            }
        }

        /// <summary>
        /// Replaces every stored sensor with the given list, while holding the same lock that
        /// single-sensor writes use.
        /// </summary>
        async Task SaveNewSensorList(IList<Sensor> sensors)
        {
            await _sensorSaveLock.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);

            try
            {
                // Save to cache
                await BlobCache.LocalMachine.InvalidateAllObjects<Sensor>();
                // An empty list leaves the store empty and skips the insert call.
                if (sensors.Count > 0)
                {
                    // ToDictionary throws if two sensors share an id. The catch below logs that
                    // error, and by then the store has already been cleared.
                    await BlobCache.LocalMachine.InsertObjects(sensors.ToDictionary(s => $"Sensor_{s.Id}"));
                }
            }
            catch (Exception e) {
                Crashes.TrackError(e);
                _log.ErrorException ("Error updating BlobCache: " + e.Message, e);
            }
            finally
            {
                _sensorSaveLock.Release();
            }
        }

        /// <summary>
        /// Only removes the entry from the helper's pending list; no request is sent to the server.
        /// </summary>
        public Task CancelPendingOperation(PendingSensorUpdate pendingSensorUpdate) => _sensorRemoteHelper.RemovePendingOperation(pendingSensorUpdate);

        public async Task ClearSensorAlert(Sensor sensor)
        {
            // The previous alert state is recorded before it is cleared.
            Analytics.TrackEvent("ClearSensorAlert", new Dictionary<string, string>
            {
                ["Alert"] = sensor.AlertState,
                ["IsPersistent"] = sensor.IsInPersistence.ToString()
            });
            // Clears the alert on the object in place. The AddOrUpdate that follows makes the
            // cache notify subscribers, and the save keeps the cleared state after a reload.
            sensor.AlertState = "";
            sensor.IsInPersistence = false;
            _sensorCache.AddOrUpdate(sensor);
            await SaveSensorToStore(sensor);
        }
    }
}
