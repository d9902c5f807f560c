/*
 * Presents the sensors held by the sensor service's cache as a sorted, live list. It also offers
 * navigation to add a sensor or to review pending changes. The constructor mirrors the service's
 * sending-updates stream into SendingNetworkData. Initialize then connects to the cache and binds
 * the list, and ViewDestroy disposes that binding. Each list item wraps a Sensor in a
 * DeletableSensorViewModel, whose command asks the sensor service to delete it and shows an alert
 * if that fails.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Binding;
using TorvoVik.Core.Interfaces;
using TorvoVik.Core.Models;
using MvvmCross.Core.Navigation;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using MvvmCross.Platform.Logging;
using ReactiveUI;

namespace TorvoVik.Core.ViewModels
{
    public class EmplaceViewModel : MvxReactiveViewModel
    {
        private readonly IMvxNavigationService _navigationService;
        private readonly IMvxLog _log;
        private readonly ISensorService _sensorService;
        private readonly ObservableAsPropertyHelper<bool> _sendingNetworkData;
        private IMvxAsyncCommand _addSensorCommand;
        private IMvxAsyncCommand<string> _addSensorCommandWithId;
        private IMvxAsyncCommand _showPendingChanges;
        private IDisposable _disp;
        private ReadOnlyObservableCollection<DeletableSensorViewModel> _sensors;

        public EmplaceViewModel(IMvxNavigationService navigationService, IMvxLogProvider logProvider, ISensorService sensorService)
        {
            _navigationService = navigationService;
            _log = logProvider.GetLogFor("EmplaceViewModel");
            _sensorService = sensorService;
            // Updates are moved to the UI thread before they become SendingNetworkData. Because
            // deferSubscription is false, the stream is subscribed here in the constructor, not on
            // the first read.
            _sendingNetworkData = _sensorService.SendingSensorUpdates
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, vm => vm.SendingNetworkData, deferSubscription: false, scheduler: null);
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            var stopwatch = Stopwatch.StartNew();
            // Each cache change becomes a DeletableSensorViewModel, is ordered by ascending Id and
            // is applied on the UI thread to the collection that Bind returns through this
            // variable. For example, sensors added with Ids 7 then 3 appear as 3, 7.
            ReadOnlyObservableCollection<DeletableSensorViewModel> sensors;
            // The subscription is kept in _disp; disposing it when the view is destroyed stops the
            // bound collection from following the cache.
            _disp = _sensorService.SensorCache.Connect()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Transform(s => new DeletableSensorViewModel(s))
                .Sort(SortExpressionComparer<DeletableSensorViewModel>.Ascending(s => s.Id))
                .Bind(out sensors)
                .Subscribe();
            // Assigning through the setter raises the change notification, so a view already bound
            // to Sensors picks up the new collection.
            Sensors = sensors;
            stopwatch.Stop();
            _log.Trace($"Sensor Load from Cache took: {stopwatch.ElapsedMilliseconds} ms");
        }

        public override void ViewDestroy()
        {
            base.ViewDestroy();
            // The null check covers a view destroyed before Initialize assigned the subscription.
            _disp?.Dispose();
        }

        public ReadOnlyObservableCollection<DeletableSensorViewModel> Sensors
        {
            get { return _sensors; }
            set { this.SetProperty(ref _sensors, value); }
        }

        /// <summary>
        /// Each command is built on first access and cached in its field, so every later read
        /// returns the same instance.
        /// </summary>
        public IMvxAsyncCommand AddSensorCommand =>
            _addSensorCommand ?? (_addSensorCommand = new MvxAsyncCommand(async () =>
            {
                await _navigationService.Navigate<AddSensorViewModel>();
            }));

        public IMvxAsyncCommand<string> AddSensorCommandWithId =>
            _addSensorCommandWithId ?? (_addSensorCommandWithId = new MvxAsyncCommand<string>(async sensorId =>
            {
                // The sensor id reaches AddSensorViewModel inside the NavObject that NavigateWith
                // builds.
                await _navigationService.Navigate<AddSensorViewModel, AddSensorViewModel.NavObject>(AddSensorViewModel.NavigateWith(sensorId));
            }));

        public IMvxAsyncCommand ShowPendingChanges =>
            _showPendingChanges ?? (_showPendingChanges = new MvxAsyncCommand(async () =>
            {
                await _navigationService.Navigate<PendingChangesViewModel>();
            }));

        public bool SendingNetworkData => _sendingNetworkData.Value;

        public class DeletableSensorViewModel : SensorViewModel
        {
            private ReactiveCommand<Unit, Unit> _deleteSensor;

            public DeletableSensorViewModel(Sensor sensor) : base(sensor)
            {
            }

            public ReactiveCommand<Unit, Unit> DeleteSensor
            {
                get
                {
                    if (_deleteSensor != null)
                        return _deleteSensor;

                    // The sensor service is resolved from the Mvx container when the command runs,
                    // because this item receives only a Sensor.
                    _deleteSensor = ReactiveCommand.CreateFromTask(async _ =>
                    {
                        await Mvx.Resolve<ISensorService>().DeleteSensorAsync(Sensor).ConfigureAwait(false);
                    });
                    // A failed delete lands in ThrownExceptions rather than escaping the command.
                    // Subscribing here shows each exception's message in a "Delete failed" alert
                    // and keeps it from ReactiveUI's default exception handler.
                    _deleteSensor.ThrownExceptions.Subscribe(ex =>
                    {
                        Mvx.Resolve<IDialogAlertService>().Alert(ex.Message, "Delete failed", "OK").Subscribe();
                    });
                    return _deleteSensor;
                }
            }
        }
    }
}
