/*
 * Single portrait activity that starts Xamarin.Forms and the shared App, and exposes itself
 * through a static property for code that needs an activity.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Xamarin.Forms.Platform.Android;

namespace Dorbelia.Droid
{
    [Activity(Label = "SmArt Serv", Icon = "@drawable/launcher", ScreenOrientation = ScreenOrientation.Portrait)]
    public class MainActivity : FormsAppCompatActivity
    {
        public static Activity CurrentActivity { get; private set; }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // Set before Forms.Init so it is already available while Forms and App start.
            CurrentActivity = this;
            global::Xamarin.Forms.Forms.Init(this, bundle);
            LoadApplication(new App());
        }
    }
}
