// Plain stand-in for the Android support library's activities and fragments
// (Android.Support.V4.App, Android.Support.V7.App): fragment transactions, the back stack, the
// fragment lifecycle in its host's order, dialog fragments and alert dialogs.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using StandIn;

namespace Android.Support.V4.App
{
    using View = Android.Views.View;
    public class FragmentActivity : Activity
    {
        FragmentManager _fragments;

        public FragmentManager SupportFragmentManager => _fragments ??= new FragmentManager(this, null);

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SupportFragmentManager.Restore(savedInstanceState);
        }

        protected override void OnStart()
        {
            base.OnStart();
            SupportFragmentManager.MoveAllTo(Fragment.Started);
        }

        protected override void OnResume()
        {
            base.OnResume();
            SupportFragmentManager.MoveAllTo(Fragment.Resumed);
        }

        protected override void OnPause()
        {
            SupportFragmentManager.MoveAllTo(Fragment.Started);
            base.OnPause();
        }

        protected override void OnStop()
        {
            SupportFragmentManager.MoveAllTo(Fragment.ViewCreated);
            base.OnStop();
        }

        protected override void OnDestroy()
        {
            SupportFragmentManager.MoveAllTo(Fragment.Initializing);
            base.OnDestroy();
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            SupportFragmentManager.Save(outState);
        }

