/*
 * Defines a view model with no state or commands beyond its base class.
 */
using MvvmCross.Core.ViewModels;

namespace TorvoVik.Core.ViewModels
{
    public class AboutViewModel : MvxViewModel
    {
        public AboutViewModel()
        {
        }
    }
}
