// Plain stand-in for Android's view system (Android.Views, Android.Widget): views keep their
// values, a run can click them and type into them, and layout inflation builds the view tree from
// the app's own XML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Util;
using StandIn;

namespace Android.Util
{
    /// <summary>
    /// The attributes of one element of a layout.
    /// </summary>
    public interface IAttributeSet
    {
        string GetAttributeValue(string namespaceUri, string name);
    }

    public class XmlAttributeSet : IAttributeSet
    {
        public XmlAttributeSet(XElement element) => Element = element;

        public XElement Element { get; }

        public string GetAttributeValue(string namespaceUri, string name) => Element.Attribute(XName.Get(name, namespaceUri))?.Value;
    }
}

namespace Android.Graphics
{
    /// <summary>
    /// A colour as one ARGB value.
    /// </summary>
    public struct Color
    {
        readonly int _argb;

        public Color(int argb) => _argb = argb;

        public int ToArgb() => _argb;
    }
}

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8,
    }

    [Flags]
    public enum GravityFlags
    {
        Start = 8388611,
    }

    public class View : Java.Lang.Object
    {
        public class ViewAttachedToWindowEventArgs : EventArgs
        {
            public View AttachedView { get; set; }
        }

        public class LongClickEventArgs : EventArgs
        {
            public bool Handled { get; set; }
        }

        bool _enabled = true;

        public View(Context context, IAttributeSet attrs = null)
        {
            Context = context;
            Attributes = attrs;
            // As on Android, the layout's attributes apply as the view is made, before any binding.
            Visibility = attrs?.GetAttributeValue(AppResources.AndroidNs.NamespaceName, "visibility") switch
            {
                "gone" => ViewStates.Gone,
                "invisible" => ViewStates.Invisible,
                _ => ViewStates.Visible,
            };
        }

        public Context Context { get; internal set; }
        public IAttributeSet Attributes { get; }
        public int Id { get; set; }
        public ViewGroup Parent { get; internal set; }
        public ViewStates Visibility { get; set; }
        public int Height { get; set; }
        public ViewTreeObserver ViewTreeObserver { get; } = new ViewTreeObserver();
        public object Tag { get; set; }

        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        /// <summary>
        /// Shown when it and every parent are visible.
        /// </summary>
        public bool IsShown => Visibility == ViewStates.Visible && (Parent == null || Parent.IsShown);

        public event EventHandler Click;
        /// <summary>
        /// This stub never raises LongClick, where Android raises it on a long press.
        /// </summary>
        public event EventHandler<LongClickEventArgs> LongClick;
        public event EventHandler<ViewAttachedToWindowEventArgs> ViewAttachedToWindow;

        /// <summary>
        /// A tap by the user: nothing happens on a disabled view.
        /// </summary>
        public bool PerformClick()
        {
            // Android's PerformClick does not check Enabled and returns true only when a click
            // listener ran. Here a disabled view is skipped, and an enabled one returns true even
            // without a listener.
            if (!Enabled)
                return false;
            Click?.Invoke(this, EventArgs.Empty);
            return true;
        }


        public virtual View FindViewById(int id) => Id == id && id != 0 ? this : null;

        public T FindViewById<T>(int id) where T : View => FindViewById(id) as T;

        /// <summary>
        /// Empty here, so no layout is measured: Height changes only when set, and GlobalLayout is
        /// never raised.
        /// </summary>
        public void RequestLayout()
        {
        }

        /// <summary>
        /// The returned animator changes nothing, and its calls only chain.
        /// </summary>
        public ViewPropertyAnimator Animate() => new ViewPropertyAnimator();

        internal virtual void AttachTo(Context context) => Context ??= context;

        internal void RaiseAttached() => ViewAttachedToWindow?.Invoke(this, new ViewAttachedToWindowEventArgs { AttachedView = this });
    }

    public class ViewGroup : View
    {
        readonly List<View> _children = new List<View>();

        public ViewGroup(Context context, IAttributeSet attrs = null) : base(context, attrs)
        {
        }

        public IReadOnlyList<View> Children => _children;
        public int ChildCount => _children.Count;

        public View GetChildAt(int index) => _children[index];

        public virtual void AddView(View child)
        {
            // Moves a view that already has a parent, where Android throws IllegalStateException.
            child.Parent?.RemoveView(child);
            child.Parent = this;
            _children.Add(child);
        }

        public void RemoveView(View child)
        {
            _children.Remove(child);
            child.Parent = null;
        }

        public void RemoveAllViews()
        {
            foreach (var child in _children)
                child.Parent = null;
            _children.Clear();
        }

        /// <summary>
        /// Depth first, in the order of the layout.
        /// </summary>
        public override View FindViewById(int id) =>
            base.FindViewById(id) ?? _children.Select(c => c.FindViewById(id)).FirstOrDefault(v => v != null);
    }

    public class ViewTreeObserver
    {
        public bool IsAlive => true;
        public event EventHandler GlobalLayout;
    }

    public class ViewPropertyAnimator
    {
        public ViewPropertyAnimator ScaleX(float value) => this;
        public ViewPropertyAnimator ScaleY(float value) => this;
        public ViewPropertyAnimator SetDuration(long duration) => this;
        public void Start() { }
    }

    public interface IMenuItem
    {
        int ItemId { get; }
        int GroupId { get; }
        string TitleFormatted { get; }
        bool IsChecked { get; }
        bool IsCheckable { get; }
        bool IsVisible { get; }
        IMenuItem SetChecked(bool isChecked);
        IMenuItem SetVisible(bool visible);
    }

    public interface IMenu
    {
        IMenuItem FindItem(int id);
        void SetGroupVisible(int group, bool visible);
        IReadOnlyList<IMenuItem> Items { get; }
    }

    public class Menu : IMenu
    {
        internal readonly List<MenuItem> ItemList = new List<MenuItem>();

        public IReadOnlyList<IMenuItem> Items => ItemList;

        public IMenuItem FindItem(int id) => ItemList.FirstOrDefault(i => i.ItemId == id);

        public void SetGroupVisible(int group, bool visible)
        {
            foreach (var item in ItemList.Where(i => i.GroupId == group))
                item.SetVisible(visible);
        }
    }

    public class MenuItem : IMenuItem
    {
        public int ItemId { get; internal set; }
        public int GroupId { get; internal set; }
        public string TitleFormatted { get; internal set; }
        public bool IsChecked { get; private set; }
        public bool IsCheckable { get; internal set; }
        public bool IsVisible { get; private set; } = true;
        internal bool SingleChoice { get; set; }
        internal Menu Owner { get; set; }

        public IMenuItem SetChecked(bool isChecked)
        {
            if (isChecked && SingleChoice)
                foreach (var other in Owner.ItemList.Where(i => i.SingleChoice && i.GroupId == GroupId))
                    other.IsChecked = false;
            IsChecked = isChecked;
            return this;
        }

        public IMenuItem SetVisible(bool visible)
        {
            IsVisible = visible;
            return this;
        }
    }

    public class MenuInflater
    {
        readonly Context _context;

        public MenuInflater(Context context) => _context = context;

        /// <summary>
        /// Adds the items of the app's menu resource, with their groups, to the menu.
        /// </summary>
        public void Inflate(int menuRes, IMenu menu)
        {
            var target = (Menu)menu;
            foreach (var element in Device.Current.AppResources.Load("menu", menuRes).Descendants("item"))
            {
                var group = element.Parent.Name.LocalName == "group" ? element.Parent : null;
                var item = new MenuItem
                {
                    Owner = target,
                    ItemId = Device.Current.AppResources.IdOf(element.Attribute(AppResources.AndroidNs + "id").Value),
                    GroupId = group?.Attribute(AppResources.AndroidNs + "id") is XAttribute g ? Device.Current.AppResources.IdOf(g.Value) : 0,
                    TitleFormatted = Device.Current.AppResources.Text(element.Attribute(AppResources.AndroidNs + "title")?.Value),
                    IsCheckable = element.Attribute(AppResources.AndroidNs + "checkable")?.Value == "true",
                    SingleChoice = group?.Attribute(AppResources.AndroidNs + "checkableBehavior")?.Value == "single",
                };
                item.SetVisible(element.Attribute(AppResources.AndroidNs + "visible")?.Value != "false");
                target.ItemList.Add(item);
            }
        }
    }

    /// <summary>
    /// Builds views from the app's layout XML. Each element becomes the stand-in view type of its
    /// name; a factory, where one is set, is asked first.
    /// </summary>
    public class LayoutInflater
    {
        public interface IFactory
        {
            View OnCreateView(string name, Context context, IAttributeSet attrs);
        }

        static readonly string[] Prefixes = { "Android.Widget.", "Android.Views." };

        public LayoutInflater(Context context) => Context = context;

        public Context Context { get; }
        public IFactory Factory { get; set; }

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            // A root that is not attached to is ignored here, where Android uses it for the view's
            // layout parameters.
            var view = Create(Device.Current.AppResources.Load("layout", resource));
            if (root != null && attachToRoot)
            {
                root.AddView(view);
                return root;
            }
            return view;
        }

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        View Create(XElement element)
        {
            if (element.Name.LocalName == "include")
            {
                var included = Inflate(Device.Current.AppResources.IdOf(element.Attribute("layout").Value), null);
                // Only the include's id is carried over. Android also lets the include's layout_
                // attributes and visibility override the included root.
                if (element.Attribute(AppResources.AndroidNs + "id") is XAttribute includeId)
                    included.Id = Device.Current.AppResources.IdOf(includeId.Value);
                return included;
            }

            var attrs = new XmlAttributeSet(element);
            var view = Factory?.OnCreateView(element.Name.LocalName, Context, attrs) ?? CreateView(element.Name.LocalName, attrs);
            if (element.Attribute(AppResources.AndroidNs + "id") is XAttribute id)
                view.Id = Device.Current.AppResources.IdOf(id.Value);
            if (view is ViewGroup group)
                foreach (var child in element.Elements())
                    group.AddView(Create(child));
            return view;
        }

        /// <summary>
        /// "TextView" is an Android.Widget or Android.Views type; "android.support.v7.widget.Toolbar"
        /// is the stand-in type of the same name.
        /// </summary>
        public View CreateView(string name, IAttributeSet attrs)
        {
            var candidates = name.Contains('.')
                ? new[] { string.Join(".", name.Split('.').Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1))) }
                : Prefixes.Select(p => p + name);
            var type = candidates.Select(c => typeof(View).Assembly.GetType(c)).FirstOrDefault(t => t != null)
                ?? throw new InvalidOperationException("Error inflating class " + name);
            return (View)Activator.CreateInstance(type, Context, attrs);
        }
    }
}

