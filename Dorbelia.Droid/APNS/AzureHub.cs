/*
 * Holds one process-wide MobileServiceClient, created from the configured app URL when the static
 * Instance field is initialized and exposed read-only.
 */
using Dorbelia.Config;
using Microsoft.WindowsAzure.MobileServices;

namespace Dorbelia.Droid.APNS
{
    public class AzureHub
    {
        AzureHub()
        {
            client = new MobileServiceClient(DorbeliaConfiguration.Azure_App_Url);
        }

        MobileServiceClient client;
        public MobileServiceClient CurrentClient { get => client; }

        public static AzureHub Instance = new AzureHub();
    }
}
