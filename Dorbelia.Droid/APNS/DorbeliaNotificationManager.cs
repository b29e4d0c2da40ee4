/*
 * Registers notification tags by building a "gcm" DeviceInstallation from the AzureDevice saved in
 * the session. It sends that installation through AzureMessaging, using the hub name and endpoint
 * from DorbeliaConfiguration.
 */
using System;
using System.Threading.Tasks;
using Dorbelia.APNS;
using Dorbelia.Config;
using Dorbelia.Session;

namespace Dorbelia.Droid.APNS
{
    public class DorbeliaNotificationManager : INotificationManager
    {
        public Task RegisterTags(string[] tags)
        {
            // RegisterInternal is async void, so this task completes when it reaches its first
            // await, not when the PUT finishes.
            return Task.Run(() => RegisterInternal(tags));
        }

        public async void RegisterInternal(string[] tags)
        {

            var device = SessionManager.AzureDevice;
            // Until Firebase registration has saved a device, tags are silently not registered.
            if (device == null)
            {
                return;
            }

            var deviceInstallation = new DeviceInstallation();
            {
                deviceInstallation.installationId = device.InstallationId;
                deviceInstallation.platform = "gcm";
                deviceInstallation.pushChannel = device.PNSHandle;
                deviceInstallation.tags = tags;
            }

            try
            {
                // The returned status is ignored, and the empty catch discards any exception.
                var result = await AzureMessaging.CreateOrUpdateInstallationAsync(deviceInstallation, 
                                                                                  DorbeliaConfiguration.Azure_HubName , 
                                                                                  DorbeliaConfiguration.Azure_Endpoint);
            }
            catch
            {
            }
        }
    }
}
