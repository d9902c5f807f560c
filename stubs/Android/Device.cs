// Plain stand-in for the Android device that the app runs on here. A run (the example or a test)
// starts the app through it as Android would, reads what the device shows (the activity on top,
// dialogs, notifications, snackbars, started intents) and acts as the user, the sensors and the
// push service would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using ReactiveUI;

namespace StandIn
{
    public sealed class Device : IDisposable
    {
        public static Device Current { get; private set; }

        readonly Assembly _appAssembly;
        readonly List<Activity> _activities = new List<Activity>();
        readonly List<Dialog> _dialogs = new List<Dialog>();

        /// <summary>
        /// Installs the app whose assembly holds the Application type, with its data in the folder.
        /// </summary>
        public Device(Assembly appAssembly, string dataFolder)
        {
            _appAssembly = appAssembly;
            DataFolder = dataFolder;
            Directory.CreateDirectory(dataFolder);
            var tokenFile = Path.Combine(dataFolder, "instance-id");
            if (!File.Exists(tokenFile))
                File.WriteAllText(tokenFile, Guid.NewGuid().ToString("N"));
            PushToken = File.ReadAllText(tokenFile);
        }

        public string DataFolder { get; }
        public bool Ended { get; private set; }
        public Looper MainLooper { get; private set; }
        public AppResources AppResources { get; private set; }
        public Manifest Manifest { get; private set; }
        public Application Application { get; private set; }

        /// <summary>
        /// Whether the user has exempted the app from battery optimisation.
        /// </summary>
        public bool IgnoresBatteryOptimizations { get; set; }

        /// <summary>
        /// The push service's token for this installation.
        /// </summary>
        public string PushToken { get; private set; }

        public Activity TopActivity => MainLooper.Run(() => _activities.LastOrDefault());
        public IReadOnlyList<Activity> Activities => MainLooper.Run(() => _activities.ToList());
        public IReadOnlyList<Dialog> Dialogs => MainLooper.Run(() => _dialogs.ToList());
        public Dictionary<int, Notification> Notifications { get; } = new Dictionary<int, Notification>();
        public Dictionary<string, NotificationChannel> NotificationChannels { get; } = new Dictionary<string, NotificationChannel>();
        public List<string> Snackbars { get; } = new List<string>();

        /// <summary>
        /// Intents for other apps and system screens that the app started.
        /// </summary>
        public List<Intent> StartedIntents { get; } = new List<Intent>();

        /// <summary>
        /// The pending intents that are live, by request code, component and action.
        /// </summary>
        internal Dictionary<(int, Type, string), PendingIntent> PendingIntents { get; } = new Dictionary<(int, Type, string), PendingIntent>();

        /// <summary>
        /// Exceptions that reached the main loop: the app would have crashed.
        /// </summary>
        public List<Exception> Crashes { get; } = new List<Exception>();

        /// <summary>
        /// Something the device shows changed: a run may print it.
        /// </summary>
        public event Action<string> Shown;

        /// <summary>
        /// Starts the app's process: the Application is made and created, then the activity
        /// marked MainLauncher is launched.
        /// </summary>
        public void Start()
        {
            Current = this;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
            MainLooper = new Looper();
            MainLooper.Crashed += e =>
            {
                Crashes.Add(e);
                Report("crash: " + e);
            };
            // The app runs as on a device, not as in a unit test runner, and its main-thread
            // scheduler posts to the main loop as Android's handler does.
            Splat.ModeDetector.OverrideModeDetector(new OnDevice());
            Android.Support.V7.App.AppCompatDelegate.DefaultNightMode = Android.Support.V7.App.AppCompatDelegate.ModeNightFollowSystem;
            RxApp.MainThreadScheduler = new System.Reactive.Concurrency.SynchronizationContextScheduler(MainLooper, true);
            AppResources = new AppResources(_appAssembly);
            Manifest = new Manifest(_appAssembly);
            var applicationType = _appAssembly.GetTypes().Single(t => t.GetCustomAttribute<ApplicationAttribute>() != null);
            MainLooper.Run(() =>
            {
                Application = (Application)Activator.CreateInstance(applicationType);
                Application.Context = Application;
                Application.OnCreate();
            });
            var launcher = _appAssembly.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            StartActivity(new Intent(Application, launcher) { Action = "android.intent.action.MAIN" });
        }

        /// <summary>
        /// The user leaves the app for the home screen.
        /// </summary>
        public void Home() => MainLooper.Run(() =>
        {
            var top = _activities.LastOrDefault();
            if (top == null || InBackground) return;
            InBackground = true;
            top.PerformPause();
            top.PerformStop();
        });

        public bool InBackground { get; private set; }

