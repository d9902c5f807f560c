// Plain stand-in for the Android support library's widgets and preferences
// (Android.Support.V4.Widget, Android.Support.V7.Widget, Android.Support.Design.Widget,
// Android.Support.V7.Preferences): they keep their values and a run can use them as a user would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using StandIn;

namespace Android.Support.V4.Widget
{
    public class DrawerLayout : ViewGroup
    {
        public const int LockModeUnlocked = 0;
        public const int LockModeLockedClosed = 1;

        public interface IDrawerListener
        {
        }

        public DrawerLayout(Context context, IAttributeSet attrs = null) : base(context, attrs) { }

        public bool IsOpen { get; private set; }
        public int LockMode { get; private set; }

        /// <summary>
        /// The listener is dropped, so no drawer callback ever runs here. Android reports slides,
        /// opens, closes and state changes to it.
        /// </summary>
        public void AddDrawerListener(IDrawerListener listener) { }
        /// <summary>
        /// The gravity is ignored and one flag stands for every drawer, where Android asks about
        /// the drawer at that edge.
        /// </summary>
        public bool IsDrawerOpen(int gravity) => IsOpen;
        public void CloseDrawers() => IsOpen = false;
        /// <summary>
        /// Here the locked-closed mode also stops OpenDrawer from opening the drawer. Android
        /// blocks only the user, and the app can still open a locked-closed drawer in code.
        /// </summary>
        public void SetDrawerLockMode(int lockMode) => LockMode = lockMode;

        /// <summary>
        /// A locked drawer stays closed.
        /// </summary>
        public void OpenDrawer(int gravity) => IsOpen = LockMode != LockModeLockedClosed;
    }
}

namespace Android.Support.V7.Widget
{
    public class Toolbar : ViewGroup
    {
        public class MenuItemClickEventArgs : EventArgs
        {
            public IMenuItem Item { get; set; }
            public bool Handled { get; set; }
        }

        public Toolbar(Context context, IAttributeSet attrs = null) : base(context, attrs) { }

        public string Title { get; set; }
        /// <summary>
        /// Stays null until InflateMenu, unlike Android, whose Toolbar makes an empty menu when it
        /// is first asked for one.
        /// </summary>
        public IMenu Menu { get; private set; }

        public event EventHandler<MenuItemClickEventArgs> MenuItemClick;

        public void InflateMenu(int resId)
        {
            Menu ??= new Views.Menu();
            new MenuInflater(Context).Inflate(resId, Menu);
        }

        /// <summary>
        /// The user picks an item of this toolbar's own menu.
        /// </summary>
        public bool ClickMenuItem(int itemId)
        {
            var args = new MenuItemClickEventArgs { Item = Menu.FindItem(itemId) };
            MenuItemClick?.Invoke(this, args);
            return args.Handled;
        }
    }

    public class DividerItemDecoration : RecyclerView.ItemDecoration
    {
        public const int Vertical = 1;

        public DividerItemDecoration(Context context, int orientation) { }
    }

    public class LinearLayoutManager : RecyclerView.LayoutManager
    {
        public LinearLayoutManager(Context context) { }
    }

    /// <summary>
    /// Shows one child view per item of its adapter, made again whenever the adapter says its data
    /// changed.
    /// </summary>
    public class RecyclerView : ViewGroup
    {
        public abstract class ItemDecoration : Java.Lang.Object
        {
        }

        public abstract class LayoutManager : Java.Lang.Object
        {
            /// <summary>
            /// Does nothing here, where Android's layout managers scroll to the item.
            /// </summary>
            public virtual void ScrollToPosition(int position) { }
        }

        public abstract class ViewHolder : Java.Lang.Object
        {
            protected ViewHolder(View itemView) => ItemView = itemView;

            public View ItemView { get; }
        }

        public abstract class Adapter : Java.Lang.Object
        {
            protected Adapter()
            {
            }

            protected Adapter(IntPtr javaReference, Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
            {
            }

            internal RecyclerView Owner { get; set; }

            public abstract int ItemCount { get; }
            public virtual int GetItemViewType(int position) => 0;
            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);
            public abstract void OnBindViewHolder(ViewHolder holder, int position);

            /// <summary>
            /// Rebuilds at once, where Android defers the new layout to its next layout pass.
            /// </summary>
            public void NotifyDataSetChanged() => Owner?.Rebuild();
        }

        LayoutManager _layoutManager;
        Adapter _adapter;

        public RecyclerView(Context context, IAttributeSet attrs = null) : base(context, attrs) { }

