// Working replacement for MvvmCross 5's data binding on Android, written from this app's callers
// and layouts: "local:MvxBind" declarations applied at inflation, binding sets made in code, view
// models' PropertyChanged followed along a property path, and the target bindings that the views
// here use (text and checked both ways, clicks to commands, visibility, text colour, any other
// property one way, and those that a registry adds), with the Color plugin's NativeColor converter.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Input;
using Android.Content;
using Android.Util;
using Android.Views;
using MvvmCross.Binding.Bindings.Target.Construction;
using MvvmCross.Binding.Droid.BindingContext;
using MvvmCross.Platform;
using MvvmCross.Platform.Converters;

namespace MvvmCross.Plugins.Color
{
    /// <summary>
    /// An MvxColor as Android's colour.
    /// </summary>
    public class MvxNativeColorValueConverter : MvxValueConverter<global::MvvmCross.Platform.UI.MvxColor, Android.Graphics.Color>
    {
        protected override Android.Graphics.Color Convert(global::MvvmCross.Platform.UI.MvxColor value, Type targetType, object parameter, CultureInfo culture) =>
            new Android.Graphics.Color(value.ARGB);
    }
}

namespace MvvmCross.Binding.Bindings.Target.Construction
{
    public interface IMvxTargetBindingFactoryRegistry
    {
        /// <summary>
        /// The target property of such views is written back to the source when the event fires;
        /// newValue reads the value from the event, else the property is read.
        /// </summary>
        void RegisterTwoWay(Type targetType, string targetName, string eventName, Func<EventArgs, object> newValue = null);
    }

    public class MvxTargetBindingFactoryRegistry : IMvxTargetBindingFactoryRegistry
    {
        readonly List<(Type Type, string Name, string Event, Func<EventArgs, object> NewValue)> _twoWay = new List<(Type, string, string, Func<EventArgs, object>)>();
        readonly Dictionary<string, IMvxValueConverter> _converters;

        /// <summary>
        /// The value converters of the app's assembly, by name without the "Converter" ending.
        /// </summary>
        public MvxTargetBindingFactoryRegistry(Assembly valueConverterAssembly) =>
            _converters = valueConverterAssembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(IMvxValueConverter).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
                .ToDictionary(t => t.Name.Replace("ValueConverter", "").Replace("Converter", ""), t => (IMvxValueConverter)Activator.CreateInstance(t));

        public void RegisterTwoWay(Type targetType, string targetName, string eventName, Func<EventArgs, object> newValue = null) =>
            _twoWay.Add((targetType, targetName, eventName, newValue));

        internal void RegisterViewTargets()
        {
            RegisterTwoWay(typeof(Android.Widget.EditText), "Text", "TextChanged");
            RegisterTwoWay(typeof(Android.Widget.CompoundButton), "Checked", "CheckedChange");
            RegisterTwoWay(typeof(global::MvvmCross.Droid.Support.V7.AppCompat.Widget.MvxAppCompatSpinner), "SelectedItem", "ItemSelected");
            _converters["NativeColor"] = new global::MvvmCross.Plugins.Color.MvxNativeColorValueConverter();
        }

        internal (string Event, Func<EventArgs, object> NewValue)? TwoWay(Type targetType, string name) =>
            _twoWay.Where(t => t.Name == name && t.Type.IsAssignableFrom(targetType)).Select(t => ((string, Func<EventArgs, object>)?)(t.Event, t.NewValue)).FirstOrDefault();

        internal IMvxValueConverter Converter(string name) =>
            _converters.TryGetValue(name, out var converter) ? converter : throw new KeyNotFoundException("No value converter " + name);
    }
}

namespace MvvmCross.Binding.BindingContext
{
    public interface IMvxBindingContext
    {
        object DataContext { get; set; }
        void ClearAllBindings();
    }

    public interface IMvxBindingContextOwner
    {
        IMvxBindingContext BindingContext { get; set; }
    }

    /// <summary>
    /// One binding: a source path on the data context and a target property on a view.
    /// </summary>
    public class MvxBindingDescription
    {
        public object Target;
        public string TargetName;
        public string SourcePath;
        public IMvxValueConverter Converter;
        public object ConverterParameter;
    }

    /// <summary>
    /// Holds the binding descriptions made for its views; whenever the data context changes, they
    /// are bound again to it.
    /// </summary>
    public class MvxBindingContext : IMvxBindingContext
    {
        readonly List<MvxBindingDescription> _descriptions = new List<MvxBindingDescription>();
        readonly List<IDisposable> _bindings = new List<IDisposable>();
        object _dataContext;

        public MvxBindingContext()
        {
        }

