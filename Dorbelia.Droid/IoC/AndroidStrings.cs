/*
 * Reads the installed package's version name through the Forms context; one method returns it
 * whole, the other cuts it short.
 */
using Android.Content.PM;
using Dorbelia.IoC;
using Dorbelia.Utils.Extensions;


namespace Dorbelia.Droid.IoC
{
    public class AndroidStrings : XStrings
    {
        public string BuildName()
        {
            var context = Xamarin.Forms.Forms.Context;
            string versionNumber = context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName;

            // The name is cut at the index NthIndexOf returns for "." with 2; -1 means no such
            // dot, and the full name is kept.
            int index = versionNumber.NthIndexOf(".", 2);
            if (index != -1) // if code with two dots only like 1.2.0
                return versionNumber.Substring(0, index);
            else
                return versionNumber;
        }

        public string BuildNameFull()
        {
            var context = Xamarin.Forms.Forms.Context;
            return context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName;
        }

    }
}
