/*
 * Keeps four user settings in Akavache's UserAccount cache and publishes each one through a
 * BehaviorSubject, so a reader gets the current value at once and then every change. The
 * constructor blocks while it prepares the caches and loads each value, writing the default on
 * first run. A dictionary guarded by a reader-writer lock keeps the values already loaded or set.
 * Each setter updates that dictionary, starts the persistent write without waiting for it, and
 * then pushes the value to the matching subject.
 */
using Akavache;
using DynamicData;
using TorvoVik.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;

namespace TorvoVik.Core.Services
{
    public class UserSettingsService : IUserSettingsService
    {
        #region Keys
        /// <summary>
        /// Each key names one stored entry in the blob cache and one slot in _cache.
        /// </summary>
        private static readonly string TellaroServerAddressKey = "TellaroServerAddress";
        private static readonly string DayNightModeKey = "DayNightMode";
        private static readonly string CoordinateSystemKey = "CoordinateSystem";
        private static readonly string AuthorizationTokenKey = "AuthorizationToken";

        #endregion

        #region Default Values

        private static readonly string TellaroServerAddressDefault = "http://10.0.2.2:3000";
        private static readonly DayNightMode DayNightModeDefault = DayNightMode.SystemDefault;
        private static readonly CoordinateSystem CoordinateSystemDefault = TorvoVik.Core.CoordinateSystem.Wgs84;
        /// <summary>
        /// AuthorizationToken yields this empty token until a token is set.
        /// </summary>
        private static readonly string AuthorizationTokenDefault = string.Empty;

        #endregion

        #region Private Variables

        /// <summary>
        /// Every read and write of a setting goes through the UserAccount cache held here.
        /// </summary>
        private readonly IBlobCache _blobCache;
        private readonly ISubject<string> _tellaroServerAddressSubject;
        private readonly ISubject<DayNightMode> _dayNightModeSubject;
        private readonly ISubject<CoordinateSystem> _coordinateSystem;
        private readonly ISubject<string> _authorizationTokenSubject;
        /// <summary>
        /// Holds boxed values by key. It is read under the read lock and written under the write
        /// lock of _cacheLock.
        /// </summary>
        private readonly Dictionary<string, object> _cache = new Dictionary<string, object>();
        private readonly ReaderWriterLockSlim _cacheLock = new ReaderWriterLockSlim();
        #endregion

        #region Constructor

