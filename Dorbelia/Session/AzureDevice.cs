/*
 * Carries a device's push-notification registration, which SessionManager saves as JSON in
 * settings and rebuilds on demand; ToString formats it for logging.
 */
using System;

namespace Dorbelia.Session
{
    public class AzureDevice
    {
        public string DeviceType { get; set; }
        public string PNSHandle { get; set; }
        public string InstallationId { get; set; }
         public string[] tags { get; set; }

        public override string ToString()
        {
            return $"Type: {DeviceType}\n PNS Handle: {PNSHandle}\n Installation ID: {InstallationId}\n Tags: {tags?.ToString()}";
        }
    }
}
