// Working replacement for MvvmCross 5's navigation service, view-model loading and view
// presenter contract, written from this app's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Core.ViewModels;
using MvvmCross.Core.Views;
using MvvmCross.Platform;
using MvvmCross.Platform.Logging;

namespace MvvmCross.Core.Views
{
    public interface IMvxViewPresenter
    {
        void Show(MvxViewModelRequest request);
        bool Close(IMvxViewModel viewModel);
    }
}

namespace MvvmCross.Core.ViewModels
{
    public static class MvxViewModelLoader
    {
        /// <summary>
        /// Builds the view model through IoC and prepares it with the parameter, or with one built
        /// from the request's parameter values. Initialize is started here; its exception is
        /// logged, never thrown at the caller.
        /// </summary>
        public static IMvxViewModel LoadViewModel(MvxViewModelRequest request, object parameter = null)
        {
            var viewModel = (IMvxViewModel)Mvx.IocConstruct(request.ViewModelType);
            var parameterType = request.ViewModelType.GetInterfaces()
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IMvxViewModel<>))
                ?.GetGenericArguments()[0];
            if (parameter == null && parameterType != null && request.ParameterValues != null)
                parameter = request.ParameterValues.FromSimplePropertyDictionary(parameterType);
            if (parameter != null && parameterType != null)
                typeof(IMvxViewModel<>).MakeGenericType(parameterType).GetMethod("Prepare").Invoke(viewModel, new[] { parameter });
            viewModel.Prepare();
            InitializeLogged(viewModel);
            return viewModel;
        }

        static async void InitializeLogged(IMvxViewModel viewModel)
        {
            try
            {
                await viewModel.Initialize();
            }
            catch (Exception e)
            {
                Mvx.Resolve<IMvxLogProvider>().GetLogFor("MvxViewModelLoader")
                    .ErrorException("Initialize of " + viewModel.GetType().Name + " failed", e);
            }
        }
    }
}

namespace MvvmCross.Core.Navigation
{
    public interface IMvxNavigationService
    {
        Task Navigate(Type viewModelType);
        Task Navigate(Type viewModelType, IDictionary<string, string> parameterValues);
        Task Navigate<TViewModel>() where TViewModel : IMvxViewModel;
        Task Navigate<TViewModel, TParameter>(TParameter param) where TViewModel : IMvxViewModel<TParameter>;
        Task<bool> Close(IMvxViewModel viewModel);
    }

    /// <summary>
    /// Loads the view model and hands it to the view presenter that the setup registered.
    /// </summary>
    public class MvxNavigationService : IMvxNavigationService
    {
        public Task Navigate(Type viewModelType) => Navigate(new MvxViewModelRequest(viewModelType), null);

        public Task Navigate(Type viewModelType, IDictionary<string, string> parameterValues) =>
            Navigate(new MvxViewModelRequest(viewModelType) { ParameterValues = parameterValues }, null);

        public Task Navigate<TViewModel>() where TViewModel : IMvxViewModel => Navigate(typeof(TViewModel));

        public Task Navigate<TViewModel, TParameter>(TParameter param) where TViewModel : IMvxViewModel<TParameter> =>
            Navigate(new MvxViewModelRequest(typeof(TViewModel)), param);

        Task Navigate(MvxViewModelRequest request, object parameter)
        {
            var viewModel = MvxViewModelLoader.LoadViewModel(request, parameter);
            Mvx.Resolve<IMvxViewPresenter>().Show(new MvxViewModelInstanceRequest(viewModel));
            return Task.CompletedTask;
        }

        public Task<bool> Close(IMvxViewModel viewModel) => Task.FromResult(Mvx.Resolve<IMvxViewPresenter>().Close(viewModel));
    }
}
