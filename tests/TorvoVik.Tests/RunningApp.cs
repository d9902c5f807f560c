using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Akavache;
using Android.Views;
using Android.Widget;
using StandIn;
using TorvoVik.Core.Services;
using TorvoVik.Droid;
using TorvoVik.Droid.Views;
using Android.Gms.Maps;
using Android.Support.Design.Widget;
using Xunit;

namespace TorvoVik.Tests
{
    /// <summary>
    /// The sensor server stand-in on a free loopback port, and the app on the stand-in device with
    /// that server in its setting, its data in the test's own folder.
    /// </summary>
    public abstract class RunningApp : AppStore
    {
        static readonly string ServerScript = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/server/server.js"));
        readonly HttpClient _http = new HttpClient();
        Process _server;

        protected Device Device { get; private set; }
        protected string ServerUrl { get; private set; }

        protected static readonly string Sensors =
            "[{\"id\":\"1001\",\"latitude\":59.9139,\"longitude\":10.7522,\"battery\":87,\"status\":\"online\",\"snr\":21,\"errorCount\":0}," +
            "{\"id\":\"1002\",\"latitude\":59.9152,\"longitude\":10.7490,\"battery\":64,\"status\":\"online\",\"snr\":12,\"errorCount\":2}]";

        /// <summary>
        /// Starts the server with the sensors (and token), unless it runs already.
        /// </summary>
        protected void StartServer(string sensorsJson = null, string token = null, int port = 0)
        {
            var file = Path.Combine(DataFolder, "sensors.json");
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(file, sensorsJson ?? Sensors);
            if (port == 0)
            {
                var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
                listener.Start();
                port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
            }
            ServerUrl = "http://127.0.0.1:" + port;
            var info = new ProcessStartInfo("node", $"\"{ServerScript}\" {port} \"{file}\"" + (token == null ? "" : " --token " + token))
            {
                RedirectStandardOutput = true,
            };
            _server = Process.Start(info);
            Assert.StartsWith("listening", _server.StandardOutput.ReadLine());
        }

        /// <summary>
        /// The running server is left running and handed over; the next StartServer starts another.
        /// </summary>
        protected Process DetachServer()
        {
            var server = _server;
            _server = null;
            return server;
        }

        protected void StopServer()
        {
            _server?.Kill();
            _server?.WaitForExit();
            _server = null;
        }

        /// <summary>
        /// The app starts as Android starts it, with the server's address in its setting.
        /// </summary>
        protected void StartApp(string token = null)
        {
            if (ServerUrl == null)
                StartServer();
            Device = new Device(typeof(TellaroApplication).Assembly, DataFolder);
            BlobCache.ApplicationName = "TorvoVik";
            var settings = new UserSettingsService();
            settings.SetTellaroServerAddress(ServerUrl);
            if (token != null)
                settings.SetAuthorizationToken(token);
            BlobCache.Shutdown();
            Device.Start();
        }

        /// <summary>
        /// The app goes to the background and its process is killed: what it did not flush is
        /// lost. Then it starts again.
        /// </summary>
        protected void RestartApp()
        {
            Device.Dispose();
            Discard();
            Device = new Device(typeof(TellaroApplication).Assembly, DataFolder);
            Device.Start();
        }

        protected MainView Main => Assert.IsType<MainView>(Device.TopActivity);

        /// <summary>
        /// The map page, once it shows with its map.
        /// </summary>
        protected MapViewFragment MapPage()
        {
            if (!Device.MainLooper.IsMainThread)
                Until(() => Main.SupportFragmentManager.FindFragmentById(Resource.Id.content_frame) is MapViewFragment page
                        && (page.ChildFragmentManager.FindFragmentById(Resource.Id.mapFragment) as SupportMapFragment)?.Map != null, "the map page");
            return OnMain(() => (MapViewFragment)Main.SupportFragmentManager.FindFragmentById(Resource.Id.content_frame));
        }

        protected GoogleMap Map => OnMain(() => ((SupportMapFragment)MapPage().ChildFragmentManager.FindFragmentById(Resource.Id.mapFragment)).Map);

        /// <summary>
        /// The user opens the drawer and picks the item.
        /// </summary>
        protected void Navigate(int navItem) => OnMain(() =>
        {
            Main.DrawerLayout.OpenDrawer((int)Android.Views.GravityFlags.Start);
            Main.FindViewById<NavigationView>(Resource.Id.nav_view).SelectItem(navItem);
        });

        /// <summary>
        /// The user taps a row of a list, found by the text in one of its views.
        /// </summary>
        protected void TapRow(ViewGroup list, int textId, string text) =>
            OnMain(() => list.Children.Single(row => ((TextView)row.FindViewById(textId)).Text == text).PerformClick());

        protected static T Json<T>(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);

        protected System.Net.HttpStatusCode Status(string path) => _http.GetAsync(ServerUrl + path).Result.StatusCode;

        protected void Delete(string path) => _http.DeleteAsync(ServerUrl + path).Result.EnsureSuccessStatusCode();

        protected string Get(string path, string token = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, ServerUrl + path);
            request.Headers.TryAddWithoutValidation("Authorization", token ?? "");
            return _http.Send(request).EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
        }

        protected void Post(string path, string json, string token = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, ServerUrl + path) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            request.Headers.TryAddWithoutValidation("Authorization", token ?? "");
            _http.Send(request).EnsureSuccessStatusCode();
        }

        protected void Field(string path, string json) =>
            _http.PostAsync(ServerUrl + path, new StringContent(json, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

        protected void Until(Func<bool> condition, string what) =>
            Assert.True(Device.WaitUntil(condition), "Timed out waiting for " + what + string.Concat(Device.Crashes.Select(c => "\n" + c)));

        protected T Find<T>(int id) where T : View => (T)Device.MainLooper.Run(() => Device.TopActivity.FindViewById(id));

        protected T Find<T>(View root, int id) where T : View => (T)Device.MainLooper.Run(() => root.FindViewById(id));

        protected void OnMain(Action action) => Device.MainLooper.Run(action);

        protected T OnMain<T>(Func<T> function) => Device.MainLooper.Run(function);

        /// <summary>
        /// The texts of a list's rows, one string per row.
        /// </summary>
        protected List<string> Rows(ViewGroup list, int textId) =>
            OnMain(() => list.Children.Select(row => ((TextView)row.FindViewById(textId)).Text).ToList());

        /// <summary>
        /// Whether the view shows on the sensor's row of the map page's list.
        /// </summary>
        protected bool ShownOnRow(ViewGroup list, string sensorId, int viewId) =>
            OnMain(() => list.Children.Single(row => ((TextView)row.FindViewById(Resource.Id.sensor_id)).Text == sensorId).FindViewById(viewId).IsShown);

        /// <summary>
        /// Which of the coordinate entry's sections show: "latlon", "utm" and "mgrs".
        /// </summary>
        protected string ShownSections(Func<int, View> find) => OnMain(() => string.Join(",",
            new[] { (Resource.Id.entry_latitude, "latlon"), (Resource.Id.entry_utm_zone, "utm"), (Resource.Id.entry_mgrs, "mgrs") }
                .Where(section => find(section.Item1).IsShown).Select(section => section.Item2)));

        public override void Dispose()
        {
            Device?.Dispose();
            StopServer();
            _http.Dispose();
            base.Dispose();
        }
    }
}
