using System.Threading.Tasks;
using MvvmCross.Platform;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using TorvoVik.Core.Interfaces;

namespace TorvoVik.Core.Helpers
{
    public static class PermissionsHelper
    {
        /// <summary>
        /// True when the permission is granted, asking the user (after the rationale, where the
        /// platform wants one shown) if it is not yet.
        /// </summary>
        public static async Task<bool> RequestPermission(Permission permission, string rationale)
        {
            var permissions = CrossPermissions.Current;
            var status = await permissions.CheckPermissionStatusAsync(permission);
            if (status == PermissionStatus.Granted)
                return true;

            if (await permissions.ShouldShowRequestPermissionRationaleAsync(permission))
                await Mvx.Resolve<IDialogAlertService>().ShowPermissionRationale(rationale);

            var results = await permissions.RequestPermissionsAsync(permission);
            return results.TryGetValue(permission, out status) && status == PermissionStatus.Granted;
        }
    }
}