        public MvxBindingContext(object dataContext) => _dataContext = dataContext;

        public object DataContext
        {
            get => _dataContext;
            set
            {
                _dataContext = value;
                foreach (var binding in _bindings)
                    binding.Dispose();
                _bindings.Clear();
                foreach (var description in _descriptions)
                    _bindings.Add(new MvxBinding(description, value));
            }
        }

        public void AddBinding(MvxBindingDescription description)
        {
            _descriptions.Add(description);
            _bindings.Add(new MvxBinding(description, _dataContext));
        }

        public void ClearAllBindings()
        {
            foreach (var binding in _bindings)
                binding.Dispose();
            _bindings.Clear();
            _descriptions.Clear();
        }
    }

    /// <summary>
    /// Follows the source path's PropertyChanged at every step and writes the value to the target;
    /// two-way targets write back.
    /// </summary>
    class MvxBinding : IDisposable
    {
        readonly MvxBindingDescription _description;
        readonly object _root;
        readonly List<(INotifyPropertyChanged Source, PropertyChangedEventHandler Handler)> _watched = new List<(INotifyPropertyChanged, PropertyChangedEventHandler)>();
        readonly PropertyInfo _targetProperty;
        EventInfo _targetEvent;
        Delegate _targetHandler;
        ICommand _command;
        bool _updatingTarget;
        bool _disposed;

        public MvxBinding(MvxBindingDescription description, object root)
        {
            _description = description;
            _root = root;
            var target = description.Target;
            _targetProperty = description.TargetName is "Click" or "Visible" or "Hidden" or "TextColor" ? null : target.GetType().GetProperty(description.TargetName);
            if (description.TargetName == "Click" && target is View clickable)
            {
                clickable.Click += OnClick;
            }
            else if (Mvx.Resolve<IMvxTargetBindingFactoryRegistry>() is MvxTargetBindingFactoryRegistry registry
                     && registry.TwoWay(target.GetType(), description.TargetName) is var (eventName, newValue))
            {
                _targetEvent = target.GetType().GetEvent(eventName);
                var handlerType = _targetEvent.EventHandlerType;
                var sender = Expression.Parameter(typeof(object));
                var args = Expression.Parameter(handlerType.GetMethod("Invoke").GetParameters()[1].ParameterType);
                Action<EventArgs> onChanged = e => OnTargetChanged(newValue != null ? newValue(e) : _targetProperty.GetValue(target));
                _targetHandler = Expression.Lambda(handlerType, Expression.Invoke(Expression.Constant(onChanged), args), sender, args).Compile();
                _targetEvent.AddEventHandler(target, _targetHandler);
            }
            Update();
        }

        void Update()
        {
            foreach (var (source, handler) in _watched)
                source.PropertyChanged -= handler;
            _watched.Clear();
            if (_disposed)
                return;

            object value = _root;
            // Only dotted property names are followed; an indexer step such as Items[0], which
            // MvvmCross source paths accept, finds no property here, so the target gets null.
            var parts = _description.SourcePath.Split('.');
            foreach (var part in parts)
            {
                if (value == null)
                    break;
                if (value is INotifyPropertyChanged observable)
                {
                    PropertyChangedEventHandler handler = (s, e) =>
                    {
                        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == part)
                            OnMainThread(Update);
                    };
                    observable.PropertyChanged += handler;
                    _watched.Add((observable, handler));
                }
                value = value.GetType().GetProperty(part)?.GetValue(value);
            }
            SetTarget(value);
        }

        void SetTarget(object value)
        {
            var target = _description.Target;
            // A source not there yet (no data context) has no value to convert.
            if (_description.Converter != null && value != null)
                value = _description.Converter.Convert(value, _targetProperty?.PropertyType ?? typeof(object), _description.ConverterParameter, CultureInfo.CurrentCulture);
            _updatingTarget = true;
            try
            {
                switch (_description.TargetName)
                {
                    case "Click":
                        if (_command != null)
                            _command.CanExecuteChanged -= OnCanExecuteChanged;
                        _command = value as ICommand;
                        if (_command != null)
                            _command.CanExecuteChanged += OnCanExecuteChanged;
                        OnCanExecuteChanged(null, EventArgs.Empty);
                        break;
                    case "Visible":
                        ((View)target).Visibility = value is true ? ViewStates.Visible : ViewStates.Gone;
                        break;
                    case "Hidden":
                        ((View)target).Visibility = value is true ? ViewStates.Gone : ViewStates.Visible;
                        break;
                    case "TextColor":
                        if (value is Android.Graphics.Color color)
                            ((Android.Widget.TextView)target).SetTextColor(color);
                        break;
                    default:
                        var type = _targetProperty.PropertyType;
                        if (type == typeof(string))
                            value = value == null ? null : Convert.ToString(value, CultureInfo.CurrentCulture);
                        if (!Equals(_targetProperty.GetValue(target), value))
                            _targetProperty.SetValue(target, value);
                        break;
                }
            }
            finally
            {
                _updatingTarget = false;
            }
        }

