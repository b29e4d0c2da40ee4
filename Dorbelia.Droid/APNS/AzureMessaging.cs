/*
 * Creates or updates a device installation on an Azure Notification Hub through its REST API,
 * sending the installation as JSON in an HTTP PUT. The target URL is built from the connection
 * string's endpoint, the hub name, the installation id and a fixed api-version. The request is
 * signed with a SAS token from ConnectionStringUtility, and the caller gets back only the HTTP
 * status code.
 */
using System;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using System.Net;
using Android.Util;

namespace Dorbelia.Droid.APNS
{
    public class AzureMessaging
    {
        public static async Task<HttpStatusCode> CreateOrUpdateInstallationAsync(DeviceInstallation deviceInstallation,
                                                                                 string hubName,
                                                                                 string listenConnectionString)
        {
            // Without an installation id there is no resource path, so the method returns
            // BadRequest without making a network call.
            if (deviceInstallation.installationId == null)
            {
                return HttpStatusCode.BadRequest;
            }

            var saSTokenMaker = new ConnectionStringUtility(listenConnectionString);

            // API Path
            var installationUri = "installations/" + deviceInstallation.installationId + "?";
            var installationVersion = "api-version=2015-04";
            // For endpoint E, hub "h" and id "abc" this gives E +
            // "h/installations/abc?api-version=2015-04", so Endpoint must end with a slash.
            var installationUrl = saSTokenMaker.Endpoint + hubName + "/" + installationUri + installationVersion;

            // Generate Authorization header
            var saSToken = saSTokenMaker.getSaSToken(installationUrl, 60);

            Android.Util.Log.Info("AzurePUT", "Installation API url " + installationUrl);
            

            // Update Hub
            using (var client = new HttpClient())
            {
                var deviceUpdate = JsonConvert.SerializeObject(deviceInstallation);
                client.DefaultRequestHeaders.Add("Authorization", saSToken);
                var response = await client.PutAsync(installationUrl, new StringContent(deviceUpdate, Encoding.UTF8, "application/json"));
                var contents = await response.Content?.ReadAsStringAsync();
                return response.StatusCode;
            }
        }
    }
}
