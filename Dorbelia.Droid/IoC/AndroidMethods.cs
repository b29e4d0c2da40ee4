/*
 * Android implementation of two app-level actions: ending the current process at once, and opening
 * the app's Play Store listing from the application context.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Dorbelia.IoC;

namespace Dorbelia.Droid.IoC
{
    public class AndroidMethods : IAndroidMethods
    {
        public void CloseApp()
        {
            Process.KillProcess(Process.MyPid());
        }

        public void OpenStore()
        {
            string packageName = Application.Context.PackageName;
            try
            {
                var notificationIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("https://play.google.com/store/apps/details?id=com.dorbelia.smartserv"));
                // NewTask is needed because StartActivity is called on the application context
                // rather than an Activity.
                notificationIntent.AddFlags(ActivityFlags.NewTask);
                Application.Context.StartActivity(notificationIntent);
            }
            catch (ActivityNotFoundException)
            {
                // If no app handles the https link, this retries with an http link built from the
                // running package name instead of the fixed id.
                var notificationIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("http://play.google.com/store/apps/details?id=" + packageName));
                notificationIntent.AddFlags(ActivityFlags.NewTask);
                Application.Context.StartActivity(notificationIntent);
            }
        }
    }
}
