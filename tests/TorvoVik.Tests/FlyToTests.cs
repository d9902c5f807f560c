/*
 * Opens the map's fly-to dialog in each coordinate system, latitude and longitude, UTM and MGRS.
 * It checks the dialog's validation and that OK moves the map camera to the entered position.
 * OpenFlyTo clicks the location button and finds the dialog by its title, and FlyAndExpect waits
 * for OK, clicks it and waits for the camera. The coordinate system is switched through the
 * settings service between dialogs, and the UTM and MGRS inputs come from the app's own
 * GeoConversions.
 */
using System.Linq;
using Android.Support.Design.Widget;
using Android.Support.V7.App;
using Android.Widget;
using MvvmCross.Droid.Support.V7.AppCompat.Widget;
using MvvmCross.Platform;
using TorvoVik.Core;
using TorvoVik.Core.Helpers;
using TorvoVik.Core.Interfaces;
using TorvoVik.Droid;
using Xunit;

namespace TorvoVik.Tests
{
    public class FlyToTests : RunningApp
    {
        AlertDialog OpenFlyTo()
        {
            // Found by its title, so each call picks up the dialog it just opened.
            OnMain(() => Find<FloatingActionButton>(MapPage().View, Resource.Id.locationFab).PerformClick());
            Until(() => Device.Dialogs.Any(d => d.Title == "Fly To Location"), "the fly-to dialog");
            return (AlertDialog)Device.Dialogs.Single(d => d.Title == "Fly To Location");
        }

        /// <summary>
        /// Sets the text directly so the dialog's bindings see it as typed input.
        /// </summary>
        void Type(AlertDialog dialog, int id, string text) => OnMain(() => ((TextView)dialog.FindViewById(id)).Text = text);

        void FlyAndExpect(AlertDialog dialog, double latitude, double longitude)
        {
            // -1 is Android's positive button, the dialog's OK.
            Until(() => dialog.GetButton(-1).Enabled, "OK enabled");
            OnMain(() => dialog.GetButton(-1).PerformClick());
            // The camera target must land within 1e-5 degrees of the requested position.
            Until(() => System.Math.Abs(Map.CameraPosition.Target.Latitude - latitude) < 1e-5
                        && System.Math.Abs(Map.CameraPosition.Target.Longitude - longitude) < 1e-5, "the map moved");
        }

        [Fact]
        public void PositionInEachCoordinateSystemMovesTheMap()
        {
            StartApp();
            MapPage();

            var dialog = OpenFlyTo();
            // An empty form must keep OK disabled.
            Assert.False(OnMain(() => dialog.GetButton(-1).Enabled), "OK enabled on the empty form");
            Assert.Equal("latlon", ShownSections(dialog.FindViewById));
            Type(dialog, Resource.Id.entry_latitude, "59.95");
            // Longitude 200 is out of range, so the first entry must not enable OK.
            Type(dialog, Resource.Id.entry_longitude, "200");
            Assert.False(OnMain(() => dialog.GetButton(-1).Enabled), "OK enabled by an invalid first entry");
            Type(dialog, Resource.Id.entry_longitude, "10.7");
            Until(() => dialog.GetButton(-1).Enabled, "OK enabled");
            Type(dialog, Resource.Id.entry_latitude, "95");
            Until(() => !dialog.GetButton(-1).Enabled, "OK disabled by an invalid latitude");
            // The latitude error text names the allowed range.
            Assert.Equal("Latitude must be between -90 and 90", ((TextView)dialog.FindViewById(Resource.Id.entry_latitude_error)).Text);
            Type(dialog, Resource.Id.entry_latitude, "59.95");
            FlyAndExpect(dialog, 59.95, 10.7);

            var settings = Mvx.Resolve<IUserSettingsService>();
            settings.SetCoordinateSystem(CoordinateSystem.Wgs84Utm);
            // The UTM input comes from the app's own conversion, so the expected position is 60.1,
            // 10.9 within the camera tolerance.
            var utm = GeoConversions.LatLonToUtm(60.1, 10.9);
            dialog = OpenFlyTo();
            Until(() => ShownSections(dialog.FindViewById) == "utm", "only the UTM section");
            var zone = (MvxAppCompatSpinner)dialog.FindViewById(Resource.Id.entry_utm_zone);
            Assert.Equal(Enumerable.Range(1, 60), OnMain(() => zone.ItemsSource.Cast<int>().ToList()));
            // The spinner lists zones from 1 at position 0, so zone Z sits at position Z - 1.
            OnMain(() => zone.SelectItem(utm.Zone - 1));
            // North is checked because latitude 60.1 is in the northern hemisphere.
            OnMain(() => ((CheckBox)dialog.FindViewById(Resource.Id.entry_utm_north)).Checked = true);
            // The "R" format keeps every digit of the double, so nothing is lost in the text.
            Type(dialog, Resource.Id.entry_easting, utm.X.ToString("R"));
            Type(dialog, Resource.Id.entry_northing, utm.Y.ToString("R"));
            FlyAndExpect(dialog, 60.1, 10.9);

            settings.SetCoordinateSystem(CoordinateSystem.Mgrs);
            dialog = OpenFlyTo();
            Type(dialog, Resource.Id.entry_mgrs, "not a grid reference");
            // Unreadable text shows the MGRS error.
            Until(() => ((TextView)dialog.FindViewById(Resource.Id.entry_mgrs_error)).Text == "Error converting to MGRS", "the MGRS error");
            Type(dialog, Resource.Id.entry_mgrs, GeoConversions.LatLonToMgrs(59.8, 10.6).ToString());
            Until(() => dialog.GetButton(-1).Enabled, "OK enabled");
            OnMain(() => dialog.GetButton(-1).PerformClick());
            // MGRS text is coarser than the other inputs, so the check only asks for the latitude
            // within 1e-4 degrees.
            Until(() => System.Math.Abs(Map.CameraPosition.Target.Latitude - 59.8) < 1e-4, "the map moved to the MGRS position");
        }
    }
}
