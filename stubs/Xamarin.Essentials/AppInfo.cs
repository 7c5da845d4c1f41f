// Stand-in for Xamarin.Essentials AppInfo: the version string of the running program (its entry
// assembly), as the package's manifest version would be on a device.
using System.Reflection;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        public static string VersionString
        {
            get
            {
                var assembly = Assembly.GetEntryAssembly();
                if (assembly == null)
                {
                    return string.Empty;
                }

                var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                if (!string.IsNullOrWhiteSpace(informational))
                {
                    // The SDK appends "+<source revision>"; the version is the part before it.
                    var plus = informational.IndexOf('+');
                    return plus >= 0 ? informational.Substring(0, plus) : informational;
                }

                var version = assembly.GetName().Version;
                return version == null ? string.Empty : version.ToString(3);
            }
        }
    }
}