        public override void OnBackPressed()
        {
            if (!SupportFragmentManager.PopBackStackImmediate())
                base.OnBackPressed();
        }
    }

    public class Fragment : Java.Lang.Object
    {
        internal const int Initializing = 0, Created = 1, ViewCreated = 2, Started = 3, Resumed = 4;

        FragmentManager _children;

        public Fragment()
        {
        }

        /// <summary>
        /// The handle and ownership are ignored and the base object gets its default handle, where
        /// Xamarin's binding constructor keeps the handle it is given.
        /// </summary>
        public Fragment(IntPtr javaReference, Runtime.JniHandleOwnership transfer)
        {
        }

        internal int State { get; set; }
        internal int ContainerId { get; set; }
        internal string FragmentTag { get; set; }
        internal Bundle SavedState { get; set; }
        internal FragmentManager Manager { get; set; }

        public FragmentActivity Activity { get; internal set; }
        public Context Context => Activity;
        public View View { get; internal set; }
        public string Tag => FragmentTag;
        public Android.Content.Res.Resources Resources => Activity.Resources;
        public bool HasOptionsMenu { get; set; }
        public bool IsRemoving { get; internal set; }
        public FragmentManager FragmentManager => Manager;
        public FragmentManager ChildFragmentManager => _children ??= new FragmentManager(Activity, this);

        public virtual void OnAttach(Context context) => OnAttach((Android.App.Activity)context);

        public virtual void OnAttach(Android.App.Activity activity)
        {
        }

        public virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;

        public virtual void OnActivityCreated(Bundle savedInstanceState)
        {
        }

        public virtual void OnStart()
        {
        }

        public virtual void OnResume()
        {
        }

        public virtual void OnPause()
        {
        }

        public virtual void OnStop()
        {
        }

        public virtual void OnDestroyView()
        {
        }

        public virtual void OnDestroy()
        {
        }

        public virtual void OnDetach()
        {
        }

        public virtual void OnSaveInstanceState(Bundle outState)
        {
        }

        public virtual void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
        }

        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

        internal virtual void BeforeCreateView()
        {
        }

        /// <summary>
        /// Brings the fragment, and its children after it, to the state, one lifecycle step at a
        /// time in Android's order.
        /// </summary>
        internal virtual void MoveTo(int target, ViewGroup container)
        {
            while (State < target)
            {
                switch (State)
                {
                    case Initializing:
                        OnAttach(Activity);
                        OnCreate(SavedState);
                        break;
                    case Created:
                        BeforeCreateView();
                        View = OnCreateView(Activity.LayoutInflater, container, SavedState);
                        if (View != null)
                        {
                            container?.AddView(View);
                            View.AttachTo(Activity);
                        }
                        OnActivityCreated(SavedState);
                        break;
                    case ViewCreated:
                        OnStart();
                        break;
                    case Started:
                        OnResume();
                        break;
                }
                State++;
                _children?.MoveAllTo(State);
            }

            while (State > target)
            {
                _children?.MoveAllTo(State - 1);
                switch (State)
                {
                    case Resumed:
                        OnPause();
                        break;
                    case Started:
                        OnStop();
                        break;
                    case ViewCreated:
                        OnDestroyView();
                        if (View?.Parent != null)
                            View.Parent.RemoveView(View);
                        View = null;
                        break;
                    case Created:
                        OnDestroy();
                        OnDetach();
                        break;
                }
                State--;
            }
        }
    }

    public class FragmentTransaction
    {
        readonly FragmentManager _manager;
        internal readonly List<(string Op, int ContainerId, Fragment Fragment, string Tag)> Ops = new List<(string, int, Fragment, string)>();
        internal string BackStackName;
        internal bool AddsToBackStack;

        internal FragmentTransaction(FragmentManager manager) => _manager = manager;

        public FragmentTransaction Replace(int containerViewId, Fragment fragment, string tag = null)
        {
            Ops.Add(("replace", containerViewId, fragment, tag));
            return this;
        }

        public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag = null)
        {
            Ops.Add(("add", containerViewId, fragment, tag));
            return this;
        }

        public FragmentTransaction Add(Fragment fragment, string tag)
        {
            Ops.Add(("add", 0, fragment, tag));
            return this;
        }

        public FragmentTransaction Remove(Fragment fragment)
        {
            Ops.Add(("remove", 0, fragment, null));
            return this;
        }

        public FragmentTransaction AddToBackStack(string name)
        {
            AddsToBackStack = true;
            BackStackName = name;
            return this;
        }

        /// <summary>
        /// Runs on the main thread after what is running there now, as on Android.
        /// </summary>
        public int Commit()
        {
            // Nothing checks whether the activity's state has already been saved; the support
            // library's commit throws in that case.
            Device.Current.MainLooper.Post(() => _manager.Execute(this));
            // This always returns 0. The support library returns the new back stack entry's id
            // when AddToBackStack was called, and a negative number otherwise.
            return 0;
        }

        /// <summary>
        /// A transaction added to the back stack runs here like any other, where the support
        /// library's CommitNow throws for it.
        /// </summary>
        public void CommitNow() => Device.Current.MainLooper.Run(() => _manager.Execute(this));
    }

    public class FragmentManager
    {
        public const int PopBackStackInclusive = 1;

        readonly FragmentActivity _activity;
        readonly Fragment _parent;
        readonly List<Fragment> _added = new List<Fragment>();
        readonly List<(List<Fragment> Removed, List<Fragment> Added, string Name)> _backStack = new List<(List<Fragment>, List<Fragment>, string)>();

        internal FragmentManager(FragmentActivity activity, Fragment parent)
        {
            _activity = activity;
            _parent = parent;
        }

        public event EventHandler BackStackChanged;

        public IReadOnlyList<Fragment> Fragments => _added;

        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

        public Fragment FindFragmentById(int id) => _added.LastOrDefault(f => f.ContainerId == id && id != 0);

        public Fragment FindFragmentByTag(string tag) => _added.LastOrDefault(f => f.Tag == tag);

        int HostState => _parent?.State ?? _activityState;

        int _activityState = Fragment.Created;

        internal void Execute(FragmentTransaction transaction)
        {
            var removed = new List<Fragment>();
            var added = new List<Fragment>();
            foreach (var (op, containerId, fragment, tag) in transaction.Ops)
            {
                if (op == "replace")
                    foreach (var old in _added.Where(f => f.ContainerId == containerId).ToList())
                    {
                        RemoveFragment(old, !transaction.AddsToBackStack);
                        removed.Add(old);
                    }
                if (op == "remove")
                {
                    RemoveFragment(fragment, !transaction.AddsToBackStack);
                    removed.Add(fragment);
                    continue;
                }
                fragment.ContainerId = containerId;
                fragment.FragmentTag = tag;
                AddFragment(fragment);
                added.Add(fragment);
                if (containerId != 0)
                    Device.Current.Report($"page: {fragment.GetType().Name} in {Device.Current.AppResources.NameOf(containerId)}");
            }
            if (transaction.AddsToBackStack)
            {
                _backStack.Add((removed, added, transaction.BackStackName));
                BackStackChanged?.Invoke(this, EventArgs.Empty);
            }
            Device.Current.InvalidateOptionsMenu(_activity);
        }

        void AddFragment(Fragment fragment)
        {
            fragment.Activity = _activity;
            fragment.Manager = this;
            fragment.IsRemoving = false;
            _added.Add(fragment);
            fragment.MoveTo(HostState, Container(fragment));
        }

        void RemoveFragment(Fragment fragment, bool destroy)
        {
            _added.Remove(fragment);
            fragment.IsRemoving = true;
            fragment.MoveTo(destroy ? Fragment.Initializing : Fragment.Created, null);
        }

        ViewGroup Container(Fragment fragment)
        {
            if (fragment.ContainerId == 0)
                return null;
            var root = _parent != null ? _parent.View : _activity.ContentView;
            return root?.FindViewById(fragment.ContainerId) as ViewGroup
                   ?? throw new InvalidOperationException("No view found for id " + Device.Current.AppResources.NameOf(fragment.ContainerId) + " for fragment " + fragment.GetType().Name);
        }

        internal void MoveAllTo(int state)
        {
            if (_parent == null)
                _activityState = state;
            foreach (var fragment in _added.ToList())
                fragment.MoveTo(Math.Min(state, _parent?.State ?? state), fragment.State >= Fragment.ViewCreated || state < fragment.State ? null : Container(fragment));
        }

        public bool PopBackStackImmediate()
        {
            if (_backStack.Count == 0)
                return false;
            Pop();
            return true;
        }

        /// <summary>
        /// With PopBackStackInclusive, pops every entry from the top down to and including the one
        /// with this id; entries are numbered from 0.
        /// </summary>
        public bool PopBackStackImmediate(int id, int flags)
        {
            var keep = flags == PopBackStackInclusive ? id : id + 1;
            if (_backStack.Count <= keep)
                return false;
            while (_backStack.Count > keep)
                Pop();
            return true;
        }

        /// <summary>
        /// With PopBackStackInclusive, pops every entry from the top down to and including the
        /// newest one with this name.
        /// </summary>
        public bool PopBackStackImmediate(string name, int flags)
        {
            var index = _backStack.FindLastIndex(e => e.Name == name);
            if (index < 0)
                return false;
            // A null name matches only entries added with a null name. In the support library, a
            // null name pops only the top entry, or the whole stack with PopBackStackInclusive.
            // The flags are compared for equality here rather than tested as bits.
            while (_backStack.Count > (flags == PopBackStackInclusive ? index : index + 1))
                Pop();
            return true;
        }

        void Pop()
        {
            var (removed, added, _) = _backStack[_backStack.Count - 1];
            _backStack.RemoveAt(_backStack.Count - 1);
            foreach (var fragment in added)
                RemoveFragment(fragment, true);
            foreach (var fragment in removed)
                AddFragment(fragment);
            BackStackChanged?.Invoke(this, EventArgs.Empty);
            Device.Current.InvalidateOptionsMenu(_activity);
        }

        internal void DispatchCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            foreach (var fragment in _added.Where(f => f.HasOptionsMenu && f.State >= Fragment.Created))
                fragment.OnCreateOptionsMenu(menu, inflater);
        }

        internal bool DispatchOptionsItemSelected(IMenuItem item) =>
            _added.Where(f => f.HasOptionsMenu).Any(f => f.OnOptionsItemSelected(item));

        /// <summary>
        /// The fragments in containers, with their saved state, for the activity made again.
        /// </summary>
        internal void Save(Bundle outState)
        {
            var saved = new List<(Type, int, string, Bundle)>();
            foreach (var fragment in _added.Where(f => f.ContainerId != 0))
            {
                var state = new Bundle();
                fragment.OnSaveInstanceState(state);
                saved.Add((fragment.GetType(), fragment.ContainerId, fragment.Tag, state));
            }
            // Only fragments in a container are saved, and the back stack is not, so a fragment
            // added without a container and every back stack entry are lost when the activity is
            // made again; the support library saves all active fragments and the back stack.
            outState.Put("android:support:fragments", saved);
        }

        internal void Restore(Bundle savedInstanceState)
        {
            if (savedInstanceState?.Get("android:support:fragments") is not List<(Type Type, int ContainerId, string Tag, Bundle State)> saved)
                return;
            foreach (var entry in saved)
            {
                var fragment = (Fragment)Activator.CreateInstance(entry.Type);
                fragment.SavedState = entry.State;
                fragment.ContainerId = entry.ContainerId;
                fragment.FragmentTag = entry.Tag;
                fragment.Activity = _activity;
                fragment.Manager = this;
                _added.Add(fragment);
                fragment.MoveTo(Fragment.Created, null);
            }
        }
    }

    public class DialogFragment : Fragment
    {
        public DialogFragment()
        {
        }

        public DialogFragment(IntPtr javaReference, Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public Dialog Dialog { get; private set; }

        public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => new Dialog(Activity);

        public virtual void SetupDialog(Dialog dialog, int style)
        {
        }

        public void Show(FragmentManager manager, string tag) => manager.BeginTransaction().Add(this, tag).Commit();

        public void Dismiss() => Dialog?.Dismiss();

        /// <summary>
        /// The dialog is made before the view, which becomes its content; it shows once the
        /// fragment starts, and dismissing it removes the fragment.
        /// </summary>
        internal override void BeforeCreateView()
        {
            Dialog = OnCreateDialog(SavedState);
            SetupDialog(Dialog, 0);
            Dialog.Dismissed += () => Manager.BeginTransaction().Remove(this).Commit();
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            if (View != null && Dialog.ContentView == null)
                Dialog.SetContentView(View);
        }

        public override void OnStart()
        {
            base.OnStart();
            Dialog.Show();
        }

        internal override void MoveTo(int target, ViewGroup container) => base.MoveTo(target, null);
    }

    public class NotificationCompat
    {
        public const int DefaultAll = -1;
        public const int PriorityMax = 2;
        public const int VisibilityPublic = 1;

        public abstract class Style
        {
        }

        public class BigTextStyle : Style
        {
            internal string BigContentTitle, SummaryText, Text;
            public BigTextStyle SetBigContentTitle(string title) { BigContentTitle = title; return this; }
            public BigTextStyle SetSummaryText(string summary) { SummaryText = summary; return this; }
            public BigTextStyle BigText(string text) { Text = text; return this; }
        }

        public class Builder
        {
            readonly Notification _notification;

            public Builder(Context context, string channelId) => _notification = new Notification { ChannelId = channelId };

            /// <summary>
            /// These setters for the icon, defaults, auto-cancel, sound, priority and visibility
            /// are ignored and change nothing on the notification.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetContentTitle(string title) { _notification.Title = title; return this; }
            public Builder SetSubText(string text) { _notification.SubText = text; return this; }
            public Builder SetDefaults(int defaults) => this;
            public Builder SetAutoCancel(bool autoCancel) => this;
            public Builder SetSound(Net.Uri sound) => this;
            public Builder SetPriority(int priority) => this;
            public Builder SetVisibility(int visibility) => this;
            public Builder SetContentIntent(PendingIntent intent) { _notification.ContentIntent = intent; return this; }

            public Builder SetStyle(Style style)
            {
                if (style is BigTextStyle big)
                {
                    _notification.BigText = big.Text ?? big.BigContentTitle;
                    _notification.SummaryText = big.SummaryText;
                }
                return this;
            }

            public Notification Build() => _notification;
        }
    }

    public class NotificationManagerCompat
    {
        public static NotificationManagerCompat From(Context context) => new NotificationManagerCompat();

        public void Notify(int id, Notification notification) => Device.Current.Post(id, notification);
    }

    public class ActivityOptionsCompat
    {
        /// <summary>
        /// The shared elements are ignored and no transition is set up, where the support library
        /// builds a scene transition animation from them.
        /// </summary>
        public static ActivityOptionsCompat MakeSceneTransitionAnimation(Android.App.Activity activity, params Util.Pair[] sharedElements) =>
            new ActivityOptionsCompat();

        public Bundle ToBundle() => new Bundle();
    }
}

