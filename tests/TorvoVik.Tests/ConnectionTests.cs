/*
 * Checks the app's link to its server. Sensors that the server adds, rejects, changes and deletes
 * must reach the map page's list, the store and the notifications. A server address changed in
 * settings must make the app read from the new server. Each check passes Until a condition and a
 * label.
 */
using System.Collections.Generic;
using System.Reactive.Linq;
using Akavache;
using Android.Support.V7.Widget;
using Android.Widget;
using MvvmCross.Droid.Support.V7.RecyclerView;
using TorvoVik.Core.Models;
using TorvoVik.Droid;
using TorvoVik.Droid.Views;
using Xunit;

namespace TorvoVik.Tests
{
    public class ConnectionTests : RunningApp
    {
        [Fact]
        public void ServerChangesReachTheListAndPowerChangesAreNotified()
        {
            StartApp();
            var list = Find<MvxRecyclerView>(MapPage().View, Resource.Id.visibleItemsList);
            Until(() => list.ChildCount == 2, "the server's sensors");

            // An update that does not read as a sensor is dropped, and the ones after it still arrive.
            Post("/api/sensors", "{\"sensorId\":\"2000\",\"latitude\":null,\"longitude\":10.7}");
            Post("/api/sensors", "{\"sensorId\":\"2001\",\"latitude\":59.9,\"longitude\":10.7}");
            Field("/field/status", "{\"id\":\"1001\",\"status\":\"offline\"}");
            Delete("/api/sensors/1002");

            // The joined ids must read exactly "1001,2001". That means 2000, with its null
            // latitude, never shows, 2001 is added after it, and 1002 is removed.
            Until(() => string.Join(",", Rows(list, Resource.Id.sensor_id)) == "1001,2001", "the added and deleted sensors");
            // Setting 1001 offline must raise the power notification under key 0.
            Until(() => Device.Notifications.TryGetValue(0, out var n) && n.Title == "Sensor 1001 : Turned off", "the power notification");
            // The deleted sensor must also be gone from the store, so reading its key from
            // BlobCache.LocalMachine throws KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => BlobCache.LocalMachine.GetObject<Sensor>("Sensor_1002").Wait());
            Until(() => ShownOnRow(list, "1001", Resource.Id.sensor_offline), "the offline label");
            Field("/field/status", "{\"id\":\"1001\",\"status\":\"online\"}");
            Until(() => !ShownOnRow(list, "1001", Resource.Id.sensor_offline), "the offline label gone");
        }

        [Fact]
        public void ChangedServerAddressReconnects()
        {
            StartApp();
            var list = Find<MvxRecyclerView>(MapPage().View, Resource.Id.visibleItemsList);
            Until(() => list.ChildCount == 2, "the first server's sensors");
            var first = ServerUrl;
            // The first server is killed only after the check. The single 9001 row therefore shows
            // the app has moved to the new address, not just lost the old one.
            var firstServer = DetachServer();
            StartServer("[{\"id\":\"9001\",\"latitude\":1,\"longitude\":2,\"battery\":50,\"status\":\"online\",\"snr\":10,\"errorCount\":0}]");

            Navigate(Resource.Id.nav_settings);
            Until(() => Main.SupportFragmentManager.FindFragmentById(Resource.Id.content_frame) is SettingsViewFragment, "the settings page");
            // The server preference is set to the new ServerUrl on the main thread. Going back
            // then shows the map page again, and its list is looked up afresh.
            OnMain(() => ((SettingsViewFragment)Main.SupportFragmentManager.FindFragmentById(Resource.Id.content_frame)).FindPreference("pref_tellaro_server").ChangeTo(ServerUrl));
            Device.Back();

            list = Find<MvxRecyclerView>(MapPage().View, Resource.Id.visibleItemsList);
            Until(() => string.Join(",", Rows(list, Resource.Id.sensor_id)) == "9001", "the second server's sensors");
            firstServer.Kill();
        }
    }
}
