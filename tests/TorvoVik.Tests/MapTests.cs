/*
 * Tests the map page against a server seeded with ThreeSensors. It covers row colours by signal,
 * markers only for sensors in the camera view, the location and altitude text, and distances in
 * the marker info dialog, including across a UTM zone boundary. It also covers the list sorted by
 * alert and by id or by last alert, and the sort choice and camera surviving a restart. Alerts are
 * pushed through Field, rows are read with Rows, and each wait goes through Until.
 */
using System;
using System.Linq;
using Android.Gms.Maps.Model;
using Android.Widget;
using MvvmCross.Droid.Support.V7.AppCompat.Widget;
using MvvmCross.Droid.Support.V7.RecyclerView;
using MvvmCross.Platform;
using MvvmCross.Platform.UI;
using Plugin.Permissions;
using TorvoVik.Core;
using TorvoVik.Core.Interfaces;
using TorvoVik.Droid;
using Xunit;

namespace TorvoVik.Tests
{
    public class MapTests : RunningApp
    {
        /// <summary>
        /// 1001 and 1002 lie close together and 1003 far off. Their snr values 21, 12 and 0 are
        /// expected to show green, yellow and red.
        /// </summary>
        const string ThreeSensors =
            "[{\"id\":\"1001\",\"latitude\":59.9139,\"longitude\":10.7522,\"battery\":87,\"status\":\"online\",\"snr\":21,\"errorCount\":0}," +
            "{\"id\":\"1002\",\"latitude\":59.9152,\"longitude\":10.7490,\"battery\":64,\"status\":\"online\",\"snr\":12,\"errorCount\":2}," +
            "{\"id\":\"1003\",\"latitude\":60.5,\"longitude\":11.5,\"battery\":12,\"status\":\"online\",\"snr\":0,\"errorCount\":5}]";

        /// <summary>
        /// Found through the current map page on each access, so it still works after a restart.
        /// </summary>
        MvxRecyclerView List => Find<MvxRecyclerView>(MapPage().View, Resource.Id.visibleItemsList);

        [Fact]
        public void MarkersShowInsideTheViewAndASensorTellsItsDistance()
        {
            StartServer(ThreeSensors);
            StartApp();
            MapPage();
            Until(() => List.ChildCount == 3, "the sensors");
            // No marker is shown until the camera moves onto a sensor.
            Assert.Empty(Map.Markers);
            Assert.Equal(new[] { MvxColors.Green.ARGB, MvxColors.Yellow.ARGB, MvxColors.Red.ARGB },
                OnMain(() => List.Children.Select(row => ((TextView)row.FindViewById(Resource.Id.sensor_signal)).CurrentTextColor)));

            // Tapping 1001 centres the map on it. 1002 is close enough to be in view, and 1003 is
            // not.
            TapRow(List, Resource.Id.sensor_id, "1001");
            Until(() => Map.Markers.Count == 2, "the markers in view");
            Assert.Equal(new[] { "1001", "1002" }, Map.Markers.Select(m => m.Title).OrderBy(t => t));
            Until(() => Map.MyLocationEnabled, "the granted location permission");

            Mvx.Resolve<IUserSettingsService>().SetCoordinateSystem(CoordinateSystem.Mgrs);
            Until(() => MapPage().ViewModel.CoordinateSystem == CoordinateSystem.Mgrs, "the coordinate system");
            Device.FeedLocation(59.9139, 10.7622, 12.9);
            // At latitude 59.9 and longitude 10.76 the grid zone is 32V.
            Assert.StartsWith("32V ", Find<TextView>(MapPage().View, Resource.Id.mapLocationText).Text);
            // The altitude 12.9 is expected as "12 m", with the fraction dropped.
            Assert.Equal("12 m", Find<TextView>(MapPage().View, Resource.Id.mapAltitudeText).Text);

            OnMain(() => Map.ClickMarker(Map.Markers.Single(m => m.Title == "1002")));
            Until(() => Device.Dialogs.Any(d => d.Title == "Sensors"), "the sensor info dialog");
            var info = Device.Dialogs.Single(d => d.Title == "Sensors");
            Assert.Equal("1002", Find<TextView>(info.ContentView, Resource.Id.info_id).Text);
            var distance = double.Parse(Find<TextView>(info.ContentView, Resource.Id.info_distance).Text);
            // From the user at 10.7622 to 1002 at 10.7490, 0.0132° of longitude × about 55.8 km
            // per degree at 59.9° ≈ 737 m. With about 144 m of latitude, that is about 750 m.
            Assert.InRange(distance, 700, 800);

            // The user stands across the UTM zone boundary from sensor 1003, about 27 km east.
            Device.FeedLocation(60.5, 12.0005, 0);
            TapRow(List, Resource.Id.sensor_id, "1003");
            Until(() => Map.Markers.Any(m => m.Title == "1003"), "the marker of 1003");
            OnMain(() => Map.ClickMarker(Map.Markers.Single(m => m.Title == "1003")));
            Until(() => Device.Dialogs.Any(d => d.Title == "Sensors" && Find<TextView>(d.ContentView, Resource.Id.info_id).Text == "1003"), "the info dialog of 1003");
            // Last, because the earlier info dialog is still in the list.
            info = Device.Dialogs.Last(d => d.Title == "Sensors");
            Assert.InRange(double.Parse(Find<TextView>(info.ContentView, Resource.Id.info_distance).Text), 27000, 28000);
        }

