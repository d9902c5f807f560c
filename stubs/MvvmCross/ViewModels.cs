// Working replacement for MvvmCross 5's view-model layer (application, view models, bundles,
// requests), written from this app's callers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MvvmCross.Core.Navigation;
using MvvmCross.Platform;
using MvvmCross.Platform.IoC;

namespace MvvmCross.Core.ViewModels
{
    public interface IMvxApplication
    {
        void Initialize();
    }

    public interface IMvxAppStart
    {
        void Start();
    }

    /// <summary>
    /// The app start that RegisterNavigationServiceAppStart registers: it navigates to the first
    /// view model.
    /// </summary>
    public class MvxNavigationServiceAppStart<TViewModel> : IMvxAppStart where TViewModel : IMvxViewModel
    {
        public void Start() => Mvx.Resolve<IMvxNavigationService>().Navigate<TViewModel>();
    }

    public abstract class MvxApplication : IMvxApplication
    {
        public virtual void Initialize()
        {
        }

        protected IEnumerable<Type> CreatableTypes() => GetType().Assembly.CreatableTypes();

        protected void RegisterNavigationServiceAppStart<TViewModel>() where TViewModel : IMvxViewModel =>
            Mvx.RegisterSingleton<IMvxAppStart>(new MvxNavigationServiceAppStart<TViewModel>());
    }

    public interface IMvxViewModel : INotifyPropertyChanged
    {
        void Prepare();
        Task Initialize();
        void ViewDestroy();
    }

    public interface IMvxViewModel<TParameter> : IMvxViewModel
    {
        void Prepare(TParameter parameter);
    }

    public abstract class MvxViewModel : IMvxViewModel
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void Prepare()
        {
        }

        public virtual Task Initialize() => Task.CompletedTask;

        /// <summary>
        /// Its view is gone for good: what the view model follows can be let go.
        /// </summary>
        public virtual void ViewDestroy()
        {
        }

        protected virtual void SaveStateToBundle(IMvxBundle bundle)
        {
        }

        protected virtual void ReloadFromBundle(IMvxBundle state)
        {
        }

        public void RaisePropertyChanged([CallerMemberName] string whichProperty = "") =>
            RaisePropertyChanged(new PropertyChangedEventArgs(whichProperty));

        public virtual void RaisePropertyChanged(PropertyChangedEventArgs changedArgs) => PropertyChanged?.Invoke(this, changedArgs);

        /// <summary>
        /// Stores the value and raises PropertyChanged; false when the value was already there.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }
    }

    public interface IMvxBundle
    {
        IDictionary<string, string> Data { get; }
    }

    public class MvxBundle : IMvxBundle
    {
        public MvxBundle(IDictionary<string, string> data = null)
        {
            Data = data ?? new Dictionary<string, string>();
        }

        public IDictionary<string, string> Data { get; }

        /// <summary>
        /// Adds each public property of the object under its name, as text.
        /// </summary>
        public void Write(object toStore)
        {
            foreach (var pair in toStore.ToSimplePropertyDictionary())
                Data[pair.Key] = pair.Value;
        }
    }

    public class MvxViewModelRequest
    {
        public MvxViewModelRequest()
        {
        }

        public MvxViewModelRequest(Type viewModelType)
        {
            ViewModelType = viewModelType;
        }

        public Type ViewModelType { get; set; }
        public IDictionary<string, string> ParameterValues { get; set; }
    }

    public class MvxViewModelRequest<TViewModel> : MvxViewModelRequest where TViewModel : IMvxViewModel
    {
        public MvxViewModelRequest() : base(typeof(TViewModel))
        {
        }

        public static MvxViewModelRequest GetDefaultRequest() => new MvxViewModelRequest<TViewModel>();
    }

    /// <summary>
    /// A request for a view model that is already made: the presenter shows this instance.
    /// </summary>
    public class MvxViewModelInstanceRequest : MvxViewModelRequest
    {
        public MvxViewModelInstanceRequest(IMvxViewModel viewModel) : base(viewModel.GetType())
        {
            ViewModelInstance = viewModel;
        }

        public IMvxViewModel ViewModelInstance { get; }
    }

    public static class MvxSimplePropertyDictionaryExtensions
    {
        /// <summary>
        /// Each readable public property as text in the current culture; nulls are left out.
        /// </summary>
        public static IDictionary<string, string> ToSimplePropertyDictionary(this object input) =>
            input.GetType().GetProperties()
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .Select(p => new { p.Name, Value = p.GetValue(input) })
                .Where(p => p.Value != null)
                .ToDictionary(p => p.Name, p => Convert.ToString(p.Value, CultureInfo.CurrentCulture));

        /// <summary>
        /// Builds an object of the type from such a dictionary, converting each text back to its
        /// property's type.
        /// </summary>
        public static object FromSimplePropertyDictionary(this IDictionary<string, string> data, Type type)
        {
            var result = Activator.CreateInstance(type);
            foreach (var property in type.GetProperties().Where(p => p.CanWrite && data.ContainsKey(p.Name)))
                property.SetValue(result, Convert.ChangeType(data[property.Name], property.PropertyType, CultureInfo.CurrentCulture));
            return result;
        }
    }
}
