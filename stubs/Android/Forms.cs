// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init (installs the Xamarin.Forms platform
// services over the stand-in main thread, with no renderer), FormsAppCompatActivity,
// FormsApplicationActivity (LoadApplication and the application's life cycle) and PlatformEffect.
// Application.Properties persist in <device dir>/app.properties (JSON).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static Context Context { get; private set; }

        public static bool IsInitialized { get; private set; }

        /// <summary>Call on the main thread (MainThread.Current).</summary>
        public static void Init(Context activity, Bundle bundle)
        {
            // Unlike Xamarin.Forms, this stub throws InvalidOperationException when
            // MainThread.Current is null, and all later main-thread work is posted through that
            // MainThread.
            var mainThread = MainThread.Current ?? throw new InvalidOperationException("Forms.Init must run on the stand-in main thread.");
            Context = activity;
            Device.PlatformServices = new AndroidPlatformServices(mainThread);
            Device.Info = new AndroidDeviceInfo();
            // Always Phone here; Xamarin.Forms on Android picks Phone or Tablet from the device's
            // smallest screen width.
            Device.SetIdiom(TargetIdiom.Phone);
            // Loaded now so that RegisterAll finds its [assembly: Dependency] services (OnPlatform's converter).
            _ = typeof(Xamarin.Forms.Xaml.Extensions).Assembly;
            Registrar.RegisterAll(new Type[0]);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            DependencyService.Register<IDeserializer, PropertiesDeserializer>();
            IsInitialized = true;
        }

        private sealed class AndroidDeviceInfo : DeviceInfo
        {
            // A 1080 x 2340 phone at 2.75 pixels per unit.
            public override Size PixelScreenSize => new Size(1080, 2340);

            public override Size ScaledScreenSize => new Size(1080 / ScalingFactor, 2340 / ScalingFactor);

            public override double ScalingFactor => 2.75;
        }

        private sealed class SystemResourcesProvider : ISystemResourcesProvider
        {
            /// <summary>
            /// Empty here, so keys such as BodyStyle and TitleStyle find no system style, whereas
            /// Xamarin.Forms on Android supplies those styles.
            /// </summary>
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        private sealed class AndroidPlatformServices : IPlatformServices
        {
            private static readonly HttpClient Http = new HttpClient();
            private readonly MainThread mainThread;

            public AndroidPlatformServices(MainThread mainThread)
            {
                this.mainThread = mainThread;
            }

            public bool IsInvokeRequired => !mainThread.IsCurrentThread;

            /// <summary>
            /// Always Light here, while Xamarin.Forms on Android reports Dark when the device's
            /// night mode is on.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public string RuntimePlatform => Device.Android;

            public void BeginInvokeOnMainThread(Action action) => mainThread.Post(action);

            public Ticker CreateTicker() => new AnimationsOffTicker();

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public string GetHash(string input) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

            public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Small: return 14;
                    case NamedSize.Medium: return 17;
                    case NamedSize.Large: return 22;
                    case NamedSize.Body: return 16;
                    case NamedSize.Caption: return 12;
                    case NamedSize.Header: return 96;
                    case NamedSize.Title: return 24;
                    case NamedSize.Subtitle: return 16;
                    default: return 14;
                }
            }

            public Color GetNamedColor(string name) => Color.Default;

            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Http.GetStreamAsync(uri, cancellationToken);

            public IIsolatedStorageFile GetUserStoreForApplication() => new AppFiles();

            /// <summary>
            /// Only writes the URI to standard output; Xamarin.Forms on Android opens it with an
            /// ACTION_VIEW intent.
            /// </summary>
            public void OpenUriAction(Uri uri) => Console.Out.WriteLine("!! OPEN " + uri.AbsoluteUri);

            /// <summary>Runs the callback on the main thread after each interval while it returns true.</summary>
            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => mainThread.Post(() =>
                {
                    if (mainThread.IsStopped || !callback())
                    {
                        timer.Dispose();
                    }
                    else
                    {
                        timer.Change(interval, Timeout.InfiniteTimeSpan);
                    }
                }), null, interval, Timeout.InfiniteTimeSpan);
            }

            public void QuitApplication()
            {
                Console.Out.WriteLine("!! QUIT");
                (Context as Activity)?.Finish();
            }

            /// <summary>
            /// Always a zero size here; on Android the view's native control is measured.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);
        }

        /// <summary>As on a phone with animations turned off: each animation ends at once.</summary>
        private sealed class AnimationsOffTicker : Ticker
        {
            /// <summary>
            /// SystemEnabled is false, as with system animations turned off, and EnableTimer sends
            /// the finish on the next main-thread turn, so each animation jumps to its end instead
            /// of running frame by frame as on Android.
            /// </summary>
            public override bool SystemEnabled => false;

            protected override void EnableTimer() => Device.BeginInvokeOnMainThread(SendFinish);

            protected override void DisableTimer()
            {
            }
        }

        /// <summary>The app's private files: &lt;device dir&gt;/files.</summary>
        private sealed class AppFiles : IIsolatedStorageFile
        {
            private static string Full(string path)
            {
                var root = Path.Combine(Android.DeviceStorage.DeviceDir, "files");
                Directory.CreateDirectory(root);
                return Path.Combine(root, path);
            }

            public Task CreateDirectoryAsync(string path)
            {
                Directory.CreateDirectory(Full(path));
                return Task.CompletedTask;
            }

            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access)
                => Task.FromResult<Stream>(new FileStream(Full(path), mode, access));

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
                => Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
        }

        /// <summary>Application.Properties in &lt;device dir&gt;/app.properties: each key's value with its type.</summary>
        private sealed class PropertiesDeserializer : IDeserializer
        {
            private static readonly object Gate = new object();

            private static string FilePath => Path.Combine(Android.DeviceStorage.DeviceDir, "app.properties");

            public Task<IDictionary<string, object>> DeserializePropertiesAsync()
            {
                IDictionary<string, object> properties = new Dictionary<string, object>();
                lock (Gate)
                {
                    if (File.Exists(FilePath))
                    {
                        var stored = JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(FilePath));
                        foreach (var pair in stored)
                        {
                            properties[pair.Key] = FromText(pair.Value[0], pair.Value[1]);
                        }
                    }
                }
                return Task.FromResult(properties);
            }

            public Task SerializePropertiesAsync(IDictionary<string, object> properties)
            {
                // Unlike Xamarin.Forms, which keeps these properties with DataContractSerializer,
                // each value is stored as its type's full name and its invariant text;
                // Type.GetType later resolves only names in the core library or this assembly, so
                // any other type, such as an app's enum, comes back as a string.
                var stored = properties.ToDictionary(p => p.Key, p => new[] { p.Value?.GetType().FullName, ToText(p.Value) });
                lock (Gate)
                {
                    var temp = FilePath + ".tmp";
                    File.WriteAllText(temp, JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true }));
                    File.Move(temp, FilePath, true);
                }
                return Task.CompletedTask;
            }

            private static string ToText(object value)
            {
                switch (value)
                {
                    case null: return null;
                    case DateTime date: return date.ToString("o", CultureInfo.InvariantCulture);
                    case DateTimeOffset date: return date.ToString("o", CultureInfo.InvariantCulture);
                    case IFormattable formattable: return formattable.ToString(null, CultureInfo.InvariantCulture);
                    default: return value.ToString();
                }
            }

            private static object FromText(string typeName, string text)
            {
                if (typeName == null)
                {
                    return null;
                }
                var type = Type.GetType(typeName);
                if (type == null || type == typeof(string))
                {
                    return text;
                }
                if (type == typeof(DateTime))
                {
                    return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                }
                if (type == typeof(DateTimeOffset))
                {
                    return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                }
                if (type == typeof(Guid))
                {
                    return Guid.Parse(text);
                }
                if (type == typeof(TimeSpan))
                {
                    return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
                }
                if (type.IsEnum)
                {
                    return Enum.Parse(type, text);
                }
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    using View = global::Android.Views.View;
    using ViewGroup = global::Android.Views.ViewGroup;

    public abstract class PlatformEffect : PlatformEffect<ViewGroup, View>
    {
    }

    public class FormsAppCompatActivity : Activity
    {
        private readonly FormsLifecycle lifecycle = new FormsLifecycle();

        protected void LoadApplication(Xamarin.Forms.Application application) => lifecycle.Load(application);

        protected override void OnStart()
        {
            base.OnStart();
            lifecycle.Started();
        }

        protected override void OnStop()
        {
            base.OnStop();
            lifecycle.Stopped();
        }
    }

    /// <summary>The older Forms activity; here it works as FormsAppCompatActivity does.</summary>
    public class FormsApplicationActivity : FormsAppCompatActivity
    {
    }

    /// <summary>The application's life cycle as the activity reports it: first start, sleep, resume.</summary>
    internal sealed class FormsLifecycle
    {
        private bool started;
        private bool sleeping;

        public Xamarin.Forms.Application Application { get; private set; }

        public void Load(Xamarin.Forms.Application application)
        {
            Application = application ?? throw new ArgumentNullException(nameof(application));
            Xamarin.Forms.Application.Current = application;
        }

        public void Started()
        {
            if (Application == null)
            {
                return;
            }
            if (!started)
            {
                started = true;
                Application.SendStart();
            }
            else if (sleeping)
            {
                sleeping = false;
                Application.SendResume();
            }
        }

        public void Stopped()
        {
            if (Application != null && started && !sleeping)
            {
                sleeping = true;
                Application.SendSleep();
            }
        }
    }
}
