// Working replacement for small parts of MvvmCross 5 that this app calls: the navigation
// serializer, colours, value converters and weak property-changed subscriptions.
using System;
using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json;

namespace MvvmCross.Platform.Platform
{
    public interface IMvxTextSerializer
    {
        T DeserializeObject<T>(string inputText);
        string SerializeObject(object toSerialise);
    }
}

namespace MvvmCross.Core.Platform
{
    using MvvmCross.Platform.Platform;

    public interface IMvxNavigationSerializer
    {
        IMvxTextSerializer Serializer { get; }
    }

    public class MvxJsonNavigationSerializer : IMvxNavigationSerializer, IMvxTextSerializer
    {
        public IMvxTextSerializer Serializer => this;

        public T DeserializeObject<T>(string inputText) => JsonConvert.DeserializeObject<T>(inputText);

        public string SerializeObject(object toSerialise) => JsonConvert.SerializeObject(toSerialise);
    }
}

namespace MvvmCross.Platform.UI
{
    public struct MvxColor
    {
        public MvxColor(int red, int green, int blue, int alpha = 255)
        {
            R = red;
            G = green;
            B = blue;
            A = alpha;
        }

        public int R { get; }
        public int G { get; }
        public int B { get; }
        public int A { get; }

        public int ARGB => (A << 24) | (R << 16) | (G << 8) | B;
    }

    public static class MvxColors
    {
        public static readonly MvxColor Green = new MvxColor(0, 128, 0);
        public static readonly MvxColor Yellow = new MvxColor(255, 255, 0);
        public static readonly MvxColor Red = new MvxColor(255, 0, 0);
    }
}

namespace MvvmCross.Platform.Converters
{
    public interface IMvxValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public abstract class MvxValueConverter<TFrom, TTo> : IMvxValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            Convert((TFrom)value, targetType, parameter, culture);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            ConvertBack((TTo)value, targetType, parameter, culture);

        protected virtual TTo Convert(TFrom value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();

        protected virtual TFrom ConvertBack(TTo value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}

namespace MvvmCross.Platform.WeakSubscription
{
    /// <summary>
    /// The source holds this subscription, and it holds the handler's target weakly, so the
    /// subscriber can be collected.
    /// </summary>
    public class MvxNotifyPropertyChangedEventSubscription : IDisposable
    {
        readonly INotifyPropertyChanged _source;
        readonly WeakReference _target;
        readonly System.Reflection.MethodInfo _method;

        public MvxNotifyPropertyChangedEventSubscription(INotifyPropertyChanged source, EventHandler<PropertyChangedEventArgs> handler)
        {
            _source = source;
            _target = new WeakReference(handler.Target);
            _method = handler.Method;
            _source.PropertyChanged += OnSourceEvent;
        }

        void OnSourceEvent(object sender, PropertyChangedEventArgs args)
        {
            var target = _target.Target;
            if (target == null && !_method.IsStatic)
            {
                Dispose();
                return;
            }
            _method.Invoke(target, new[] { sender, args });
        }

        public void Dispose() => _source.PropertyChanged -= OnSourceEvent;
    }

    public static class MvxWeakSubscriptionExtensions
    {
        public static MvxNotifyPropertyChangedEventSubscription WeakSubscribe(this INotifyPropertyChanged source,
            EventHandler<PropertyChangedEventArgs> eventHandler) =>
            new MvxNotifyPropertyChangedEventSubscription(source, eventHandler);
    }
}
