// Plain stand-in for Android's contexts, intents, bundles, packages, resources and small OS
// services (Android.Content, Android.OS, Android.Net, Android.Provider, Android.Media,
// Android.Util, Android.Locations).
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public virtual Context ApplicationContext => Android.App.Application.Context;
        public string PackageName => Device.Current.Manifest.Package;
        public PM.PackageManager PackageManager { get; } = new PM.PackageManager();
        public Res.Resources Resources => new Res.Resources();
        public string GetString(int resId) => Device.Current.AppResources.GetString(resId);
        /// <summary>
        /// Android refuses to start an activity from a context that is not an activity unless the
        /// intent has NewTask; this stub does no such check.
        /// </summary>
        public virtual void StartActivity(Intent intent) => Device.Current.StartActivity(intent);
    }

    public class ContextWrapper : Context
    {
    }

    [Flags]
    public enum ActivityFlags
    {
        NewTask = 0x10000000,
        SingleTop = 0x20000000,
        ClearTop = 0x04000000,
    }

    public enum DialogButtonType
    {
        Positive = -1,
        Negative = -2,
    }

    public class ComponentName
    {
        public ComponentName(Type type) => Type = type;

        public Type Type { get; }
        public string ClassName => Java.Lang.Class.FromType(Type).Name;
    }

    public class Intent : Java.Lang.Object, OS.IParcelable
    {
        public const string CategoryDefault = "android.intent.category.DEFAULT";

        readonly Dictionary<string, object> _extras = new Dictionary<string, object>();

        public Intent(string action) => Action = action;

        public Intent(Context packageContext, Type type) => Component = new ComponentName(type);

        public string Action { get; set; }
        public ComponentName Component { get; }
        public ActivityFlags Flags { get; private set; }
        public Net.Uri Data { get; private set; }

        /// <summary>
        /// Null when the intent carries no extras, as on Android.
        /// </summary>
        public OS.Bundle Extras => _extras.Count == 0 ? null : new OS.Bundle(_extras);

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent SetData(Net.Uri data)
        {
            Data = data;
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            _extras[name] = value;
            return this;
        }

        public Intent PutExtra(string name, OS.IParcelable[] value)
        {
            _extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name) => _extras.TryGetValue(name, out var value) ? value as string : null;

        public OS.IParcelable[] GetParcelableArrayExtra(string name) =>
            _extras.TryGetValue(name, out var value) ? value as OS.IParcelable[] : null;

        public OS.IParcelable GetParcelableExtra(string name) =>
            _extras.TryGetValue(name, out var value) ? value as OS.IParcelable : null;
    }

    public class IntentFilter
    {
        public IntentFilter(string action) => Action = action;

        public string Action { get; }
        /// <summary>
        /// Android records the scheme, authority and scheme-specific part on the filter; this stub
        /// ignores them, so the filter keeps only its action.
        /// </summary>
        public void AddDataScheme(string scheme) { }
        public void AddDataAuthority(string host, string port) { }
        public void AddDataSchemeSpecificPart(string ssp, OS.Pattern type) { }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        KeyboardHidden = 0x20,
        ScreenSize = 0x400,
    }

    public enum ScreenOrientation
    {
        Portrait = 1,
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    public class PackageInfo
    {
        public string VersionName { get; set; }
    }

    public class PackageManager
    {
        public class NameNotFoundException : Java.Lang.Exception
        {
        }

        /// <summary>
        /// The app's own package is read from its AndroidManifest.xml.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            if (packageName != Device.Current.Manifest.Package)
                throw new NameNotFoundException();
            return new PackageInfo { VersionName = Device.Current.Manifest.VersionName };
        }
    }
}

namespace Android.Content.Res
{
    [Flags]
    public enum UiMode
    {
        NightNo = 0x10,
        NightYes = 0x20,
        NightMask = 0x30,
    }

    public class Configuration
    {
        public UiMode UiMode { get; set; }
    }

    public class Resources
    {
        /// <summary>
        /// Night or not follows AppCompat's default night mode; "follow system" and "auto" are day
        /// on this device.
        /// </summary>
        public Configuration Configuration => new Configuration
        {
            UiMode = Support.V7.App.AppCompatDelegate.DefaultNightMode == Support.V7.App.AppCompatDelegate.ModeNightYes
                ? UiMode.NightYes
                : UiMode.NightNo,
        };
    }
}

