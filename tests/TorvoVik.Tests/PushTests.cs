using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Android.Widget;
using MvvmCross.Droid.Support.V7.RecyclerView;
using MvvmCross.Platform;
using TorvoVik.Core.Interfaces;
using TorvoVik.Core.ViewModels;
using TorvoVik.Droid;
using Xunit;

namespace TorvoVik.Tests
{
    /// <summary>
    /// Push messages, the push token, and notification taps.
    /// </summary>
    public class PushTests : RunningApp
    {
        [Fact]
        public void PushMessagesReachTheSensors()
        {
            StartApp();
            var list = Find<MvxRecyclerView>(MapPage().View, Resource.Id.visibleItemsList);
            // Both seeded sensors must have rows, so the later lookups by id find exactly one
            // match, as ShownOnRow requires.
            Until(() => list.ChildCount == 2, "the sensors");
            // The alert's time stamp is five minutes back, past the two-minute acknowledgement
            // window the later wait names, so the timed-out label can appear without waiting in
            // real time.
            var fiveMinutesAgo = DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeMilliseconds();

            Device.DeliverPushMessage("server", new Dictionary<string, string>
            {
                ["type"] = "SensorAlert",
                ["data"] = "{\"id\":\"1001\",\"status\":\"Activity\",\"persistent\":false,\"timeStamp\":" + fiveMinutesAgo + "}",
            });
            // Only the first row is checked, so the alerted sensor is expected at the top of the
            // list.
            Until(() => Rows(list, Resource.Id.sensor_alert).First() == "Activity", "the pushed alert");
            Until(() => ShownOnRow(list, "1001", Resource.Id.sensor_ack_timed_out), "the acknowledgement timed out after two minutes");
            OnMain(() => Find<Button>(MapPage().View, Resource.Id.clearAlerts).PerformClick());
            // Clearing alerts from the map page's button must hide the timed-out label on 1001's
            // row.
            Until(() => !ShownOnRow(list, "1001", Resource.Id.sensor_ack_timed_out), "the label gone with the reset");

            Device.DeliverPushMessage("server", new Dictionary<string, string>
            {
                ["type"] = "SensorStatus",
                ["data"] = "{\"id\":\"1002\",\"latitude\":59.9152,\"longitude\":10.749,\"battery\":60,\"status\":\"offline\",\"snr\":12,\"errorCount\":2}",
            });
            // A SensorStatus push with status offline is expected to raise notification 0, titled
            // as a power change.
            Until(() => Device.Notifications.TryGetValue(0, out var n) && n.Title == "Sensor 1002 : Turned off", "the pushed power change");
        }

        [Fact]
        public void PushTokenReachesTheServerOnceAndAgainWhenRefreshed()
        {
            StartApp();
            MapPage();
            // The server's /field/gcm lists the tokens it has received; it must hold exactly the
            // device's one token, with no duplicate.
            Until(() => Json<string[]>(Get("/field/gcm")).SequenceEqual(new[] { Device.PushToken }), "the token on the server");
            var first = Device.PushToken;

            RestartApp();
            MapPage();
            // The token is refreshed only once the view model reports a connection to the server.
            Until(() => OnMain(() => Main.ViewModel.IsConnectedToServer), "the connection");
            Device.RefreshPushToken();
            Until(() => Json<string[]>(Get("/field/gcm")).Length == 2, "the refreshed token");
            // Exact length and order show that the restart did not register the first token again,
            // and that the refreshed one was appended.
            Assert.Equal(new[] { first, Device.PushToken }, Json<string[]>(Get("/field/gcm")));
        }

        [Fact]
        public void TappingADetectionCentresTheMapOnTheSensor()
        {
            StartApp();
            var list = Find<MvxRecyclerView>(MapPage().View, Resource.Id.visibleItemsList);
            Until(() => list.ChildCount == 2, "the sensors");
            TapRow(list, Resource.Id.sensor_id, "1001");
            // Tapping 1001's row centres the map on its seeded latitude, 59.9139.
            Until(() => Map.CameraPosition.Target.Latitude == 59.9139, "the map on 1001");
            Field("/field/alert", "{\"id\":\"1001\",\"status\":\"Vehicle\"}");
            Until(() => Device.Notifications.TryGetValue(0, out var n) && n.Title == "Sensor 1001 detected 'Vehicle'.", "the first detection");
            Field("/field/alert", "{\"id\":\"1002\",\"status\":\"Footsteps\"}");
            // The second detection reuses notification id 0, so it replaces the first rather than
            // adding another.
            Until(() => Device.Notifications.TryGetValue(0, out var n) && n.Title == "Sensor 1002 detected 'Footsteps'.", "the detection that replaces it");
            // Leaving the map for settings means the tap below has to bring the map page back.
            Navigate(Resource.Id.nav_settings);
            Until(() => Main.SupportFragmentManager.FindFragmentById(Resource.Id.content_frame) is TorvoVik.Droid.Views.SettingsViewFragment, "the settings page");

            Device.Home();
            Device.TapNotification(0);
            MapPage();
            // 59.9152 and 10.749 are 1002's coordinates, so the map follows the latest detection,
            // not the row tapped earlier.
            Until(() => Map.CameraPosition.Target.Latitude == 59.9152 && Map.CameraPosition.Target.Longitude == 10.749, "the map on 1002");

            // The tap brought the app forward, so going home again flushes what changed since.
            Mvx.Resolve<IUserSettingsService>().SetAuthorizationToken("set after the tap");
            Device.Home();
            RestartApp();
            MapPage();
            // The token is read after a restart, which loses anything unflushed, so this proves
            // the second Home flushed it.
            Assert.Equal("set after the tap", Mvx.Resolve<IUserSettingsService>().AuthorizationToken.FirstAsync().Wait());
        }

        [Fact]
        public void GoingToTheBackgroundFlushesTheCaches()
        {
            StartApp();
            var list = Find<MvxRecyclerView>(MapPage().View, Resource.Id.visibleItemsList);
            Until(() => list.ChildCount == 2, "the sensors");
            var file = System.IO.Path.Combine(DataFolder, "TorvoVik", "blobs.db");
            // While the app is in the foreground, the sensor's key is not yet in blobs.db.
            Assert.DoesNotContain("Sensor_1001", Stored(file));

            Device.Home();
            // There is no wait here: the key must be on disk as soon as Home returns.
            Assert.Contains("Sensor_1001", Stored(file));
        }

        /// <summary>
        /// The keys on disk, read as another process would read them.
        /// </summary>
        static List<string> Stored(string file)
        {
            // A separate read-only connection sees only what the app has written to the file, not
            // what it holds in memory.
            using var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + file + ";Mode=ReadOnly");
            connection.Open();
            using var command = connection.CreateCommand();
            // Only the Key column of CacheElement is read; an empty table gives an empty list.
            command.CommandText = "SELECT Key FROM CacheElement";
            using var reader = command.ExecuteReader();
            var keys = new List<string>();
            while (reader.Read())
                keys.Add(reader.GetString(0));
            return keys;
        }
    }
}
