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

        protected void StopServer()
        {
            _server?.Kill();
            _server?.WaitForExit();
            _server = null;
        }

        /// <summary>
        /// The app starts as Android starts it, with the server's address in its setting.
        /// </summary>
        protected void StartApp()
        {
            if (ServerUrl == null)
                StartServer();
            Device = new Device(typeof(TellaroApplication).Assembly, DataFolder);
            BlobCache.ApplicationName = "TorvoVik";
            new UserSettingsService().SetTellaroServerAddress(ServerUrl);
            BlobCache.Shutdown();
            Device.Start();
        }

        /// <summary>
        /// The process ends and the app starts again from what it stored.
        /// </summary>
        protected void RestartApp()
        {
            Device.Dispose();
            BlobCache.Shutdown();
            Device = new Device(typeof(TellaroApplication).Assembly, DataFolder);
            Device.Start();
        }

        protected string Field(string path) => _http.GetStringAsync(ServerUrl + path).Result;

        protected void Field(string path, string json) =>
            _http.PostAsync(ServerUrl + path, new StringContent(json, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

        protected void Until(Func<bool> condition, string what) => Assert.True(Device.WaitUntil(condition), "Timed out waiting for " + what);

        protected T Find<T>(int id) where T : View => (T)Device.MainLooper.Run(() => Device.TopActivity.FindViewById(id));

        protected T Find<T>(View root, int id) where T : View => (T)Device.MainLooper.Run(() => root.FindViewById(id));

        protected void OnMain(Action action) => Device.MainLooper.Run(action);

        protected T OnMain<T>(Func<T> function) => Device.MainLooper.Run(function);

        /// <summary>
        /// The texts of a list's rows, one string per row.
        /// </summary>
        protected List<string> Rows(ViewGroup list, int textId) =>
            OnMain(() => list.Children.Select(row => ((TextView)row.FindViewById(textId)).Text).ToList());

        public override void Dispose()
        {
            Device?.Dispose();
            StopServer();
            _http.Dispose();
            base.Dispose();
        }
    }
}
