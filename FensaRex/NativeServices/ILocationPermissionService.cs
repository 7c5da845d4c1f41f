/*
 * Platform contract reporting, synchronously, whether location permission is granted.
 */
namespace FensaRex.NativeServices
{
    public interface ILocationPermissionService
    {
        bool IsLocationPermissionGranted();
    }
}
