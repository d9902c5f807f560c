// Working replacement for MvvmCross 5's Android views, written from this app's callers:
// activities, fragments, dialog fragments and preference fragments that hold a view model and a
// binding context, the splash screen that starts the app, and the RecyclerView with its adapter.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using MvvmCross.Binding.BindingContext;
using MvvmCross.Binding.Droid.BindingContext;
using MvvmCross.Core.ViewModels;
using MvvmCross.Droid.Platform;
using MvvmCross.Droid.Views;
using MvvmCross.Droid.Support.V4;

namespace MvvmCross.Droid.Views
{
    public static class MvxViewExtensions
    {
        internal const string ViewModelState = "mvx:viewmodel";

        internal static void EnsureSetupInitialized(this Context context) =>
            MvxAndroidSetupSingleton.EnsureSingletonAvailable(context.ApplicationContext).EnsureInitialized();

        /// <summary>
        /// A view made again by Android gets back the view model that it saved.
        /// </summary>
        internal static IMvxViewModel Restored(Bundle state) => state?.Get(ViewModelState) as IMvxViewModel;
    }
}

namespace MvvmCross.Droid.Support.V7.AppCompat
{
    public abstract class MvxAppCompatActivity : Android.Support.V7.App.AppCompatActivity, IMvxView, IMvxBindingContextOwner, IMvxLayoutInflaterHolder
    {
        public IMvxBindingContext BindingContext { get; set; }

        public object DataContext
        {
            get => BindingContext?.DataContext;
            set => BindingContext.DataContext = value;
        }

        public IMvxViewModel ViewModel
        {
            get => DataContext as IMvxViewModel;
            set => DataContext = value;
        }

        protected abstract Type ViewModelType { get; }

        /// <summary>
        /// The setup runs first, then the view model is made or given back, before the
        /// activity's own OnCreate goes on.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            this.EnsureSetupInitialized();
            BindingContext = new MvxAndroidBindingContext(this, this);
            DataContext = MvxViewExtensions.Restored(bundle) ?? MvxAndroidViewsContainer.LoadViewModel(Intent, ViewModelType);
            base.OnCreate(bundle);
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            outState.Put(MvxViewExtensions.ViewModelState, ViewModel);
        }

        /// <summary>
        /// A finishing activity ends its view model; one made again from its state keeps it.
        /// </summary>
        protected override void OnDestroy()
        {
            BindingContext?.ClearAllBindings();
            base.OnDestroy();
            if (IsFinishing)
                ViewModel?.ViewDestroy();
        }

        public override void SetContentView(int layoutResId) =>
            SetContentView(((IMvxAndroidBindingContext)BindingContext).BindingInflate(layoutResId, null, false));
    }

    public abstract class MvxAppCompatActivity<TViewModel> : MvxAppCompatActivity where TViewModel : class, IMvxViewModel
    {
        public new TViewModel ViewModel
        {
            get => (TViewModel)base.ViewModel;
            set => base.ViewModel = value;
        }

        protected override Type ViewModelType => typeof(TViewModel);
    }

    /// <summary>
    /// Shows its layout while the setup runs, then starts the app.
    /// </summary>
    public abstract class MvxSplashScreenAppCompatActivity : Android.Support.V7.App.AppCompatActivity
    {
        readonly int _resourceId;

        protected MvxSplashScreenAppCompatActivity(int resourceId) => _resourceId = resourceId;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(_resourceId);
            // Runs the whole setup on the UI thread before OnCreate returns, so the layout is not
            // drawn until the setup ends; MvvmCross's splash screen runs the setup off the UI
            // thread and shows the first view model once it completes.
            this.EnsureSetupInitialized();
            StandIn.Device.Current.MainLooper.Post(() => MvvmCross.Platform.Mvx.Resolve<IMvxAppStart>().Start());
        }
    }

    public class MvxAppCompatDialogFragment<TViewModel> : Android.Support.V7.App.AppCompatDialogFragment, IMvxView, MvvmCross.Droid.Support.V4.IMvxFragmentView
        where TViewModel : class, IMvxViewModel
    {
        public MvxAppCompatDialogFragment() => BindingContext = new MvxAndroidBindingContext(null, this);

        protected MvxAppCompatDialogFragment(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) =>
            BindingContext = new MvxAndroidBindingContext(null, this);

        public IMvxBindingContext BindingContext { get; set; }
        public LayoutInflater LayoutInflater => Activity.LayoutInflater;

        public object DataContext
        {
            get => BindingContext.DataContext;
            set => BindingContext.DataContext = value;
        }

        public TViewModel ViewModel
        {
            get => DataContext as TViewModel;
            set => DataContext = value;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            DataContext ??= MvxViewExtensions.Restored(savedInstanceState);
        }

        /// <summary>
        /// Base is not called here, so the dialog's own state is not saved with the fragment, as
        /// Android's DialogFragment does in OnSaveInstanceState; only the data context goes into
        /// the bundle.
        /// </summary>
        public override void OnSaveInstanceState(Bundle outState) => outState.Put(MvxViewExtensions.ViewModelState, DataContext);

        public override void OnDestroyView()
        {
            BindingContext.ClearAllBindings();
            base.OnDestroyView();
        }
    }
}

