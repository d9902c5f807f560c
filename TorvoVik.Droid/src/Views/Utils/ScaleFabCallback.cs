/*
 * Scales a floating action button with a bottom sheet's slide offset, so the button shrinks as the
 * sheet opens and regrows as it closes. State changes are ignored.
 */
using System;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Views;

namespace TorvoVik.Droid.Views.Utils
{
    public class ScaleFabCallback : BottomSheetBehavior.BottomSheetCallback
    {
        readonly FloatingActionButton _fab;
		public ScaleFabCallback(FloatingActionButton fab)
        {
            _fab = fab;
        }

        public ScaleFabCallback(IntPtr reference, JniHandleOwnership ownership) : base(reference, ownership)
        {
        }
        
        public override void OnSlide(View bottomSheet, float slideOffset)
        {
            // Scale is 1 - slideOffset, so collapsed (0) is full size and expanded (1) is zero.
            // Offsets between hidden and collapsed run from -1 to 0, which gives scales from 2
            // down to 1. A zero duration makes the button track the sheet without lag.
            _fab.Animate()
            .ScaleX(1-slideOffset)
            .ScaleY(1-slideOffset)
            .SetDuration(0)
            .Start();
        }

        public override void OnStateChanged(View bottomSheet, int state)
        {
        }
    }
}
