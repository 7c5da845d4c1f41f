namespace FensaRex.Droid.Helpers
{
    /// <summary>
    /// Where the shared (external) storage is mounted, for turning "primary:..." document paths
    /// into file paths.
    /// </summary>
    public static class ExternalSdStorageHelper
    {
        /// <summary>
        /// The root folder of the primary shared storage, ending with a separator.
        /// </summary>
        public static string GetExternalStorageRootPath()
        {
            var root = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
            return root.EndsWith(Java.IO.File.Separator) ? root : root + Java.IO.File.Separator;
        }
    }
}