namespace MvvmCross.Droid.Support.V7.AppCompat.Widget
{
    /// <summary>
    /// A spinner whose items and selected item bind to the view model; the user picks with
    /// SelectItem.
    /// </summary>
    public class MvxAppCompatSpinner : Android.Widget.Spinner
    {
        object _selectedItem;

        public MvxAppCompatSpinner(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>
        /// The items are only stored in this stub; no adapter gets them, so the spinner shows
        /// nothing, whereas MvvmCross's spinner hands ItemsSource to its adapter for display.
        /// </summary>
        public IEnumerable ItemsSource { get; set; }

        public object SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (Equals(_selectedItem, value))
                    return;
                _selectedItem = value;
                ItemSelected?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler ItemSelected;

        public void SelectItem(int position) => SelectedItem = ItemsSource.Cast<object>().ElementAt(position);
    }
}

namespace MvvmCross.Droid.Support.V4
{
    /// <summary>
    /// A fragment or dialog fragment that shows a view model.
    /// </summary>
    public interface IMvxFragmentView : IMvxBindingContextOwner, IMvxLayoutInflaterHolder
    {
    }

    public static class MvxFragmentExtensions
    {
        public static void EnsureBindingContextIsSet(this IMvxFragmentView fragment) =>
            fragment.BindingContext ??= new MvxAndroidBindingContext(null, fragment);

        /// <summary>
        /// A fragment that Android made again gets back its saved view model; one made without a
        /// view model gets a new one.
        /// </summary>
        internal static void EnsureViewModel(this IMvxFragmentView fragment, Bundle savedInstanceState, Type viewModelType) =>
            fragment.BindingContext.DataContext ??= MvxViewExtensions.Restored(savedInstanceState)
                                                   ?? MvxViewModelLoader.LoadViewModel(new MvxViewModelRequest(viewModelType));

        public static View BindingInflate(this IMvxFragmentView fragment, int resourceId, ViewGroup viewGroup, bool attachToRoot = true)
        {
            fragment.EnsureBindingContextIsSet();
            return ((IMvxAndroidBindingContext)fragment.BindingContext).BindingInflate(resourceId, viewGroup, attachToRoot);
        }
    }

    public class MvxFragment<TViewModel> : Android.Support.V4.App.Fragment, IMvxView, IMvxFragmentView
        where TViewModel : class, IMvxViewModel
    {
        public MvxFragment() => BindingContext = new MvxAndroidBindingContext(null, this);

        public IMvxBindingContext BindingContext { get; set; }
        public LayoutInflater LayoutInflater => Activity.LayoutInflater;

        public object DataContext
        {
            get => BindingContext.DataContext;
            set => BindingContext.DataContext = value;
        }

        public TViewModel ViewModel
        {
            get => DataContext as TViewModel;
            set => DataContext = value;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            this.EnsureViewModel(savedInstanceState, typeof(TViewModel));
        }

        public override void OnSaveInstanceState(Bundle outState) => outState.Put(MvxViewExtensions.ViewModelState, DataContext);

        public override void OnDestroyView()
        {
            BindingContext.ClearAllBindings();
            base.OnDestroyView();
        }

        /// <summary>
        /// A fragment that is removed, or whose activity finishes, ends its view model.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();
            if (IsRemoving || Activity.IsFinishing)
                ViewModel?.ViewDestroy();
        }
    }
}

namespace MvvmCross.Droid.Support.V7.Preference
{
    using MvvmCross.Binding.Bindings.Target.Construction;
    using Android.Support.V7.Preferences;

    public abstract class MvxPreferenceFragmentCompat<TViewModel> : PreferenceFragmentCompat, IMvxView, IMvxFragmentView
        where TViewModel : class, IMvxViewModel
    {
        protected MvxPreferenceFragmentCompat() => BindingContext = new MvxAndroidBindingContext(null, this);

        public IMvxBindingContext BindingContext { get; set; }
        public LayoutInflater LayoutInflater => Activity.LayoutInflater;

        public object DataContext
        {
            get => BindingContext.DataContext;
            set => BindingContext.DataContext = value;
        }

        public TViewModel ViewModel
        {
            get => DataContext as TViewModel;
            set => DataContext = value;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            this.EnsureViewModel(savedInstanceState, typeof(TViewModel));
            base.OnCreate(savedInstanceState);
        }

        public override void OnSaveInstanceState(Bundle outState) => outState.Put(MvxViewExtensions.ViewModelState, DataContext);

        public override void OnDestroyView()
        {
            BindingContext.ClearAllBindings();
            base.OnDestroyView();
        }
    }

