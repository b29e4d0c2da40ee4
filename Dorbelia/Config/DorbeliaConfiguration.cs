/*
 * Holds app-wide mutable static settings: client version numbers, tenant and service-account
 * details, push hub connection, geocoding settings, cache expiry and a rating threshold. The field
 * initializers are staging defaults. Initialize overwrites the tenant, site, service account, hub
 * and market-release flag according to ReleaseMode. ReleaseMode must be set first, and Initialize
 * must run before those fields are read.
 */
namespace Dorbelia.Config
{
    public static class DorbeliaConfiguration
    {
        public static int mobile_android_current_version = 21;

        public static int mobile_ios_current_version = 20;

        public static int windows_current_version = 20;

        public static string TENANT_URL = "https://staging-tenant.example";

        public static string SITE_NAME = "StagingSite";

        public static string SERVICE_USER_NAME = "admin@staging-tenant.example";

        public static string SERVICE_PASSWORD = "<SERVICE_PASSWORD_TEST>";

        public static string Azure_HubName = "staging-hub";

        public static string Azure_Endpoint = "Endpoint=sb://staging-hub.example/;SharedAccessKeyName=DefaultListenSharedAccessSignature;SharedAccessKey=<STAGING_SHARED_ACCESS_KEY>";

        public static string Azure_App_Url = "https://service-app.example";

        public static bool IsMarketRelease = false;

        public static int CacheExpiry = 1;

        public static int LOW_RATING_THRESHOLD = 2;

        public static string GEOCODE_API_KEY = "<GEOCODE_API_KEY>";

        public static string GEOCODE_API_URL = "https://maps.googleapis.com";

        public enum LaunchMode
        {
            UAT,
            PRODUCTION,
        }

        /// <summary>
        /// Defaults to PRODUCTION, so calling Initialize without changing this applies the
        /// production values.
        /// </summary>
        public static LaunchMode ReleaseMode = LaunchMode.PRODUCTION;

        /// <summary>
        /// Version numbers, Azure_App_Url, CacheExpiry, LOW_RATING_THRESHOLD and the geocode fields
        /// are not touched here and keep their initializer values in every mode.
        /// </summary>
        public static void Initialize()
        {
            switch (ReleaseMode)
            {
                case LaunchMode.UAT:
                    TENANT_URL = "https://uat-tenant.example";
                    SITE_NAME = "UatSite";
                    SERVICE_USER_NAME = "tenantadmin@uat-tenant.example";
                    SERVICE_PASSWORD = "<SERVICE_PASSWORD_TEST>";
                    // Both modes set this to true. It stays false only if Initialize is never
                    // called.
                    IsMarketRelease = true;
                    Azure_HubName = "uat-hub";
                    Azure_Endpoint = "Endpoint=sb://uat-hub.example/;SharedAccessKeyName=DefaultListenSharedAccessSignature;SharedAccessKey=<UAT_SHARED_ACCESS_KEY>";
                    break;
                case LaunchMode.PRODUCTION:
                    TENANT_URL = "https://prod-tenant.example";
                    SITE_NAME = "ProdSite";
                    SERVICE_USER_NAME = "mobile@prod-tenant.example";
                    SERVICE_PASSWORD = "<SERVICE_PASSWORD_PROD>";
                    IsMarketRelease = true;
                    Azure_HubName = "prod-hub";
                    Azure_Endpoint = "Endpoint=sb://prod-hub.example/;SharedAccessKeyName=DefaultListenSharedAccessSignature;SharedAccessKey=<PROD_SHARED_ACCESS_KEY>";
                    break;
            }
        }
    }
}
