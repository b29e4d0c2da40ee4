/*
 * Registers push notification tags for this device; accepts any number of tags.
 */
namespace Dorbelia.APNS
{
    public interface INotificationManager
    {
        System.Threading.Tasks.Task RegisterTags(params string[] tags);
    }
}
