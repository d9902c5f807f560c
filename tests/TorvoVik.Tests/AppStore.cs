using System;
using System.IO;
using Akavache;
using MvvmCross.Platform;
using MvvmCross.Platform.IoC;
using MvvmCross.Platform.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorvoVik.Tests
{
    /// <summary>
    /// Each test keeps the app's stored data in a temporary folder of its own, and starts with an
    /// empty IoC container that holds the MvvmCross replacement's log provider.
    /// </summary>
    public abstract class AppStore : IDisposable
    {
        protected readonly string DataFolder = Path.Combine(Path.GetTempPath(), "torvovik-test-" + Guid.NewGuid().ToString("N"));

        protected AppStore()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
            Discard();
            MvxSimpleIoCContainer.Initialize();
            Mvx.RegisterSingleton<IMvxLogProvider>(new MvxSerilogLogProvider());
            ReactiveUI.RxApp.MainThreadScheduler = System.Reactive.Concurrency.CurrentThreadScheduler.Instance;
        }

        /// <summary>
        /// Closes the stores so that what comes next reads them again from disk, as after a restart.
        /// </summary>
        protected static void Restart() => BlobCache.Shutdown();

        /// <summary>
        /// Closes the stores without writing what they still hold, as when the process is killed:
        /// an earlier test's app that still writes in the background leaves nothing behind.
        /// </summary>
        protected static void Discard()
        {
            foreach (var cache in new[] { BlobCache.LocalMachine, BlobCache.UserAccount, BlobCache.InMemory })
                cache.Dispose();
            BlobCache.LocalMachine = BlobCache.UserAccount = BlobCache.InMemory = null;
        }

        public virtual void Dispose()
        {
            BlobCache.Shutdown();
            try { Directory.Delete(DataFolder, true); } catch (IOException) { }
        }
    }
}
