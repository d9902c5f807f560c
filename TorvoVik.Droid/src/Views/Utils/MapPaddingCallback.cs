/*
 * Keeps a GoogleMap's bottom padding in step with a bottom sheet's visible height, so the camera
 * is framed within the area the sheet leaves uncovered. StateChanging reports true while the sheet
 * is being dragged and false for each other handled state.
 */
using System;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Views;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace TorvoVik.Droid.Views.Utils
{
    public class MapPaddingCallback : BottomSheetBehavior.BottomSheetCallback
    {
        private readonly GoogleMap _map;
        /// <summary>
        /// Plain Subject with no replay, so subscribers see only the states emitted after they
        /// subscribe.
        /// </summary>
        private readonly ISubject<bool> _stateChanging = new Subject<bool>();
        public MapPaddingCallback(GoogleMap map)
        {
            _map = map;
        }

        /// <summary>
        /// JNI constructor. It leaves _map unset.
        /// </summary>
        public MapPaddingCallback(IntPtr reference, JniHandleOwnership ownership) : base(reference, ownership)
        {
        }
        
        public override void OnSlide(View bottomSheet, float slideOffset)
        {
            var bottomSheetBehavior = BottomSheetBehavior.From(bottomSheet);
            // Interpolates linearly between peek height and full height. For example, Height 800,
            // PeekHeight 200 and offset 0.5 give 400 + 100 = 500; offset 0 gives 200 and offset 1
            // gives 800.
            var newPadding = (int) ((bottomSheet.Height * slideOffset) + (1-slideOffset) * bottomSheetBehavior.PeekHeight);
            // The current camera position is captured and reapplied after the padding change, so
            // the same target is re-framed inside the new padding.
            var position = new CameraPosition.Builder(_map.CameraPosition).Build();
            _map.SetPadding(0, 0, 0, newPadding);
            _map.MoveCamera(CameraUpdateFactory.NewCameraPosition(position));
        }
        public override void OnStateChanged(View bottomSheet, int state)
        {
            var bottomSheetBehavior = BottomSheetBehavior.From(bottomSheet);
            switch (state)
            {
                case BottomSheetBehavior.StateCollapsed:
                    _stateChanging.OnNext(false);
                    // Snaps padding to the exact peek height once settled, so the last slide
                    // rounding does not linger.
                    _map.SetPadding(0,0, 0, bottomSheetBehavior.PeekHeight);
                    break;
                case BottomSheetBehavior.StateDragging:
                    _stateChanging.OnNext(true);
                    break;
                case BottomSheetBehavior.StateExpanded:
                    _stateChanging.OnNext(false);
                    var newPadding = bottomSheet.Height;
                    _map.SetPadding(0,0, 0, newPadding);
                    break;
                // Hidden and settling only report false and leave the padding as it is.
                case BottomSheetBehavior.StateHidden:
                    _stateChanging.OnNext(false);
                    break;
                case BottomSheetBehavior.StateSettling:
                    _stateChanging.OnNext(false);
                    break;
            }
        }

        public IObservable<bool> StateChanging => _stateChanging.AsObservable();
    }
}
