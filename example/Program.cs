// Does Android's part for the app on the stand-in device, and no more: it puts the server address
// into the app's own setting, starts the app as Android would (the Application, then the activity
// marked MainLauncher) and prints what the device shows as it changes, until it is stopped.
//
//   dotnet run --project example -- SERVER_URL [DATA_FOLDER]
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Akavache;
using Android.Views;
using Android.Widget;
using StandIn;
using TorvoVik.Core.Services;
using TorvoVik.Droid;

var serverUrl = args[0];
var dataFolder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "torvovik-device");

var device = new Device(typeof(TellaroApplication).Assembly, dataFolder);
Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataFolder);
BlobCache.ApplicationName = "TorvoVik";
new UserSettingsService().SetTellaroServerAddress(serverUrl);
BlobCache.Shutdown();

device.Shown += what => Console.WriteLine(what);
device.Start();

var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (sender, e) =>
{
    e.Cancel = true;
    stop.Set();
};
var last = "";
while (!stop.Wait(1000))
{
    var screen = device.MainLooper.Run(() => string.Join(Environment.NewLine, Texts(device.TopActivity?.ContentView)));
    if (screen != last)
        Console.WriteLine("--- screen ---" + Environment.NewLine + screen);
    last = screen;
}
device.Dispose();

static System.Collections.Generic.IEnumerable<string> Texts(View view) => view switch
{
    null => Enumerable.Empty<string>(),
    _ when view.Visibility != ViewStates.Visible => Enumerable.Empty<string>(),
    Android.Support.V7.Widget.Toolbar toolbar => new[] { "[" + toolbar.Title + "]" }.Concat(toolbar.Children.SelectMany(Texts)),
    TextView text when text.Text.Length > 0 => new[] { text.Text },
    ViewGroup group when group is not Android.Support.V7.Widget.RecyclerView => group.Children.SelectMany(Texts),
    Android.Support.V7.Widget.RecyclerView list => list.Children.Select(row => string.Join("  ", Texts(row))),
    _ => Enumerable.Empty<string>(),
};