namespace Android.OS
{
    public interface IParcelable
    {
    }

    public enum Pattern
    {
        Literal,
        Prefix,
    }

    public enum BuildVersionCodes
    {
        JellyBeanMr2 = 18,
        M = 23,
        O = 26,
        P = 28,
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Android reports the running device's API level; this stub always reports P.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
        }
    }

    public class Bundle : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Values;

        public Bundle() => Values = new Dictionary<string, object>();

        internal Bundle(Dictionary<string, object> values) => Values = new Dictionary<string, object>(values);

        public string GetString(string key) => Values.TryGetValue(key, out var value) ? value as string : null;

        public object Get(string key) => Values.TryGetValue(key, out var value) ? value : null;

        public void Put(string key, object value) => Values[key] = value;
    }

    public class PowerManager
    {
        public static PowerManager FromContext(Content.Context context) => new PowerManager();

        /// <summary>
        /// Android answers for the package it is given; this stub ignores the name and gives the
        /// device's one setting for any package.
        /// </summary>
        public bool IsIgnoringBatteryOptimizations(string packageName) => Device.Current.IgnoresBatteryOptimizations;
    }
}

namespace Android.Text
{
    public static class TextUtils
    {
        public static bool IsEmpty(string text) => string.IsNullOrEmpty(text);
    }
}

namespace Android.Net
{
    public class Uri
    {
        /// <summary>
        /// Android's Uri also parses the text into scheme, host, path and other parts; this one
        /// keeps the text alone, which is all that ToString gives back.
        /// </summary>
        Uri(string text) => Text = text;

        public string Text { get; }
        public static Uri Parse(string uriString) => new Uri(uriString);
        public override string ToString() => Text;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionRequestIgnoreBatteryOptimizations = "android.settings.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS";
        public const string ActionChannelNotificationSettings = "android.settings.CHANNEL_NOTIFICATION_SETTINGS";
        public const string ExtraAppPackage = "android.provider.extra.APP_PACKAGE";
        public const string ExtraChannelId = "android.provider.extra.CHANNEL_ID";
    }
}

namespace Android.Media
{
    public enum RingtoneType
    {
        Notification = 2,
    }

    public enum AudioUsageKind
    {
        NotificationEvent = 10,
    }

    public static class RingtoneManager
    {
        /// <summary>
        /// Android gives a different default for each ringtone type; this stub ignores the type and
        /// returns the notification sound's URI for every type.
        /// </summary>
        public static Net.Uri GetDefaultUri(RingtoneType type) => Net.Uri.Parse("content://settings/system/notification_sound");
    }

    public class AudioAttributes
    {
        public class Builder
        {
            /// <summary>
            /// The usage is ignored, so the built attributes carry none, unlike Android's.
            /// </summary>
            public Builder SetUsage(AudioUsageKind usage) => this;
            public AudioAttributes Build() => new AudioAttributes();
        }
    }
}

namespace Android.Util
{
    /// <summary>
    /// The device's log: each line goes to standard error.
    /// </summary>
    public static class Log
    {
        public static int Debug(string tag, string message) => Write("D", tag, message);
        public static int Info(string tag, string message) => Write("I", tag, message);
        public static int Warn(string tag, string message) => Write("W", tag, message);
        public static int Error(string tag, string message) => Write("E", tag, message);

        static int Write(string level, string tag, string message)
        {
            Console.Error.WriteLine($"{level}/{tag}: {message}");
            // Android's Log methods return the number of bytes written; this stub always returns
            // 0.
            return 0;
        }
    }
}

namespace Android.Locations
{
    public class Location : Java.Lang.Object
    {
        public Location(string provider) => Provider = provider;

        public string Provider { get; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
    }
}

namespace Android
{
    /// <summary>
    /// The framework's own resources that the app names.
    /// </summary>
    public static class Resource
    {
        public static class String
        {
            public const int Cancel = 17039360;
            public const int Ok = 17039370;
        }

        public static class Id
        {
            public const int Home = 16908332;
        }
    }
}
