/*
 * Queues sensor additions, changes and deletions made locally, holds them in memory and in an
 * Akavache blob cache so they outlast the process, and later sends them to the server in batches.
 * Two concurrent dictionaries keyed by sensor id hold the queued payloads, the blob cache mirrors
 * each entry under a prefix-plus-id key, and a DynamicData source list exposes the queued
 * operations as PendingSensorUpdate items. Each of the four async public methods first awaits
 * EnsureMemoryStore, which loads the persisted entries once. Queuing a deletion cancels a queued
 * add for the same id and the other way round, and SendPendingChanges posts adds before deletions.
 */
using Akavache;
using DynamicData;
using MvvmCross.Platform;
using MvvmCross.Platform.Logging;
using TorvoVik.Core.Interfaces;
using TorvoVik.Core.Models;
using TorvoVik.Core.Server;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace TorvoVik.Core.Helpers {
    public class PendingSensorChangesToRemoteHelper {
        /// <summary>
        /// Blob keys take the form prefix, underscore, sensor id, so each sensor has at most one
        /// stored add and one stored deletion.
        /// </summary>
        private const string PendingSensorAddBlobPrefix = "PendingSensor";
        private const string PendingSensorDeletionBlobPrefix = "PendingSensorDeletion";
        private readonly IBlobCache _backingStore;
        private readonly IUserSettingsService _userSettingsService;
        private readonly IMvxLog _log;
        /// <summary>
        /// Wraps a queued sensor so that it can be stored in the blob cache and compared by
        /// reference when removing sent entries.
        /// </summary>
        private sealed class PendingSensorContainer {
            public PendingSensorContainer(Sensor sensor) {
                Sensor = sensor;
            }
            public Sensor Sensor { get; }
        }

        /// <summary>
        /// Records a queued deletion by sensor id only, since the server call needs nothing more.
        /// </summary>
        private sealed class PendingSensorDeletion {
            public PendingSensorDeletion(string id) {
                Id = id;
            }
            public string Id { get; }
        }
        
        /// <summary>
        /// Read-only view over the source list; observers see entries added and removed as
        /// operations are queued, sent or dropped.
        /// </summary>
        public IObservableList<PendingSensorUpdate> PendingUpdates => _pendingUpdates.AsObservableList();
        /// <summary>
        /// Holds the newest queued add or change for each sensor id.
        /// </summary>
        readonly ConcurrentDictionary<string, PendingSensorContainer> _pendingSensorUpdates = new ConcurrentDictionary<string, PendingSensorContainer>();
        readonly ConcurrentDictionary<string, PendingSensorDeletion> _pendingSensorDeletions = new ConcurrentDictionary<string, PendingSensorDeletion>();
        readonly SourceList<PendingSensorUpdate> _pendingUpdates;
        /// <summary>
        /// Allows one holder at a time, so the persisted entries are loaded into memory only once
        /// even when several calls arrive together.
        /// </summary>
        readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Because this is a BehaviorSubject, a new subscriber immediately receives the current
        /// state: false until a send starts.
        /// </summary>
        readonly ISubject<bool> _publishingSubject = new BehaviorSubject<bool>(false);

        /// <summary>
        /// Written only under the semaphore; once true, later calls skip the load.
        /// </summary>
        bool _isStoreInMemory;

        /// <summary>
        /// Blocks the constructing thread until the stored entries are in memory; running the load
        /// on the thread pool keeps its awaits from needing the constructing thread.
        /// </summary>
        public PendingSensorChangesToRemoteHelper(IBlobCache backingStore, IUserSettingsService userSettingsService) {
            _log = Mvx.Resolve<IMvxLogProvider>().GetLogFor(nameof(PendingSensorChangesToRemoteHelper));
            _backingStore = backingStore;
            _userSettingsService = userSettingsService;
            _pendingUpdates = new SourceList<PendingSensorUpdate>();
            // Wait for this operation to complete before this instance is fully initialized
            Task.Run(() => EnsureMemoryStore()).Wait();
        }

        public IObservable<bool> PublishingRemoteChanges => _publishingSubject.AsObservable();

        /// <summary>
        /// Fills both dictionaries and the observable list from the blob cache on first use; later
        /// calls just take and release the semaphore.
        /// </summary>
        async Task EnsureMemoryStore() {
            // We don't want multiple threads modifying the _isStoreInMemory bool at the same time
            await _semaphore.WaitAsync().ConfigureAwait(false);
            try {
                if (!_isStoreInMemory) {
                    var pendingSensors = await _backingStore.GetAllObjects<PendingSensorContainer>();
                    foreach (var s in pendingSensors) {
                        // For a duplicate id the entry already in memory is kept.
                        _pendingSensorUpdates.AddOrUpdate(s.Sensor.Id, s, (id, container) => container);
                    }

                    var pendingDeletions = await _backingStore.GetAllObjects<PendingSensorDeletion>();
                    foreach (var d in pendingDeletions) {
                        _pendingSensorDeletions.AddOrUpdate(d.Id, d, (id, deletion) => deletion);
                    }

                    // Builds the list in one edit so observers get a single change set: adds
                    // first, then deletions.
                    _pendingUpdates.Edit(inner => {
                        inner.AddRange(_pendingSensorUpdates.Select(kvp => new PendingSensorUpdate(kvp.Key, PendingSensorUpdate.Operation.AddOrUpdate)));
                        inner.AddRange(_pendingSensorDeletions.Select(kvp => new PendingSensorUpdate(kvp.Key, PendingSensorUpdate.Operation.Delete)));
                    });
                }
            } finally {
                _isStoreInMemory = true;
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Order matters: memory first, then the opposite queue is cleared, then the blob is
        /// written, then observers are told.
        /// </summary>
        public async Task EnqueueSensor(Sensor sensor) {
            await EnsureMemoryStore().ConfigureAwait(false);

            // Add or update our in-memory representation
            var container = new PendingSensorContainer(sensor);
            // When the id is already present, the newer container replaces it, as it does on disk.
            _pendingSensorUpdates.AddOrUpdate(sensor.Id, container, (id, s) => container);

            // If this sensor is on our list for deletion, remove it
            if (_pendingSensorDeletions.TryRemove(sensor.Id, out _)) {
                // The stored deletion is dropped too, otherwise a reload would bring it back next
                // to the new add.
                await _backingStore.Invalidate($"{PendingSensorDeletionBlobPrefix}_{sensor.Id}");
            }

            // Write this data to our persistent store
            await _backingStore.InsertObject($"{PendingSensorAddBlobPrefix}_{sensor.Id}", container);

            // Add this change to our list of pending updates
            _pendingUpdates.Edit(inner => {
                // Reuses the list entry for this sensor, so a sensor queued for deletion is
                // switched to AddOrUpdate instead of gaining a second entry.
                var existingOperation = inner.FirstOrDefault(update => update.SensorId == sensor.Id);
                if (existingOperation != null) {
                    existingOperation.PendingOperation = PendingSensorUpdate.Operation.AddOrUpdate;
                    return;
                }

                inner.Add(new PendingSensorUpdate(sensor.Id, PendingSensorUpdate.Operation.AddOrUpdate));
            });
        }

        /// <summary>
        /// Mirrors EnqueueSensor: records the deletion, drops any queued add for the id, persists
        /// the deletion, and updates the observable list.
        /// </summary>
        public async Task DeleteSensor(Sensor sensor) {
            await EnsureMemoryStore().ConfigureAwait(false);

            var pendingDeletion = new PendingSensorDeletion(sensor.Id);
            // If the id is already queued for deletion, the existing record stays.
            _pendingSensorDeletions.AddOrUpdate(sensor.Id, pendingDeletion, (id, s) => s);
            // A deletion cancels a pending add or change, both in memory and on disk.
            if (_pendingSensorUpdates.TryRemove(sensor.Id, out _)) {
                await _backingStore.Invalidate($"{PendingSensorAddBlobPrefix}_{sensor.Id}");
            }
            // Persisted under the deletion prefix so EnsureMemoryStore can restore it after a
            // restart.
            await _backingStore.InsertObject($"{PendingSensorDeletionBlobPrefix}_{sensor.Id}", pendingDeletion);

            // Add this change to our list of pending updates
            _pendingUpdates.Edit(inner => {
                // An existing entry for this sensor, such as a queued add, is turned into a Delete
                // rather than duplicated.
                var existingOperation = inner.FirstOrDefault(update => update.SensorId == sensor.Id);
                if (existingOperation != null) {
                    existingOperation.PendingOperation = PendingSensorUpdate.Operation.Delete;
                    return;
                }

                inner.Add(new PendingSensorUpdate(sensor.Id, PendingSensorUpdate.Operation.Delete));
            });
        }
        
        /// <summary>
        /// Sends all queued adds in one CreateSensors call, then all queued deletions in one
        /// DeleteSensors call; each batch has its own catch, so a failed add batch still lets the
        /// deletions go out.
        /// </summary>
        public async Task SendPendingChanges(IEllebexServerApi server) {
            await EnsureMemoryStore().ConfigureAwait(false);

            try {
                // Observers of PublishingRemoteChanges see true for the whole send; the finally
                // below resets it even if a step throws.
                _publishingSubject.OnNext(true);
                if (!_pendingSensorUpdates.IsEmpty) {
                    Analytics.TrackEvent("SendPendingUpdates");

                    try {
                        // Values is a snapshot, so sensors queued after this point are neither
                        // sent nor removed by this pass.
                        var pendingUpdates = _pendingSensorUpdates.Values;
                        var sensorDescriptors = pendingUpdates.Select(pendingSensorContainer => new SensorDescriptor(pendingSensorContainer.Sensor)).ToList();
                        // Takes the first token the settings service publishes, or null if the
                        // sequence ends without one.
                        var token = await _userSettingsService.AuthorizationToken.FirstOrDefaultAsync();
                        var resultJson = await server.CreateSensors(token, sensorDescriptors.ToArray()).ConfigureAwait(false);
                        var jobject = JObject.Parse(resultJson);
                        // Only a response whose status reads "200" clears the local queue; any
                        // other status leaves every add queued for the next call.
                        if ((string)jobject["status"] == "200") {
                            // Success! Update our local caches
                            var sensorIds = sensorDescriptors.Select(descriptor => descriptor.SensorId);
                            // For sensor ids "A" and "B" this yields "PendingSensor_A" and
                            // "PendingSensor_B".
                            var keysToInvalidate = sensorIds.Select(sensorId => $"{PendingSensorAddBlobPrefix}_{sensorId}").ToList();
                            await _backingStore.Invalidate(keysToInvalidate);
                            // Only the containers that were sent leave memory: a sensor enqueued
                            // or changed again while the call was out waits for the next send.
                            var addedIds = pendingUpdates.Where(sent => _pendingSensorUpdates.TryRemove(new KeyValuePair<string, PendingSensorContainer>(sent.Sensor.Id, sent)))
                                                         .Select(sent => sent.Sensor.Id).ToList();

                            // Only ids whose container was actually removed above lose their list
                            // entry, so a sensor changed mid-call stays visible as pending.
                            _pendingUpdates.Edit(inner => {
                                // Remove all operations that we've communicated to the server
                                var operationsToRemove = inner.Where(update => addedIds.Any(id => update.SensorId == id)).ToList();
                                inner.RemoveMany(operationsToRemove);
                            });
                        }
                    } catch (Exception ex) {
                        _log.ErrorException("SendPendingChanges failed to send updates", ex);
                    }
                }

                // Deletions are sent even when the add batch above failed or was skipped.
                if (!_pendingSensorDeletions.IsEmpty) {
                    Analytics.TrackEvent("SendPendingDeletions");

                    try {
                        // Snapshot of the queued deletions; a deletion queued during the call is
                        // not part of this batch.
                        var deletions = _pendingSensorDeletions.Values;
                        var deletionIds = deletions.Select(pending => pending.Id).ToList();
                        var token = await _userSettingsService.AuthorizationToken.FirstOrDefaultAsync();
                        // The reply is not inspected: if the call returns without throwing, the
                        // batch is treated as sent and cleared below.
                        await server.DeleteSensors(token, deletionIds.ToArray()).ConfigureAwait(false);
                        var keysToInvalidate = deletionIds.Select(sensorId => $"{PendingSensorDeletionBlobPrefix}_{sensorId}").ToList();
                        await _backingStore.Invalidate(keysToInvalidate);
                        // Only the deletions that were sent leave memory, not one queued while
                        // the call was out.
                        var deletedIds = deletions.Where(sent => _pendingSensorDeletions.TryRemove(new KeyValuePair<string, PendingSensorDeletion>(sent.Id, sent)))
                                                  .Select(sent => sent.Id).ToList();

                        // Same clean-up as for adds, limited to ids removed from the deletion
                        // queue.
                        _pendingUpdates.Edit(inner => {
                            // Remove all operations that we've communicated to the server
                            var operationsToRemove = inner.Where(update => deletedIds.Any(id => update.SensorId == id));
                            inner.RemoveMany(operationsToRemove);
                        });
                    } catch (Exception ex) {
                        _log.ErrorException("SendPendingChanges failed to send deletions", ex);
                    }
                }
            } finally {
                // Raised last so observers see false only after both batches have finished.
                _publishingSubject.OnNext(false);
            }
        }

        /// <summary>
        /// Drops one queued operation without sending it: from the observable list, from the
        /// matching dictionary and from the blob cache.
        /// </summary>
        public async Task RemovePendingOperation(PendingSensorUpdate update) {
            await EnsureMemoryStore().ConfigureAwait(false);

            _pendingUpdates.Remove(update);

            // The operation kind picks the dictionary and key prefix; an AddOrUpdate for sensor
            // "A" clears the add entry and invalidates "PendingSensor_A", leaving any deletion for
            // "A" untouched.
            if (update.PendingOperation == PendingSensorUpdate.Operation.AddOrUpdate) {
                try {
                    _pendingSensorUpdates.TryRemove(update.SensorId, out _);
                } finally {
                    await _backingStore.Invalidate($"{PendingSensorAddBlobPrefix}_{update.SensorId}");
                }
                return;
            }

            // Any operation other than AddOrUpdate is handled as a deletion, clearing the deletion
            // entry and its "PendingSensorDeletion_" blob.
            try {
                _pendingSensorDeletions.TryRemove(update.SensorId, out _);
            } finally {
                await _backingStore.Invalidate($"{PendingSensorDeletionBlobPrefix}_{update.SensorId}");
            }
        }
    }
}
