// Stand-in for Plugin.Permissions (not served by NuGet here; no phone): location permission is granted.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission { Unknown, Location }

    public enum PermissionStatus { Denied, Disabled, Granted, Restricted, Unknown }
}

namespace Plugin.Permissions
{
    public class BasePermission { }

    public class LocationPermission : BasePermission { }

    public class Permissions
    {
        /// <summary>
        /// Every check and request gives Granted without prompting, unlike the real plugin, which
        /// reports the device's actual status.
        /// </summary>
        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission) => Task.FromResult(PermissionStatus.Granted);

        public Task<PermissionStatus> CheckPermissionStatusAsync<T>() where T : BasePermission => Task.FromResult(PermissionStatus.Granted);

        public Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission) => Task.FromResult(false);

        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
            => Task.FromResult(permissions.ToDictionary(p => p, p => PermissionStatus.Granted));

        public Task<PermissionStatus> RequestPermissionAsync<T>() where T : BasePermission => Task.FromResult(PermissionStatus.Granted);
    }

    public static class CrossPermissions
    {
        public static Permissions Current { get; } = new Permissions();
    }
}
