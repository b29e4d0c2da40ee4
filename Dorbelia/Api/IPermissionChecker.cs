/*
 * Asks the platform, asynchronously, whether location permission is granted.
 */
using System.Threading.Tasks;

namespace Dorbelia.IoC
{
    public interface IPermissionChecker
    {
        Task<bool> HasLocationPermission();
    }
}
