/*
 * Fans one bottom sheet callback out to many. Every slide and state change is forwarded to each
 * registered callback, in the order they were added.
 */
using System;
using System.Collections.Generic;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Views;

namespace TorvoVik.Droid.Views.Utils
{
	public class CompositeBottomSheetCallback : BottomSheetBehavior.BottomSheetCallback
	{
		private readonly List<BottomSheetBehavior.BottomSheetCallback> _callbacks = new List<BottomSheetBehavior.BottomSheetCallback>();

		public CompositeBottomSheetCallback()
		{}

		/// <summary>
		/// JNI constructor used when the Java side creates the managed peer.
		/// </summary>
		public CompositeBottomSheetCallback(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership)
		{}

		/// <summary>
		/// Duplicates are not filtered, so a callback added twice is called twice per event. Remove
		/// drops only its first occurrence.
		/// </summary>
		public void Add(BottomSheetBehavior.BottomSheetCallback callback)
		{
			_callbacks.Add(callback);
		}

		public void Remove(BottomSheetBehavior.BottomSheetCallback callback)
		{
			_callbacks.Remove(callback);
		}

		public override void OnSlide(View bottomSheet, float slideOffset)
		{
			foreach (var callback in _callbacks)
				callback.OnSlide(bottomSheet, slideOffset);
		}

		public override void OnStateChanged(View bottomSheet, int newState)
		{
			foreach (var callback in _callbacks)
				callback.OnStateChanged(bottomSheet, newState);
		}
	}
}
