// Plain stand-in for the App Center analytics and crash-report service, which is not rebuilt here:
// starting it, events and errors only write to the log.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        static readonly Guid InstallId = Guid.NewGuid();

        public static void Start(string appSecret, params Type[] services) =>
            Serilog.Log.Information("AppCenter: started with {Services}", string.Join(", ", (IEnumerable<Type>)services));

        public static Task<Guid?> GetInstallIdAsync() => Task.FromResult<Guid?>(InstallId);
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null) =>
            Serilog.Log.Information("AppCenter event {Name} {@Properties}", name, properties);
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class ErrorReport
    {
        public Exception Exception { get; set; }
    }

    public static class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null) =>
            Serilog.Log.Error(exception, "AppCenter error {@Properties}", properties);

        /// <summary>
        /// Always false here, and the crash report below is always null, whereas App Center answers
        /// both from a crash stored by the previous session.
        /// </summary>
        public static Task<bool> HasCrashedInLastSessionAsync() => Task.FromResult(false);

        public static Task<ErrorReport> GetLastSessionCrashReportAsync() => Task.FromResult<ErrorReport>(null);
    }
}
