/*
 * Posts Android notifications about sensor detections and power changes and registers the channels
 * they are posted on. The constructor registers both channels on Android 8.0 and later. Each
 * notify method then does the same steps: it builds a request for the main view model, has
 * MvvmCross turn it into an activity intent, wraps that in a pending intent and posts a
 * notification on the alert or power channel. When the sensor is found in the sensor cache, the
 * request carries its coordinates, so a tap opens the main view at the sensor. Both methods post
 * under notification id 0, so each new notification replaces the one shown before.
 */
using System;
using System.Globalization;
using Android.App;
using Android.Content;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using DynamicData.Kernel;
using TorvoVik.Core.Converters;
using TorvoVik.Core.Interfaces;
using TorvoVik.Core.ViewModels;
using MvvmCross.Droid.Platform;
using MvvmCross.Droid.Views;
using MvvmCross.Platform;

namespace TorvoVik.Droid.Services
{
    public class UserNotificationService : IUserNotificationService
    {
        /// <summary>
        /// These IDs tie each builder to its channel. Changing one on an installed app creates a
        /// new channel, and the old channel stays with its user settings.
        /// </summary>
        public static readonly string ChannelAlertId = "channel_alert";
        public static readonly string ChannelPowerId = "channel_battery";

        public UserNotificationService()
        {
            EnsureChannelsAreCreated(Application.Context);
        }

        /// <summary>
        /// Channels exist only from API 26 (O); older versions skip this block and use the
        /// builders' own priority, sound and defaults. Creating a channel whose ID already exists
        /// does not reset settings the user changed, so running this from every constructor keeps
        /// their choices.
        /// </summary>
        public static void EnsureChannelsAreCreated(Context context)
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                // Both channels share the default notification sound, tagged as a notification
                // event for audio routing.
                var soundUri = RingtoneManager.GetDefaultUri(RingtoneType.Notification);
                var audioAttributes = new AudioAttributes.Builder()
                    .SetUsage(AudioUsageKind.NotificationEvent)
                    .Build();

                var channels = new System.Collections.Generic.List<NotificationChannel>();
                // The alert channel also shows its content on the lock screen, vibrates and shows
                // a badge; the battery channel sets only lights and sound.
                var channelAlert = new NotificationChannel(ChannelAlertId,
                    context.GetString(Resource.String.channel_alert_name),
                    NotificationImportance.High)
                {
                    Description = context.GetString(Resource.String.channel_alert_description),
                    LockscreenVisibility = NotificationVisibility.Public
                };
                channelAlert.EnableVibration(true);
                channelAlert.SetShowBadge(true);
                channelAlert.EnableLights(true);
                channelAlert.SetSound(soundUri, audioAttributes);
                channels.Add(channelAlert);

                var channelBattery = new NotificationChannel(ChannelPowerId,
                    context.GetString(Resource.String.channel_battery_name),
                    NotificationImportance.High)
                {
                    Description = context.GetString(Resource.String.channel_battery_description)
                };
                channelBattery.EnableLights(true);
                channelBattery.SetSound(soundUri, audioAttributes);
                channels.Add(channelBattery);