        public Adapter GetAdapter() => _adapter;

        public void SetAdapter(Adapter adapter)
        {
            if (_adapter != null)
                _adapter.Owner = null;
            _adapter = adapter;
            if (adapter != null)
                adapter.Owner = this;
            Rebuild();
        }

        public LayoutManager GetLayoutManager() => _layoutManager;
        public void SetLayoutManager(LayoutManager layout) => _layoutManager = layout;
        /// <summary>
        /// Decorations are dropped, so nothing is drawn between items.
        /// </summary>
        public void AddItemDecoration(ItemDecoration decor) { }

        internal void Rebuild()
        {
            // Unlike Android, no holder is recycled and every item gets a view, not only those on
            // screen. Three items give three fresh holders, each bound once, on every rebuild.
            RemoveAllViews();
            if (_adapter == null)
                return;
            for (var position = 0; position < _adapter.ItemCount; position++)
            {
                var holder = _adapter.OnCreateViewHolder(this, _adapter.GetItemViewType(position));
                _adapter.OnBindViewHolder(holder, position);
                AddView(holder.ItemView);
            }
        }
    }
}

namespace Android.Support.V7.Widget.Helper
{
    public class ItemTouchHelper : Java.Lang.Object
    {
    }
}

namespace Android.Support.Design.Widget
{
    public class CoordinatorLayout : ViewGroup
    {
        public CoordinatorLayout(Context context, IAttributeSet attrs = null) : base(context, attrs) { }
    }

    public class AppBarLayout : LinearLayout
    {
        public AppBarLayout(Context context, IAttributeSet attrs = null) : base(context, attrs) { }
    }

    public class CollapsingToolbarLayout : FrameLayout
    {
        public CollapsingToolbarLayout(Context context, IAttributeSet attrs = null) : base(context, attrs) { }

        public string Title { get; set; }
    }

    public class FloatingActionButton : ImageView
    {
        public FloatingActionButton(Context context, IAttributeSet attrs = null) : base(context, attrs) { }
    }

    /// <summary>
    /// The drawer's navigation menu, inflated from the layout's app:menu.
    /// </summary>
    public class NavigationView : FrameLayout
    {
        public class NavigationItemSelectedEventArgs : EventArgs
        {
            public IMenuItem MenuItem { get; set; }
            public bool Handled { get; set; }
        }

        public NavigationView(Context context, IAttributeSet attrs = null) : base(context, attrs)
        {
            if (attrs?.GetAttributeValue(AppResources.AutoNs.NamespaceName, "menu") is string menu)
                new MenuInflater(context).Inflate(Device.Current.AppResources.IdOf(menu), Menu);
        }

        public IMenu Menu { get; } = new Views.Menu();

        public event EventHandler<NavigationItemSelectedEventArgs> NavigationItemSelected;

        public void SetCheckedItem(int id) => Menu.FindItem(id)?.SetChecked(true);

        /// <summary>
        /// The user taps an item of the drawer.
        /// </summary>
        public void SelectItem(int id) =>
            NavigationItemSelected?.Invoke(this, new NavigationItemSelectedEventArgs { MenuItem = Menu.FindItem(id) });
    }

    public class BottomSheetBehavior : Java.Lang.Object
    {
        public const int StateDragging = 1;
        public const int StateSettling = 2;
        public const int StateExpanded = 3;
        public const int StateCollapsed = 4;
        public const int StateHidden = 5;

        static readonly ConditionalWeakTable<Java.Lang.Object, BottomSheetBehavior> Behaviors = new ConditionalWeakTable<Java.Lang.Object, BottomSheetBehavior>();

        public abstract class BottomSheetCallback : Java.Lang.Object
        {
            protected BottomSheetCallback()
            {
            }

            protected BottomSheetCallback(IntPtr javaReference, Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
            {
            }

            public abstract void OnSlide(View bottomSheet, float slideOffset);
            public abstract void OnStateChanged(View bottomSheet, int newState);
        }

        /// <summary>
        /// Makes a behavior for any object on first use and returns that same one afterwards.
        /// Android's From throws unless the view's layout parameters carry a BottomSheetBehavior.
        /// </summary>
        public static BottomSheetBehavior From(Java.Lang.Object view) => Behaviors.GetValue(view, _ => new BottomSheetBehavior());

        public int PeekHeight { get; set; }
        public int State { get; set; } = StateCollapsed;
        /// <summary>
        /// The callback is dropped, so setting State neither moves a sheet nor reports a change.
        /// </summary>
        public void SetBottomSheetCallback(BottomSheetCallback callback) { }
    }

