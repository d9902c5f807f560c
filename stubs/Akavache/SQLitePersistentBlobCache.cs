// Working replacement for Akavache's SQLite blob cache (see BlobCache.cs). Each operation runs at
// once when it is called and returns an observable of its result. Writes are queued in one open
// transaction, which every read of this cache sees; Flush commits them to disk, and a cache that
// is closed without Flush, as when its process is killed, loses them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace Akavache.Sqlite3
{
    public class SQLitePersistentBlobCache : IBlobCache
    {
        readonly SqliteConnection _connection;
        readonly object _lock = new object();
        bool _pending;

        /// <summary>
        /// Akavache's own constructor also takes an optional scheduler on which its operations run;
        /// this one takes only the file, so every operation runs on the thread that calls it.
        /// </summary>
        public SQLitePersistentBlobCache(string databaseFile)
        {
            if (databaseFile != ":memory:")
                Directory.CreateDirectory(Path.GetDirectoryName(databaseFile));
            _connection = new SqliteConnection("Data Source=" + databaseFile + ";Pooling=False");
            _connection.Open();
            Run("CREATE TABLE IF NOT EXISTS CacheElement (Key TEXT PRIMARY KEY, TypeName TEXT NOT NULL, Value TEXT NOT NULL)");
        }

        static JsonSerializerSettings Settings => new JsonSerializerSettings
        {
            DateTimeZoneHandling = BlobCache.ForcedDateTimeKind == DateTimeKind.Utc ? DateTimeZoneHandling.Utc
                : BlobCache.ForcedDateTimeKind == DateTimeKind.Local ? DateTimeZoneHandling.Local
                : DateTimeZoneHandling.RoundtripKind,
        };

        /// <summary>
        /// Akavache's InsertObject also accepts an absolute expiration; this one takes none, so a
        /// stored object stays until it is invalidated.
        /// </summary>
        public IObservable<Unit> InsertObject<T>(string key, T value) =>
            InsertObjects(new Dictionary<string, T> { [key] = value });

        public IObservable<Unit> InsertObjects<T>(IDictionary<string, T> keyValuePairs) => Run(() =>
        {
            lock (_lock)
            {
                foreach (var pair in keyValuePairs)
                    Execute("INSERT OR REPLACE INTO CacheElement (Key, TypeName, Value) VALUES ($key, $type, $value)",
                        ("$key", pair.Key), ("$type", typeof(T).FullName), ("$value", JsonConvert.SerializeObject(pair.Value, Settings)));
            }
            return Unit.Default;
        });

        /// <summary>
        /// Fails with KeyNotFoundException when nothing is stored under the key.
        /// </summary>
        public IObservable<T> GetObject<T>(string key) => Run(() =>
        {
            var values = Query("SELECT Value FROM CacheElement WHERE Key = $key", ("$key", key));
            if (values.Count == 0)
                throw new KeyNotFoundException("Key not found in the cache: " + key);
            return JsonConvert.DeserializeObject<T>(values[0], Settings);
        });

        /// <summary>
        /// Every object stored as exactly this type.
        /// </summary>
        public IObservable<IEnumerable<T>> GetAllObjects<T>() => Run(() =>
            (IEnumerable<T>)Query("SELECT Value FROM CacheElement WHERE TypeName = $type", ("$type", typeof(T).FullName))
                .Select(value => JsonConvert.DeserializeObject<T>(value, Settings))
                .ToList());

        /// <summary>
        /// The stored object, or the made one, which is stored first.
        /// </summary>
        public IObservable<T> GetOrCreateObject<T>(string key, Func<T> fetchFunc) =>
            GetObject<T>(key).Catch<T, KeyNotFoundException>(_ =>
            {
                var value = fetchFunc();
                return InsertObject(key, value).Select(__ => value);
            });

        public IObservable<Unit> Invalidate(string key) => Invalidate(new[] { key });

        public IObservable<Unit> Invalidate(IEnumerable<string> keys) => Run(() =>
        {
            lock (_lock)
            {
                foreach (var key in keys)
                    Execute("DELETE FROM CacheElement WHERE Key = $key", ("$key", key));
            }
            return Unit.Default;
        });

        public IObservable<Unit> InvalidateAllObjects<T>() => Run(() =>
        {
            Execute("DELETE FROM CacheElement WHERE TypeName = $type", ("$type", typeof(T).FullName));
            return Unit.Default;
        });

        /// <summary>
        /// Commits the queued writes to disk.
        /// </summary>
        public IObservable<Unit> Flush() => Run(() =>
        {
            lock (_lock)
            {
                if (_pending)
                    Run("COMMIT");
                _pending = false;
            }
            return Unit.Default;
        });

        public void Dispose()
        {
            lock (_lock)
                _connection.Dispose();
        }

        static IObservable<TResult> Run<TResult>(Func<TResult> operation)
        {
            try
            {
                return Observable.Return(operation());
            }
            catch (Exception e)
            {
                return Observable.Throw<TResult>(e);
            }
        }

        void Execute(string sql, params (string Name, object Value)[] parameters)
        {
            lock (_lock)
            {
                if (!_pending)
                    Run("BEGIN");
                _pending = true;
                Run(sql, parameters);
            }
        }

        List<string> Query(string sql, params (string Name, object Value)[] parameters)
        {
            var values = new List<string>();
            lock (_lock)
            {
                using var command = Command(sql, parameters);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                    values.Add(reader.GetString(0));
            }
            return values;
        }

        void Run(string sql, params (string Name, object Value)[] parameters)
        {
            using var command = Command(sql, parameters);
            command.ExecuteNonQuery();
        }

        SqliteCommand Command(string sql, (string Name, object Value)[] parameters)
        {
            var command = _connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value);
            return command;
        }
    }
}
