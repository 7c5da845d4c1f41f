using System;
using Android.App;
using Android.Content;
using Android.OS;
using Plugin.CurrentActivity;
using FensaRex.Contracts;
using FensaRex.NativeServices;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace FensaRex.Droid
{
    /// <summary>
    /// The app's only activity: starts Xamarin.Forms, registers the Android services and loads
    /// the shared App.
    /// </summary>
    [Activity(Label = "FensaRex", MainLauncher = true)]
    public class MainActivity : FormsAppCompatActivity
    {
        /// <summary>
        /// The running activity, for services that start other activities (the folder picker).
        /// </summary>
        public static MainActivity Instance { get; private set; }

        /// <summary>
        /// Raised with every activity result; each subscriber checks its own request code.
        /// </summary>
        public event Action<int, Result, Intent> ActivityResultHandler;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            Instance = this;

            Forms.Init(this, bundle);
            CrossCurrentActivity.Current.Init(this, bundle);

            // No [assembly: Dependency] is declared anywhere, so every platform service is
            // registered here, before the App resolves any of them.
            DependencyService.Register<IEnvironment, EnvironmentDetails>();
            DependencyService.Register<IFileAccessService, FileAccessService_Android>();
            DependencyService.Register<ISQLite, SQLite_Android>();
            DependencyService.Register<IErrorMessageService, ErrorMessageService_Android>();
            DependencyService.Register<IGeocode, Geocode_Android>();

            LoadApplication(new App());
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            ActivityResultHandler?.Invoke(requestCode, resultCode, data);
        }
    }
}
