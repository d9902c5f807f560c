/*
 * Drives the emplace screen of the running app. It covers the sensor list sorted by id, and
 * deletions that reach the server or are queued when it doesn't answer. It also covers the
 * add-sensor form's id checks, coordinate sections and GPS fill, NFC tags filling that form, and
 * the pending-changes list that is sent once the server is back. Small helpers open the screen and
 * the form, find rows by their toolbar title and type into views. View access is wrapped in
 * OnMain, and every wait goes through Until with a description of what is awaited. Server state is
 * checked over HTTP with Status and Get next to what the screen shows.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Android.Support.Design.Widget;
using Android.Support.V7.Widget;
using Android.Widget;
using MvvmCross.Droid.Support.V7.AppCompat.Widget;
using MvvmCross.Droid.Support.V7.RecyclerView;
using MvvmCross.Platform;
using TorvoVik.Core;
using TorvoVik.Core.Interfaces;
using TorvoVik.Core.Models;
using TorvoVik.Core.Server;
using TorvoVik.Droid;
using TorvoVik.Droid.Views;
using Xunit;

namespace TorvoVik.Tests
{
    /// <summary>
    /// The emplace screen: its list, deletions, the add-sensor form, NFC tags and the pending
    /// changes.
    /// </summary>
    public class EmplaceTests : RunningApp
    {
        /// <summary>
        /// Goes through the map page and the navigation item, and returns the screen only once it
        /// is the top activity.
        /// </summary>
        EmplaceView OpenEmplace()
        {
            MapPage();
            Navigate(Resource.Id.nav_emplace);
            Until(() => Device.TopActivity is EmplaceView, "the emplace screen");
            return (EmplaceView)Device.TopActivity;
        }

        /// <summary>
        /// Looked up on every access, so after the screen is closed and opened again it finds the
        /// current list.
        /// </summary>
        MvxRecyclerView SensorList => Find<MvxRecyclerView>(Resource.Id.sensors_list);

        /// <summary>
        /// A row's sensor id is the title of its toolbar.
        /// </summary>
        static string Title(Android.Views.View row) => ((Toolbar)row.FindViewById(Resource.Id.emplace_toolbar)).Title;

        /// <summary>
        /// Single throws unless exactly one row has that id, so a duplicate or missing row fails
        /// the test here. The deletion is started through the row toolbar's delete menu item.
        /// </summary>
        void DeleteRow(string id) => OnMain(() =>
            ((Toolbar)SensorList.Children.Single(r => Title(r) == id).FindViewById(Resource.Id.emplace_toolbar)).ClickMenuItem(Resource.Id.delete_item));

        AddSensorViewFragment OpenAddForm(EmplaceView emplace)
        {
            OnMain(() => Find<FloatingActionButton>(Resource.Id.emplace_add).PerformClick());
            return AddForm(emplace);
        }

        /// <summary>
        /// Waits for the fragment in the add_sensor_frag container. The NFC test uses this
        /// directly, because there the form opens without the button.
        /// </summary>
        AddSensorViewFragment AddForm(EmplaceView emplace)
        {
            Until(() => emplace.SupportFragmentManager.FindFragmentById(Resource.Id.add_sensor_frag) is AddSensorViewFragment, "the add-sensor form");
            return OnMain(() => (AddSensorViewFragment)emplace.SupportFragmentManager.FindFragmentById(Resource.Id.add_sensor_frag));
        }

        /// <summary>
        /// Sets the text directly, as if typed, so bindings see the change.
        /// </summary>
        void Type(AddSensorViewFragment form, int id, string text) => OnMain(() => ((TextView)form.View.FindViewById(id)).Text = text);

        /// <summary>
        /// These coordinates are the ones the saved-position check expects back from the server.
        /// </summary>
        void Fill(AddSensorViewFragment form, string id)
        {
            Type(form, Resource.Id.add_sensor_id, id);
            Type(form, Resource.Id.entry_latitude, "59.92");
            Type(form, Resource.Id.entry_longitude, "10.76");
        }

        /// <summary>
        /// True while the sending progress bar is shown.
        /// </summary>
        bool Sending() => OnMain(() => Find<ProgressBar>(Resource.Id.emplace_sending).IsShown);

        Button Save(AddSensorViewFragment form) => OnMain(() => (Button)form.View.FindViewById(Resource.Id.add_sensor_save));

        [Fact]
        public void ListShowsSensorsByIdAndDeletesOneOrQueuesTheDeletion()
        {
            // The server lists the sensors out of id order, so the sorted rows below come from the
            // app.
            StartServer("[{\"id\":\"1002\",\"latitude\":1,\"longitude\":2},{\"id\":\"1001\",\"latitude\":1,\"longitude\":2},{\"id\":\"1003\",\"latitude\":1,\"longitude\":2}]");
            StartApp();
            MapPage();
            // The sensors arrive after the queued changes are sent, so from now on nothing is sent.
            Until(() => Mvx.Resolve<ISensorService>().SensorCache.Count == 3, "the sensors");
            // Opens the screen from the map page's button rather than from the navigation drawer.
            OnMain(() => Find<Button>(MapPage().View, Resource.Id.showEmplace).PerformClick());
            Until(() => Device.TopActivity is EmplaceView, "the emplace screen from the map page");
            Assert.False(Sending(), "the sending indicator while nothing is sent");
            Until(() => OnMain(() => string.Join(",", SensorList.Children.Select(Title))) == "1001,1002,1003", "the sensors by id");

            DeleteRow("1002");
            // The deletion must reach the server, which then answers 404 for that sensor.
            Until(() => Status("/api/sensors/1002") == HttpStatusCode.NotFound, "the deletion on the server");
            Until(() => OnMain(() => string.Join(",", SensorList.Children.Select(Title))) == "1001,1003", "the row gone");

            // A closed screen's list no longer follows the sensors; the screen opened again does.
            var closed = ((EmplaceView)Device.TopActivity).ViewModel.Sensors;
            // Back closes this screen; 1004 is then added on the server directly, not through the
            // app.
            Device.Back();
            Post("/api/sensors", "{\"sensorId\":\"1004\",\"latitude\":1,\"longitude\":2}");
            Until(() => Mvx.Resolve<ISensorService>().SensorCache.Lookup("1004").HasValue, "the new sensor");
            OnMain(() => Find<Button>(MapPage().View, Resource.Id.showEmplace).PerformClick());
            Until(() => OnMain(() => string.Join(",", SensorList.Children.Select(Title))) == "1001,1003,1004", "the new sensor on the screen opened again");
            // The list taken from the closed screen still holds only 1001 and 1003.
            Assert.Equal(new[] { "1001", "1003" }, OnMain(() => closed.Select(s => s.Id)));

            // In the server's place, a port that takes the request and never answers, until it closes.
            var port = new System.Uri(ServerUrl).Port;
            StopServer();
            // The listener is started but never accepts, so a request reaches the port and waits
            // unanswered.
            var silent = new TcpListener(IPAddress.Loopback, port);
            silent.Start();
            DeleteRow("1003");
            // The indicator must show while that delete is outstanding.
            Until(Sending, "the sending indicator while the delete runs");
            // Stopping the listener makes the request fail, so the deletion is queued and the
            // indicator hides again.
            silent.Stop();
            var pending = Mvx.Resolve<ISensorService>().PendingSensorUpdates;
            Until(() => pending.Items.Any(u => u.SensorId == "1003" && u.PendingOperation == PendingSensorUpdate.Operation.Delete), "the queued deletion");
            Until(() => !Sending(), "the sending indicator hidden again");
        }

        [Fact]
        public void AddSensorRefusesBadIdsSavesAndQueuesAFailure()
        {
            // The server and the app share a token, so requests are authorised until the token is
            // changed.
            StartServer(token: "secret");
            StartApp("secret");
            var emplace = OpenEmplace();
            Until(() => SensorList.ChildCount == 2, "the sensors");
            var settings = Mvx.Resolve<IUserSettingsService>();
            // Set before the form opens, so the form shows only the UTM section.
            settings.SetCoordinateSystem(CoordinateSystem.Wgs84Utm);
            var form = OpenAddForm(emplace);
            Until(() => ShownSections(form.View.FindViewById) == "utm", "only the UTM section");
            Assert.False(OnMain(() => form.View.FindViewById(Resource.Id.add_sensor_saving).IsShown), "the saving indicator before a save");
            var zone = Find<MvxAppCompatSpinner>(form.View, Resource.Id.entry_utm_zone);
            // The zone spinner offers zones 1 to 60.
            Assert.Equal(Enumerable.Range(1, 60), OnMain(() => zone.ItemsSource.Cast<int>().ToList()));
            // The platform's permission call fails once; the user turns fill from GPS off and on again.
            Plugin.Permissions.PermissionsImplementation.Current.Failure = new System.InvalidOperationException("no permission service");
            // The finally resets the failure, so later steps and tests get a working permission
            // call.
            try
            {
                Device.SelectOptionsItem(Resource.Id.menu_manual_edit);
            }
            finally
            {
                Plugin.Permissions.PermissionsImplementation.Current.Failure = null;
            }
            // Turning fill from GPS off and on again must work after the failed attempt.
            Device.SelectOptionsItem(Resource.Id.menu_manual_edit);
            Device.SelectOptionsItem(Resource.Id.menu_manual_edit);
            Device.FeedLocation(59.92, 10.76, 0);
            // Longitude 10.76 gives zone floor((10.76 + 180) / 6) + 1 = 31 + 1 = 32.
            Until(() => OnMain(() => zone.SelectedItem) is 32, "the GPS fix's zone");
            // The failed permission call must not have crashed the app.
            Assert.Empty(Device.Crashes);

            Type(form, Resource.Id.add_sensor_id, "3001");
            // 1001 is already on the server, so the id error appears.
            Type(form, Resource.Id.add_sensor_id, "1001");
            Until(() => ((TextView)form.View.FindViewById(Resource.Id.add_sensor_id_error)).Text == "Id must not be blank and must not already exist", "the existing id refused");
            // A blank id disables save.
            Type(form, Resource.Id.add_sensor_id, " ");
            Until(() => !Save(form).Enabled, "save disabled for a blank id");
            Type(form, Resource.Id.add_sensor_id, "3001");
            Until(() => Save(form).Enabled, "save enabled");
            OnMain(() => Save(form).PerformClick());
            Until(() => OnMain(() => SensorList.Children.Any(r => Title(r) == "3001")), "the new sensor back from the server");
            // The saved position is read back from the server. It went through UTM, so rounding to
            // 6 decimals absorbs the conversion error.
            var saved = Json<SensorData>(Get("/api/sensors/3001", "secret"));
            Assert.Equal((59.92, 10.76), (System.Math.Round(saved.Latitude, 6), System.Math.Round(saved.Longitude, 6)));
            // The form closes after a successful save.
            Until(() => emplace.SupportFragmentManager.FindFragmentById(Resource.Id.add_sensor_frag) == null, "the form closed");

            // A wrong token makes the next save fail, and WGS84 switches the form to the latitude
            // and longitude section.
            settings.SetAuthorizationToken("wrong");
            settings.SetCoordinateSystem(CoordinateSystem.Wgs84);
            form = OpenAddForm(emplace);
            Until(() => ShownSections(form.View.FindViewById) == "latlon", "only the lat/lon section");
            Fill(form, "3002");
            Until(() => Save(form).Enabled, "save enabled");
            OnMain(() => Save(form).PerformClick());
            // The message text must match exactly, including its two spaces.
            Until(() => Device.Dialogs.OfType<Android.Support.V7.App.AlertDialog>().Any(d => d.Message == "Could not send to server.  Queueing changes."), "the failure message");
            var pending = Mvx.Resolve<ISensorService>().PendingSensorUpdates;
            // The failed save is queued.
            Until(() => pending.Items.Any(u => u.SensorId == "3002"), "the queued sensor");
        }

        [Fact]
        public void NfcTagOpensTheAddFormOrFillsItsId()
        {
            StartApp();
            MapPage();
            // A scan from the map opens the emplace screen and the add form with the tag's id
            // filled in.
            Device.ScanNfcTag("4001");
            Until(() => Device.TopActivity is EmplaceView, "the emplace screen");
            var form = AddForm((EmplaceView)Device.TopActivity);
            Until(() => ((TextView)form.View.FindViewById(Resource.Id.add_sensor_id)).Text == "4001", "the tag's id in the form");

            // A second scan fills the open form instead of opening another, and reports the read
            // in a snackbar.
            Device.ScanNfcTag("4002");
            Until(() => ((TextView)form.View.FindViewById(Resource.Id.add_sensor_id)).Text == "4002", "the next tag's id in the same form");
            Assert.Contains("Read '4002'", Device.Snackbars);
        }

        [Fact]
        public void PendingChangesAreListedCancelledAndSentOnReconnect()
        {
            StartApp();
            var emplace = OpenEmplace();
            Until(() => SensorList.ChildCount == 2, "the sensors");
            // The port is kept so the server can come back at the same address.
            var port = new System.Uri(ServerUrl).Port;
            // With the server stopped, the save and both deletions below fail and are queued.
            StopServer();
            var form = OpenAddForm(emplace);
            Fill(form, "3001");
            Until(() => Save(form).Enabled, "save enabled");
            OnMain(() => Save(form).PerformClick());
            Until(() => Device.Dialogs.Any(), "the failure message");
            // Button -1 is Android's positive button, which dismisses the failure dialog.
            OnMain(() => ((Android.Support.V7.App.AlertDialog)Device.Dialogs.Single()).GetButton(-1).PerformClick());
            DeleteRow("1002");
            DeleteRow("1001");

            // The pending changes open in the same container as the add form.
            Device.SelectOptionsItem(Resource.Id.emplace_bookmark);
            Until(() => emplace.SupportFragmentManager.FindFragmentById(Resource.Id.add_sensor_frag) is PendingChangesViewFragment, "the pending changes");
            var changes = Find<MvxRecyclerView>(Resource.Id.changes_list);
            Until(() => string.Join(",", Rows(changes, Resource.Id.change_id)) == "1001,1002,3001", "the changes by id");
            // Operations in row order: the two deletions, then the add of 3001.
            Assert.Equal(new[] { "Delete", "Delete", "Add/Update" }, Rows(changes, Resource.Id.change_operation));
            // Cancelling 1001's deletion drops it from the queue, so 1001 stays on the server.
            OnMain(() => changes.Children.Single(r => ((TextView)r.FindViewById(Resource.Id.change_id)).Text == "1001").FindViewById(Resource.Id.change_cancel).PerformClick());
            Until(() => string.Join(",", Rows(changes, Resource.Id.change_id)) == "1002,3001", "the cancelled change gone");

            // Back on the same port, the queue is sent and the list empties.
            StartServer(port: port);
            Until(() => changes.ChildCount == 0, "the changes sent");
            Assert.Equal(HttpStatusCode.OK, Status("/api/sensors/3001"));
            Assert.Equal(HttpStatusCode.NotFound, Status("/api/sensors/1002"));
            Assert.Equal(HttpStatusCode.OK, Status("/api/sensors/1001"));
        }
    }
}
