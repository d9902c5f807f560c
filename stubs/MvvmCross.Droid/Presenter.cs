// Working replacement for MvvmCross 5's Android views container, request translator, presentation
// attributes and AppCompat view presenter, written from this app's callers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Support.V4.App;
using Android.Support.V7.App;
using MvvmCross.Core.Platform;
using MvvmCross.Core.ViewModels;
using MvvmCross.Core.Views;
using MvvmCross.Droid.Views.Attributes;
using MvvmCross.Platform;
using MvvmCross.Platform.Droid.Platform;
using MvvmCross.Platform.Logging;

namespace MvvmCross.Droid.Views.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MvxActivityPresentationAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class MvxFragmentPresentationAttribute : Attribute
    {
        public MvxFragmentPresentationAttribute(Type activityHostViewModelType = null, int fragmentContentId = 0, bool addToBackStack = false)
        {
            ActivityHostViewModelType = activityHostViewModelType;
            FragmentContentId = fragmentContentId;
            AddToBackStack = addToBackStack;
        }

        public Type ActivityHostViewModelType { get; }
        public int FragmentContentId { get; }
        public bool AddToBackStack { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class MvxDialogFragmentPresentationAttribute : Attribute
    {
    }
}

namespace MvvmCross.Droid.Views
{
    public interface IMvxAndroidViewPresenter : IMvxViewPresenter
    {
    }

    public interface IMvxAndroidViewModelRequestTranslator
    {
        Intent GetIntentFor(MvxViewModelRequest request);
    }

    /// <summary>
    /// Implemented by the app's activities, fragments and dialogs: the view model they show.
    /// </summary>
    public interface IMvxView
    {
        object DataContext { get; set; }
    }

    /// <summary>
    /// Finds the view of each view model among the view assemblies' types, and turns requests into
    /// intents.
    /// </summary>
    public class MvxAndroidViewsContainer : IMvxAndroidViewModelRequestTranslator
    {
        public const string LaunchDataExtra = "MvxLaunchData";
        public const string InstanceExtra = "MvxSubViewModelKey";

        static readonly ConcurrentDictionary<string, IMvxViewModel> Instances = new ConcurrentDictionary<string, IMvxViewModel>();
        readonly Dictionary<Type, Type> _views = new Dictionary<Type, Type>();

        public MvxAndroidViewsContainer(IEnumerable<Assembly> viewAssemblies)
        {
            _viewAssemblies = viewAssemblies.ToArray();
            foreach (var type in viewAssemblies.SelectMany(a => a.GetTypes()).Where(t => !t.IsAbstract && typeof(IMvxView).IsAssignableFrom(t)))
            {
                var viewModelType = ViewModelTypeOf(type);
                if (viewModelType != null && !_views.ContainsKey(viewModelType))
                    _views[viewModelType] = type;
            }
        }

        readonly Assembly[] _viewAssemblies;

        /// <summary>
        /// A view type that a layout names without its namespace, such as MvxRecyclerView.
        /// </summary>
        public Type FindViewType(string name) =>
            _viewAssemblies.SelectMany(a => a.GetTypes())
                .FirstOrDefault(t => t.Name == name && typeof(Android.Views.View).IsAssignableFrom(t));

        public static Type ViewModelTypeOf(Type viewType)
        {
            for (var type = viewType; type != null; type = type.BaseType)
                if (type.IsGenericType && type.GetGenericArguments().Length == 1 && typeof(IMvxViewModel).IsAssignableFrom(type.GetGenericArguments()[0]))
                    return type.GetGenericArguments()[0];
            return null;
        }

        public Type GetViewType(Type viewModelType) =>
            _views.TryGetValue(viewModelType, out var view) ? view : throw new KeyNotFoundException("No view for " + viewModelType.Name);

        public Intent GetIntentFor(MvxViewModelRequest request)
        {
            var intent = new Intent(Application.Context, GetViewType(request.ViewModelType));
            if (request is MvxViewModelInstanceRequest instance)
            {
                var key = Guid.NewGuid().ToString("N");
                Instances[key] = instance.ViewModelInstance;
                intent.PutExtra(InstanceExtra, key);
            }
            else
            {
                var plain = new MvxViewModelRequest(request.ViewModelType) { ParameterValues = request.ParameterValues };
                intent.PutExtra(LaunchDataExtra, Mvx.Resolve<IMvxNavigationSerializer>().Serializer.SerializeObject(plain));
            }
            return intent.AddFlags(ActivityFlags.NewTask);
        }

        /// <summary>
        /// The view model for an activity that Android started: the instance the presenter
        /// handed on, or one made from the launch request, or from a default request.
        /// </summary>
        public static IMvxViewModel LoadViewModel(Intent intent, Type viewModelType)
        {
            var key = intent?.GetStringExtra(InstanceExtra);
            if (key != null && Instances.TryRemove(key, out var viewModel))
                return viewModel;
            var launchData = intent?.GetStringExtra(LaunchDataExtra);
            var request = launchData != null
                ? Mvx.Resolve<IMvxNavigationSerializer>().Serializer.DeserializeObject<MvxViewModelRequest>(launchData)
                : new MvxViewModelRequest(viewModelType);
            return MvxViewModelLoader.LoadViewModel(request);
        }
    }

    /// <summary>
    /// Shows a view model as its view's presentation attribute says, through the device.
    /// </summary>
    public class MvxAndroidViewPresenter : IMvxAndroidViewPresenter
    {
        /// <summary>
        /// The assemblies are ignored here, and views are found through the registered
        /// MvxAndroidViewsContainer, whereas MvvmCross's presenter scans these assemblies for the
        /// views' presentation attributes.
        /// </summary>
        public MvxAndroidViewPresenter(IEnumerable<Assembly> androidViewAssemblies)
        {
        }

        static MvxAndroidViewsContainer Views => Mvx.Resolve<MvxAndroidViewsContainer>();

        public void Show(MvxViewModelRequest request) => StandIn.Device.Current.MainLooper.Post(() =>
        {
            // Only instance requests are accepted here: a plain MvxViewModelRequest fails this
            // cast inside the posted action, whereas MvvmCross's presenter also shows plain
            // requests.
            var instance = (MvxViewModelInstanceRequest)request;
            var viewType = Views.GetViewType(request.ViewModelType);
            var top = Mvx.Resolve<IMvxAndroidCurrentTopActivity>().Activity;
            if (viewType.GetCustomAttribute<MvxFragmentPresentationAttribute>() is MvxFragmentPresentationAttribute fragmentPresentation)
            {
                var host = StandIn.Device.Current.Activities.LastOrDefault(a => a is IMvxView view && view.DataContext?.GetType() == fragmentPresentation.ActivityHostViewModelType) as FragmentActivity;
                // With no host activity showing, the fragment is only logged and dropped here,
                // whereas MvvmCross first starts the host view model's activity and then shows the
                // fragment in it.
                if (host == null)
                {
                    Mvx.Resolve<IMvxLogProvider>().GetLogFor("MvxAndroidViewPresenter").Error("No host for {0}", viewType.Name);
                    return;
                }
                var fragment = (Fragment)Activator.CreateInstance(viewType);
                ((IMvxView)fragment).DataContext = instance.ViewModelInstance;
                var tag = request.ViewModelType.Name;
                var transaction = host.SupportFragmentManager.BeginTransaction().Replace(fragmentPresentation.FragmentContentId, fragment, tag);
                if (fragmentPresentation.AddToBackStack)
                    transaction.AddToBackStack(tag);
                transaction.Commit();
            }
            else if (viewType.GetCustomAttribute<MvxDialogFragmentPresentationAttribute>() != null)
            {
                var dialog = (DialogFragment)Activator.CreateInstance(viewType);
                ((IMvxView)dialog).DataContext = instance.ViewModelInstance;
                dialog.Show(((FragmentActivity)top).SupportFragmentManager, request.ViewModelType.Name);
            }
            else
            {
                (top ?? (Context)Application.Context).StartActivity(Views.GetIntentFor(request));
            }
        });

        /// <summary>
        /// Closes whatever shows the view model: a fragment goes off the back stack, a dialog is
        /// dismissed, an activity finishes.
        /// </summary>
        public bool Close(IMvxViewModel viewModel)
        {
            StandIn.Device.Current.MainLooper.Post(() =>
            {
                foreach (var activity in StandIn.Device.Current.Activities.Reverse())
                {
                    if (activity is IMvxView view && view.DataContext == viewModel)
                    {
                        activity.Finish();
                        return;
                    }
                    if (activity is not FragmentActivity host)
                        continue;
                    var fragment = host.SupportFragmentManager.Fragments.LastOrDefault(f => f is IMvxView v && v.DataContext == viewModel);
                    if (fragment is DialogFragment dialog)
                        dialog.Dismiss();
                    else if (fragment != null && !host.SupportFragmentManager.PopBackStackImmediate(fragment.Tag, FragmentManager.PopBackStackInclusive))
                        host.SupportFragmentManager.BeginTransaction().Remove(fragment).Commit();
                    if (fragment != null)
                        return;
                }
            });
            return true;
        }
    }
}

namespace MvvmCross.Droid.Support.V7.AppCompat
{
    public class MvxAppCompatViewPresenter : MvvmCross.Droid.Views.MvxAndroidViewPresenter
    {
        public MvxAppCompatViewPresenter(IEnumerable<Assembly> androidViewAssemblies) : base(androidViewAssemblies)
        {
        }
    }
}
