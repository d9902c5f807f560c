using System;
using Android.Runtime;
using MvvmCross.Binding.Droid.BindingContext;
using MvvmCross.Droid.Support.V7.RecyclerView;

namespace TorvoVik.Droid.Adapters
{
    /// <summary>
    /// Rows of sensor view models, each inflated from the list's item template and bound to its
    /// sensor.
    /// </summary>
    public class SensorViewModelAdapter : MvxRecyclerAdapter
    {
        public SensorViewModelAdapter(IMvxAndroidBindingContext bindingContext) : base(bindingContext)
        {
        }

        public SensorViewModelAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }
    }
}
