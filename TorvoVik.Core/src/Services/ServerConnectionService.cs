using System;
using System.Reactive.Linq;
using TorvoVik.Core.Interfaces;
using TorvoVik.Core.Server;
using MvvmCross.Platform;
using ReactiveUI;
using Refit;

namespace TorvoVik.Core.Services
{
    /// <summary>
    /// Keeps the socket connection in step with the stored server address and builds REST clients
    /// against the same address.
    /// </summary>
    public sealed class ServerConnectionService : IServerConnectionService
    {
        public string Url { get; private set; }

        public IPersistentServerConnection Connection { get; } = new PersistentServerConnection();

        private IUserSettingsService _userSettings;

        public ServerConnectionService()
        {
            _userSettings = Mvx.Resolve<IUserSettingsService>();

            // DistinctUntilChanged stops an unchanged address from tearing down and reopening the
            // socket; the BehaviorSubject replays the stored address, so Url is set during
            // construction and the first connection follows on the task pool.
            _userSettings.TellaroServerAddress
                .DistinctUntilChanged()
                .Do(url => Url = url)
                .ObserveOn(RxApp.TaskpoolScheduler)
                .Subscribe(url =>
                    {
                        ((PersistentServerConnection)Connection).ChangeConnectionParameters(url);
                    });
        }

        /// <summary>
        /// Builds a new Refit client on each call from the latest Url, so callers pick up address
        /// changes but should not keep one across them.
        /// </summary>
        public IEllebexServerApi TellaroServerApi() => RestService.For<IEllebexServerApi>(Url);
    }
}
