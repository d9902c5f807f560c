/*
 * Receives Firebase cloud messages on Android, logs them, records an analytics event, and
 * republishes sensor payloads through the MvvmCross messenger. Each delivery is numbered, the
 * MvvmCross setup is ensured before any service is resolved, then the message's "type" field picks
 * how its JSON "data" field is deserialized. Other types are only logged and tracked.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TorvoVik.Core.Models;
using TorvoVik.Core.Server;
using TorvoVik.Core.Services.Messages;
using Firebase.Messaging;
using Microsoft.AppCenter.Analytics;
using MvvmCross.Droid.Platform;
using MvvmCross.Platform;
using MvvmCross.Platform.Logging;
using MvvmCross.Plugins.Messenger;
using Newtonsoft.Json;

namespace TorvoVik.Droid.AndroidService
{
  [Android.App.Service(Name = "com.zenmevel.torvovik.androidservice.MyFcmListenerService", Exported = false)]
  [Android.App.IntentFilter(new[] {"com.google.firebase.MESSAGING_EVENT"})]
  public class MyFcmListenerService : FirebaseMessagingService
  {
    // Static, so the count spans all service instances; incremented atomically so concurrent
    // deliveries get distinct ids.
    static long _messageCount = 0;
    IMvxLog _log;

    public MyFcmListenerService()
    {
    }

    public MyFcmListenerService(IntPtr jniHandle, Android.Runtime.JniHandleOwnership ownership) : base(jniHandle,
      ownership)
    {
    }

    public override void OnMessageReceived(RemoteMessage message)
    {
      var messageId = Interlocked.Increment(ref _messageCount);
      // Must run before the Mvx.Resolve calls below, so the container has its services registered
      // even when the service starts on its own.
      MvxAndroidSetupSingleton
        .EnsureSingletonAvailable(ApplicationContext)
        .EnsureInitialized();
      // The logger is resolved once per instance, only after setup has completed.
      if (_log == null)
      {
        _log = Mvx.Resolve<IMvxLogProvider>().GetLogFor("MyFcmListenerService");
      }

      _log.Info(string.Format("Received Message! {0}", messageId));
      _log.Info("From: " + message.From);
      _log.Info(string.Format("Data: {0}", message.Data));
      var dataLoad = message.Data;
      string type = dataLoad["type"];
      string data = dataLoad["data"];

      // track  an analytics event
      Analytics.TrackEvent("Cloud Message", new Dictionary<string, string>
      {
        {"From", message.From},
        {"Type", type},
      });

      var msgr = Mvx.Resolve<IMvxMessenger>();
      if (type == "SensorAlert")
      {
        _log.Info("Received Alert");
        var alert = JsonConvert.DeserializeObject<SensorAlertData>(data);
        // TimeStamp is Unix epoch milliseconds, so 1500 becomes 1.5 seconds past the epoch.
        var ts = DateTimeOffset.FromUnixTimeMilliseconds(alert.TimeStamp);
        msgr.Publish(new SensorAlertMessage(this, new SensorAlert(alert.Id, alert.Status, alert.Persistent, ts)));
      }
      else if (type == "SensorStatus")
      {
        _log.Info("Received Status");
        var status = JsonConvert.DeserializeObject<SensorData>(data);
        msgr.Publish(new SensorUpdateMessage(this, status));
      }

      _log.Info(string.Format("DONE with message : {0}", messageId));
    }

    public override void OnMessageSent(string msgId)
    {
      base.OnMessageSent(msgId);
      // Null-conditional because _log is only set once OnMessageReceived has run on this instance.
      _log?.Debug("Message Sent: " + msgId);
    }
  }
}