    public static class MvxPreferenceSetupHelper
    {
        /// <summary>
        /// A value the user enters or picks in a preference goes back to the view model.
        /// </summary>
        public static void FillTargetFactories(IMvxTargetBindingFactoryRegistry registry)
        {
            registry.RegisterTwoWay(typeof(EditTextPreference), "Text", nameof(Android.Support.V7.Preferences.Preference.PreferenceChange),
                e => ((Android.Support.V7.Preferences.Preference.PreferenceChangeEventArgs)e).NewValue);
            registry.RegisterTwoWay(typeof(ListPreference), "Value", nameof(Android.Support.V7.Preferences.Preference.PreferenceChange),
                e => ((Android.Support.V7.Preferences.Preference.PreferenceChangeEventArgs)e).NewValue);
        }
    }
}

namespace MvvmCross.Droid.Support.V7.RecyclerView
{
    using Android.Support.V7.Widget;

    public class MvxRecyclerViewHolder : RecyclerView.ViewHolder, IMvxBindingContextOwner
    {
        public MvxRecyclerViewHolder(View itemView, IMvxAndroidBindingContext context) : base(itemView)
        {
            BindingContext = context;
            itemView.Click += (sender, args) => Execute(Click);
            itemView.LongClick += (sender, args) => Execute(LongClick);
        }

        public IMvxBindingContext BindingContext { get; set; }
        public ICommand Click { get; set; }
        public ICommand LongClick { get; set; }

        public object DataContext
        {
            get => BindingContext.DataContext;
            set => BindingContext.DataContext = value;
        }

        void Execute(ICommand command)
        {
            if (command?.CanExecute(DataContext) == true)
                command.Execute(DataContext);
        }
    }

    /// <summary>
    /// One row per item of ItemsSource, each inflated from the item template with the item as its
    /// data context; a change of the collection makes the rows again.
    /// </summary>
    public class MvxRecyclerAdapter : RecyclerView.Adapter
    {
        IEnumerable _itemsSource;

        public MvxRecyclerAdapter(IMvxAndroidBindingContext bindingContext) => BindingContext = bindingContext;

        public MvxRecyclerAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public IMvxAndroidBindingContext BindingContext { get; }
        public int ItemTemplateId { get; set; }
        public ICommand ItemClick { get; set; }
        public ICommand ItemLongClick { get; set; }

        public IEnumerable ItemsSource
        {
            get => _itemsSource;
            set
            {
                if (_itemsSource is INotifyCollectionChanged old)
                    old.CollectionChanged -= OnItemsSourceCollectionChanged;
                _itemsSource = value;
                if (value is INotifyCollectionChanged changing)
                    changing.CollectionChanged += OnItemsSourceCollectionChanged;
                NotifyDataSetChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        void OnItemsSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => NotifyDataSetChanged(e);

        /// <summary>
        /// Every change, whatever its action, redraws all rows in this stub; MvvmCross's adapter
        /// turns Add, Remove, Move and Replace into the matching item-range notifications.
        /// </summary>
        public virtual void NotifyDataSetChanged(NotifyCollectionChangedEventArgs e) => NotifyDataSetChanged();

        public override int ItemCount => _itemsSource?.Cast<object>().Count() ?? 0;

        public object GetItem(int position) => _itemsSource.Cast<object>().ElementAt(position);

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var itemBindingContext = new MvxAndroidBindingContext(parent.Context, BindingContext.LayoutInflaterHolder);
            return new MvxRecyclerViewHolder(InflateViewForHolder(parent, viewType, itemBindingContext), itemBindingContext)
            {
                Click = ItemClick,
                LongClick = ItemLongClick,
            };
        }

        protected virtual View InflateViewForHolder(ViewGroup parent, int viewType, IMvxAndroidBindingContext bindingContext) =>
            bindingContext.BindingInflate(ItemTemplateId, parent, false);

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position) =>
            ((MvxRecyclerViewHolder)holder).DataContext = GetItem(position);
    }

    public class MvxRecyclerView : RecyclerView
    {
        public MvxRecyclerView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            var adapter = new MvxRecyclerAdapter(MvxAndroidBindingContext.Current);
            if (attrs?.GetAttributeValue(StandIn.AppResources.AutoNs.NamespaceName, "MvxItemTemplate") is string template)
                adapter.ItemTemplateId = StandIn.Device.Current.AppResources.IdOf(template);
            SetAdapter(adapter);
        }

        /// <summary>
        /// A new adapter takes over the items, template and commands of the one before.
        /// </summary>
        public new MvxRecyclerAdapter Adapter
        {
            get => (MvxRecyclerAdapter)GetAdapter();
            set
            {
                var old = Adapter;
                if (old != null && value != null)
                {
                    value.ItemTemplateId = old.ItemTemplateId;
                    value.ItemClick = old.ItemClick;
                    value.ItemLongClick = old.ItemLongClick;
                    value.ItemsSource = old.ItemsSource;
                    old.ItemsSource = null;
                }
                SetAdapter(value);
            }
        }

        public IEnumerable ItemsSource
        {
            get => Adapter.ItemsSource;
            set => Adapter.ItemsSource = value;
        }

        public ICommand ItemClick
        {
            get => Adapter.ItemClick;
            set => Adapter.ItemClick = value;
        }

        public ICommand ItemLongClick
        {
            get => Adapter.ItemLongClick;
            set => Adapter.ItemLongClick = value;
        }
    }
}
