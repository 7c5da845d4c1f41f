// Stand-in for Xamarin.Essentials Permissions: every permission is granted except those named
// (by class name, comma-separated, e.g. "Camera,LocationWhenInUse") in the environment variable
// FENSAREX_DENY_PERMISSIONS, read at each call; a request for a denied one stays denied.
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum PermissionStatus
    {
        Denied,
        Granted,
    }

    public static class Permissions
    {
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
            => new TPermission().CheckStatusAsync();

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
            => new TPermission().RequestAsync();

        public abstract class BasePermission
        {
            public virtual Task<PermissionStatus> CheckStatusAsync() => Task.FromResult(DeviceStatus());

            public virtual Task<PermissionStatus> RequestAsync() => Task.FromResult(DeviceStatus());

            private PermissionStatus DeviceStatus()
            {
                var denied = Environment.GetEnvironmentVariable("FENSAREX_DENY_PERMISSIONS") ?? string.Empty;
                var name = GetType().Name;
                return denied.Split(',').Any(d => string.Equals(d.Trim(), name, StringComparison.OrdinalIgnoreCase))
                    ? PermissionStatus.Denied
                    : PermissionStatus.Granted;
            }
        }

        public class Camera : BasePermission
        {
        }

        public class LocationWhenInUse : BasePermission
        {
        }

        public class Phone : BasePermission
        {
        }

        public class Photos : BasePermission
        {
        }
    }
}