        void OnCanExecuteChanged(object sender, EventArgs e) =>
            OnMainThread(() => ((View)_description.Target).Enabled = _command?.CanExecute(null) ?? false);

        void OnClick(object sender, EventArgs e)
        {
            if (_command?.CanExecute(null) == true)
                _command.Execute(null);
        }

        /// <summary>
        /// The target's new value goes to the last property of the source path, converted to its
        /// type; a value that does not convert is left out.
        /// </summary>
        void OnTargetChanged(object value)
        {
            if (_updatingTarget || _disposed)
                return;
            var parts = _description.SourcePath.Split('.');
            var owner = _root;
            foreach (var part in parts.Take(parts.Length - 1))
                owner = owner?.GetType().GetProperty(part)?.GetValue(owner);
            var property = owner?.GetType().GetProperty(parts.Last());
            if (property == null || !property.CanWrite)
                return;
            try
            {
                if (_description.Converter != null)
                    value = _description.Converter.ConvertBack(value, property.PropertyType, _description.ConverterParameter, CultureInfo.CurrentCulture);
                else if (value is string text && property.PropertyType != typeof(string))
                {
                    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    value = text.Length == 0 && type != property.PropertyType ? null
                        : type.IsEnum ? Enum.Parse(type, text)
                        : Convert.ChangeType(text, type, CultureInfo.CurrentCulture);
                }
            }
            catch (Exception e) when (e is FormatException or OverflowException or ArgumentException)
            {
                return;
            }
            property.SetValue(owner, value);
        }

        readonly StandIn.Looper _looper = StandIn.Device.Current.MainLooper;

        void OnMainThread(Action action) => _looper.Post(action);

        public void Dispose()
        {
            _disposed = true;
            foreach (var (source, handler) in _watched)
                source.PropertyChanged -= handler;
            _watched.Clear();
            if (_description.Target is View view && _description.TargetName == "Click")
                view.Click -= OnClick;
            if (_command != null)
                _command.CanExecuteChanged -= OnCanExecuteChanged;
            _targetEvent?.RemoveEventHandler(_description.Target, _targetHandler);
        }
    }

    public static class MvxBindingContextOwnerExtensions
    {
        public static MvxFluentBindingDescriptionSet<TOwner, TSource> CreateBindingSet<TOwner, TSource>(this TOwner owner)
            where TOwner : class, IMvxBindingContextOwner => new MvxFluentBindingDescriptionSet<TOwner, TSource>(owner);
    }

    public class MvxFluentBindingDescriptionSet<TOwner, TSource> where TOwner : class, IMvxBindingContextOwner
    {
        readonly TOwner _owner;
        readonly List<MvxBindingDescription> _descriptions = new List<MvxBindingDescription>();

        public MvxFluentBindingDescriptionSet(TOwner owner) => _owner = owner;

        public MvxFluentBindingDescription<TTarget, TSource> Bind<TTarget>(TTarget target)
        {
            var description = new MvxBindingDescription { Target = target };
            _descriptions.Add(description);
            return new MvxFluentBindingDescription<TTarget, TSource>(description);
        }

        public void Apply()
        {
            var context = (MvxBindingContext)_owner.BindingContext;
            foreach (var description in _descriptions)
                context.AddBinding(description);
        }
    }

    public class MvxFluentBindingDescription<TTarget, TSource>
    {
        readonly MvxBindingDescription _description;

        public MvxFluentBindingDescription(MvxBindingDescription description) => _description = description;

        public MvxFluentBindingDescription<TTarget, TSource> For<TValue>(Expression<Func<TTarget, TValue>> targetProperty)
        {
            _description.TargetName = Path(targetProperty.Body);
            return this;
        }

        public MvxFluentBindingDescription<TTarget, TSource> To<TValue>(Expression<Func<TSource, TValue>> sourceProperty)
        {
            _description.SourcePath = Path(sourceProperty.Body);
            return this;
        }

        public MvxFluentBindingDescription<TTarget, TSource> WithConversion(IMvxValueConverter converter, object converterParameter = null)
        {
            _description.Converter = converter;
            _description.ConverterParameter = converterParameter;
            return this;
        }

        static string Path(Expression expression)
        {
            var names = new List<string>();
            while (expression is MemberExpression or UnaryExpression)
            {
                if (expression is UnaryExpression unary)
                {
                    expression = unary.Operand;
                    continue;
                }
                var member = (MemberExpression)expression;
                names.Insert(0, member.Member.Name);
                expression = member.Expression;
            }
            return string.Join(".", names);
        }
    }
}

