namespace Dorbelia.Droid.Translation
{
    /// <summary>
    /// A platform locale name ("en-US" or "en_US") split into its parts.
    /// </summary>
    public class PlatformCulture
    {
        public PlatformCulture(string platformCultureString)
        {
            LanguageCode = platformCultureString.Replace("_", "-").Split('-')[0];
        }

        public string LanguageCode { get; private set; }
    }
}
