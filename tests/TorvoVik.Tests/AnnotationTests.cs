/*
 * Checks the annotation dialog that the map opens. A long click on the map creates an annotation,
 * a click on its info window edits it, and a long click on the info window deletes it. The helpers
 * find the one open dialog titled Annotation, set its text and press its buttons on the main
 * thread. They count annotations as the map's markers whose tag AnnotationMapItem.CheckTag
 * accepts. The test ends by restarting the app to check that only the surviving annotation comes
 * back.
 */
using System.Linq;
using Android.Gms.Maps.Model;
using Android.Widget;
using MvvmCross.Droid.Support.V7.RecyclerView;
using TorvoVik.Droid;
using TorvoVik.Droid.Overlays;
using Xunit;

namespace TorvoVik.Tests
{
    public class AnnotationTests : RunningApp
    {
        Android.App.Dialog AnnotationDialog()
        {
            // Single throws if two annotation dialogs are open at once, so each save or cancel
            // must have closed the dialog before the next one is sought.
            Until(() => Device.Dialogs.Any(d => d.Title == "Annotation"), "the annotation dialog");
            return Device.Dialogs.Single(d => d.Title == "Annotation");
        }

        void Write(Android.App.Dialog dialog, string text) => OnMain(() =>
        {
            ((EditText)dialog.FindViewById(Resource.Id.annotation_text)).Text = text;
        });

        void Press(Android.App.Dialog dialog, int button) => OnMain(() => ((Button)dialog.FindViewById(button)).PerformClick());

        /// <summary>
        /// The tag filter keeps the two sensor markers out of every annotation count below.
        /// </summary>
        Marker[] Annotations => OnMain(() => Map.Markers.Where(m => AnnotationMapItem.CheckTag(m.Tag)).ToArray());

        [Fact]
        public void AnnotationsAreAddedEditedDeletedAndKept()
        {
            StartApp();
            var list = Find<MvxRecyclerView>(MapPage().View, Resource.Id.visibleItemsList);
            Until(() => list.ChildCount == 2, "the sensors");
            TapRow(list, Resource.Id.sensor_id, "1001");
            Until(() => Map.Markers.Count == 2, "the map on the sensors");

            OnMain(() => Map.LongClickMap(new LatLng(59.9140, 10.7500)));
            var dialog = AnnotationDialog();
            // Two spaces count as blank: the error text must appear. Pressing
            // annotation_create_image_button_launch and then cancel must leave no annotation
            // behind.
            Write(dialog, "  ");
            Until(() => ((TextView)dialog.FindViewById(Resource.Id.annotation_text_error)).Text == "Field must not be blank.", "the blank text refused");
            Press(dialog, Resource.Id.annotation_create_image_button_launch);
            Press(dialog, Resource.Id.annotation_create_cancel_button);
            Until(() => !Device.Dialogs.Any(), "the dialog closed");
            Assert.Empty(Annotations);

            OnMain(() => Map.LongClickMap(new LatLng(59.9140, 10.7500)));
            dialog = AnnotationDialog();
            Write(dialog, "Camp");
            // The button is pressed only once it turns enabled, so valid text is what enables it.
            Until(() => ((Button)dialog.FindViewById(Resource.Id.annotation_create_image_button_launch)).Enabled, "save enabled");
            Press(dialog, Resource.Id.annotation_create_image_button_launch);
            Until(() => Annotations.Select(m => m.Title).SequenceEqual(new[] { "Camp" }), "the new annotation");

            // Reopening the dialog on the one annotation and saving "Base" must replace "Camp",
            // leaving one marker rather than two.
            OnMain(() => Map.ClickInfoWindow(Annotations.Single()));
            dialog = AnnotationDialog();
            Write(dialog, "Base");
            Until(() => ((Button)dialog.FindViewById(Resource.Id.annotation_create_image_button_launch)).Enabled, "save enabled");
            Press(dialog, Resource.Id.annotation_create_image_button_launch);
            Until(() => Annotations.Select(m => m.Title).SequenceEqual(new[] { "Base" }), "the edited annotation");

            // A second point just beside the first gives a second annotation, so the delete below
            // has one to keep.
            OnMain(() => Map.LongClickMap(new LatLng(59.9145, 10.7510)));
            dialog = AnnotationDialog();
            Write(dialog, "Well");
            Until(() => ((Button)dialog.FindViewById(Resource.Id.annotation_create_image_button_launch)).Enabled, "save enabled");
            Press(dialog, Resource.Id.annotation_create_image_button_launch);
            Until(() => Annotations.Length == 2, "the second annotation");
            // The long click on Base's info window must remove only that annotation.
            OnMain(() => Map.LongClickInfoWindow(Annotations.Single(m => m.Title == "Base")));
            Until(() => Annotations.Select(m => m.Title).SequenceEqual(new[] { "Well" }), "the deleted annotation gone");

            // After the restart only "Well" may come back, so deletions are kept as well as
            // additions.
            RestartApp();
            MapPage();
            Until(() => Annotations.Select(m => m.Title).SequenceEqual(new[] { "Well" }), "the kept annotation");
        }
    }
}
