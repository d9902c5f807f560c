/*
 * Backs the main screen by exposing whether the server connection is up and how many sensors are
 * cached. It keeps the navigation parameter handed over by Prepare for Initialize, and forwards
 * navigation requests by type to the navigation service. Both status values are fed by observables
 * on the injected services, moved to the UI thread and subscribed as soon as the constructor runs.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using TorvoVik.Core.Interfaces;
using MvvmCross.Core.Navigation;
using ReactiveUI;

namespace TorvoVik.Core.ViewModels
{
    public class MainViewModel : MvxReactiveViewModel, MvvmCross.Core.ViewModels.IMvxViewModel<MainViewModel.Nav>
    {
        private readonly IMvxNavigationService _navigationService;
        private readonly IServerConnectionService _connectionService;
        private readonly ISensorService _sensorService;
        private readonly ObservableAsPropertyHelper<bool> _isConnectedToServer;
        private readonly ObservableAsPropertyHelper<int> _sensorCount;
        private Nav _navParams;

        public MainViewModel(IMvxNavigationService navigationService, IServerConnectionService connectionService, ISensorService sensorService)
        {

            _navigationService = navigationService;
            _connectionService = connectionService;
            _sensorService = sensorService;
            // Connected events map to true and disconnected events to false. DistinctUntilChanged
            // drops repeats, so two disconnects in a row raise one change. Until the first event
            // arrives, the value is false.
            _isConnectedToServer = Observable.Merge(
                _connectionService.Connection.GetConnected().Select(_ => true),
                _connectionService.Connection.GetDisconnected().Select(_ => false))
                .DistinctUntilChanged()
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, vm => vm.IsConnectedToServer, deferSubscription: false, scheduler: null);
            // Reports the cache's count as it changes, starting at 0 before the first CountChanged
            // value arrives.
            _sensorCount = this.WhenAnyObservable(vm => vm._sensorService.SensorCache.CountChanged)
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, vm => vm.SensorCount, initialValue: 0, deferSubscription: false);
            
        }

        /// <summary>
        /// MvvmCross calls Prepare with the navigation parameter before Initialize, which reads the
        /// stored value.
        /// </summary>
        public void Prepare(Nav nav)
        {
            _navParams = nav;
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            var mapNavParams = new MapViewModel.Nav()
            {
                StartAtCoordinates = _navParams.StartAtCoordinates,
                StartingLatitude = _navParams.Latitude,
                StartingLongitude = _navParams.Longitude
            };
        }

        public void NavigateTo(Type viewModelType)
        {
            _navigationService.Navigate(viewModelType);
        }

        public void NavigateTo(Type viewModelType, IDictionary<string, string> parameters)
        {
            _navigationService.Navigate(viewModelType, parameters);
        }

        public bool IsConnectedToServer => _isConnectedToServer.Value;

        public int SensorCount => _sensorCount.Value;
        
        /// <summary>
        /// Start parameters: whether to open at a given point, and that point's latitude and
        /// longitude.
        /// </summary>
        public class Nav
        {
            public bool StartAtCoordinates { get; set; }
            public double Latitude { get; set; }
            public double Longitude { get; set; }
        }

    }
}