        /// <summary>
        /// An intent that reaches the app in the background first starts its top activity again,
        /// which stays paused until the intent is handled. True when it did.
        /// </summary>
        bool BringForward()
        {
            if (!InBackground)
                return false;
            InBackground = false;
            _activities.LastOrDefault()?.PerformStart();
            return true;
        }

        /// <summary>
        /// The system ends the backgrounded process: the app goes to the background first.
        /// </summary>
        public void Dispose()
        {
            if (MainLooper == null || Ended)
                return;
            Ended = true;
            Home();
            MainLooper.Run(() =>
            {
                foreach (var activity in _activities.AsEnumerable().Reverse().ToList())
                    activity.PerformDestroy();
                _activities.Clear();
            });
            ProcessEnded?.Invoke();
            MainLooper.Dispose();
        }

        /// <summary>
        /// Libraries that keep process-wide state clear it here, as a new process would start
        /// without it.
        /// </summary>
        public static event Action ProcessEnded;

        public void StartActivity(Intent intent) => MainLooper.Run(() =>
        {
            var type = intent.Component?.Type;
            if (type == null)
            {
                StartedIntents.Add(intent);
                Report("intent: " + intent.Action);
                return;
            }

            var paused = BringForward();
            var top = _activities.LastOrDefault();
            var existing = _activities.LastOrDefault(a => a.GetType() == type);
            if (existing != null && intent.Flags.HasFlag(ActivityFlags.ClearTop))
            {
                foreach (var above in _activities.SkipWhile(a => a != existing).Skip(1).Reverse().ToList())
                    Finish(above);
                top = existing;
            }
            if (top != null && top.GetType() == type && (intent.Flags.HasFlag(ActivityFlags.SingleTop) || intent.Flags.HasFlag(ActivityFlags.ClearTop)))
            {
                DeliverNewIntent(top, intent, paused);
                return;
            }

            Launch(type, intent, null, top, paused);
        });

        /// <summary>
        /// The activity on top gets the intent: it is paused for it, unless it is paused already.
        /// </summary>
        static void DeliverNewIntent(Activity top, Intent intent, bool paused)
        {
            if (!paused)
                top.PerformPause();
            top.PerformNewIntent(intent);
            top.PerformResume();
        }

        void Launch(Type type, Intent intent, Bundle state, Activity previous, bool previousPaused = false)
        {
            if (!previousPaused)
                previous?.PerformPause();
            var activity = (Activity)Activator.CreateInstance(type);
            activity.Intent = intent;
            _activities.Add(activity);
            activity.PerformCreate(state);
            activity.PerformStart();
            activity.PerformPostCreate(state);
            activity.PerformResume();
            InvalidateOptionsMenu(activity);
            Report($"activity: {type.Name} ({type.GetCustomAttribute<ActivityAttribute>()?.Label})");
            if (previous != null)
            {
                previous.PerformStop();
                if (previous.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)
                    Finish(previous);
            }
        }

        public void Finish(Activity activity) => MainLooper.Run(() =>
        {
            if (!_activities.Contains(activity))
                return;
            activity.IsFinishing = true;
            var wasTop = _activities.Last() == activity;
            if (wasTop)
                activity.PerformPause();
            _activities.Remove(activity);
            var below = _activities.LastOrDefault();
            if (wasTop && below != null)
            {
                below.PerformStart();
                below.PerformResume();
                InvalidateOptionsMenu(below);
                Report("activity: " + below.GetType().Name);
            }
            if (wasTop)
                activity.PerformStop();
            activity.PerformDestroy();
        });

        /// <summary>
        /// The activity is destroyed and made again from its saved state, as after a theme change.
        /// </summary>
        public void Recreate(Activity activity) => MainLooper.Post(() =>
        {
            var index = _activities.IndexOf(activity);
            if (index < 0)
                return;
            var state = new Bundle();
            activity.PerformSaveInstanceState(state);
            activity.PerformPause();
            activity.PerformStop();
            activity.PerformDestroy();
            _activities.RemoveAt(index);
            Launch(activity.GetType(), activity.Intent, state, null);
        });

        /// <summary>
        /// The user presses Back.
        /// </summary>
        public void Back() => MainLooper.Run(() => _activities.LastOrDefault()?.OnBackPressed());

        /// <summary>
        /// The options menu as the top activity and its fragments make it.
        /// </summary>
        public void InvalidateOptionsMenu(Activity activity)
        {
            var menu = new Android.Views.Menu();
            activity.OnCreateOptionsMenu(menu);
            (activity as Android.Support.V4.App.FragmentActivity)?.SupportFragmentManager.DispatchCreateOptionsMenu(menu, activity.MenuInflater);
            activity.OptionsMenu = menu;
        }

