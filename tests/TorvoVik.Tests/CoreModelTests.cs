/*
 * Checks core pieces of the app without its screens. It covers coordinate round trips through UTM
 * and MGRS, MGRS parsing and how a bad reference affects the fly-to entry's validation, settings
 * and the pending sensor queue persisting across Restart, and the queue's send loop. For the send
 * loop, a TcpListener stands in for the server, and Answer either reads a whole request (Whole
 * finds its end) or writes a fixed JSON reply. That lets the test enqueue more changes while a
 * request is still unanswered. Services the code under test resolves are registered with Mvx
 * before the objects that use them are made.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using Akavache;
using MvvmCross.Platform;
using TorvoVik.Core;
using TorvoVik.Core.Helpers;
using TorvoVik.Core.Interfaces;
using TorvoVik.Core.Models;
using TorvoVik.Core.Server;
using TorvoVik.Core.Services;
using TorvoVik.Core.ViewModels;
using Xunit;

namespace TorvoVik.Tests
{
    /// <summary>
    /// Restart is called unqualified and no such method is declared here, so it comes from
    /// AppStore. The tests call it between a write and a read to check what is kept.
    /// </summary>
    public class CoreModelTests : AppStore
    {
        /// <summary>
        /// One northern and one southern point, so the round trip is checked on both sides of the
        /// equator.
        /// </summary>
        [Theory]
        [InlineData(59.9139, 10.7522)]
        [InlineData(-33.8688, 151.2093)]
        public void PositionSurvivesUtmAndMgrsWithinAMetre(double latitude, double longitude)
        {
            var start = new GeoPosition(latitude, longitude);

            var viaUtm = GeoConversions.UtmToLatLon(GeoConversions.LatLonToUtm(start));
            // Going through ToString and FromString puts the MGRS text form into the round trip,
            // not just the value.
            var mgrsText = GeoConversions.LatLonToMgrs(start).ToString();
            var viaMgrs = GeoConversions.MgrsToLatLon(MgrsPosition.FromString(mgrsText));

            Assert.True(start.DistanceBetweenInMeters(viaUtm) < 1);
            // MGRS text is coarser than the UTM numbers, so it gets the looser bound. The text is
            // the failure message, so a failing case shows what was parsed.
            Assert.True(start.DistanceBetweenInMeters(viaMgrs) < 1.5, mgrsText);
        }

        [Fact]
        public void MgrsUsesTheGridSquareLettersOfItsZone()
        {
            // Washington, D.C. lies in grid zone 18S, 100 km square UJ.
            Assert.StartsWith("18S UJ ", GeoConversions.LatLonToMgrs(38.8895, -77.0353).ToString());
            Assert.Null(MgrsPosition.FromString("18S IJ 12345 67890"));
            // An easting and a northing of unequal length, 3 and 4 digits here, are refused too.
            Assert.Null(MgrsPosition.FromString("18S UJ 123 4567"));
        }

        [Fact]
        public void UnreadableMgrsLeavesTheCoordinateEntryInvalid()
        {
            var settings = new UserSettingsService();
            Mvx.RegisterSingleton<IUserSettingsService>(settings);
            // The command does nothing, because only the entry's validation is checked.
            var flyTo = new FlyToViewModel(new MvvmCross.Core.ViewModels.MvxCommand<GeoPosition>(_ => { }));
            // The system is switched after the view model exists, so its MGRS entry has to follow
            // later changes of the setting.
            settings.SetCoordinateSystem(CoordinateSystem.Mgrs);

            flyTo.Mgrs = "33U UP 12345 67890";
            Assert.True(flyTo.IsValid);

            flyTo.Mgrs = "not a grid reference";
            // An unreadable reference sets the MGRS error. GetErrors(null) is expected to report
            // the latitude's range message as well, so the failed conversion leaves the whole
            // entry invalid.
            Assert.Equal("Error converting to MGRS", flyTo.MgrsError);
            Assert.False(flyTo.IsValid);
            Assert.Contains("Latitude must be between -90 and 90", flyTo.GetErrors(null).Cast<string>());
        }

        [Fact]
        public async Task SettingIsReplayedAndReadBackAfterARestart()
        {
            // The address is written through one instance and read through another, so it must be
            // kept outside any single instance.
            new UserSettingsService().SetTellaroServerAddress("http://127.0.0.1:1");
            var settings = new UserSettingsService();
            settings.SetCoordinateSystem(CoordinateSystem.Wgs84Utm);

            // FirstAsync returns the value already set, so the observable replays the current
            // setting to a new subscriber.
            Assert.Equal(CoordinateSystem.Wgs84Utm, await settings.CoordinateSystem.FirstAsync());
            // A fresh service after Restart still reads both values, so they are persisted, not
            // only held in memory.
            Restart();
            var again = new UserSettingsService();
            Assert.Equal(CoordinateSystem.Wgs84Utm, await again.CoordinateSystem.FirstAsync());
            Assert.Equal("http://127.0.0.1:1", await again.TellaroServerAddress.FirstAsync());
        }

        [Fact]
        public async Task PendingQueueKeepsOneEntryPerSensor()
        {
            var settings = new UserSettingsService();
            // The queue keeps its entries in Akavache's LocalMachine cache.
            var queue = new PendingSensorChangesToRemoteHelper(BlobCache.LocalMachine, settings);
            var one = new Sensor("S1", 1, 2);
            await queue.EnqueueSensor(one);
            // The same sensor enqueued twice still gives one entry.
            await queue.EnqueueSensor(one);
            await queue.EnqueueSensor(new Sensor("S2", 3, 4));
            // Deleting S1 turns its single entry into a Delete instead of adding a second one, so
            // entries are kept one per sensor id.
            await queue.DeleteSensor(one);

            // Sorted by id, so the checks don't rely on the order Items returns.
            var entries = queue.PendingUpdates.Items.OrderBy(u => u.SensorId).ToList();
            Assert.Equal(new[] { "S1", "S2" }, entries.Select(u => u.SensorId));
            Assert.Equal(PendingSensorUpdate.Operation.Delete, entries[0].PendingOperation);

            // The removal of S2 must reach storage: a queue rebuilt after Restart must not bring
            // it back.
            await queue.RemovePendingOperation(entries[1]);
            Restart();
            var reloaded = new PendingSensorChangesToRemoteHelper(BlobCache.LocalMachine, new UserSettingsService());
            Assert.DoesNotContain(reloaded.PendingUpdates.Items, u => u.SensorId == "S2");
        }

        [Fact]
        public async Task QueueSendsTheLatestChangeAndKeepsWhatComesWhileASendIsOut()
        {
            var queue = new PendingSensorChangesToRemoteHelper(BlobCache.LocalMachine, new UserSettingsService());
            await queue.EnqueueSensor(new Sensor("S1", 1, 2));
            // Two changes to S1; only the later one, at latitude 5, should be sent.
            await queue.EnqueueSensor(new Sensor("S1", 5, 6));
            await queue.DeleteSensor(new Sensor("D1", 0, 0));
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for
            // the client's URL.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Not awaited, so the test can serve each request and enqueue more changes while a
            // request is open.
            var send = queue.SendPendingChanges(Refit.RestService.For<IEllebexServerApi>("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port));

            // Adds come on the first connection. Each reply carries Connection: close, so the
            // deletions need a second accept.
            using (var adds = listener.AcceptTcpClient())
            {
                // Reading the body without answering keeps the request open; the body must carry
                // S1's latest position.
                Assert.Contains("\"latitude\":5", Answer(adds, null));
                // S2 arrives while the add request is out and must still be queued after that
                // request succeeds.
                await queue.EnqueueSensor(new Sensor("S2", 3, 4));
                Answer(adds, "{\"status\":\"200\"}");
            }
            using (var deletions = listener.AcceptTcpClient())
            {
                Answer(deletions, null);
                // The same holds for a deletion that arrives while the delete request is
                // unanswered.
                await queue.DeleteSensor(new Sensor("D2", 0, 0));
                Answer(deletions, "{}");
            }
            await send;
            listener.Stop();
            // S1 and D1 were sent and are gone; D2 and S2 came during the sends and remain.
            Assert.Equal(new[] { "D2", "S2" }, queue.PendingUpdates.Items.Select(u => u.SensorId).OrderBy(id => id));
        }

        /// <summary>
        /// Without a body, reads the request on the connection and gives back its body; with one,
        /// answers it with that JSON.
        /// </summary>
        static string Answer(TcpClient connection, string json)
        {
            var stream = connection.GetStream();
            if (json != null)
            {
                var bytes = Encoding.UTF8.GetBytes(json);
                // Content-Length counts the UTF-8 bytes of the body, not its characters.
                // Connection: close tells the client not to reuse this socket.
                stream.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n"));
                stream.Write(bytes);
                return json;
            }
            var request = "";
            var buffer = new byte[8192];
            while (!Whole(request))
            {
                // A read of 0 means the peer closed before the request was whole; the assertion
                // ends the test instead of looping forever.
                var read = stream.Read(buffer);
                Assert.NotEqual(0, read);
                request += Encoding.UTF8.GetString(buffer, 0, read);
            }
            // The body starts after the first blank line. A chunked body comes back with its
            // chunk-size lines, which the Contains check tolerates.
            return request[(request.IndexOf("\r\n\r\n") + 4)..];
        }

        /// <summary>
        /// Whether the request has come whole: its headers, then its body to the length they give
        /// or to the last chunk.
        /// </summary>
        static bool Whole(string request)
        {
            var end = request.IndexOf("\r\n\r\n");
            if (end < 0)
                return false;
            var headers = request[..end].Split("\r\n");
            // A missing header gives 0, so the headers alone then make the request whole. For
            // "Content-Length: 42", Split(':')[1] is " 42", and int.Parse reads it as 42.
            var length = headers.Where(h => h.StartsWith("Content-Length:", System.StringComparison.OrdinalIgnoreCase)).Select(h => int.Parse(h.Split(':')[1])).FirstOrDefault();
            // A chunked body ends with the zero-size chunk followed by a blank line.
            return headers.Any(h => h.Equals("Transfer-Encoding: chunked", System.StringComparison.OrdinalIgnoreCase))
                ? request.EndsWith("\r\n0\r\n\r\n")
                : Encoding.UTF8.GetByteCount(request[(end + 4)..]) >= length;
        }

        [Fact]
        public void ServerAddressIsThereAsSoonAsTheConnectionServiceIsMade()
        {
            var settings = new UserSettingsService();
            settings.SetTellaroServerAddress("http://127.0.0.1:9");
            Mvx.RegisterSingleton<IUserSettingsService>(settings);
            // Both services are registered before the connection service is built.
            Mvx.RegisterSingleton<IWebSocketConnectionFactoryService>(new TorvoVik.Droid.Services.WebSocketConnectionFactoryService());

            var service = new ServerConnectionService();
            // The URL has to be there right after construction, taken from the settings without
            // waiting for a later update.
            Assert.Equal("http://127.0.0.1:9", service.Url);
            Assert.NotNull(service.TellaroServerApi());
        }
    }
}