namespace MvvmCross.Binding.Droid.BindingContext
{
    using MvvmCross.Binding.BindingContext;

    public interface IMvxLayoutInflaterHolder
    {
        LayoutInflater LayoutInflater { get; }
    }

    public interface IMvxAndroidBindingContext : IMvxBindingContext
    {
        IMvxLayoutInflaterHolder LayoutInflaterHolder { get; }
        View BindingInflate(int resourceId, ViewGroup viewGroup, bool attachToRoot);
    }

    /// <summary>
    /// Inflates layouts with the view types of the view assemblies and applies each element's
    /// "local:MvxBind" to this context's data context.
    /// </summary>
    public class MvxAndroidBindingContext : MvxBindingContext, IMvxAndroidBindingContext, LayoutInflater.IFactory
    {
        [ThreadStatic] static MvxAndroidBindingContext _inflating;

        readonly Context _context;

        public MvxAndroidBindingContext(Context context, IMvxLayoutInflaterHolder layoutInflaterHolder, object source = null) : base(source)
        {
            _context = context;
            LayoutInflaterHolder = layoutInflaterHolder;
        }

        /// <summary>
        /// The context whose layout is being inflated, for views that make their own adapters.
        /// </summary>
        public static MvxAndroidBindingContext Current => _inflating;

        public IMvxLayoutInflaterHolder LayoutInflaterHolder { get; }

        public View BindingInflate(int resourceId, ViewGroup viewGroup, bool attachToRoot)
        {
            var inflater = new LayoutInflater(_context ?? LayoutInflaterHolder.LayoutInflater.Context) { Factory = this };
            var previous = _inflating;
            _inflating = this;
            try
            {
                return inflater.Inflate(resourceId, viewGroup, attachToRoot);
            }
            finally
            {
                _inflating = previous;
            }
        }

        View LayoutInflater.IFactory.OnCreateView(string name, Context context, IAttributeSet attrs)
        {
            var type = name.Contains('.') ? null : Mvx.Resolve<global::MvvmCross.Droid.Views.MvxAndroidViewsContainer>().FindViewType(name);
            var view = type != null
                ? (View)Activator.CreateInstance(type, context, attrs)
                : new LayoutInflater(context).CreateView(name, attrs);
            var bind = attrs.GetAttributeValue(StandIn.AppResources.AutoNs.NamespaceName, "MvxBind");
            if (bind != null)
                foreach (var description in Parse(bind, view))
                    AddBinding(description);
            return view;
        }

        /// <summary>
        /// "Target Source[, Converter=Name]" or "Target Name(Source)" declarations, separated by ';'.
        /// </summary>
        static IEnumerable<MvxBindingDescription> Parse(string bind, View view)
        {
            foreach (var declaration in bind.Split(';').Select(d => d.Trim()).Where(d => d.Length > 0))
            {
                var parts = declaration.Split(',').Select(p => p.Trim()).ToArray();
                var words = parts[0].Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                // Only the Converter key is read after the first comma; the keys
                // ConverterParameter, FallbackValue and Mode, which MvvmCross's binding syntax
                // honours, are ignored here.
                var converter = parts.Skip(1).Select(p => p.Split('=')).FirstOrDefault(p => p[0].Trim() == "Converter")?[1].Trim();
                var source = words[1].Trim();
                if (source.EndsWith(')'))
                {
                    var open = source.IndexOf('(');
                    converter = source.Substring(0, open);
                    source = source.Substring(open + 1, source.Length - open - 2).Trim();
                }
                yield return new MvxBindingDescription
                {
                    Target = view,
                    TargetName = words[0],
                    SourcePath = source,
                    Converter = converter == null ? null : ((MvxTargetBindingFactoryRegistry)Mvx.Resolve<IMvxTargetBindingFactoryRegistry>()).Converter(converter),
                };
            }
        }
    }

    public static class MvxBindingInflateExtensions
    {
        /// <summary>
        /// Inflates the layout with bindings to the owner's view model.
        /// </summary>
        public static View BindingInflate(this IMvxBindingContextOwner owner, int resourceId, ViewGroup viewGroup, bool attachToRoot = true) =>
            ((IMvxAndroidBindingContext)owner.BindingContext).BindingInflate(resourceId, viewGroup, attachToRoot);
    }
}