        /// <summary>
        /// The user picks an item of the top activity's options menu.
        /// </summary>
        public bool SelectOptionsItem(int itemId) => MainLooper.Run(() =>
        {
            var activity = _activities.Last();
            var item = activity.OptionsMenu?.FindItem(itemId) ?? new Android.Views.MenuItem { ItemId = itemId };
            return activity.OnOptionsItemSelected(item)
                   || ((activity as Android.Support.V4.App.FragmentActivity)?.SupportFragmentManager.DispatchOptionsItemSelected(item) ?? false);
        });

        internal void Show(Dialog dialog)
        {
            _dialogs.Add(dialog);
            Report("dialog: " + dialog.Title);
        }

        internal void Hide(Dialog dialog) => _dialogs.Remove(dialog);

        internal void Post(int id, Notification notification)
        {
            lock (Notifications)
                Notifications[id] = notification;
            Report("notification: " + notification.Title);
        }

        /// <summary>
        /// The user taps a posted notification: its intent is sent and, if it cancels itself, it goes.
        /// </summary>
        public void TapNotification(int id)
        {
            Notification notification;
            lock (Notifications)
            {
                notification = Notifications[id];
                Notifications.Remove(id);
            }
            notification.ContentIntent.Send();
        }

        internal void ShowSnackbar(string text)
        {
            lock (Snackbars)
                Snackbars.Add(text);
            Report("snackbar: " + text);
        }

        internal void Report(string what) => Shown?.Invoke(what);

        /// <summary>
        /// Waits until the condition, read on the main thread, holds.
        /// </summary>
        public bool WaitUntil(Func<bool> condition, int timeoutSeconds = 20)
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (DateTime.UtcNow < deadline)
            {
                if (MainLooper.Run(condition))
                    return true;
                Thread.Sleep(20);
            }
            return false;
        }

        /// <summary>
        /// The location the fused provider reports next, to every app that asked for updates.
        /// </summary>
        public void FeedLocation(double latitude, double longitude, double altitude) => MainLooper.Run(() =>
            Android.Gms.Location.FusedLocationProviderClient.Deliver(new Android.Locations.Location("fused")
            {
                Latitude = latitude,
                Longitude = longitude,
                Altitude = altitude,
            }));

        /// <summary>
        /// A tag with one NDEF external record is held to the device: the activity that has
        /// foreground dispatch gets it, else the app's activity that filters for it is started.
        /// </summary>
        public void ScanNfcTag(string payload)
        {
            var intent = new Intent(Android.Nfc.NfcAdapter.ActionNdefDiscovered);
            intent.PutExtra(Android.Nfc.NfcAdapter.ExtraNdefMessages, new IParcelable[]
            {
                new Android.Nfc.NdefMessage(new[] { Android.Nfc.NdefRecord.CreateExternal("com.example.tellaro.sensor", "id", System.Text.Encoding.UTF8.GetBytes(payload)) }),
            });
            MainLooper.Run(() =>
            {
                var paused = BringForward();
                var top = _activities.LastOrDefault();
                if (top != null && Android.Nfc.NfcAdapter.HasForegroundDispatch(top))
                {
                    DeliverNewIntent(top, intent, paused);
                    return;
                }
                var handler = _appAssembly.GetTypes().First(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action)));
                Launch(handler, new Intent(Application, handler) { Action = intent.Action }.PutExtra(Android.Nfc.NfcAdapter.ExtraNdefMessages, intent.GetParcelableArrayExtra(Android.Nfc.NfcAdapter.ExtraNdefMessages)), null, top, paused);
            });
        }

        /// <summary>
        /// The push service delivers a data message to the app's messaging service, on a worker
        /// thread as Firebase does.
        /// </summary>
        public void DeliverPushMessage(string from, IDictionary<string, string> data) =>
            ((Firebase.Messaging.FirebaseMessagingService)CreateService<Firebase.Messaging.FirebaseMessagingService>())
                .OnMessageReceived(new Firebase.Messaging.RemoteMessage(from, data));

        /// <summary>
        /// The push service gives this installation a new token and tells the app.
        /// </summary>
        public void RefreshPushToken()
        {
            PushToken = Guid.NewGuid().ToString("N");
            File.WriteAllText(Path.Combine(DataFolder, "instance-id"), PushToken);
            ((Firebase.Iid.FirebaseInstanceIdService)CreateService<Firebase.Iid.FirebaseInstanceIdService>()).OnTokenRefresh();
        }

        class OnDevice : Splat.IModeDetector
        {
            public bool? InUnitTestRunner() => false;
        }

        object CreateService<TBase>() =>
            Activator.CreateInstance(_appAssembly.GetTypes().Single(t => typeof(TBase).IsAssignableFrom(t) && !t.IsAbstract));
    }
}
