/*
 * Starts the app and checks that it opens on MainView with the map page titled "Sensors", a sensor
 * count of 2 and the offline notice not visible.
 */
using System.Linq;
using Android.Support.V7.App;
using Android.Widget;
using TorvoVik.Droid;
using TorvoVik.Droid.Views;
using Xunit;

namespace TorvoVik.Tests
{
    public class LaunchTests : RunningApp
    {
        [Fact]
        public void AppOpensOnTheMapWithTheServersSensors()
        {
            StartApp();

            var main = Assert.IsType<MainView>(Device.TopActivity);
            Until(() => main.SupportFragmentManager.FindFragmentById(Resource.Id.content_frame) is MapViewFragment, "the map page");
            Assert.Equal("Sensors", OnMain(() => main.SupportActionBar.Title));
            Until(() => Find<TextView>(Resource.Id.sensor_count).Text == "2", "the sensor count");
            // Any state but Visible passes, whether Gone or Invisible.
            Until(() => Find<TextView>(Resource.Id.server_offline).Visibility != Android.Views.ViewStates.Visible, "the connection");
        }
    }
}
