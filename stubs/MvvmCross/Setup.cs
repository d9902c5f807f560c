// Working replacement for MvvmCross 5's platform-independent setup, written from this app's
// callers: the order in which logging, IoC, plugins, the app and the platform start.
using System;
using MvvmCross.Core.Navigation;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using MvvmCross.Platform.IoC;
using MvvmCross.Platform.Logging;
using MvvmCross.Plugins.Messenger;

namespace MvvmCross.Core.Platform
{
    public abstract class MvxSetup
    {
        /// <summary>
        /// Registers into the process's container; what a registration replaces stays resolvable
        /// until then.
        /// </summary>
        public virtual void Initialize()
        {
            Mvx.RegisterSingleton<IMvxLogProvider>(CreateLogProvider());
            Mvx.RegisterSingleton<IMvxMessenger>(new MvxMessengerHub());
            Mvx.RegisterSingleton<IMvxNavigationSerializer>(new MvxJsonNavigationSerializer());
            Mvx.RegisterSingleton<IMvxNavigationService>(new MvxNavigationService());
            InitializeFirstChance();
            var app = CreateApp();
            Mvx.RegisterSingleton(app);
            app.Initialize();
            InitializePlatform();
            InitializeLastChance();
        }

        protected virtual MvxLogProviderType GetDefaultLogProviderType() => MvxLogProviderType.Serilog;

        protected virtual IMvxLogProvider CreateLogProvider()
        {
            switch (GetDefaultLogProviderType())
            {
                case MvxLogProviderType.Serilog:
                    return new MvxSerilogLogProvider();
                default:
                    throw new NotSupportedException(GetDefaultLogProviderType().ToString());
            }
        }

        protected virtual void InitializeFirstChance()
        {
        }

        protected abstract IMvxApplication CreateApp();

        /// <summary>
        /// The platform's views, presenter and bindings.
        /// </summary>
        protected abstract void InitializePlatform();

        protected virtual void InitializeLastChance()
        {
        }
    }
}
