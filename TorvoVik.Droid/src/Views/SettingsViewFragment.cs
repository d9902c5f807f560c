/*
 * Settings screen built from Resource.Xml.preferences. OnCreateView binds four preferences to
 * SettingsViewModel properties, two of them through converters. A weak subscription to the view
 * model reacts to DayNightMode changes by setting the AppCompat night mode and recreating the
 * activity. While the fragment is attached to MainView, the navigation drawer is closed and locked
 * shut, and OnDetach unlocks it. The two notification preferences open the system channel settings
 * on Android O and later, and are hidden on older versions.
 */
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Android.OS;
using Android.Support.V7.App;
using Android.Support.V7.Preferences;
using Android.Views;
using TorvoVik.Droid.Services;
using TorvoVik.Core.ViewModels;
using TorvoVik.Core.Converters;
using MvvmCross.Binding.BindingContext;
using MvvmCross.Binding.Droid.BindingContext;
using MvvmCross.Droid.Support.V7.Preference;
using MvvmCross.Droid.Views.Attributes;
using MvvmCross.Platform.Platform;
using MvvmCross.Platform.WeakSubscription;

namespace TorvoVik.Droid.Views
{
    [MvxFragmentPresentation(typeof(MainViewModel), Resource.Id.content_frame, true)]
    [Android.Runtime.Register("com.example.torvovik.views.SettingsViewFragment")]
    public class SettingsViewFragment : MvxPreferenceFragmentCompat<SettingsViewModel>
	{
		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			// The preferences were already loaded in OnCreatePreferences during OnCreate, so
			// FindPreference below can locate them by key.
			var view = base.OnCreateView(inflater, container, savedInstanceState);

			var serverEnd = (EditTextPreference)FindPreference("pref_tellaro_server");
			var appThemeEnd = (ListPreference)FindPreference("pref_theme");
			var coordinateEnd = (ListPreference)FindPreference("pref_coordinate_system");
			var tokenEnd = (EditTextPreference)FindPreference("authorization_token");
			var alertNotifications = FindPreference("pref_notification_channel_alerts");
			var powerNotifications = FindPreference("pref_notification_channel_power");

			// Notification channels exist only from API 26 (O), so the channel entries have no
			// purpose on older devices.
			if (Build.VERSION.SdkInt < BuildVersionCodes.O)
			{
				alertNotifications.Visible = false;
				powerNotifications.Visible = false;
			}
			else
			{
				alertNotifications.PreferenceClick += Channel_PreferenceClick;
				powerNotifications.PreferenceClick += Channel_PreferenceClick;
			}

			var set = this.CreateBindingSet<SettingsViewFragment, SettingsViewModel>();
			set.Bind(serverEnd)
				.For(v => v.Text)
				.To(vm => vm.TellaroServerAddress);

			set.Bind(tokenEnd)
				.For(v => v.Text)
				.To(vm => vm.AuthorizationToken);

			 set.Bind(appThemeEnd)
			 	.For(v => v.Value)
			 	.To(vm => vm.DayNightMode)
			 	.WithConversion(new DayNightModeThemeConverter());

			set.Bind(coordinateEnd)
				.For(v => v.Value)
				.To(vm => vm.CoordinateSystem)
				.WithConversion(new CoordinateSystemConverter());

			set.Apply();

			// Weak subscription, so the view model's PropertyChanged event does not by itself keep
			// this fragment alive.
			ViewModel.WeakSubscribe(ViewModelPropertyChanged);
			
			return view;
		}

		public override void OnCreatePreferences(Bundle savedInstanceState, string rootKey)
		{
			AddPreferencesFromResource(Resource.Xml.preferences);
		}

		public override void OnAttach(Android.Content.Context context)
		{
			base.OnAttach(context);

			// Any host other than MainView yields null, and the drawer is left alone.
			var drawerLayout = (context as MainView)?.DrawerLayout;
			drawerLayout?.CloseDrawers();
			drawerLayout?.SetDrawerLockMode(Android.Support.V4.Widget.DrawerLayout.LockModeLockedClosed);
		}

		public override void OnDetach()
		{
			var drawerLayout = (Activity as MainView)?.DrawerLayout;
			drawerLayout?.SetDrawerLockMode(Android.Support.V4.Widget.DrawerLayout.LockModeUnlocked);

			base.OnDetach();
		}

        private void ViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // For example, picking Dark maps to ModeNightYes and BatterySaver maps to
            // ModeNightAuto, while any unlisted value falls back to FollowSystem. The activity is
            // then recreated so the new theme takes effect.
            if (args.PropertyName == "DayNightMode")
            {
                switch (ViewModel.DayNightMode)
                {
					case Core.DayNightMode.Light:
					    AppCompatDelegate.DefaultNightMode = AppCompatDelegate.ModeNightNo;break;
					case Core.DayNightMode.Dark:
						AppCompatDelegate.DefaultNightMode = AppCompatDelegate.ModeNightYes;break;
					case Core.DayNightMode.BatterySaver:
						AppCompatDelegate.DefaultNightMode = AppCompatDelegate.ModeNightAuto;break;
					default:
						AppCompatDelegate.DefaultNightMode = AppCompatDelegate.ModeNightFollowSystem;break;
                }
				Activity?.Recreate();
            }
        }

		private void Channel_PreferenceClick(object sender, Preference.PreferenceClickEventArgs args)
		{
			if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
			{
				var intent = new Android.Content.Intent(Android.Provider.Settings.ActionChannelNotificationSettings);
				intent.PutExtra(Android.Provider.Settings.ExtraAppPackage, args.Preference.Context.PackageName);
				// Defaults to the alert channel, so a key matching neither case still opens the
				// alert channel's settings.
				var channel = UserNotificationService.ChannelAlertId;
				switch(args.Preference.Key)
				{
					case "pref_notification_channel_alerts":
						channel = UserNotificationService.ChannelAlertId;break;
					case "pref_notification_channel_power":
						channel = UserNotificationService.ChannelPowerId;break;
				}
				intent.PutExtra(Android.Provider.Settings.ExtraChannelId, channel);

				args.Preference.Context.StartActivity(intent);
			}

			// The click is marked handled on every API level, including below O where nothing is
			// launched.
			args.Handled = true;
		}
	}
}
