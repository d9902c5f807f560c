// Plain stand-in for Plugin.Permissions, a device API that is not rebuilt here. The device grants
// every request, unless a run has set a permission to be denied or the platform's calls to fail.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission
    {
        Unknown,
        Location,
    }

    public enum PermissionStatus
    {
        Unknown,
        Denied,
        Granted,
    }

    public interface IPermissions
    {
        Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission);
        Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission);
        Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions);
    }
}

namespace Plugin.Permissions
{
    public static class CrossPermissions
    {
        public static IPermissions Current => PermissionsImplementation.Current;
    }

    public class PermissionsImplementation : IPermissions
    {
        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

        readonly Dictionary<Permission, PermissionStatus> _statuses = new Dictionary<Permission, PermissionStatus>();

        /// <summary>
        /// The permissions that the device's user refuses; a run sets these.
        /// </summary>
        public HashSet<Permission> DeniedByUser { get; } = new HashSet<Permission>();

        /// <summary>
        /// While a run has set it, the platform's permission calls fail with it.
        /// </summary>
        public Exception Failure { get; set; }

        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission)
        {
            if (Failure != null)
                return Task.FromException<PermissionStatus>(Failure);
            lock (_statuses)
                return Task.FromResult(_statuses.TryGetValue(permission, out var status) ? status : PermissionStatus.Unknown);
        }

        /// <summary>
        /// As on Android: a rationale is wanted once the user has refused the permission.
        /// </summary>
        public async Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission) =>
            await CheckPermissionStatusAsync(permission) == PermissionStatus.Denied;

        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            lock (_statuses)
            {
                foreach (var permission in permissions)
                    _statuses[permission] = DeniedByUser.Contains(permission) ? PermissionStatus.Denied : PermissionStatus.Granted;
                return Task.FromResult(permissions.ToDictionary(p => p, p => _statuses[p]));
            }
        }

        /// <summary>
        /// The activity hands on the platform's answer; this stand-in has already recorded it.
        /// </summary>
        public void OnRequestPermissionsResult(int requestCode, string[] permissions, object grantResults)
        {
        }
    }
}
