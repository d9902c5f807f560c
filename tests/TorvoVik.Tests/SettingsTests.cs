/*
 * Checks the settings page and the about dialog on the running app. OpenSettings waits for the map
 * page, picks settings from the drawer, and returns the fragment once it fills the content frame.
 * The main test changes three preferences and follows the theme change through a recreated main
 * screen. It then opens a notification channel's system settings, restarts the app and expects
 * every changed value kept.
 */
using System.Linq;
using System.Reactive.Linq;
using Android.Support.V7.App;
using Android.Support.V7.Preferences;
using Android.Widget;
using MvvmCross.Platform;
using TorvoVik.Core;
using TorvoVik.Core.Interfaces;
using TorvoVik.Droid;
using TorvoVik.Droid.Views;
using Xunit;

namespace TorvoVik.Tests
{
    public class SettingsTests : RunningApp
    {
        SettingsViewFragment OpenSettings()
        {
            // Waiting for the map page first means the main activity and its drawer exist before
            // navigating.
            MapPage();
            Navigate(Resource.Id.nav_settings);
            Until(() => Main.SupportFragmentManager.FindFragmentById(Resource.Id.content_frame) is SettingsViewFragment, "the settings page");
            return OnMain(() => (SettingsViewFragment)Main.SupportFragmentManager.FindFragmentById(Resource.Id.content_frame));
        }

        [Fact]
        public void SettingsChangeAndAreKeptAndTheThemeRecreatesTheScreen()
        {
            StartApp();
            var settings = OpenSettings();
            // Picking the item must have closed the drawer again.
            Assert.False(OnMain(() => Main.DrawerLayout.IsDrawerOpen(0)));
            OnMain(() => settings.FindPreference("authorization_token").ChangeTo("abc"));
            OnMain(() => settings.FindPreference("pref_coordinate_system").ChangeTo("2"));
            // The current main activity is kept so the wait below can tell a recreated one apart.
            var before = Main;
            OnMain(() => settings.FindPreference("pref_theme").ChangeTo("2"));

            Until(() => Device.TopActivity != before && Device.TopActivity is MainView, "the screen made again");
            // Theme value "2" is expected to switch the app to night mode.
            Assert.Equal(AppCompatDelegate.ModeNightYes, AppCompatDelegate.DefaultNightMode);
            Until(() => Main.SupportFragmentManager.FindFragmentById(Resource.Id.content_frame) is SettingsViewFragment, "the settings page again");
            var service = Mvx.Resolve<IUserSettingsService>();
            Assert.Equal("abc", service.AuthorizationToken.FirstAsync().Wait());
            // Coordinate system value "2" is expected to read back as Mgrs.
            Assert.Equal(CoordinateSystem.Mgrs, service.CoordinateSystem.FirstAsync().Wait());

            // The fragment is fetched again because the earlier one belonged to the replaced
            // activity.
            settings = OnMain(() => (SettingsViewFragment)Main.SupportFragmentManager.FindFragmentById(Resource.Id.content_frame));
            OnMain(() => settings.FindPreference("pref_notification_channel_power").Click());
            // The click is expected to start an intent that names the battery channel in its
            // channel-id extra.
            Assert.Equal("channel_battery", Device.StartedIntents.Last().GetStringExtra("android.provider.extra.CHANNEL_ID"));

            // The restart drops anything unflushed, so the checks below show the preferences were
            // written to disk.
            RestartApp();
            settings = OpenSettings();
            Until(() => ((EditTextPreference)settings.FindPreference("authorization_token")).Text == "abc", "the kept token");
            Assert.Equal("2", ((ListPreference)settings.FindPreference("pref_coordinate_system")).Value);
            Assert.Equal("2", ((ListPreference)settings.FindPreference("pref_theme")).Value);
            Assert.Equal(AppCompatDelegate.ModeNightYes, AppCompatDelegate.DefaultNightMode);
        }

        [Fact]
        public void AboutShowsTheManifestsVersion()
        {
            StartApp();
            MapPage();
            Navigate(Resource.Id.nav_about);
            Until(() => Device.Dialogs.Any(d => d.Title == "About Pathfinder"), "the about dialog");
            var about = Device.Dialogs.Single(d => d.Title == "About Pathfinder");
            // The version view in the dialog must read "Version 1.0.0".
            Assert.Equal("Version 1.0.0", OnMain(() => ((TextView)about.FindViewById(Resource.Id.version)).Text));
        }
    }
}