                NotificationManager.FromContext(context)
                        .CreateNotificationChannels(channels);

            }
        }

        /// <summary>
        /// The timestamp is shown in local time through the converter with the current culture,
        /// once as sub text and once as the expanded style's summary.
        /// </summary>
        public void NotifyOnDetection(string sensorId, string detection, DateTimeOffset timestamp)
        {
            var context = Application.Context;
            var request = RequestForSensorId(sensorId);
            var viewModelRequestTranslator = Mvx.Resolve<IMvxAndroidViewModelRequestTranslator>();
            // MvvmCross maps the request to an intent for the activity bound to MainViewModel.
            var intent = viewModelRequestTranslator.GetIntentFor(request);
            // ClearTop with SingleTop reuses an existing instance of that activity instead of
            // stacking a new one, closing any activities above it.
            intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
            // Request code 0 and UpdateCurrent mean a newer notification's intent replaces the
            // older one's extras, and with OneShot each can fire only once.
            var pendingIntent = PendingIntent.GetActivity(context, 0, intent, PendingIntentFlags.OneShot | PendingIntentFlags.UpdateCurrent);

            var soundUri = RingtoneManager.GetDefaultUri(RingtoneType.Notification);
            var builder = new NotificationCompat.Builder(context, ChannelAlertId)
                .SetSmallIcon(Resource.Mipmap.ic_notification)
                .SetContentTitle(string.Format("Sensor {0} detected '{1}'.", sensorId, detection))
                .SetSubText(string.Format("At {0}", new DateTimeOffsetToLocalStringConverter().Convert(timestamp, typeof(string), null, CultureInfo.CurrentCulture)))
                .SetDefaults(NotificationCompat.DefaultAll)
                .SetStyle(new NotificationCompat.BigTextStyle()
                    .SetBigContentTitle(string.Format("Sensor {0} detected '{1}'.", sensorId, detection))
                    .SetSummaryText(string.Format("{0}", new DateTimeOffsetToLocalStringConverter().Convert(timestamp, typeof(string), null, CultureInfo.CurrentCulture))))
                .SetAutoCancel(true)
                .SetSound(soundUri)
                .SetPriority(NotificationCompat.PriorityMax)
                .SetVisibility(NotificationCompat.VisibilityPublic)
                .SetContentIntent(pendingIntent);

            var notificationManager = NotificationManagerCompat.From(context);
            // Power notifications also use id 0, so a detection replaces a shown power
            // notification and vice versa.
            notificationManager.Notify(0, builder.Build());
        }

        public void NotifyOnPowerChange(string sensorId, bool isOnline)
        {
            var context = Application.Context;
            var request = RequestForSensorId(sensorId);
            var viewModelRequestTranslator = Mvx.Resolve<IMvxAndroidViewModelRequestTranslator>();
            var intent = viewModelRequestTranslator.GetIntentFor(request);
            intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
            // This shares request code 0 with the detection method, so the two overwrite each
            // other's pending intent.
            var pendingIntent = PendingIntent.GetActivity(context, 0, intent, PendingIntentFlags.OneShot | PendingIntentFlags.UpdateCurrent);

            var soundUri = RingtoneManager.GetDefaultUri(RingtoneType.Notification);
            var summaryText = string.Format("Sensor {0} : Turned {1}", sensorId, isOnline ? "on" : "off");
            // Unlike detection alerts this sets no defaults or max priority, so below Android 8.0
            // it posts at the builder's default priority.
            var builder = new NotificationCompat.Builder(context, ChannelPowerId)
                .SetSmallIcon(Resource.Mipmap.ic_notification)
                .SetContentTitle(summaryText)
                .SetStyle(new NotificationCompat.BigTextStyle()
                    .BigText(summaryText))
                .SetAutoCancel(true)
                .SetSound(soundUri)
                .SetContentIntent(pendingIntent); 

            var notificationManager = NotificationManagerCompat.From(context);
            notificationManager.Notify(0, builder.Build());
        }

        static MvvmCross.Core.ViewModels.MvxViewModelRequest RequestForSensorId(string sensorId)
        {
            var request = MvvmCross.Core.ViewModels.MvxViewModelRequest<MainViewModel>.GetDefaultRequest();
            // Lookup returns an optional value; ValueOrDefault gives null when the ID is not in
            // the cache.
            var sensor = Mvx.Resolve<ISensorService>().SensorCache.Lookup(sensorId).ValueOrDefault();
            // With no sensor, the default request opens MainViewModel without navigation
            // parameters.
            if (sensor is not null)
            {
                var parameters = new MvvmCross.Core.ViewModels.MvxBundle();
                parameters.Write(new MainViewModel.Nav
                    {
                        StartAtCoordinates = true, Latitude = sensor.Latitude, Longitude = sensor.Longitude
                    }
                );
                // The bundle's data becomes the request parameters that travel in the intent,
                // asking the view to start at the sensor's latitude and longitude.
                request.ParameterValues = parameters.Data;
            }
            return request;
        }
    }
}
