// Working replacement for Akavache, written from this app's callers; NuGet here serves no
// Akavache. Objects are stored as JSON in SQLite: LocalMachine and UserAccount in files under the
// app's data folder, kept across restarts once flushed; InMemory in a database that lives with the
// process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive;
using Akavache.Sqlite3;

namespace Akavache
{
    public interface IBlobCache : IDisposable
    {
        IObservable<Unit> InsertObject<T>(string key, T value);
        IObservable<Unit> InsertObjects<T>(IDictionary<string, T> keyValuePairs);
        IObservable<T> GetObject<T>(string key);
        IObservable<IEnumerable<T>> GetAllObjects<T>();
        IObservable<T> GetOrCreateObject<T>(string key, Func<T> fetchFunc);
        IObservable<Unit> Invalidate(string key);
        IObservable<Unit> Invalidate(IEnumerable<string> keys);
        IObservable<Unit> InvalidateAllObjects<T>();
        IObservable<Unit> Flush();
    }

    public static class BlobCache
    {
        static IBlobCache _localMachine;
        static IBlobCache _userAccount;
        static IBlobCache _inMemory;

        public static string ApplicationName { get; set; } = "Akavache";

        public static DateTimeKind? ForcedDateTimeKind { get; set; }

        /// <summary>
        /// The app's data folder: the platform's local application data, under the app's name.
        /// </summary>
        static string DataFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), ApplicationName);

        public static void EnsureInitialized()
        {
        }

        public static IBlobCache LocalMachine
        {
            get => _localMachine ??= new SQLitePersistentBlobCache(Path.Combine(DataFolder, "blobs.db"));
            set => _localMachine = value;
        }

        public static IBlobCache UserAccount
        {
            get => _userAccount ??= new SQLitePersistentBlobCache(Path.Combine(DataFolder, "userblobs.db"));
            set => _userAccount = value;
        }

        public static IBlobCache InMemory
        {
            get => _inMemory ??= new SQLitePersistentBlobCache(":memory:");
            set => _inMemory = value;
        }

        /// <summary>
        /// Flushes and closes the caches; the next use opens them again from disk.
        /// </summary>
        public static void Shutdown()
        {
            foreach (var cache in new[] { _localMachine, _userAccount, _inMemory }.Where(c => c != null))
                cache.Flush().Wait();
            _localMachine?.Dispose();
            _userAccount?.Dispose();
            _inMemory?.Dispose();
            _localMachine = _userAccount = _inMemory = null;
        }
    }
}
