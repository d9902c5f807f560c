using System;
using System.Reactive.Linq;
using MvvmCross.Platform;
using MvvmCross.Platform.Logging;

namespace TorvoVik.Core.Helpers
{
    public static class ObservableExtensions
    {
        /// <summary>
        /// Passes every item on unchanged and logs each item, the error and the completion under
        /// the given name.
        /// </summary>
        public static IObservable<T> LogToConsole<T>(this IObservable<T> source, string name)
        {
            var log = Mvx.Resolve<IMvxLogProvider>().GetLogFor(name);
            return source.Do(
                item => log.Trace("{0} OnNext: {1}", name, item),
                error => log.ErrorException(name + " OnError", error),
                () => log.Trace("{0} OnCompleted", name));
        }
    }
}
