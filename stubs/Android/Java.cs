// Plain stand-in for the Java bridge of Xamarin.Android (Java.Lang, Android.Runtime): every peer is
// a plain .NET object here.
using System;

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer,
        TransferLocalRef,
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name) => Name = name;

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    /// <summary>
    /// Names the app's Resource class, as Xamarin's build does in Resource.Designer.cs.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName) => FullName = fullName;

        public string FullName { get; }
        public bool IsApplication { get; set; }
    }

    public static class ResourceIdManager
    {
        /// <summary>
        /// The app's ids are final here; there are no library ids to update.
        /// </summary>
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public Object()
        {
            Handle = new IntPtr(1);
        }

        public Object(IntPtr handle, Android.Runtime.JniHandleOwnership transfer)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; private set; }

        public virtual void Dispose() => Handle = IntPtr.Zero;
    }

    public class Exception : System.Exception
    {
        public Exception(string message = null) : base(message)
        {
        }

        public void PrintStackTrace() => Console.Error.WriteLine(this);
    }

    public class Class
    {
        Class(Type type) => Name = type.GetCustomAttributes(typeof(Android.Runtime.RegisterAttribute), false) is Android.Runtime.RegisterAttribute[] { Length: > 0 } register
            ? register[0].Name
            : type.FullName;

        public string Name { get; }

        public static Class FromType(Type type) => new Class(type);
    }
}

namespace Java.Lang
{
    public sealed class String : Object
    {
        readonly string _value;

        public String(string value) => _value = value;

        public override string ToString() => _value;
    }
}
