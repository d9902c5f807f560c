/*
 * Splash activity shown in portrait with the splash theme and the SplashScreen layout; NoHistory
 * keeps it out of the back stack.
 */
using Android.App;
using Android.Content.PM;
using MvvmCross.Droid.Support.V7.AppCompat;

namespace TorvoVik.Droid
{
    [Activity(
        Label = "Pathfinder",
        Name = "com.example.torvovik.SplashScreen",
        Theme = "@style/Theme.Splash",
        ScreenOrientation = ScreenOrientation.Portrait,
        NoHistory = true)]
    public class SplashScreen : MvxSplashScreenAppCompatActivity
    {
        public SplashScreen() : base(Resource.Layout.SplashScreen)
        {
        }
    }
}
