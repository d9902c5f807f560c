// Working replacement for MvvmCross 5's Android setup, written from this app's callers: it runs
// once per process, registers the Android platform services and the view presenter, and starts
// the app from the splash screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using MvvmCross.Binding.Bindings.Target.Construction;
using MvvmCross.Core.Platform;
using MvvmCross.Core.ViewModels;
using MvvmCross.Core.Views;
using MvvmCross.Droid.Views;
using MvvmCross.Platform;
using MvvmCross.Platform.Core;
using MvvmCross.Platform.Droid.Platform;

namespace MvvmCross.Platform.Droid.Platform
{
    public interface IMvxAndroidCurrentTopActivity
    {
        Activity Activity { get; }
    }
}

namespace MvvmCross.Droid.Platform
{
    /// <summary>
    /// Follows the activity lifecycle to know the activity on top.
    /// </summary>
    public class MvxAndroidLifetimeMonitor : Java.Lang.Object, Application.IActivityLifecycleCallbacks, IMvxAndroidCurrentTopActivity
    {
        public Activity Activity { get; private set; }

        public void OnActivityCreated(Activity activity, Android.OS.Bundle savedInstanceState) => Activity = activity;
        public void OnActivityStarted(Activity activity) => Activity = activity;
        public void OnActivityResumed(Activity activity) => Activity = activity;
        public void OnActivityPaused(Activity activity) { }
        public void OnActivityStopped(Activity activity) { }
        public void OnActivitySaveInstanceState(Activity activity, Android.OS.Bundle outState) { }

        public void OnActivityDestroyed(Activity activity)
        {
            if (Activity == activity)
                Activity = null;
        }
    }

    public class MvxAndroidMainThreadDispatcher : MvxSingleton<IMvxMainThreadDispatcher>, IMvxMainThreadDispatcher
    {
        readonly StandIn.Looper _looper = StandIn.Device.Current.MainLooper;

        /// <summary>
        /// This stub ignores maskExceptions and catches nothing: on the main thread an action's
        /// exception reaches the caller, and from other threads it goes to the looper's Crashed
        /// event. MvvmCross's Android dispatcher instead catches and logs the exception when the
        /// flag is true.
        /// </summary>
        public bool RequestMainThreadAction(Action action, bool maskExceptions = true)
        {
            var looper = _looper;
            if (looper.IsMainThread)
                action();
            else
                looper.Post(action);
            return true;
        }
    }

    public abstract class MvxAndroidSetup : MvxSetup
    {
        protected MvxAndroidSetup(Context applicationContext) => ApplicationContext = applicationContext;

        protected Context ApplicationContext { get; }

        /// <summary>
        /// Where views and the view types that layouts name are looked for.
        /// </summary>
        protected virtual IEnumerable<Assembly> AndroidViewAssemblies =>
            new[] { GetType().Assembly, typeof(MvxAndroidSetup).Assembly, typeof(Android.Views.View).Assembly };

        protected override void InitializePlatform()
        {
            var monitor = new MvxAndroidLifetimeMonitor();
            ((Application)ApplicationContext.ApplicationContext).RegisterActivityLifecycleCallbacks(monitor);
            Mvx.RegisterSingleton<IMvxAndroidCurrentTopActivity>(monitor);
            Mvx.RegisterSingleton<IMvxMainThreadDispatcher>(new MvxAndroidMainThreadDispatcher());
            var views = new MvxAndroidViewsContainer(AndroidViewAssemblies);
            Mvx.RegisterSingleton(views);
            Mvx.RegisterSingleton<IMvxAndroidViewModelRequestTranslator>(views);
            var presenter = CreateViewPresenter();
            Mvx.RegisterSingleton<IMvxViewPresenter>(presenter);
            Mvx.RegisterSingleton(presenter);
            var registry = new MvxTargetBindingFactoryRegistry(Mvx.Resolve<IMvxApplication>().GetType().Assembly);
            FillTargetFactories(registry);
            Mvx.RegisterSingleton<IMvxTargetBindingFactoryRegistry>(registry);
        }

        protected abstract IMvxAndroidViewPresenter CreateViewPresenter();

        protected virtual void FillTargetFactories(IMvxTargetBindingFactoryRegistry registry) =>
            ((MvxTargetBindingFactoryRegistry)registry).RegisterViewTargets();
    }

    /// <summary>
    /// The one setup of the process: the app's class derived from MvxAndroidSetup, made with the
    /// application context and initialized on first need.
    /// </summary>
    public class MvxAndroidSetupSingleton
    {
        static MvxAndroidSetupSingleton _instance;
        static readonly object Lock = new object();

        readonly MvxAndroidSetup _setup;
        bool _initialized;

        static MvxAndroidSetupSingleton() => StandIn.Device.ProcessEnded += () => _instance = null;

        MvxAndroidSetupSingleton(Context applicationContext)
        {
            var setupType = applicationContext.GetType().Assembly.GetTypes()
                .Single(t => typeof(MvxAndroidSetup).IsAssignableFrom(t) && !t.IsAbstract);
            _setup = (MvxAndroidSetup)Activator.CreateInstance(setupType, applicationContext);
        }

        public static MvxAndroidSetupSingleton EnsureSingletonAvailable(Context applicationContext)
        {
            lock (Lock)
                return _instance ??= new MvxAndroidSetupSingleton(applicationContext.ApplicationContext);
        }

        public void EnsureInitialized()
        {
            lock (Lock)
            {
                if (_initialized)
                    return;
                _setup.Initialize();
                _initialized = true;
            }
        }
    }
}

namespace MvvmCross.Droid.Support.V7.AppCompat
{
    public abstract class MvxAppCompatSetup : MvvmCross.Droid.Platform.MvxAndroidSetup
    {
        protected MvxAppCompatSetup(Context applicationContext) : base(applicationContext)
        {
        }
    }
}
