/*
 * Shows the about screen as a dialog fragment. The dialog gets a fixed title, and its bound
 * content view displays the installed app's version name, read from the package manager.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using TorvoVik.Core.ViewModels;
using MvvmCross.Binding.Droid.BindingContext;
using MvvmCross.Droid.Support.V7.AppCompat;
using MvvmCross.Droid.Views.Attributes;
using MvvmCross.Platform;
using MvvmCross.Platform.Logging;

namespace TorvoVik.Droid.Views
{
    [Register("com.example.torvovik.views.AboutViewFragment")]
    [MvxDialogFragmentPresentation]
    public class AboutViewFragment : MvxAppCompatDialogFragment<AboutViewModel>
    {

        public AboutViewFragment()
        {
            
        }

        /// <summary>
        /// JNI constructor, used when the runtime wraps an existing Java instance of this fragment.
        /// </summary>
        protected AboutViewFragment(IntPtr reference, JniHandleOwnership transfer) : base(reference, transfer)
        {
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var dialog = base.OnCreateDialog(savedInstanceState);
            
            dialog.SetTitle("About Pathfinder");

            return dialog;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            // Inflated with no parent; the bound view is returned as the dialog's content.
            var rootView = this.BindingInflate(Resource.Layout.fragment_about, null, false); 

            var versionTextView = rootView.FindViewById<TextView>(Resource.Id.version);
            versionTextView.Text = GetAppVersionText(this.Context);

            return rootView;
        }

        /// <summary>
        /// Returns "Version " followed by the package's version name, e.g. "Version 1.2" for
        /// version name 1.2. If the lookup throws NameNotFoundException, the stack trace is printed
        /// and the text is just "Version ".
        /// </summary>
        static string GetAppVersionText(Context context)
        {
            var version = "";

            try
            {
                var packageInfo = context.PackageManager.GetPackageInfo(context.PackageName, 0);
                version = packageInfo.VersionName;
            }
            catch (PackageManager.NameNotFoundException e)
            {
                e.PrintStackTrace();
            }

            return "Version " + version;
        }
    }
}