namespace Android.Support.V4.Content
{
    public static class ContextCompat
    {
    }
}

namespace Android.Support.V4.Util
{
    public class Pair
    {
        public Pair(object first, object second)
        {
            First = first;
            Second = second;
        }

        public object First { get; }
        public object Second { get; }
    }
}

namespace Android.Support.V4.View
{
    public static class ViewCompat
    {
        /// <summary>
        /// The stand-in lays nothing out, so no view is attached to a window.
        /// </summary>
        public static bool IsAttachedToWindow(Android.Views.View view) => false;
    }
}

namespace Android.Support.V7.App
{
    using Android.Support.V4.App;

    public static class AppCompatDelegate
    {
        public const int ModeNightFollowSystem = -1;
        public const int ModeNightAuto = 0;
        public const int ModeNightNo = 1;
        public const int ModeNightYes = 2;

        public static bool CompatVectorFromResourcesEnabled { get; set; }
        public static int DefaultNightMode { get; set; } = ModeNightFollowSystem;
    }

    public class ActionBar
    {
        readonly V7.Widget.Toolbar _toolbar;

        internal ActionBar(V7.Widget.Toolbar toolbar) => _toolbar = toolbar;

        public string Title
        {
            get => _toolbar.Title;
            set => _toolbar.Title = value;
        }

