// Stand-in for the Xam.Plugin.Media package: CrossMedia.Current is a camera that "takes" the
// image file named by the environment variable FENSAREX_CAMERA_IMAGE (read at each call). The
// camera is available while the variable is set; taking a photo copies that file to
// <device dir>/Pictures/<options.Name>, as the camera app would store its shot, and returns it.
// Unset means the user cancelled (null). Device dir = FENSAREX_DEVICE_DIR, default
// <temp>/FensaRexDevice. Photos are not resized (PhotoSize is recorded only).
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        private static readonly IMedia Instance = new MediaImplementation();

        public static IMedia Current => Instance;
    }

    internal sealed class MediaImplementation : IMedia
    {
        private const string CameraImageVariable = "FENSAREX_CAMERA_IMAGE";

        public bool IsCameraAvailable => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(CameraImageVariable));

        public bool IsTakePhotoSupported => IsCameraAvailable;

        public Task<bool> Initialize() => Task.FromResult(true);

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            var source = Environment.GetEnvironmentVariable(CameraImageVariable);
            if (string.IsNullOrWhiteSpace(source))
            {
                return Task.FromResult<MediaFile>(null);
            }

            var name = string.IsNullOrWhiteSpace(options.Name)
                ? "IMG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg"
                : Path.GetFileName(options.Name);
            var folder = Path.Combine(DeviceDirectory(), "Pictures");
            Directory.CreateDirectory(folder);
            var target = Path.Combine(folder, name);
            File.Copy(source, target, true);
            return Task.FromResult(new MediaFile(target));
        }

        private static string DeviceDirectory()
        {
            var dir = Environment.GetEnvironmentVariable("FENSAREX_DEVICE_DIR");
            return string.IsNullOrWhiteSpace(dir) ? Path.Combine(Path.GetTempPath(), "FensaRexDevice") : dir;
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public interface IMedia
    {
        bool IsCameraAvailable { get; }

        bool IsTakePhotoSupported { get; }

        Task<bool> Initialize();

        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options);
    }

    public enum PhotoSize
    {
        Full,
        Medium,
    }

    public class StoreCameraMediaOptions
    {
        public string Name { get; set; }

        public PhotoSize PhotoSize { get; set; } = PhotoSize.Full;

        public bool SaveToAlbum { get; set; }

        public bool AllowCropping { get; set; }
    }

    public sealed class MediaFile : IDisposable
    {
        internal MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public Stream GetStream() => File.OpenRead(Path);

        public void Dispose()
        {
        }
    }
}
