/*
 * Stores and reads files through Android's Storage Access Framework, under a base folder the user
 * grants once. SetupBaseFolder opens the system folder picker through MainActivity and awaits
 * BrowsePathResult, which persists read/write permission and saves the tree URI in
 * Xamarin.Essentials Preferences; IsBaseFolderSetup later checks that this saved URI is still
 * granted and still a directory. The save methods go through CreateFolder, which finds or creates
 * a subfolder for the activity code under that root, and they report failures as error-message
 * strings from HandleFileWriteException instead of throwing. It also picks files with the
 * Xamarin.Essentials FilePicker and reports the device's 24-hour clock setting.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Provider;
using Android.Webkit;
using AndroidX.DocumentFile.Provider;
using Plugin.CurrentActivity;
using FensaRex.Droid.Helpers;
using FensaRex.Helpers;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace FensaRex.Droid
{
    /// <summary>
    /// Registered as an activity but used as the file service; its mutable state is rootFolderTask
    /// and rootPath, shared between SetupBaseFolder and the picker callback that completes it.
    /// </summary>
    [Activity]
    public class FileAccessService_Android : FormsApplicationActivity, IFileAccessService
    {
        /// <summary>
        /// Completed by BrowsePathResult: true when a folder is granted, false when the picker is
        /// cancelled; SetupBaseFolder awaits it.
        /// </summary>
        private TaskCompletionSource<bool> rootFolderTask;
        /// <summary>
        /// This is the string which denotes the real primary storage, and shoud remain unchanged. 
        /// </summary>
        const string documentProviderAuthority = "com.android.externalstorage.documents";

        /// <summary>
        /// Key to access the preference
        /// </summary>
        const string baseUriKey = "ESMMOBILE_ANDROID_BASEURI";
        /// <summary>
        /// Holds the last granted tree URI; other methods read the persisted copy in Preferences,
        /// not this field.
        /// </summary>
        string rootPath = string.Empty;
        /// <summary>
        /// Tags the picker request so BrowsePathResult can ignore results of other activities.
        /// </summary>
        const int folderAccessRequestCode = 4785;
        public bool IsBaseFolderSetup()
        {
            // An empty value means no folder has been picked yet.
            string uriPath = Preferences.Get(baseUriKey, string.Empty);
            if (uriPath == string.Empty)
            {
                return false;
            }
            //check these are still valid 
            Context context = CrossCurrentActivity.Current.Activity.ApplicationContext;
            // Matches the saved URI string exactly against the persisted grants the resolver still
            // holds.
            UriPermission uriPermission = context.ContentResolver.PersistedUriPermissions.FirstOrDefault(x => x.Uri.ToString().Equals(uriPath));
            DocumentFile baseUriPath = DocumentFile.FromTreeUri(context, Android.Net.Uri.Parse(uriPath));
            // All four must hold: a grant exists, it allows reading and writing, and the tree is
            // still a directory.
            if (uriPermission != null && uriPermission.IsReadPermission &&
                uriPermission.IsWritePermission && baseUriPath.IsDirectory)
            {
                return true;
            }
            return false;
        }
        public async Task<bool> SetupBaseFolder()
        {
            MainActivity mainActivity = MainActivity.Instance;
            // The handler is subscribed and the task created before the picker starts, so the
            // result always has a listener and a task to complete.
            mainActivity.ActivityResultHandler += BrowsePathResult;
            rootFolderTask = new TaskCompletionSource<bool>();
            Intent intent = new Intent(Intent.ActionOpenDocumentTree);
            // Opens the picker at the primary storage root as its initial location.
            Android.Net.Uri uri = DocumentsContract.BuildRootUri(documentProviderAuthority, "primary");
            intent.PutExtra(DocumentsContract.ExtraInitialUri, uri);
            mainActivity.StartActivityForResult(intent, folderAccessRequestCode);
            return await rootFolderTask.Task;
        }
        public string SavePictureToDisk(string activityCodeWithPlotTreatment,string activityCode, byte[] imageData)
        {
            // The name is activityCodeWithPlotTreatment followed by "_" and a yyyyMMdd_HHmmss
            // local timestamp and ".jpg".
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var imageFileName = string.Format(activityCodeWithPlotTreatment + "_{0}.jpg", timestamp);
            DocumentFile folder = CreateFolder(activityCode);
            // Null means CreateFolder failed and already logged the error.
            if (folder == null)
            {
                return Constants.ErrorMessages.WriteFailed;
            }
            DocumentFile file = folder.CreateFile("image/jpeg", imageFileName);
           
            Context context = CrossCurrentActivity.Current.Activity.ApplicationContext;
            try
            {
                using (Stream outStream = context.ContentResolver.OpenOutputStream(file.Uri, "w"))
                {
                    outStream.Write(imageData);
                }
            }
            catch (Exception ex)
            {
                return HandleFileWriteException(ex);
            }
            // On success the URI path is returned; on failure an error-message string, so both
            // come back as the same type.
            return file.Uri.Path.ToString();
        }

        public async Task<Tuple<string, bool>> SaveData(string fileName, string activityCode, byte[] content)
        {
            Context context = CrossCurrentActivity.Current.Activity.ApplicationContext;
            DocumentFile folder = CreateFolder(activityCode);
            if (folder == null)
            {
                return new Tuple<string, bool>(Constants.ErrorMessages.WriteFailed, false);
            }
            // An existing file is matched by name, ignoring case; then nothing is written, and its
            // full URI string is returned with true, whereas a new file returns the path trimmed
            // by GetFormattedPath with false.
            var file = folder.ListFiles().FirstOrDefault(x => x.IsFile && x.Name.Equals_InvariantCultureIgnoreCase(fileName));
            bool fileExists = file != null;
            if (!fileExists)
            {
                try
                {
                    // The MIME type comes from the name's extension, e.g. "report.csv" gives
                    // "csv", which is lower-cased before the lookup.
                    string fileExtension = MimeTypeMap.GetFileExtensionFromUrl(fileName);
                    string mimeType = MimeTypeMap.Singleton.GetMimeTypeFromExtension(fileExtension.ToLower());
                    file = folder.CreateFile(mimeType, fileName);
                    using (Stream outStream = context.ContentResolver.OpenOutputStream(file.Uri, "w"))
                    {
                        outStream.Write(content);
                    }
                    return new Tuple<string, bool>(GetFormattedPath(file.Uri.Path), fileExists);
                }
                catch (Exception ex)
                {
                    return new Tuple<string, bool>(HandleFileWriteException(ex), fileExists);
                }
            }
            return new Tuple<string, bool>(file.Uri.ToString(), fileExists);
        }

        public async Task<string> WriteData(string filePath, string fileShortName, byte[] content)
        {
            // filePath must be a full content URI string, such as SaveData returns for an existing
            // file.
            Android.Net.Uri file = Android.Net.Uri.Parse(filePath);
            Context context = CrossCurrentActivity.Current.Activity.ApplicationContext;
            try
            {
                // Mode "wt" truncates the file, so shorter content leaves no old trailing bytes.
                using (Stream outStream = context.ContentResolver.OpenOutputStream(file, "wt"))
                {
                    outStream.Write(content);
                }
            }
            catch (Exception ex)
            {
                return HandleFileWriteException(ex);
            }
            return GetFormattedPath(file.Path);
        }

        public string GetExternalStoragePath(string filePath)
        {
            try
            {
                var externalStorageRootPath = ExternalSdStorageHelper.GetExternalStorageRootPath();
                if (string.IsNullOrEmpty(externalStorageRootPath) || string.IsNullOrEmpty(filePath))
                {
                    return string.Empty;
                }
                // Keeps the part after the first colon and appends it straight to the storage
                // root, e.g. "primary:Docs/a.csv" gives root + "Docs/a.csv", so the separator must
                // come from the root.
                var externalBasePath = filePath.Substring(filePath.IndexOf(':') + 1);
                return Path.Combine(externalStorageRootPath + externalBasePath);
            }
            catch (Exception)
            {

                return string.Empty;
            }
        }
        private void BrowsePathResult(int requestCode, Result resultCode, Intent data)
        {
            // compare incoming request code to the folder access request code
            if (folderAccessRequestCode.Equals(requestCode))
            {
                Context context = CrossCurrentActivity.Current.Activity.ApplicationContext;
                MainActivity mainActivity = MainActivity.Instance;
                // Unsubscribes on the first matching result, so one picker call completes the task
                // once.
                mainActivity.ActivityResultHandler -= BrowsePathResult;
                if (resultCode.Equals(Result.Canceled))
                {
                    rootFolderTask.SetResult(false);
                }
                if (resultCode.Equals(Result.Ok) && data != null)
                {
                    // A persistable grant keeps access after restarts; IsBaseFolderSetup checks
                    // for it.
                    context.ContentResolver.TakePersistableUriPermission(data.Data,
                                            ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
                    rootPath = data.Data.ToString();
                    Preferences.Set(baseUriKey, rootPath);
                    rootFolderTask.SetResult(true);
                }
            }
        }

        DocumentFile CreateFolder(string activityCode)
        {
            // Three dash-separated parts mark a multi-user site: "AB-12-3" uses study folder
            // "AB-12" with subfolder "AB-12-3", while "AB-12" uses just folder "AB-12".
            string[] activityCodeSplit = activityCode.Split('-', StringSplitOptions.None);
            bool isMultipleUserSite = activityCodeSplit.Count() == 3;
            var studyCode = isMultipleUserSite ? activityCode.Substring(0, activityCode.LastIndexOf('-')) : activityCode;
            Context context = CrossCurrentActivity.Current.Activity.ApplicationContext;
            Android.Net.Uri rootFile = GetRootPathUri();
            try
            {
                DocumentFile dir = DocumentFile.FromTreeUri(context, rootFile);
                // Existing folders are reused, matched by name ignoring case; missing ones are
                // created.
                var childDirectory = dir.ListFiles().FirstOrDefault(x => x.Name.Equals_InvariantCultureIgnoreCase(studyCode) && x.IsDirectory);
                childDirectory = childDirectory ?? dir.CreateDirectory(studyCode);
                if (isMultipleUserSite)
                {
                    var siteFolder = childDirectory.ListFiles().FirstOrDefault(x => x.Name.Equals_InvariantCultureIgnoreCase(activityCode) && x.IsDirectory);
                    childDirectory = siteFolder ?? childDirectory.CreateDirectory(activityCode);
                }
                return childDirectory;
            }
            catch (Exception ex)
            {
                // Any error is logged and null returned; the callers turn it into WriteFailed.
                Logger.AddRecordToLog(ex.ToString());
                return null;
            }
        }
        private Android.Net.Uri GetRootPathUri()
        {
            var baseUriPath = Preferences.Get(baseUriKey, string.Empty);
            return Android.Net.Uri.Parse(baseUriPath);
        }
        private string GetFormattedPath(string path)
        {
            // Keeps the text after the last colon, e.g.
            // "/tree/primary:Docs/document/primary:Docs/AB/x.csv" gives "Docs/AB/x.csv".
            string[] pathData = path.Split(":", StringSplitOptions.None);
            return pathData[pathData.Length - 1];
        }

        private string HandleFileWriteException(Exception ex)
        {
            // Only an IOException whose message contains "Disk full" maps to NotEnoughSpace and
            // logs just the message; anything else logs the full exception and returns
            // WriteFailed.
            if (ex is IOException && !string.IsNullOrEmpty(ex.Message) && ex.Message.Contains_InvariantCultureIgnoreCase("Disk full"))
            {
                Logger.AddRecordToLog(ex.Message);
                return Constants.ErrorMessages.NotEnoughSpace;
            }
            Logger.AddRecordToLog(ex.ToString());
            return Constants.ErrorMessages.WriteFailed;
        }

        public async Task<Tuple<string, byte[]>> GetSelectedFileData()
        {
            // The picked file's path and content; null when the picker is cancelled.
            FileResult picked = await FilePicker.PickAsync();
            if (picked == null)
            {
                return null;
            }
            using (Stream stream = await picked.OpenReadAsync())
            using (var memoryStream = new MemoryStream())
            {
                // The whole file is buffered in memory before being returned as a byte array.
                await stream.CopyToAsync(memoryStream);
                return new Tuple<string, byte[]>(picked.FullPath, memoryStream.ToArray());
            }
        }

        public bool IsDevice24HourFormat()
        {
            try
            {
                // Any exception yields false, so the 12-hour format is assumed.
                return Android.Text.Format.DateFormat.Is24HourFormat(Forms.Context);
            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }
}