namespace Android.Widget
{
    using Android.Views;

    public class TextChangedEventArgs : EventArgs
    {
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context, IAttributeSet attrs = null) : base(context, attrs) { }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context, IAttributeSet attrs = null) : base(context, attrs) { }
    }

    public class ScrollView : FrameLayout
    {
        public ScrollView(Context context, IAttributeSet attrs = null) : base(context, attrs) { }
    }

    public class ImageView : View
    {
        public ImageView(Context context, IAttributeSet attrs = null) : base(context, attrs) { }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context, IAttributeSet attrs = null) : base(context, attrs) { }
    }

    public class TextView : View
    {
        string _text = "";

        public TextView(Context context, IAttributeSet attrs = null) : base(context, attrs)
        {
            if (attrs?.GetAttributeValue(AppResources.AndroidNs.NamespaceName, "text") is string text)
                _text = Device.Current.AppResources.Text(text);
        }

        /// <summary>
        /// Every change raises TextChanged, whether the user typed it or the app set it.
        /// </summary>
        public string Text
        {
            get => _text;
            set
            {
                // Android's setText notifies text watchers even when the text is unchanged. Here
                // an equal value, with null counted as empty, raises nothing.
                if (_text == (value ?? ""))
                    return;
                _text = value ?? "";
                TextChanged?.Invoke(this, new TextChangedEventArgs());
            }
        }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public int CurrentTextColor { get; private set; }

        public void SetTextColor(Android.Graphics.Color color) => CurrentTextColor = color.ToArgb();
    }

    public class EditText : TextView
    {
        public EditText(Context context, IAttributeSet attrs = null) : base(context, attrs) { }
    }

    public class Button : TextView
    {
        public Button(Context context, IAttributeSet attrs = null) : base(context, attrs) { }
    }

    public class CompoundButton : Button
    {
        /// <summary>
        /// A click does not toggle Checked here, as Android's CompoundButton does in PerformClick.
        /// </summary>
        bool _checked;

        public CompoundButton(Context context, IAttributeSet attrs = null) : base(context, attrs) { }

        public bool Checked
        {
            get => _checked;
            set
            {
                if (_checked == value)
                    return;
                _checked = value;
                CheckedChange?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler CheckedChange;
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context, IAttributeSet attrs = null) : base(context, attrs) { }
    }

    public class Spinner : View
    {
        public Spinner(Context context, IAttributeSet attrs = null) : base(context, attrs) { }
    }
}
