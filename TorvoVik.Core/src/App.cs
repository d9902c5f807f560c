/*
 * Registers every creatable type whose name ends in "Service" as a lazy singleton under its
 * interfaces, then starts navigation at MainViewModel.
 */
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform.IoC;
using TorvoVik.Core.ViewModels;

namespace TorvoVik.Core
{
    public class App : MvxApplication
    {
        public override void Initialize()
        {
            CreatableTypes()
                .EndingWith("Service")
                .AsInterfaces()
                .RegisterAsLazySingleton();
            RegisterNavigationServiceAppStart<MainViewModel>();
        }
    }
}
