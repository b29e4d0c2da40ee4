/*
 * Launcher activity shown with the splash theme; each resume starts MainActivity, and NoHistory
 * keeps the splash off the back stack, so Back doesn't return to it.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Widget;
using Android.Support.V7.App;

namespace Dorbelia.Droid
{
    [Activity(MainLauncher = true, NoHistory = true, ScreenOrientation = ScreenOrientation.Portrait,
        Icon = "@drawable/launcher", Theme = "@style/splashscreen", Label = "SmArt Serv")]
    public class SplashActivity : AppCompatActivity
    {
        protected override void OnResume()
        {
            base.OnResume();

            this.StartActivity(typeof(MainActivity));
        }
    }
}
