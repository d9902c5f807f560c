// Plain stand-in for Android.App: the application, activities with their lifecycle, dialogs,
// services, pending intents and notifications, the manifest attributes.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Views;
using StandIn;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public string Name { get; set; }
        public string Icon { get; set; }
        public bool Debuggable { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Content.PM.ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataHost { get; set; }
        public string DataPathPrefix { get; set; }
    }

    public class Application : ContextWrapper
    {
        public interface IActivityLifecycleCallbacks
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);
            void OnActivityDestroyed(Activity activity);
            void OnActivityPaused(Activity activity);
            void OnActivityResumed(Activity activity);
            void OnActivitySaveInstanceState(Activity activity, Bundle outState);
            void OnActivityStarted(Activity activity);
            void OnActivityStopped(Activity activity);
        }

        readonly List<IActivityLifecycleCallbacks> _callbacks = new List<IActivityLifecycleCallbacks>();

        public Application()
        {
        }

        /// <summary>
        /// In Xamarin.Android this constructor wraps the given Java object; here both arguments are
        /// ignored, as they are in Service's matching constructor.
        /// </summary>
        public Application(IntPtr javaReference, Runtime.JniHandleOwnership transfer) : base()
        {
        }

        /// <summary>
        /// The running app's Application.
        /// </summary>
        public static Context Context { get; internal set; }

        public override Context ApplicationContext => this;

        public virtual void OnCreate()
        {
        }

        public virtual void OnTerminate()
        {
        }

        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => _callbacks.Add(callback);

        public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => _callbacks.Remove(callback);

        internal void Dispatch(Action<IActivityLifecycleCallbacks> call)
        {
            foreach (var callback in _callbacks.ToArray())
                call(callback);
        }
    }

    public class Activity : ContextWrapper
    {
        View _content;

        public Intent Intent { get; set; }
        public Application Application => (Application)Application.Context;
        public bool IsFinishing { get; internal set; }
        public virtual MenuInflater MenuInflater => new MenuInflater(this);
        public LayoutInflater LayoutInflater => new LayoutInflater(this);

        /// <summary>
        /// The content view's root, once SetContentView has run.
        /// </summary>
        public View ContentView => _content;

        internal IMenu OptionsMenu { get; set; }

        protected virtual void OnCreate(Bundle savedInstanceState) =>
            Application.Dispatch(c => c.OnActivityCreated(this, savedInstanceState));

        protected virtual void OnStart() => Application.Dispatch(c => c.OnActivityStarted(this));

        protected virtual void OnPostCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume() => Application.Dispatch(c => c.OnActivityResumed(this));

        protected virtual void OnPause() => Application.Dispatch(c => c.OnActivityPaused(this));

        protected virtual void OnStop() => Application.Dispatch(c => c.OnActivityStopped(this));

        protected virtual void OnDestroy() => Application.Dispatch(c => c.OnActivityDestroyed(this));

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        protected virtual void OnSaveInstanceState(Bundle outState) =>
            Application.Dispatch(c => c.OnActivitySaveInstanceState(this, outState));

        public virtual void OnConfigurationChanged(Content.Res.Configuration newConfig)
        {
        }

        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;

        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

        public virtual void OnBackPressed() => Finish();

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Content.PM.Permission[] grantResults)
        {
        }

        public virtual void SetContentView(int layoutResId) => SetContentView(LayoutInflater.Inflate(layoutResId, null));

        public virtual void SetContentView(View view)
        {
            _content = view;
            view.AttachTo(this);
        }

        public View FindViewById(int id) => _content?.FindViewById(id);

        public T FindViewById<T>(int id) where T : View => FindViewById(id) as T;

        public void Finish() => Device.Current.Finish(this);

        public virtual void Recreate() => Device.Current.Recreate(this);

        /// <summary>
        /// Android runs the action at once when the caller is already on the UI thread; this stub
        /// always posts it to the main looper, so it runs later even then.
        /// </summary>
        public void RunOnUiThread(Action action) => Device.Current.MainLooper.Post(action);

        internal void PerformCreate(Bundle state) => OnCreate(state);
        internal void PerformStart() => OnStart();
        internal void PerformPostCreate(Bundle state) => OnPostCreate(state);
        internal virtual void PerformResume() => OnResume();
        internal void PerformPause() => OnPause();
        internal void PerformStop() => OnStop();
        internal void PerformDestroy() => OnDestroy();
        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);
        internal void PerformSaveInstanceState(Bundle state) => OnSaveInstanceState(state);
    }

    /// <summary>
    /// A dialog: shown dialogs are listed by the device, with their title, message, view and
    /// buttons.
    /// </summary>
    public class Dialog : Java.Lang.Object
    {
        public Dialog(Context context) => Context = context;

        public Context Context { get; }
        public string Title { get; private set; }
        public View ContentView { get; private set; }
        public bool IsShowing { get; private set; }

        internal event Action Dismissed;

        public void SetTitle(string title) => Title = title;

        public void SetContentView(View view) => ContentView = view;

        public virtual void Show()
        {
            if (IsShowing)
                return;
            IsShowing = true;
            Device.Current.Show(this);
        }

        public void Dismiss()
        {
            if (!IsShowing)
                return;
            IsShowing = false;
            Device.Current.Hide(this);
            Dismissed?.Invoke();
        }

        /// <summary>
        /// Android's Cancel also calls the dialog's cancel listener before dismissing; here it only
        /// dismisses.
        /// </summary>
        public void Cancel() => Dismiss();

        public View FindViewById(int id) => ContentView?.FindViewById(id);
    }

    public class Service : ContextWrapper
    {
        public Service()
        {
        }

        public Service(IntPtr javaReference, Runtime.JniHandleOwnership transfer)
        {
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        UpdateCurrent = 0x08000000,
        OneShot = 0x40000000,
    }

    public class PendingIntent
    {
        readonly (int, Type, string) _key;
        bool _oneShot;

        PendingIntent((int, Type, string) key, Intent intent)
        {
            _key = key;
            Intent = intent;
        }

        public Intent Intent { get; private set; }

        /// <summary>
        /// As on Android: while one is live for the request code and an intent for the same
        /// component and action, that one is given back, with the new intent's extras only under
        /// UpdateCurrent; a one-shot one is no longer live once sent.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            var live = Device.Current.PendingIntents;
            lock (live)
            {
                // Android matches pending intents on the intent's action, data, type, component
                // and categories; this key holds only the request code, the component type and the
                // action, so intents that differ only in data or categories share one entry.
                var key = (requestCode, intent.Component?.Type, intent.Action);
                if (!live.TryGetValue(key, out var pending))
                    live[key] = pending = new PendingIntent(key, intent);
                else if (flags.HasFlag(PendingIntentFlags.UpdateCurrent))
                    pending.Intent = intent;
                pending._oneShot = flags.HasFlag(PendingIntentFlags.OneShot);
                return pending;
            }
        }

        public void Send()
        {
            var live = Device.Current.PendingIntents;
            lock (live)
                if (_oneShot && live.GetValueOrDefault(_key) == this)
                    live.Remove(_key);
            Device.Current.StartActivity(Intent);
        }
    }

    public enum NotificationImportance
    {
        High = 4,
    }

    public enum NotificationVisibility
    {
        Public = 1,
    }

    public class NotificationChannel
    {
        /// <summary>
        /// Android keeps the importance on the channel; this stub drops it.
        /// </summary>
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
        public string Description { get; set; }
        public NotificationVisibility LockscreenVisibility { get; set; }
        /// <summary>
        /// On Android these settings are recorded on the channel; here they do nothing.
        /// </summary>
        public void EnableVibration(bool vibration) { }
        public void SetShowBadge(bool showBadge) { }
        public void EnableLights(bool lights) { }
        public void SetSound(Net.Uri sound, Media.AudioAttributes audioAttributes) { }
    }

    public class NotificationManager
    {
        public static NotificationManager FromContext(Context context) => new NotificationManager();

        public void CreateNotificationChannels(IList<NotificationChannel> channels)
        {
            foreach (var channel in channels)
                Device.Current.NotificationChannels[channel.Id] = channel;
        }
    }

    /// <summary>
    /// A posted notification: its texts and the intent that a tap sends.
    /// </summary>
    public class Notification
    {
        public string ChannelId { get; internal set; }
        public string Title { get; internal set; }
        public string SubText { get; internal set; }
        public string BigText { get; internal set; }
        public string SummaryText { get; internal set; }
        public PendingIntent ContentIntent { get; internal set; }
    }
}
