using System.ComponentModel;
using MvvmCross.Core.ViewModels;
using ReactiveUI;

namespace TorvoVik.Core.ViewModels
{
    /// <summary>
    /// An MvxViewModel that ReactiveUI accepts. Every change notification, whether raised by
    /// MvvmCross's SetProperty and RaisePropertyChanged or by ReactiveUI's ToProperty, goes through
    /// ReactiveUI, which raises the one PropertyChanged event that both frameworks watch.
    /// </summary>
    public abstract class MvxReactiveViewModel : MvxViewModel, IReactiveObject
    {
        /// <summary>
        /// ReactiveUI hands its notifications to the events only once they are subscribed to it.
        /// </summary>
        protected MvxReactiveViewModel()
        {
            this.SubscribePropertyChangingEvents();
            this.SubscribePropertyChangedEvents();
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public override void RaisePropertyChanged(PropertyChangedEventArgs changedArgs)
            => IReactiveObjectExtensions.RaisePropertyChanged(this, changedArgs.PropertyName);

        void IReactiveObject.RaisePropertyChanging(PropertyChangingEventArgs args) => PropertyChanging?.Invoke(this, args);

        void IReactiveObject.RaisePropertyChanged(PropertyChangedEventArgs args) => base.RaisePropertyChanged(args);
    }
}
