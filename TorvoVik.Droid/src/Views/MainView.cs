/*
 * Runs the app's main screen: a toolbar, a navigation drawer whose items route to view models, and
 * a content frame where page fragments are shown. OnCreate wires the drawer toggle and the menu
 * handler. It also adds a back stack listener that keeps the drawer's checked item in step with
 * the page in content_frame, and a connection subscription that sends a token each time the server
 * reports connected; OnDestroy disposes that subscription. OnNewIntent reads launch data carrying
 * Latitude and Longitude and either recenters an existing map page or navigates to a new one at
 * those coordinates. A small dialog fragment for annotations is defined alongside.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V4.Util;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using TorvoVik.Core.Interfaces;
using TorvoVik.Core.ViewModels;
using MvvmCross.Binding.BindingContext;
using MvvmCross.Binding.Droid.BindingContext;
using MvvmCross.Core.Platform;
using MvvmCross.Core.ViewModels;
using MvvmCross.Droid.Support.V7.AppCompat;
using MvvmCross.Droid.Views.Attributes;
using MvvmCross.Platform;
using MvvmCross.Platform.Logging;
using Plugin.Permissions;
using TorvoVik.Core.Models;
using TorvoVik.Droid.AndroidService;
using Android.Net;

namespace TorvoVik.Droid.Views
{
    /// <summary>
    /// Listing these configuration changes keeps the activity alive on rotation or keyboard
    /// changes, so OnConfigurationChanged runs instead of a recreate.
    /// </summary>
    [MvxActivityPresentation]
    [Activity(
      Name = "fenvanix.torvovik.views.MainView",
      Label = "Pathfinder",
      Theme = "@style/AppTheme",
      ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenSize,
      MainLauncher = true
      )]
    public class MainView : MvxAppCompatActivity<MainViewModel>
    {
        /// <summary>
        /// Created in OnCreate and then used by OnPostCreate, OnConfigurationChanged and
        /// OnOptionsItemSelected, so those callbacks depend on OnCreate having run first.
        /// </summary>
        private ActionBarDrawerToggle drawerToggle;

        public DrawerLayout DrawerLayout { get; set; }

        protected override void OnCreate(Android.OS.Bundle bundle)
        {
            base.OnCreate(bundle);

            // Must come before every FindViewById call below, since the views only exist once the
            // layout is inflated.
            this.SetContentView(Resource.Layout.main_view);

            var toolbar = FindViewById<Toolbar>(Resource.Id.toolBar);
            // Without a toolbar in the layout there is no support action bar, so the title and
            // home button are skipped.
            if (toolbar != null)
            {
                SetSupportActionBar(toolbar);
                SupportActionBar.Title = "Sensors";
                // The home button is the one the drawer toggle draws as the hamburger; its taps
                // arrive in OnOptionsItemSelected.
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            }

            // Drawer Hamburger action
            DrawerLayout = FindViewById<DrawerLayout>(Resource.Id.drawer_layout);
            // The two string resources describe the open and closed states of the drawer for
            // accessibility.
            drawerToggle = new ActionBarDrawerToggle(this, DrawerLayout, Resource.String.DrawerOpen, Resource.String.DrawerClose);
            DrawerLayout.AddDrawerListener(drawerToggle);

            var navigationView = FindViewById<NavigationView>(Resource.Id.nav_view);
            navigationView.NavigationItemSelected += (sender, args) =>
            {
                if (args.MenuItem.IsChecked)
                {
                    // we are already at this view, do nothing
                    return;
                }

                // About and the status-only offline item are never left checked, so About can be
                // opened again and the highlight stays on the real content page.
                if (args.MenuItem.ItemId != Resource.Id.nav_about && args.MenuItem.ItemId != Resource.Id.nav_device_offline) // don't check these items
                {
                    args.MenuItem.SetChecked(true);
                }

                // IDs not listed here navigate nowhere but still close the drawer below;
                // nav_device_offline does the same on purpose.
                switch (args.MenuItem.ItemId)
                {
                    case (Resource.Id.nav_map):
                        ViewModel.NavigateTo(typeof(MapViewModel));
                        break;
                    case (Resource.Id.nav_emplace):
                        ViewModel.NavigateTo(typeof(EmplaceViewModel));
                        break;
                    case (Resource.Id.nav_settings):
                        ViewModel.NavigateTo(typeof(SettingsViewModel));
                        break;
                    case Resource.Id.nav_about:
                        ViewModel.NavigateTo(typeof(AboutViewModel));
                        break;

                    case Resource.Id.nav_device_offline:
                        break;
                }

                //close the drawer
                DrawerLayout.CloseDrawers();
                // Marks the selection as consumed by this handler.
                args.Handled = true;
            };

            // After any push or pop the checked drawer item is recomputed; for example, backing
            // out of settings to the map re-checks nav_map.
            this.SupportFragmentManager.BackStackChanged += (sender, args) => this.SelectNavigationItem();

            // Kept in a field so OnDestroy can end it; every connected notification awaits
            // SendTokenToServerIfNeeded.
            ConnectionObserver = 
                Mvx.Resolve<IServerConnectionService>().Connection.GetConnected().Subscribe(async _ =>
                {
                    //send token to server
                    await Droid.AndroidService.MyInstanceIdListenerService.SendTokenToServerIfNeeded();
                });

            // A saved bundle means the fragment manager restores the previous page, so the first
            // map navigation happens only on a fresh start.
            if (bundle == null)
            {
                ViewModel.NavigateTo(typeof(MapViewModel));
            }

            // The battery optimization check and request exist only from Android M on; the request
            // opens a system prompt, and since this runs on every OnCreate it appears again while
            // the app is not exempt.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                var pm = Android.OS.PowerManager.FromContext(this);
                var packageName = this.ApplicationContext.PackageName;
                if (!pm.IsIgnoringBatteryOptimizations(packageName))
                {
                    var intent = new Intent(Android.Provider.Settings.ActionRequestIgnoreBatteryOptimizations);
                    // The "package:" URI names this app as the one asking for the exemption.
                    intent.SetData(Android.Net.Uri.Parse("package:" + packageName));
                    this.StartActivity(intent);
                }
            }
        }

        private IDisposable ConnectionObserver;

        protected override void OnPostCreate(Android.OS.Bundle savedInstanceState)
        {
            // Runs after state restore so the hamburger icon matches whether the drawer reopened
            // or not.
            drawerToggle.SyncState();
            base.OnPostCreate(savedInstanceState);
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            // Intents without extras, or without the MvxLaunchData key, change nothing.
            if (intent?.Extras is Bundle extras)
            {

                var jsonToDeserialize = extras.GetString("MvxLaunchData");
                if (jsonToDeserialize != null)
                {
                    try
                    {
                        var navSerializer = Mvx.Resolve<IMvxNavigationSerializer>();
                        // The launch data is a serialized MvxViewModelRequest, read back with the
                        // same navigation serializer MvvmCross uses.
                        var request = navSerializer.Serializer.DeserializeObject<MvxViewModelRequest>(jsonToDeserialize);
                        // Latitude and Longitude must both be present and parse as doubles;
                        // otherwise an exception goes to the catch below and the page is left as
                        // is.
                        var extra = request.ParameterValues;
                        if (extra != null)
                        {
                            var fragment = SupportFragmentManager.FindFragmentById(Resource.Id.content_frame);
                            DrawerLayout?.CloseDrawers();
                            // When the map is already showing, only its center moves and no
                            // navigation is made.
                            if (fragment is MapViewFragment findMapFragment)
                            {
                                findMapFragment.ViewModel.MapCenter = new GeoPosition(double.Parse(extra["Latitude"]), double.Parse(extra["Longitude"]));
                            }
                            else
                            {
                                // PopBackStackImmediate(0, PopBackStackInclusive) pops every
                                // entry down to and including the first one, so the initial
                                // page reappears. When that page is the map, only its center is
                                // moved and no new navigation is made.
                                if (fragment != null && this.SupportFragmentManager.PopBackStackImmediate(0, Android.Support.V4.App.FragmentManager.PopBackStackInclusive))
                                {
                                    // Looks again at the content frame, since the pop has replaced
                                    // the fragment there.
                                    findMapFragment = SupportFragmentManager.FindFragmentById(Resource.Id.content_frame) as MapViewFragment;
                                    if (findMapFragment != null)
                                    {
                                        findMapFragment.ViewModel.MapCenter = new GeoPosition(double.Parse(extra["Latitude"]), double.Parse(extra["Longitude"]));
                                        return;
                                    }
                                }

                                // StartAtCoordinates asks the new map page to open at the given
                                // latitude and longitude rather than its usual start.
                                var mapNav = new MapViewModel.Nav
                                {
                                    StartAtCoordinates = true,
                                    StartingLatitude = double.Parse(extra["Latitude"]),
                                    StartingLongitude = double.Parse(extra["Longitude"])
                                };

                                // The Nav object is passed as a property dictionary, the form
                                // NavigateTo takes here.
                                var navDict = mapNav.ToSimplePropertyDictionary();
                                ViewModel?.NavigateTo(typeof(MapViewModel), navDict);
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        // Failures are logged under MainView with the method name and not
                        // rethrown, so a bad intent cannot end the activity.
                        Mvx.Resolve<IMvxLogProvider>().GetLogFor(nameof(MainView)).ErrorException(nameof(OnNewIntent), exc);
                    }
                }


            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Re-syncing on resume covers a page that changed while paused or was restored after
            // recreation.
            this.SelectNavigationItem();
        }

        protected override void OnDestroy()
        {
            // Nulling the field after Dispose means a second call does nothing.
            ConnectionObserver?.Dispose();
            ConnectionObserver = null;
            base.OnDestroy();
        }

        public override void OnConfigurationChanged(Configuration newConfig)
        {
            // Needed because the listed configuration changes no longer recreate the activity, so
            // the toggle must be told directly.
            drawerToggle.OnConfigurationChanged(newConfig);
            base.OnConfigurationChanged(newConfig);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The toggle consumes home button taps by opening or closing the drawer.
            if (drawerToggle.OnOptionsItemSelected(item))
            {
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        public override void OnBackPressed()
        {
            // Back closes the open start drawer first, then an open map bottom sheet, and only
            // then falls to the default behavior.
            if (DrawerLayout?.IsDrawerOpen((int)GravityFlags.Start) == true)
            {
                // close the drawer
                DrawerLayout.CloseDrawers();
            }
            else if (this.SupportFragmentManager.FindFragmentById(Resource.Id.content_frame) is MapViewFragment mapViewFragment && 
                mapViewFragment.CloseBottomSheet())
            {
                //sheets managed...
            }
            else
            {
                // Default handling pops the fragment back stack or, when it is empty, finishes the
                // activity.
                base.OnBackPressed();
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Hands results to Plugin.Permissions so its pending permission requests can complete.
            PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        public Bundle GetTransitionOptions(Intent intent)
        {
            // Only launches of EmplaceView get a shared element transition: the app bar, under the
            // name "transition_appbar".
            if (intent.Component.ClassName == Java.Lang.Class.FromType(typeof(EmplaceView)).Name)
            {
                // we want to transition the app bar.
                var appBar = FindViewById<View>(Resource.Id.appBarLayout);
                var options = ActivityOptionsCompat.MakeSceneTransitionAnimation(this, new Pair(appBar, "transition_appbar"));

                // A null bundle means the default activity transition is used.
                return options?.ToBundle();
            }

            //no transition.
            return null;
        }

        private void SelectNavigationItem()
        {
            // 0 stands for no match; only map and settings pages are mapped, so other pages leave
            // the drawer's checked item unchanged.
            int checkedItemId = 0;
            var fragment = this.SupportFragmentManager.FindFragmentById(Resource.Id.content_frame);
            if (fragment is MapViewFragment)
            {
                checkedItemId = Resource.Id.nav_map;
            }
            else if (fragment is SettingsViewFragment)
            {
                checkedItemId = Resource.Id.nav_settings;
            }
            if (checkedItemId != 0)
            {
                // update the nav view
                var navView = this.FindViewById<NavigationView>(Resource.Id.nav_view);
                if (navView != null)
                {
                    navView.SetCheckedItem(checkedItemId);
                }
            }
        }
    }

    /// <summary>
    /// Dialog used to create a map annotation, with its layout bound to MapAnnotationViewModel.
    /// </summary>
    [Register("fenvanix.torvovik.views.MapAnnotationViewFragment")]
    public class MapAnnotationViewFragment : MvxAppCompatDialogFragment<MapAnnotationViewModel>
    {
        public override void SetupDialog(Dialog dialog, int style)
        {
            base.SetupDialog(dialog, style);
            dialog.SetTitle("Annotation");
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            // BindingInflate connects the layout's bindings to the view model; the base call's
            // view is not used.
            var built = this.BindingInflate(Resource.Layout.annotation_create_panel, container, false);
            // Cancel runs the dialog's cancel listener and then dismisses it, whereas the cancel
            // button below only dismisses.
            built.FindViewById<Android.Widget.Button>(Resource.Id.annotation_create_image_button_launch).Click += (sender, args) =>
            {
                this.Dialog?.Cancel();
            };

            built.FindViewById<Android.Widget.Button>(Resource.Id.annotation_create_cancel_button).Click += (sender, args) =>
            {
                this.Dialog?.Dismiss();
            };
            return built;
        }

    }
}