        public bool DisplayHomeAsUpEnabled { get; private set; }

        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) => DisplayHomeAsUpEnabled = showHomeAsUp;
    }

    public class AppCompatActivity : FragmentActivity
    {
        public ActionBar SupportActionBar { get; private set; }

        public void SetSupportActionBar(V7.Widget.Toolbar toolbar)
        {
            SupportActionBar = new ActionBar(toolbar);
        }
    }

    public class AppCompatDialogFragment : DialogFragment
    {
        public AppCompatDialogFragment()
        {
        }

        public AppCompatDialogFragment(IntPtr javaReference, Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) => Which = which;

        public int Which { get; }
    }

    public class AlertDialog : Dialog
    {
        readonly Dictionary<int, (string Text, EventHandler<DialogClickEventArgs> Handler)> _buttons;
        readonly Dictionary<int, Button> _shown = new Dictionary<int, Button>();

        AlertDialog(Context context, string title, string message, Android.Views.View view,
            Dictionary<int, (string, EventHandler<DialogClickEventArgs>)> buttons) : base(context)
        {
            SetTitle(title);
            Message = message;
            if (view != null)
                SetContentView(view);
            _buttons = buttons;
        }

        public string Message { get; }

        /// <summary>
        /// A button exists once the dialog is shown; pressing it runs its handler and closes the
        /// dialog.
        /// </summary>
        public Button GetButton(int whichButton) => _shown.TryGetValue(whichButton, out var button) ? button : null;

        public override void Show()
        {
            foreach (var pair in _buttons)
            {
                var which = pair.Key;
                var button = new Button(Context) { Text = pair.Value.Text };
                button.Click += (sender, args) =>
                {
                    _buttons[which].Handler?.Invoke(this, new DialogClickEventArgs(which));
                    Dismiss();
                };
                _shown[which] = button;
            }
            base.Show();
        }

        public class Builder
        {
            readonly Context _context;
            readonly Dictionary<int, (string, EventHandler<DialogClickEventArgs>)> _buttons = new Dictionary<int, (string, EventHandler<DialogClickEventArgs>)>();
            string _title, _message;
            Android.Views.View _view;

            public Builder(Context context) => _context = context;

            public Builder SetTitle(string title) { _title = title; return this; }
            public Builder SetMessage(string message) { _message = message; return this; }
            public Builder SetView(Android.Views.View view) { _view = view; return this; }
            /// <summary>
            /// Ignored here; in the support library, false stops the back key and an outside touch
            /// from cancelling the dialog.
            /// </summary>
            public Builder SetCancelable(bool cancelable) => this;

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { _buttons[(int)DialogButtonType.Positive] = (text, handler); return this; }
            public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) => SetPositiveButton(_context.GetString(textId), handler);
            public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) { _buttons[(int)DialogButtonType.Negative] = (_context.GetString(textId), handler); return this; }

            public AlertDialog Create() => new AlertDialog(_context, _title, _message, _view, _buttons);

            public AlertDialog Show()
            {
                var dialog = Create();
                dialog.Show();
                return dialog;
            }
        }
    }

    public class ActionBarDrawerToggle : Java.Lang.Object, V4.Widget.DrawerLayout.IDrawerListener
    {
        readonly V4.Widget.DrawerLayout _drawer;

        public ActionBarDrawerToggle(Android.App.Activity activity, V4.Widget.DrawerLayout drawerLayout, int openDrawerContentDescRes, int closeDrawerContentDescRes) =>
            _drawer = drawerLayout;

        /// <summary>
        /// Does nothing here; the support library sets the drawer indicator to match whether the
        /// drawer is open.
        /// </summary>
        public void SyncState()
        {
        }

        public void OnConfigurationChanged(Content.Res.Configuration newConfig)
        {
        }

        /// <summary>
        /// The home button opens or closes the drawer.
        /// </summary>
        public bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId != Android.Resource.Id.Home)
                return false;
            if (_drawer.IsDrawerOpen((int)GravityFlags.Start))
                _drawer.CloseDrawers();
            else
                _drawer.OpenDrawer((int)GravityFlags.Start);
            return true;
        }
    }
}
