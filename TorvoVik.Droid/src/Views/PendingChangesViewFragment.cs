/*
 * Holds two MvvmCross fragments. PendingChangesViewFragment is presented in the add_sensor_frag
 * container for EmplaceViewModel. While it is attached, it hides the activity's floating action
 * button and the group_main menu items. On detach it restores the button's earlier visibility, and
 * _fabState carries that value from OnAttach to OnDetach. SensorInfoViewFragment wraps a bound
 * layout in an AlertDialog. It offers Reset and Cancel buttons only if the view model's ResetAlert
 * command can execute when the dialog is created.
 */
using Android.Support.Design.Widget;
using Android.Views;

namespace TorvoVik.Droid.Views
{
    using Android.OS;
    using TorvoVik.Core.ViewModels;
    using MvvmCross.Binding.BindingContext;
    using MvvmCross.Droid.Support.V4;
    using MvvmCross.Droid.Views.Attributes;
    using MvvmCross.Platform.WeakSubscription;
    using System;

    [MvxFragmentPresentation(typeof(EmplaceViewModel), Resource.Id.add_sensor_frag, true)]
    [Android.Runtime.Register("com.example.torvovik.views.PendingChangesViewFragment")]
    public class PendingChangesViewFragment : MvxFragment<PendingChangesViewModel>
    {
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
#pragma warning disable CS0618 // Type or member is obsolete
            var view = this.BindingInflate(Resource.Layout.fragment_changes, container, false);
#pragma warning restore CS0618 // Type or member is obsolete

            // Setting this makes Android call OnCreateOptionsMenu for this fragment, which is
            // where group_main gets hidden whenever the menu is built.
            HasOptionsMenu = true;
            
            return view;
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            menu.SetGroupVisible(Resource.Id.group_main, false);
            base.OnCreateOptionsMenu(menu, inflater);
        }

        /// <summary>
        /// Visibility the button had before this fragment hid it. OnDetach writes it back.
        /// </summary>
        private ViewStates _fabState;
        public override void OnAttach(Android.App.Activity activity)
        {
            base.OnAttach(activity);

            var fab = activity?.FindViewById<FloatingActionButton>(Resource.Id.fab_message);
            if (fab != null)
            {
                _fabState = fab.Visibility;
                fab.Visibility = ViewStates.Gone;
            }

            var toolbar = activity?.FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            if (toolbar != null)
            {
                // Hides group_main on the toolbar's already-built menu right away.
                // OnCreateOptionsMenu covers later rebuilds.
                toolbar.Menu?.SetGroupVisible(Resource.Id.group_main, false);
            }
        }

        public override void OnDetach()
        {
            var activity = Activity;

            if (activity != null)
            {
                var fab = activity.FindViewById<FloatingActionButton>(Resource.Id.fab_message);
                if (fab != null)
                {
                    fab.Visibility = _fabState;
                }
            }

            base.OnDetach();

            // Drops the fragment's reference to its view model once it is detached.
            ViewModel = null;
        }
    }

    [MvxDialogFragmentPresentation]
    [Android.Runtime.Register("com.example.torvovik.views.SensorInfoViewFragment")]
    public class SensorInfoViewFragment: MvvmCross.Droid.Support.V7.AppCompat.MvxAppCompatDialogFragment<SensorInfoViewModel>
    {
        public override Android.App.Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            // This fragment inflates its layout in OnCreateDialog rather than OnCreateView, so the
            // binding context must be created here before BindingInflate.
            this.EnsureBindingContextIsSet();
#pragma warning disable CS0618 // Type or member is obsolete
            var view = this.BindingInflate(Resource.Layout.view_info, null, false);
#pragma warning restore CS0618 // Type or member is obsolete
            
            var dialogBuilder = new Android.Support.V7.App.AlertDialog.Builder(Context)
                .SetTitle("Sensors")
                .SetView(view);
            // Checked once at creation. A null view model, a null SensorViewModel or a false
            // CanExecute leaves the dialog with no buttons at all.
            var canReset = ViewModel?.SensorViewModel?.ResetAlert.CanExecute(null) ?? false;

            if (canReset)
            {
                dialogBuilder
                .SetPositiveButton(Resource.String.text_reset, (sender, args) =>
                {
                    // The command is resolved and checked again at click time because its state
                    // can change while the dialog is open.
                    var resetAlert = ViewModel?.SensorViewModel?.ResetAlert;
                    if (resetAlert != null && resetAlert.CanExecute(null))
                    {
                        resetAlert.Execute(null);
                    }

                }).SetNegativeButton(Android.Resource.String.Cancel, (sender, args) => { });
            }

            var dialog = dialogBuilder.Create();
            return dialog;
        }
    }
}
