// Plain stand-in for Firebase messaging and instance ids, NFC, Plugin.CurrentActivity and
// Serilog's Android sink, as the device that the app runs on here provides them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;
using StandIn;

namespace Firebase.Messaging
{
    public class RemoteMessage : Java.Lang.Object
    {
        public RemoteMessage(string from, IDictionary<string, string> data)
        {
            From = from;
            Data = data;
        }

        public string From { get; }
        public IDictionary<string, string> Data { get; }
    }

    public class FirebaseMessagingService : Service
    {
        public FirebaseMessagingService()
        {
        }

        public FirebaseMessagingService(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }

        public virtual void OnMessageSent(string msgId)
        {
        }
    }
}

namespace Firebase.Iid
{
    public class FirebaseInstanceId
    {
        public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();

        /// <summary>
        /// This installation's push token.
        /// </summary>
        public string Token => Device.Current.PushToken;
    }

    public class FirebaseInstanceIdService : Service
    {
        public FirebaseInstanceIdService()
        {
        }

        public FirebaseInstanceIdService(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public virtual void OnTokenRefresh()
        {
        }
    }
}

namespace Android.Nfc
{
    public class NdefRecord : Java.Lang.Object
    {
        readonly byte[] _payload;

        NdefRecord(byte[] payload) => _payload = payload;

        public byte[] GetPayload() => _payload;

        /// <summary>
        /// The domain and type are dropped and only the payload is kept; Android's createExternal
        /// builds an external-type record whose type is the domain and type joined by a colon.
        /// </summary>
        public static NdefRecord CreateExternal(string domain, string type, byte[] data) => new NdefRecord(data);
    }

    public class NdefMessage : Java.Lang.Object, IParcelable
    {
        readonly NdefRecord[] _records;

        public NdefMessage(NdefRecord[] records) => _records = records;

        public NdefRecord[] GetRecords() => _records;
    }

    public class Tag : Java.Lang.Object, IParcelable
    {
        /// <summary>
        /// Every tag lists only the Ndef technology here, where Android lists the technologies that
        /// the tag itself supports.
        /// </summary>
        public string[] GetTechList() => new[] { "android.nfc.tech.Ndef" };
    }

    public class NfcAdapter
    {
        public const string ActionNdefDiscovered = "android.nfc.action.NDEF_DISCOVERED";
        public const string ActionTagDiscovered = "android.nfc.action.TAG_DISCOVERED";
        public const string ExtraNdefMessages = "android.nfc.extra.NDEF_MESSAGES";
        public const string ExtraTag = "android.nfc.extra.TAG";

        static readonly HashSet<Activity> Dispatching = new HashSet<Activity>();

        /// <summary>
        /// An adapter is always returned here; Android gives null on a device without NFC.
        /// </summary>
        public static NfcAdapter GetDefaultAdapter(Context context) => new NfcAdapter();

        public void EnableForegroundDispatch(Activity activity, PendingIntent intent, IntentFilter[] filters, string[][] techLists) => Dispatching.Add(activity);

        public void DisableForegroundDispatch(Activity activity) => Dispatching.Remove(activity);

        internal static bool HasForegroundDispatch(Activity activity) => Dispatching.Contains(activity);
    }
}

namespace Android.Nfc.Tech
{
    public class Ndef
    {
        /// <summary>
        /// Never null and always writable here, and connecting and writing finish at once with no
        /// I/O, where Android gives null for a tag without NDEF.
        /// </summary>
        public static Ndef Get(Tag tag) => new Ndef();
        public bool IsWritable => true;
        public Task ConnectAsync() => Task.CompletedTask;
        public Task WriteNdefMessageAsync(NdefMessage message) => Task.CompletedTask;
        public void Close() { }
    }
}

namespace Plugin.CurrentActivity
{
    public class CrossCurrentActivity
    {
        public static CrossCurrentActivity Current { get; } = new CrossCurrentActivity();

        public Activity Activity { get; set; }
    }
}

namespace Serilog
{
    public static class AndroidLogSinkExtensions
    {
        /// <summary>
        /// Writes each event to the device's log, tagged with the app's package.
        /// </summary>
        public static LoggerConfiguration AndroidLog(this LoggerSinkConfiguration sinkConfiguration,
            LogEventLevel restrictedToMinimumLevel = LogEventLevel.Verbose, string outputTemplate = "{Message}") =>
            sinkConfiguration.Sink(new AndroidLogSink(new MessageTemplateTextFormatter(outputTemplate)), restrictedToMinimumLevel);

        class AndroidLogSink : ILogEventSink
        {
            readonly MessageTemplateTextFormatter _formatter;

            public AndroidLogSink(MessageTemplateTextFormatter formatter) => _formatter = formatter;

            public void Emit(LogEvent logEvent)
            {
                var text = new StringWriter();
                _formatter.Format(logEvent, text);
                var tag = Device.Current?.Manifest.Package ?? "app";
                var message = text.ToString().TrimEnd();
                if (logEvent.Level >= LogEventLevel.Error) Android.Util.Log.Error(tag, message);
                else if (logEvent.Level == LogEventLevel.Warning) Android.Util.Log.Warn(tag, message);
                else if (logEvent.Level == LogEventLevel.Information) Android.Util.Log.Info(tag, message);
                else Android.Util.Log.Debug(tag, message);
            }
        }
    }
}