        [Fact]
        public void ListSortsAlertedFirstByIdOrByLastAlertAndKeepsTheChoice()
        {
            StartServer(ThreeSensors);
            StartApp();
            MapPage();
            Until(() => List.ChildCount == 3, "the sensors");
            // An alert moves 1003 ahead of the rest.
            Field("/field/alert", "{\"id\":\"1003\",\"status\":\"Footsteps\"}");
            Until(() => string.Join(",", Rows(List, Resource.Id.sensor_id)) == "1003,1001,1002", "alerted first");
            // The pause gives the two alerts different times, which the last-alert order depends
            // on.
            System.Threading.Thread.Sleep(50);
            Field("/field/alert", "{\"id\":\"1002\",\"status\":\"Vehicle\"}");
            // Both alerted sensors come first, by id, so 1002 comes before 1003.
            Until(() => string.Join(",", Rows(List, Resource.Id.sensor_id)) == "1002,1003,1001", "alerted first, by id");

            var sortBy = Find<MvxAppCompatSpinner>(MapPage().View, Resource.Id.sortBy);
            // Item 1 is "Last Alert", the name checked after the restart.
            OnMain(() => sortBy.SelectItem(1));
            Until(() => string.Join(",", Rows(List, Resource.Id.sensor_id)) == "1002,1003,1001", "alerted first, newest first");
            // The new alert makes 1003 the newest, so it moves ahead of 1002.
            Field("/field/alert", "{\"id\":\"1003\",\"status\":\"Tamper\"}");
            Until(() => string.Join(",", Rows(List, Resource.Id.sensor_id)) == "1003,1002,1001", "the newest alert first " + string.Join(",", Rows(List, Resource.Id.sensor_id)));

            RestartApp();
            MapPage();
            Until(() => (string)Find<MvxAppCompatSpinner>(MapPage().View, Resource.Id.sortBy).SelectedItem == "Last Alert", "the kept choice");
        }

        [Fact]
        public void MapCentreAndZoomComeBackAfterARestart()
        {
            // The platform's permission call fails on this start: the app goes on without the location.
            PermissionsImplementation.Current.Failure = new InvalidOperationException("no permission service");
            try
            {
                StartApp();
                MapPage();
                Until(() => List.ChildCount == 2, "the sensors");
                TapRow(List, Resource.Id.sensor_id, "1002");
                // The tap puts the camera on sensor 1002's latitude.
                Until(() => Map.CameraPosition.Target.Latitude == 59.9152, "the camera on the sensor");
                Assert.False(Map.MyLocationEnabled);
                Assert.Empty(Device.Crashes);
            }
            finally
            {
                // Reset so the restart below and later tests get the permission call again.
                PermissionsImplementation.Current.Failure = null;
            }

            RestartApp();
            MapPage();
            Until(() => Map.CameraPosition.Target.Latitude == 59.9152 && Map.CameraPosition.Target.Longitude == 10.7490, "the restored centre");
            // The zoom is expected to be 17 after the restart.
            Assert.Equal(17, Map.CameraPosition.Zoom);
        }
    }
}