    public class Snackbar
    {
        public const int LengthShort = -1;

        readonly string _text;

        Snackbar(string text) => _text = text;

        /// <summary>
        /// The view and duration are ignored, and the text only goes to the device's ShowSnackbar.
        /// </summary>
        public static Snackbar Make(View view, string text, int duration) => new Snackbar(text);

        public void Show() => Device.Current.ShowSnackbar(_text);
    }
}

namespace Android.Support.V7.Preferences
{
    using View = Android.Views.View;
    public class Preference : Java.Lang.Object
    {
        public class PreferenceClickEventArgs : EventArgs
        {
            public Preference Preference { get; set; }
            public bool Handled { get; set; }
        }

        public class PreferenceChangeEventArgs : EventArgs
        {
            public Preference Preference { get; set; }
            public object NewValue { get; set; }
            public bool Handled { get; set; } = true;
        }

        public Context Context { get; internal set; }
        public string Key { get; internal set; }
        public string Title { get; internal set; }
        public bool Visible { get; set; } = true;

        public event EventHandler<PreferenceClickEventArgs> PreferenceClick;
        public event EventHandler<PreferenceChangeEventArgs> PreferenceChange;

        /// <summary>
        /// The user taps the preference.
        /// </summary>
        public void Click() => PreferenceClick?.Invoke(this, new PreferenceClickEventArgs { Preference = this });

        /// <summary>
        /// The user enters or picks a new value: the change listener may refuse it, else it is
        /// kept.
        /// </summary>
        public void ChangeTo(string newValue)
        {
            var args = new PreferenceChangeEventArgs { Preference = this, NewValue = newValue };
            PreferenceChange?.Invoke(this, args);
            if (args.Handled)
                Apply(newValue);
        }

        /// <summary>
        /// Runs only after the change listener accepts the value. It stores the value in the
        /// preference alone, where Android also writes it to the shared preferences.
        /// </summary>
        internal virtual void Apply(string value)
        {
        }
    }

    public class PreferenceGroup : Preference
    {
        /// <summary>
        /// Never filled here, because AddPreferencesFromResource puts every preference, categories
        /// included, in the fragment's flat list.
        /// </summary>
        internal readonly List<Preference> Children = new List<Preference>();
    }

    public class PreferenceCategory : PreferenceGroup
    {
    }

    public class EditTextPreference : Preference
    {
        public string Text { get; set; }
        internal override void Apply(string value) => Text = value;
    }

    public class ListPreference : Preference
    {
        public string Value { get; set; }
        public string[] Entries { get; internal set; }
        public string[] EntryValues { get; internal set; }
        internal override void Apply(string value) => Value = value;
    }

    /// <summary>
    /// Preferences from the app's XML resource, found by key.
    /// </summary>
    public abstract class PreferenceFragmentCompat : V4.App.Fragment
    {
        readonly List<Preference> _preferences = new List<Preference>();

        public abstract void OnCreatePreferences(Bundle savedInstanceState, string rootKey);

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            OnCreatePreferences(savedInstanceState, null);
        }

        /// <summary>
        /// Gives an empty frame, where Android shows the preferences as a list.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) =>
            new FrameLayout(inflater.Context);

        public IReadOnlyList<Preference> Preferences => _preferences;

        public Preference FindPreference(string key) => _preferences.FirstOrDefault(p => p.Key == key);

        public void AddPreferencesFromResource(int preferencesResId)
        {
            var ns = AppResources.AndroidNs;
            var resources = Device.Current.AppResources;
            foreach (var element in resources.Load("xml", preferencesResId).Descendants())
            {
                var preference = element.Name.LocalName switch
                {
                    "EditTextPreference" => new EditTextPreference(),
                    "ListPreference" => new ListPreference
                    {
                        Entries = resources.Array(element.Attribute(ns + "entries").Value),
                        EntryValues = resources.Array(element.Attribute(ns + "entryValues").Value),
                    },
                    "PreferenceCategory" => new PreferenceCategory(),
                    _ => new Preference(),
                };
                // No saved or default value is read, so Text and Value start null, where Android
                // loads the persisted value.
                preference.Context = Activity;
                preference.Key = element.Attribute(ns + "key")?.Value;
                preference.Title = resources.Text(element.Attribute(ns + "title")?.Value);
                _preferences.Add(preference);
            }
        }
    }
}
