// Stands in for the Plugin.Permissions package: the device grants every permission not named in DEVICE_DENY (e.g. "Camera,Location").
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission
    {
        Camera,
        Location,
        Storage
    }

    public enum PermissionStatus
    {
        Denied,
        Granted
    }
}

namespace Plugin.Permissions
{
    public static class CrossPermissions
    {
        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();
    }

    public class PermissionsImplementation
    {
        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission)
        {
            return Task.FromResult(StatusOf(permission));
        }

        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            return Task.FromResult(permissions.Distinct().ToDictionary(p => p, StatusOf));
        }

        /// <summary>
        /// No prompt is ever shown: each call rereads DEVICE_DENY and yields only Denied or
        /// Granted. The real plugin asks the user and also has other statuses, such as Unknown.
        /// </summary>
        static PermissionStatus StatusOf(Permission permission)
        {
            var denied = (Environment.GetEnvironmentVariable("DEVICE_DENY") ?? string.Empty).Split(',').Select(d => d.Trim());
            return denied.Contains(permission.ToString(), StringComparer.OrdinalIgnoreCase) ? PermissionStatus.Denied : PermissionStatus.Granted;
        }
    }
}