        public UserSettingsService()
        {
            // ApplicationName is set before EnsureInitialized because Akavache uses it when the
            // caches are first created.
            BlobCache.ApplicationName = "TorvoVik";
            BlobCache.EnsureInitialized();

            // Each Wait blocks until its write completes, so construction does not go on until all
            // three caches have stored the flag.
            BlobCache.InMemory.InsertObject<bool>("initialized", true).Wait();
            BlobCache.LocalMachine.InsertObject<bool>("initialized", true).Wait();
            BlobCache.UserAccount.InsertObject<bool>("initialized", true).Wait();

            _blobCache = BlobCache.UserAccount;

            // GetOrCreateCached blocks until the stored value is loaded, or the default is written
            // on first run, so each subject begins with a real value rather than empty.
            _tellaroServerAddressSubject = new BehaviorSubject<string>(GetOrCreateCached(TellaroServerAddressKey,
                                                                                                TellaroServerAddressDefault));

            _dayNightModeSubject = new BehaviorSubject<DayNightMode>(GetOrCreateCached(DayNightModeKey, DayNightModeDefault));

            _coordinateSystem = new BehaviorSubject<CoordinateSystem>(GetOrCreateCached(CoordinateSystemKey,
                                                                                                CoordinateSystemDefault));

            _authorizationTokenSubject = new BehaviorSubject<string>(GetOrCreateCached(AuthorizationTokenKey, AuthorizationTokenDefault));
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// This is the non-blocking form of the lookup: it returns the stored value, or stores and
        /// returns the default, without touching _cache.
        /// </summary>
        private IObservable<T> GetOrCreate<T>(string key, T defaultValue) =>
            _blobCache
                .GetOrCreateObject(key, () => defaultValue);

        /// <summary>
        /// AsObservable hides the subject, so callers can read values but cannot push them.
        /// </summary>
        public IObservable<string> TellaroServerAddress => _tellaroServerAddressSubject.AsObservable();

        /// <summary>
        /// The in-memory value is updated first, the blob write is started without waiting, and
        /// subscribers are told last, so they may see the value before it is stored.
        /// </summary>
        public void SetTellaroServerAddress(string value)
        {
            AddToCacheInternal(TellaroServerAddressKey, value);
            _blobCache
                .InsertObject(TellaroServerAddressKey, value)
                .Subscribe();
            _tellaroServerAddressSubject.OnNext(value);
        }

        public IObservable<DayNightMode>DayNightModeTheme => _dayNightModeSubject.AsObservable();

        /// <summary>
        /// Same steps as SetTellaroServerAddress, applied to the theme.
        /// </summary>
        public void SetDayNightModeTheme(DayNightMode mode)
        {
            AddToCacheInternal(DayNightModeKey, mode);
            _blobCache
                .InsertObject(DayNightModeKey, mode)
                .Subscribe();
            _dayNightModeSubject.OnNext(mode);
        }

        public IObservable<CoordinateSystem>CoordinateSystem => _coordinateSystem.AsObservable();

        /// <summary>
        /// Same steps as SetTellaroServerAddress, applied to the coordinate system.
        /// </summary>
        public void SetCoordinateSystem(CoordinateSystem coordinateSystem)
        {
            AddToCacheInternal(CoordinateSystemKey, coordinateSystem);
            _blobCache
                .InsertObject(CoordinateSystemKey, coordinateSystem)
                .Subscribe();
            _coordinateSystem.OnNext(coordinateSystem);
        }

        public IObservable<string> AuthorizationToken => _authorizationTokenSubject.AsObservable();

        /// <summary>
        /// Same steps as SetTellaroServerAddress, applied to the token.
        /// </summary>
        public void SetAuthorizationToken(string value)
        {
            AddToCacheInternal(AuthorizationTokenKey, value);
            _blobCache
                .InsertObject(AuthorizationTokenKey, value)
                .Subscribe();
            _authorizationTokenSubject.OnNext(value);
        }

        #endregion

        #region Private functions

        /// <summary>
        /// Returns the value from _cache when it is there. Otherwise it blocks on the blob cache,
        /// which returns the stored value or stores defaultValue, and records the result in _cache.
        /// For example, on first run the address key is absent, so the default is written and
        /// returned, and a second call for that key is answered from the dictionary.
        /// </summary>
        private T GetOrCreateCached<T>(string key, T defaultValue)
        {
            _cacheLock.EnterReadLock();
            try
            {
                if (_cache.TryGetValue(key, out var o))
                {
                    // The cast relies on each key holding one type, which holds for every key used
                    // here.
                    return (T) o;
                }
            }
            finally
            {
                // The read lock is released before the blob lookup because the Do callback takes
                // the write lock, and with the default no-recursion policy this thread cannot take
                // it while still holding the read lock.
                _cacheLock.ExitReadLock();
            }

            // Two callers that both miss the same key can each load it, and the last write to
            // _cache wins.
            return _blobCache.GetOrCreateObject(key, () =>
                {
                    return defaultValue;
                }).Do(x =>
                    {
                        AddToCacheInternal(key, x);
                    })
                .Wait();
        }

        private void AddToCacheInternal(string key, object value)
        {
            _cacheLock.EnterWriteLock();
            // Overwrites any earlier value for the key.
            _cache[key] = value;
            _cacheLock.ExitWriteLock();
        }
        #endregion
    }
}
