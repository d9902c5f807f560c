/*
 * Dialog that lets the user enter a location and fly to it, with its OK button enabled only while
 * the view model reports valid input. OnCreateDialog inflates the bound layout and wires OK to
 * FlyToLatLon. OnStart subscribes to IsValid, and OnStop disposes that subscription.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Views;
using TorvoVik.Core.ViewModels;
using MvvmCross.Binding.BindingContext;
using MvvmCross.Binding.Droid.BindingContext;
using MvvmCross.Droid.Support.V7.AppCompat;
using MvvmCross.Droid.Support.V4;
using ReactiveUI;

namespace TorvoVik.Droid.Views
{
    [Register("com.example.torvovik.views.FlyToViewDialogFragment")]
    public class FlyToViewDialogFragment : MvxAppCompatDialogFragment<FlyToViewModel>
    {
        private IDisposable _buttonValid;

        public override Android.App.Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            this.EnsureBindingContextIsSet();
            var view = this.BindingInflate(Resource.Layout.FlyToDialog, null);
            
            var dialog = new AlertDialog.Builder(Context)
                .SetTitle("Fly To Location")
                .SetView(view)
                .SetPositiveButton(global::Android.Resource.String.Ok, (sender, args) =>
                {
                    ViewModel?.FlyToLatLon();
                }).Create();

            return dialog;
        }

        public override void OnStart()
        {
            base.OnStart();

            // WhenAnyValue emits the current value at once, so the button state is set before any
            // input. The subscription starts after base.OnStart because the dialog's buttons exist
            // only once that call has shown the dialog.
            _buttonValid = ViewModel.WhenAnyValue(vm => vm.IsValid).Subscribe(valid =>
            {
                var ok = ((AlertDialog) Dialog).GetButton((int) DialogButtonType.Positive);
                ok.Enabled = valid;
            });
        }

        public override void OnStop()
        {
            _buttonValid?.Dispose();
            base.OnStop();
        }
    }
}
