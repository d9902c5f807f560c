/*
 * Marks a static class that references the SQLite blob cache type by name.
 */
using Akavache.Sqlite3;
using System;

namespace TorvoVik.Core
{
    [Preserve]
    public static class LinkerPreserve
    {
        static LinkerPreserve()
        {
            throw new Exception(typeof(SQLitePersistentBlobCache).FullName);
        }
    }
    public class PreserveAttribute : System.Attribute
    {
    }
}
