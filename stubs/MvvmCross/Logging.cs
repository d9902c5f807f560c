// Working replacement for MvvmCross 5's logging abstraction, written from this app's callers:
// IMvxLog and IMvxLogProvider, writing through the served Serilog.
using System;
using System.Globalization;
using Serilog.Events;

namespace MvvmCross.Platform.Logging
{
    public enum MvxLogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal,
    }

    /// <summary>
    /// Only Serilog in this stub; MvvmCross's enum also names other providers such as Console, NLog
    /// and Log4Net, and None.
    /// </summary>
    public enum MvxLogProviderType
    {
        Serilog,
    }

    public interface IMvxLog
    {
        bool Log(MvxLogLevel logLevel, Func<string> messageFunc, Exception exception = null, params object[] formatParameters);
    }

    public interface IMvxLogProvider
    {
        IMvxLog GetLogFor(string name);
        IMvxLog GetLogFor<T>();
    }

    public static class MvxLogExtensions
    {
        public static void Trace(this IMvxLog log, string message, params object[] args) => log.Log(MvxLogLevel.Trace, () => message, null, args);
        public static void Debug(this IMvxLog log, string message, params object[] args) => log.Log(MvxLogLevel.Debug, () => message, null, args);
        public static void Info(this IMvxLog log, string message, params object[] args) => log.Log(MvxLogLevel.Info, () => message, null, args);
        public static void Warn(this IMvxLog log, string message, params object[] args) => log.Log(MvxLogLevel.Warn, () => message, null, args);
        public static void Error(this IMvxLog log, string message, params object[] args) => log.Log(MvxLogLevel.Error, () => message, null, args);
        public static void ErrorException(this IMvxLog log, string message, Exception exception, params object[] args) => log.Log(MvxLogLevel.Error, () => message, exception, args);
    }

    /// <summary>
    /// Each log writes through Serilog's global logger, with the log's name as its source.
    /// </summary>
    public class MvxSerilogLogProvider : IMvxLogProvider
    {
        public IMvxLog GetLogFor(string name) => new SerilogLog(name);

        public IMvxLog GetLogFor<T>() => new SerilogLog(typeof(T).Name);

        class SerilogLog : IMvxLog
        {
            readonly string _name;

            public SerilogLog(string name) => _name = name;

            public bool Log(MvxLogLevel logLevel, Func<string> messageFunc, Exception exception = null, params object[] formatParameters)
            {
                var level = (LogEventLevel)Math.Min((int)logLevel, (int)LogEventLevel.Fatal);
                if (messageFunc == null)
                    return Serilog.Log.IsEnabled(level);
                var message = messageFunc();
                if (formatParameters != null && formatParameters.Length > 0)
                    message = string.Format(CultureInfo.InvariantCulture, message, formatParameters);
                Serilog.Log.Write(level, exception, "{Source:l}: {Text:l}", _name, message);
                return true;
            }
        }
    }
}
