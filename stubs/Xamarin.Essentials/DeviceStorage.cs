// Part of the Xamarin.Essentials stand-in: the device's storage folder, FENSAREX_DEVICE_DIR
// (read at each call), default <temp>/FensaRexDevice.
using System;
using System.IO;

namespace Xamarin.Essentials
{
    internal static class DeviceStorage
    {
        public static string Directory
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("FENSAREX_DEVICE_DIR");
                return string.IsNullOrWhiteSpace(dir) ? Path.Combine(Path.GetTempPath(), "FensaRexDevice") : dir;
            }
        }
    }
}
