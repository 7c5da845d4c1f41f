// Stand-in for the Android device and Mono.Android basics the Droid head calls: Java.Lang.Object,
// Java.IO.File, Android.OS (Bundle, Build, Environment), Android.Provider.Settings.Secure (the
// device's Android ID, kept in the device dir), Android.Telephony, Android.Webkit.MimeTypeMap,
// Android.Text.Format.DateFormat, Android.Preferences and Android.Runtime.ResourceIdManager.
// The device's storage is the folder FENSAREX_DEVICE_DIR (read at each use), default
// <temp>/FensaRexDevice; its shared storage ("/storage/emulated/0") is <device dir>/storage.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Android
{
    internal static class DeviceStorage
    {
        public static string DeviceDir
        {
            get
            {
                var dir = System.Environment.GetEnvironmentVariable("FENSAREX_DEVICE_DIR");
                dir = string.IsNullOrWhiteSpace(dir) ? Path.Combine(Path.GetTempPath(), "FensaRexDevice") : dir;
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string StorageDir
        {
            get
            {
                var dir = Path.Combine(DeviceDir, "storage");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }
}

namespace Java.Lang
{
    public class Object
    {
    }

    public class SecurityException : System.Exception
    {
        public SecurityException(string message) : base(message)
        {
        }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            Path = path;
        }

        public static string Separator => "/";

        public string Path { get; }

        public string AbsolutePath => System.IO.Path.GetFullPath(Path);
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>Resource ids are compile-time constants here; nothing to update.</summary>
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.OS
{
    public interface IParcelable
    {
    }

    public class Bundle : Java.Lang.Object
    {
    }

    public enum BuildVersionCodes
    {
        P = 28,
        Q = 29,
        R = 30,
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>The stand-in device runs Android 11.</summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.R;
        }
    }

    public static class Environment
    {
        /// <summary>The primary shared storage: &lt;device dir&gt;/storage.</summary>
        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(DeviceStorage.StorageDir);
    }
}

namespace Android.Provider
{
    using Android.Content;

    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            /// <summary>The Android ID is a random 64-bit number made on the device's first use and
            /// kept in &lt;device dir&gt;/android_id, so two device dirs are two devices.</summary>
            public static string GetString(ContentResolver resolver, string name)
            {
                if (name != AndroidId)
                {
                    return null;
                }
                var file = Path.Combine(DeviceStorage.DeviceDir, "android_id");
                if (!System.IO.File.Exists(file))
                {
                    var bytes = new byte[8];
                    System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
                    System.IO.File.WriteAllText(file, Convert.ToHexString(bytes).ToLowerInvariant());
                }
                return System.IO.File.ReadAllText(file).Trim();
            }
        }
    }
}

namespace Android.Telephony
{
    public class TelephonyManager : Java.Lang.Object
    {
        /// <summary>From Android 10 on, ordinary apps may not read the IMEI.</summary>
        public string Imei => throw new Java.Lang.SecurityException("getImeiForSlot: The user does not meet the requirements to access device identifiers.");
    }
}

namespace Android.Preferences
{
    using Android.Content;

    public static class PreferenceManager
    {
        public static ISharedPreferences GetDefaultSharedPreferences(Context context) => new SharedPreferences();

        private sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
        {
        }
    }
}

namespace Android.Text.Format
{
    using Android.Content;

    public static class DateFormat
    {
        /// <summary>The device's clock format follows the current culture's short time pattern.</summary>
        public static bool Is24HourFormat(Context context)
            => CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains("H");
    }
}

namespace Android.Webkit
{
    public class MimeTypeMap : Java.Lang.Object
    {
        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>
        {
            ["txt"] = "text/plain",
            ["csv"] = "text/comma-separated-values",
            ["htm"] = "text/html",
            ["html"] = "text/html",
            ["xml"] = "text/xml",
            ["rtf"] = "text/rtf",
            ["json"] = "application/json",
            ["pdf"] = "application/pdf",
            ["zip"] = "application/zip",
            ["doc"] = "application/msword",
            ["docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ["xls"] = "application/vnd.ms-excel",
            ["xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ["ppt"] = "application/vnd.ms-powerpoint",
            ["pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
            ["msg"] = "application/vnd.ms-outlook",
            ["jpg"] = "image/jpeg",
            ["jpeg"] = "image/jpeg",
            ["png"] = "image/png",
            ["gif"] = "image/gif",
            ["bmp"] = "image/x-ms-bmp",
            ["tif"] = "image/tiff",
            ["tiff"] = "image/tiff",
            ["webp"] = "image/webp",
            ["mp3"] = "audio/mpeg",
            ["mp4"] = "video/mp4",
        };

        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        /// <summary>As on Android: the extension of the last path segment, empty when that
        /// segment has characters other than letters, digits, '_', '.', '-', '(', ')' and '%'.</summary>
        public static string GetFileExtensionFromUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return string.Empty;
            }
            foreach (var cut in new[] { '#', '?' })
            {
                var at = url.IndexOf(cut);
                if (at >= 0)
                {
                    url = url.Substring(0, at);
                }
            }
            var fileName = url.Substring(url.LastIndexOf('/') + 1);
            var dot = fileName.LastIndexOf('.');
            if (fileName.Length == 0 || dot < 0 || !Regex.IsMatch(fileName, @"^[a-zA-Z_0-9\.\-\(\)%]+$"))
            {
                return string.Empty;
            }
            return fileName.Substring(dot + 1);
        }

        /// <summary>The MIME type of a lower-case extension, null when unknown.</summary>
        public string GetMimeTypeFromExtension(string extension)
            => extension != null && Types.TryGetValue(extension, out var type) ? type : null;
    }
}
