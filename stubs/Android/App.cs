// Stand-in for Android.App (Activity, Application, ActivityAttribute, Result, Instrumentation) and
// Plugin.CurrentActivity. The folder picker (ACTION_OPEN_DOCUMENT_TREE started with
// StartActivityForResult) answers on the main thread with Result.Ok and the tree of the folder
// <device dir>/storage/eSM Mobile, as if the user had picked (or made) that folder.
using System;
using System.IO;
using Android.Content;
using Android.OS;

namespace Android.App
{
    /// <summary>
    /// Imitates the Android activity classes the app calls. Instrumentation runs an Activity's life
    /// cycle callbacks directly, StartActivityForResult answers later through a post to the main
    /// thread, and CrossCurrentActivity keeps one shared current Activity.
    /// </summary>
    public enum Result
    {
        Canceled = 0,
        Ok = -1,
        FirstUser = 1,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }

        public bool MainLauncher { get; set; }
    }

    public class Application : Context
    {
        internal static Application Instance { get; } = new Application();

        public static Context Context => Instance;

        public override Context ApplicationContext => this;
    }

    public class Activity : Context
    {
        /// <summary>The folder the stand-in's folder picker answers with.</summary>
        private const string PickedFolder = "eSM Mobile";

        public bool IsFinishing { get; private set; }

        /// <summary>
        /// Finish only sets IsFinishing here, unlike Android, where finishing also closes the
        /// activity and runs its pause, stop and destroy callbacks.
        /// </summary>
        public void Finish()
        {
            IsFinishing = true;
        }

        public virtual void StartActivityForResult(Intent intent, int requestCode)
        {
            var mainThread = MainThread.Current;
            if (intent.Action == Intent.ActionOpenDocumentTree)
            {
                Directory.CreateDirectory(Path.Combine(DeviceStorage.StorageDir, PickedFolder));
                var tree = Android.Provider.DocumentsContract.BuildTreeDocumentUri(ExternalStorageDocuments.Authority, "primary:" + PickedFolder);
                Console.Out.WriteLine("!! FOLDER PICKED " + PickedFolder);
                mainThread.Post(() => OnActivityResult(requestCode, Result.Ok, new Intent { Data = tree }));
            }
            else
            {
                Console.Out.WriteLine("!! NO ACTIVITY FOR " + intent.Action);
                mainThread.Post(() => OnActivityResult(requestCode, Result.Canceled, null));
            }
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        internal void PerformCreate(Bundle bundle) => OnCreate(bundle);

        internal void PerformStart() => OnStart();

        internal void PerformResume() => OnResume();

        internal void PerformPause() => OnPause();

        internal void PerformStop() => OnStop();

        internal void PerformDestroy() => OnDestroy();
    }

    /// <summary>Drives an activity's life cycle, as the system does; call on the main thread.</summary>
    public class Instrumentation
    {
        public void CallActivityOnCreate(Activity activity, Bundle icicle) => activity.PerformCreate(icicle);

        public void CallActivityOnStart(Activity activity) => activity.PerformStart();

        public void CallActivityOnResume(Activity activity) => activity.PerformResume();

        public void CallActivityOnPause(Activity activity) => activity.PerformPause();

        public void CallActivityOnStop(Activity activity) => activity.PerformStop();

        public void CallActivityOnDestroy(Activity activity) => activity.PerformDestroy();
    }
}

namespace Plugin.CurrentActivity
{
    using Android.App;

    public interface ICurrentActivity
    {
        Activity Activity { get; set; }

        void Init(Activity activity, Bundle bundle);
    }

    public static class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new CurrentActivityImplementation();

        private sealed class CurrentActivityImplementation : ICurrentActivity
        {
            public Activity Activity { get; set; }

            /// <summary>
            /// Init only stores the activity here, while the plugin itself also follows later
            /// activities through life cycle callbacks.
            /// </summary>
            public void Init(Activity activity, Bundle bundle)
            {
                Activity = activity;
            }
        }
    }
}
