/*
 * A fragment for adding a sensor that can feed GPS fixes into its view model. Checking the
 * manual-edit menu item asks the view model for location permission. If permission is granted, it
 * starts one-second, high-accuracy updates whose coordinates go to UpdateCoordinatesFromGps.
 * _locationRequested remembers that choice, so OnResume restarts updates after OnPause has stopped
 * them. StartLocationUpdates and StopLocationUpdates own the single LocationProvider. While the
 * fragment is attached, the activity's toolbar FAB and presentation menu group are hidden, and the
 * FAB's visibility is restored on detach.
 */
using System;
using System.Windows.Input;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using TorvoVik.Core.ViewModels;
using MvvmCross.Binding.Droid.BindingContext;
using MvvmCross.Droid.Support.V4;
using MvvmCross.Droid.Support.V7.AppCompat;
using MvvmCross.Droid.Support.V7.AppCompat.Widget;
using MvvmCross.Platform.Logging;
using MvvmCross.Droid.Views.Attributes;
using Android.Runtime;
using static Android.Gms.Common.Apis.GoogleApiClient;
using static Android.Gms.Location.LocationRequest;
using MvvmCross.Platform;
using Android.Support.Design.Widget;
using Android.Gms.Location;
using Android.Locations;

namespace TorvoVik.Droid.Views
{
    /// <summary>
    /// Placed inside the EmplaceViewModel view's add_sensor_frag container and added to the back
    /// stack, so Back returns to that screen.
    /// </summary>
    [Register("com.example.torvovik.views.AddSensorViewFragment")]
    [MvxFragmentPresentation(
        typeof(EmplaceViewModel),
        Resource.Id.add_sensor_frag,
        addToBackStack: true)]
    public class AddSensorViewFragment : MvxFragment<AddSensorViewModel>
    {
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            var rootView = this.BindingInflate(Resource.Layout.fragment_addSensor, container, false);
            // Without this, OnCreateOptionsMenu and OnOptionsItemSelected are not called for this
            // fragment.
            this.HasOptionsMenu = true;

            return rootView;
        }


        public override void OnResume()
        {
            base.OnResume();

            // Restarts updates only if the user turned them on and permission was granted.
            if (_locationRequested)
                StartLocationUpdates();
        }

        public override void OnPause()
        {
            base.OnPause();

            // Updates always stop while paused. _locationRequested is left as it is, so resuming
            // can restart them.
            StopLocationUpdates();
        }

        /// <summary>
        /// One-second interval and fastest interval at high accuracy, shared by every
        /// LocationProvider this fragment creates.
        /// </summary>
        private readonly Android.Gms.Location.LocationRequest _locationRequest = 
            new Android.Gms.Location.LocationRequest()
                .SetInterval((long) TimeSpan.FromSeconds(1).TotalMilliseconds)
                .SetFastestInterval((long) TimeSpan.FromSeconds(1).TotalMilliseconds)
                .SetPriority(PriorityHighAccuracy);

        /// <summary>
        /// The FAB visibility seen at attach, kept so that detach can put it back.
        /// </summary>
        private Android.Views.ViewStates _fabState;
        private LocationProvider _locationProvider;
        private bool _locationRequested;

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            // Hides the activity's presentation group before this fragment's menu is added.
            menu.SetGroupVisible(Resource.Id.menu_presentation, false);

            inflater.Inflate(Resource.Menu.add_sensor_menu, menu);
            
            base.OnCreateOptionsMenu(menu, inflater);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            var itemId = item.ItemId;

            if (itemId == Resource.Id.menu_manual_edit)
            {
                // The check state is flipped by hand, so IsChecked below holds the new state: an
                // unchecked item becomes checked and takes the permission path.
                item.SetChecked(!item.IsChecked);

                if (item.IsChecked)
                {
                    // The request runs only when the command can execute; otherwise nothing
                    // further happens here.
                    if (((ICommand) ViewModel.RequestLocationPermission).CanExecute(null))
                    {
                        ViewModel.RequestLocationPermission
                            .Execute()
                            .Subscribe(granted =>
                            {
                                if (granted)
                                {
                                    _locationRequested = true;
                                    StartLocationUpdates();
                                }
                                else
                                {
                                    // A refusal clears the flag and stops any running provider, so
                                    // resuming will not restart updates.
                                    _locationRequested = false;
                                    StopLocationUpdates();
                                }
                            }, ex => { /* a failed request is logged by the view model */ });
                    }
                    
                }
                else
                {
                    // Unchecking turns updates off and keeps them off across pause and resume.
                    _locationRequested = false;
                    StopLocationUpdates();
                }

                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);

            // The activity may be null, hence the ?. calls. When no FAB is found, _fabState is not
            // set and keeps its earlier value.
            var toolbarFab = activity?.FindViewById<FloatingActionButton>(
                Resource.Id.btn_toolbar_fab);

            if (toolbarFab != null)
            {
                _fabState = toolbarFab.Visibility;
                toolbarFab.Visibility = ViewStates.Gone; // By setting gone the Floating Action Button will disappear
            }  
            
            var toolbar = activity?.FindViewById<Android.Support.V7.Widget.Toolbar>(
                Resource.Id.toolbar);

            if (toolbar != null)
            {
                // Hides the presentation group on a toolbar menu that is already built; the ?.
                // covers a toolbar with no menu yet.
                toolbar.Menu?.SetGroupVisible(Resource.Id.menu_presentation, false);
            }
        }

        public override void OnDetach()
        {
            var activity = Activity;

            if (activity != null)
            {
                var toolbarFab = activity.FindViewById<FloatingActionButton>(
                    Resource.Id.btn_toolbar_fab);

                if (toolbarFab != null)
                    toolbarFab.Visibility = _fabState; // Leave it as it was before.
            }

            base.OnDetach();

            ViewModel = null;
        }

        private void StopLocationUpdates()
        {
            if (_locationProvider != null)
            {
                _locationProvider.Dispose();
                _locationProvider = null;
            }
        }

        private void StartLocationUpdates()
        {
            // A second start without a stop disposes the old provider and logs a warning, so at
            // most one provider is held.
            if (_locationProvider != null)
            {
                Mvx.Resolve<IMvxLogProvider>()
                    .GetLogFor<AddSensorViewFragment>()
                    .Warn("StartLocationUpdates called multiple times without StopLocationUpdates.");
                _locationProvider.Dispose();
            }

            // The subscription is not stored; stopping relies only on disposing the provider.
            _locationProvider = new LocationProvider(Context, _locationRequest);
            _locationProvider.LocationUpdates()
                .Subscribe(OnLocationChanged);

        }

        public void OnLocationChanged(Location location)
        {
            // Null fixes are skipped. ViewModel?. also covers updates that arrive after OnDetach
            // has set it to null.
            if (location is null)
                return;

            ViewModel?.UpdateCoordinatesFromGps(
                location.Latitude, 
                location.Longitude);
        }
    }
}
