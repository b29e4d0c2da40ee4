/*
 * Plain data holder pairing an installation id, platform, push channel and tags.
 */
namespace Dorbelia.Droid.APNS
{
    public class DeviceInstallation
    {
        public string installationId { get; set; }
        public string platform { get; set; }
        public string pushChannel { get; set; }
        public string[] tags { get; set; }
    }
}
