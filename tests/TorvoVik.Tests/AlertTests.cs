/*
 * Drives the running app through one sensor's alert life: a field alert for 1002 arrives, then it
 * is reset from the map, then two alerts are cleared at once. Each step sends a message with Field
 * and passes Until a condition on the sensor list, the device's notifications, dialogs or the
 * cached sensor, together with a label. The order matters: the marker click needs the markers that
 * appear after tapping 1001's row. The reset needs the alert to have arrived first.
 */
using System;
using System.Linq;
using Android.Widget;
using MvvmCross.Droid.Support.V7.RecyclerView;
using MvvmCross.Platform;
using TorvoVik.Core.Interfaces;
using TorvoVik.Droid;
using Xunit;

namespace TorvoVik.Tests
{
    public class AlertTests : RunningApp
    {
        [Fact]
        public void ServerAlertsAreShownNotifiedAndReset()
        {
            StartApp();
            var page = MapPage();
            var list = Find<MvxRecyclerView>(page.View, Resource.Id.visibleItemsList);
            // The map must hold two markers after the tap, and the marker click further down picks
            // 1002 from among them.
            Until(() => list.ChildCount == 2, "the sensors");
            TapRow(list, Resource.Id.sensor_id, "1001");
            Until(() => Map.Markers.Count == 2, "the markers");

            Field("/field/alert", "{\"id\":\"1002\",\"status\":\"Footsteps\",\"persistent\":true}");
            // Rows are compared in order, so the alerted 1002 must come before the untriggered
            // 1001.
            Until(() => Rows(list, Resource.Id.sensor_alert).SequenceEqual(new[] { "Footsteps", "NotTriggered" }), "the alerted sensor first");
            // Key 0 of Device.Notifications is checked, and its title quotes the status sent in
            // the alert message.
            Until(() => Device.Notifications.TryGetValue(0, out var n) && n.Title == "Sensor 1002 detected 'Footsteps'.", "the detection notification");
            var sensor = Mvx.Resolve<ISensorService>().SensorCache.Lookup("1002").Value;
            Assert.True(sensor.IsInPersistence);
            Until(() => ShownOnRow(list, "1002", Resource.Id.sensor_persistent), "the persistence label");
            Assert.False(ShownOnRow(list, "1002", Resource.Id.sensor_ack_timed_out), "a fresh alert shown as not acknowledged");
            // The alert message carries no time, so LastAlertTime must be stamped on arrival,
            // between now and ten seconds ago.
            Assert.InRange(DateTimeOffset.UtcNow - sensor.LastAlertTime, TimeSpan.Zero, TimeSpan.FromSeconds(10));

            OnMain(() => Map.ClickMarker(Map.Markers.Single(m => m.Title == "1002")));
            Until(() => Device.Dialogs.Any(d => d.Title == "Sensors"), "the sensor info dialog");
            // Single throws if any other dialog is open, so the sensor info dialog must be the
            // only one.
            var info = (Android.Support.V7.App.AlertDialog)Device.Dialogs.Single();
            // -1 is Android's positive dialog button, and pressing it must reset 1002's alert and
            // drop its persistence label.
            OnMain(() => info.GetButton(-1).PerformClick());
            Until(() => Rows(list, Resource.Id.sensor_alert).All(a => a == "NotTriggered"), "the alert reset");
            Until(() => !ShownOnRow(list, "1002", Resource.Id.sensor_persistent), "the persistence label gone");

            // Unlike the first, neither of these alerts is marked persistent. Both rows must leave
            // NotTriggered before clearAlerts is pressed, so the clear is what resets them.
            Field("/field/alert", "{\"id\":\"1001\",\"status\":\"Vehicle\"}");
            Field("/field/alert", "{\"id\":\"1002\",\"status\":\"Tamper\"}");
            Until(() => Rows(list, Resource.Id.sensor_alert).All(a => a != "NotTriggered"), "both alerted");
            OnMain(() => Find<Button>(page.View, Resource.Id.clearAlerts).PerformClick());
            Until(() => Rows(list, Resource.Id.sensor_alert).All(a => a == "NotTriggered"), "all alerts cleared");
        }
    }
}
