using System.Globalization;
using System.Threading;
using Dorbelia.Translations;
using Java.Util;

namespace Dorbelia.Droid.Translation
{
    /// <summary>
    /// Maps the Android default locale to a .NET CultureInfo and applies it to the current thread.
    /// </summary>
    public class Localize : ILocalize
    {
        public void SetLocale(CultureInfo ci)
        {
            // Both cultures are set, so number and date formatting and resource lookup follow the
            // same locale.
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;

            System.Console.WriteLine("CurrentCulture set: " + ci.Name);
        }

        public CultureInfo GetCurrentCultureInfo()
        {
            var netLanguage = "en";
            Locale androidLocale = Java.Util.Locale.Default;

            // Android writes locales as "en_US" and .NET expects "en-US", so underscores become
            // hyphens before mapping.
            netLanguage = AndroidToDotnetLanguage(androidLocale.ToString().Replace("_", "-"));
            // this gets called a lot - try/catch can be expensive so consider caching or something
            System.Globalization.CultureInfo ci = null;
            // Resolution runs in three tiers: the full mapped name, then the language code only,
            // then "en". The result is never null.
            try
            {
                ci = new System.Globalization.CultureInfo(netLanguage);
            }
            catch (System.Globalization.CultureNotFoundException e1)
            {
                // Android locale not valid .NET culture (eg. "en-ES" : English in Spain)
                // fallback to first characters, in this case "en"
                try
                {
                    // An unknown combination such as "en-ES" falls back to its language part, here
                    // "en".
                    var fallback = ToDotnetFallbackLanguage(new PlatformCulture(netLanguage));
                    System.Console.WriteLine(netLanguage + " failed, trying " + fallback + " (" + e1.Message + ")");
                    ci = new System.Globalization.CultureInfo(fallback);
                }
                catch (System.Globalization.CultureNotFoundException e2)
                {
                    // Android language not valid .NET culture, falling back to English
                    System.Console.WriteLine(netLanguage + " couldn't be set, using 'en' (" + e2.Message + ")");
                    // This is the last resort, reached only when even the language code is not a
                    // .NET culture.
                    ci = new System.Globalization.CultureInfo("en");
                }
            }
            return ci;
        }

        /// <summary>
        /// Rewrites Android locale names that .NET does not accept; any name not listed is returned
        /// unchanged.
        /// </summary>
        string AndroidToDotnetLanguage(string androidLanguage)
        {
            System.Console.WriteLine("Android Language:" + androidLanguage);
            var netLanguage = androidLanguage;
            //certain languages need to be converted to CultureInfo equivalent
            switch (androidLanguage)
            {
                case "ms-BN":   // "Malaysian (Brunei)" not supported .NET culture
                case "ms-MY":   // "Malaysian (Malaysia)" not supported .NET culture
                case "ms-SG":   // "Malaysian (Singapore)" not supported .NET culture
                    netLanguage = "ms"; // closest supported
                    break;
                // Android doesn't support "in-ID" I don't think... and it needs 3 letters
                case "in-ID":   // "Indonesian (Indonesia)" - Work Around for Xamarin Issue https://bugzilla.xamarin.com/show_bug.cgi?id=27082
                                // "In" is an older code that should be "id"
                                // https://developer.xamarin.com/releases/android/other_releases/android_support_library/android_support_library_revision_23.1.2/
                    netLanguage = "id-ID"; // correct code for Indonesian
                    break;
                case "gsw-CH":  // "Schwiizertüütsch (Swiss German)" not supported .NET culture
                    netLanguage = "de-CH"; // closest supported
                    break;
            }
            System.Console.WriteLine(".NET Language/Locale:" + netLanguage);
            return netLanguage;
        }

        /// <summary>
        /// Takes only the language part of the identifier, except that "gsw" is mapped to "de-CH".
        /// </summary>
        string ToDotnetFallbackLanguage(PlatformCulture platCulture)
        {
            System.Console.WriteLine(".NET Fallback Language:" + platCulture.LanguageCode);
            var netLanguage = platCulture.LanguageCode; // use the first part of the identifier (two chars, usually);

            switch (platCulture.LanguageCode)
            {
                case "gsw":
                    netLanguage = "de-CH"; // equivalent to German (Switzerland) for this app
                    break;
            }
            System.Console.WriteLine(".NET Fallback Language/Locale:" + netLanguage + " (application-specific)");
            return netLanguage;
        }
    }
}
