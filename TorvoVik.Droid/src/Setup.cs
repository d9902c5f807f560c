/*
 * Configures the Android side of the MvvmCross app. The constructor starts App Center analytics
 * and crash reporting and logs what it reports about the install and the previous session. The
 * overrides supply the core app, the view assemblies, the binding factories, the view presenter
 * and a Serilog-backed log provider. InitializeFirstChance sets up the Akavache cache, registers
 * the platform service singletons and routes Splat logging into the MvvmCross log through
 * MyRxLogger. InitializeLastChance reads the saved day/night setting once and applies it as the
 * AppCompat default night mode on the main thread scheduler.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reflection;
using Akavache;
using Android.Content;
using Android.Support.V7.App;
using Android.Util;
using Android.Widget;
using TorvoVik.Core;
using TorvoVik.Core.Interfaces;
using TorvoVik.Droid.Services;
using MvvmCross.Binding.BindingContext;
using MvvmCross.Binding.Bindings.Target.Construction;
using MvvmCross.Core.ViewModels;
using MvvmCross.Droid.Support.V7.AppCompat;
using MvvmCross.Droid.Support.V7.Preference;
using MvvmCross.Droid.Support.V7.RecyclerView;
using MvvmCross.Droid.Views;
using MvvmCross.Platform;
using MvvmCross.Platform.Logging;
using ReactiveUI;
using Serilog;
using Splat;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Plugin.CurrentActivity;
using Plugin.Permissions;
using Serilog.Events;

namespace TorvoVik.Droid
{
    public class Setup : MvxAppCompatSetup
    {
        public Setup(Context applicationContext) : base(applicationContext)
        {
            // Lets AppCompat load vector drawables from resources.
            AppCompatDelegate.CompatVectorFromResourcesEnabled = true;
            
            AppCenter.Start("<APP_CENTER_SECRET>", 
                typeof(Analytics), typeof(Crashes));

            // None of the three tasks below is awaited, so setup goes on at once and their log
            // lines may appear later, in any order.
            AppCenter.GetInstallIdAsync().ContinueWith(id =>
            {
                Android.Util.Log.Info(nameof(Setup), $"AppCenter Id: {id.Result}");
            });
            Crashes.HasCrashedInLastSessionAsync().ContinueWith(hasCrashed =>
            {
                Android.Util.Log.Info(nameof(Setup), $"Crashed in last session: {hasCrashed.Result}");
            });
            Crashes.GetLastSessionCrashReportAsync().ContinueWith(report =>
            {
                // A null report means there was no crash last session; the ?. keeps that case from
                // throwing, and the line then logs an empty exception.
                Android.Util.Log.Info(nameof(Setup), $"Last Session Crash Report Exception: {report.Result?.Exception}");
            });
            
        }

        protected override IMvxApplication CreateApp()
        {
            return new Core.App();
        }

        protected override IEnumerable<Assembly> AndroidViewAssemblies
        {
            get
            {
                // Starts from the base list and adds the assembly that holds MvxRecyclerView. A
                // new list is built on every read.
                var views = new List<Assembly>(base.AndroidViewAssemblies) 
                {
                    typeof(MvxRecyclerView).Assembly
                };
                return views;
            }
        }

        protected override void FillTargetFactories(IMvxTargetBindingFactoryRegistry registry)
        {
            base.FillTargetFactories(registry);

            // Used for Preferences Binding
            MvxPreferenceSetupHelper.FillTargetFactories(registry);
        }

        protected override void InitializeFirstChance()
        {
            base.InitializeFirstChance();

            // The application name and the UTC date kind are set before EnsureInitialized, so the
            // cache opens under that name and stores dates as UTC.
            BlobCache.ApplicationName = "TorvoVik";
            BlobCache.ForcedDateTimeKind = DateTimeKind.Utc;
            BlobCache.EnsureInitialized();

            // Registered as lazy singletons: each factory runs on the first resolve, and that
            // instance is reused afterwards.
            Mvx.RegisterSingleton<IDialogAlertService>(() => new DialogAlertService());
            Mvx.RegisterSingleton<IUserNotificationService>(() => new UserNotificationService());
            Mvx.RegisterSingleton<IWebSocketConnectionFactoryService>(() => new WebSocketConnectionFactoryService());

            // Splat log output at Debug and above goes into the MvvmCross log under the name
            // RxLogger.
            Locator.CurrentMutable.RegisterConstant(new MyRxLogger { Level = Splat.LogLevel.Debug }, typeof(Splat.ILogger));
        }

        protected override void InitializeLastChance()
        {
            base.InitializeLastChance();

            // Each resolve of IMvxBindingContext yields a new MvxBindingContext.
            Mvx.RegisterType<IMvxBindingContext, MvxBindingContext>();

            var uss = Mvx.Resolve<IUserSettingsService>();

            // FirstAsync takes only the current setting, so later changes to the preference are
            // not applied here. ObserveOn moves the assignment onto the main thread scheduler.
            uss.DayNightModeTheme
                .FirstAsync()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(mode =>
                {
                    // Each DayNightMode maps to one AppCompat night mode; for example, Light gives
                    // ModeNightNo and Dark gives ModeNightYes.
                    switch (mode)
                    {
                        case DayNightMode.Light:
                            AppCompatDelegate.DefaultNightMode = AppCompatDelegate.ModeNightNo;
                            break;
                        case DayNightMode.Dark:
                            AppCompatDelegate.DefaultNightMode = AppCompatDelegate.ModeNightYes;
                            break;
                        case DayNightMode.BatterySaver:
                            AppCompatDelegate.DefaultNightMode = AppCompatDelegate.ModeNightAuto;
                            break;
                        case DayNightMode.SystemDefault:
                        // The system default and any unknown value both follow the system setting.
                        default:
                            AppCompatDelegate.DefaultNightMode = AppCompatDelegate.ModeNightFollowSystem;
                            break;
                    }   
                });
        }

        protected override IMvxAndroidViewPresenter CreateViewPresenter()
        {
            // Gives the presenter the same extended assembly list, including the RecyclerView
            // assembly.
            return new MvxAppCompatViewPresenter(AndroidViewAssemblies);
        }

        protected override MvxLogProviderType GetDefaultLogProviderType()
        {
            return MvxLogProviderType.Serilog;
        }
        
        protected override IMvxLogProvider CreateLogProvider()
        {
            // The static Serilog logger is configured before the base builds the Serilog provider
            // chosen above. With this template, a debug message "Loaded" is written as "[Debug]
            // Loaded", followed by a new line and any exception text.
            Serilog.Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.AndroidLog(LogEventLevel.Verbose, outputTemplate:
                    "[{Level}] {Message:l}{NewLine:l}{Exception:l}")
                .CreateLogger();

            return base.CreateLogProvider();
        }

        /// <summary>
        /// Adapts Splat's logger interface to the MvvmCross log. Its constructor needs an
        /// IMvxLogProvider to be resolvable.
        /// </summary>
        private class MyRxLogger : Splat.ILogger
        {
            private readonly IMvxLog _log;

            public MyRxLogger()
            {
                _log = Mvx.Resolve<IMvxLogProvider>().GetLogFor("RxLogger");
            }

            public Splat.LogLevel Level { get; set; }

            public void Write(string message, Splat.LogLevel logLevel)
            {
                // Messages ranked below Level, in the enum's order, are dropped.
                if (logLevel < Level)
                    return;

                _log.Log(ToLevel(logLevel), () => message);
            }

            /// <summary>
            /// The exception overloads fold the exception's text into the message after a space.
            /// The Type overloads ignore the type.
            /// </summary>
            public void Write(Exception exception, string message, Splat.LogLevel logLevel) => Write(message + " " + exception, logLevel);
            public void Write(string message, Type type, Splat.LogLevel logLevel) => Write(message, logLevel);
            public void Write(Exception exception, string message, Type type, Splat.LogLevel logLevel) => Write(exception, message, logLevel);

            private static MvxLogLevel ToLevel(Splat.LogLevel level)
            {
                switch (level)
                {
                    case Splat.LogLevel.Fatal:
                        return MvxLogLevel.Fatal;
                    case Splat.LogLevel.Warn:
                        return MvxLogLevel.Warn;
                    case Splat.LogLevel.Info:
                        return MvxLogLevel.Info;
                    case Splat.LogLevel.Debug:
                        return MvxLogLevel.Debug;
                    // Error, and any level not listed above, maps to MvxLogLevel.Error.
                    default:
                        return MvxLogLevel.Error;
                }
            }
        }
    }
}
