/*
 * Android application object that registers itself for every activity's lifecycle callbacks in
 * OnCreate and unregisters in OnTerminate. Created, started and resumed activities are each handed
 * to CrossCurrentActivity, so it holds whichever screen changed state last. Static running totals
 * of resumes, pauses, starts and stops are shared across instances. The foreground check and the
 * cache flush on backgrounding both work by comparing those totals.
 */
using System;
using System.Reactive.Linq;

using Akavache;
using Android.App;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Util;
using MvvmCross.Droid.Support.V7.AppCompat;
using Plugin.CurrentActivity;

namespace TorvoVik.Droid
{
    [Application(Name = "com.example.torvovik.TellaroApplication", Icon = "@mipmap/ic_launcher", Debuggable = false)]
    public class TellaroApplication : Application, Application.IActivityLifecycleCallbacks
    {
        /// <summary>
        /// Live activity count: incremented on create and decremented on destroy, so it reflects
        /// created minus destroyed.
        /// </summary>
        private int _activitycounter = 0;

        public TellaroApplication() { }

        public TellaroApplication(IntPtr jniHandle, JniHandleOwnership ownership)
            : base(jniHandle, ownership) { }

        public override void OnCreate()
        {
            base.OnCreate();
            // Without this registration none of the callbacks below fire and every counter stays
            // at zero.
            RegisterActivityLifecycleCallbacks(this);
        }

        public override void OnTerminate()
        {
            base.OnTerminate();
            UnregisterActivityLifecycleCallbacks(this);
        }

        private static int _resumed;
        private static int _paused;
        private static int _started;
        private static int _stopped;
        /// <summary>
        /// Example: resumed 3 and paused 2 gives true; the next pause makes it 3 against 3, so
        /// false.
        /// </summary>
        public static bool IsApplicationInForeground() { return _resumed > _paused; }

        public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
        {
            CrossCurrentActivity.Current.Activity = activity;
            _activitycounter++;
        }

        public void OnActivityDestroyed(Activity activity)
        {
            _activitycounter--;
        }

        public void OnActivityPaused(Activity activity)
        {
            _paused++;
            // Logged after the increment, so it shows the state following this pause.
            Log.Warn("TellaroApplication", "Application is in foreground: " + (_resumed > _paused).ToString());

        }

        public void OnActivityResumed(Activity activity)
        {
            CrossCurrentActivity.Current.Activity = activity;
            _resumed++;
        }

        public void OnActivitySaveInstanceState(Activity activity, Bundle outState) { }

        public void OnActivityStarted(Activity activity)
        {
            CrossCurrentActivity.Current.Activity = activity;
            _started++;
        }

        public void OnActivityStopped(Activity activity)
        {
            _stopped++;
            // Counts are running totals. Opening one screen and leaving it gives started 1,
            // stopped 1, so caches flush; if a second screen starts before the first stops,
            // started 2 against stopped 1 skips the flush. A pause and resume without a stop,
            // as around a new intent, leaves the counts even.
            if (_started == _stopped)
            {
                Log.Warn("TellaroApplication", "Application backgrounded.");
                // Wait blocks the calling thread until each flush completes, so LocalMachine
                // finishes before UserAccount starts.
                BlobCache.LocalMachine.Flush().Wait();
                BlobCache.UserAccount.Flush().Wait();
                Log.Warn("TellaroApplication", "BlobCache's flushed.");
            }
        }
    }
}
