// Stand-in for Android.Net.Uri, Android.Content (Context with its files and databases folders in
// the device dir, Intent, ContentResolver, UriPermission),
// Android.Provider.DocumentsContract and AndroidX.DocumentFile.Provider.DocumentFile, as the
// Droid head calls them. Documents of the external storage provider
// ("content://com.android.externalstorage.documents/tree/primary%3A<folder>/document/primary%3A<path>")
// are real files under <device dir>/storage; persisted URI grants are kept in
// <device dir>/uri_permissions.txt so they outlive the app, as on a phone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Android.Net
{
    /// <summary>
    /// Imitates the Android URI, content resolver and document tree classes over real files. Uri
    /// splits its text by hand into scheme, authority and encoded path. ContentResolver keeps
    /// grants as lines of a text file and checks for a write grant on the enclosing tree before
    /// opening a document. DocumentFile turns each document id into a path through
    /// ExternalStorageDocuments.
    /// </summary>
    public sealed class Uri : Java.Lang.Object, Android.OS.IParcelable
    {
        private readonly string text;

        private Uri(string text)
        {
            this.text = text;
            var rest = text;
            var colon = rest.IndexOf(':');
            // A scheme is taken only when a '/', '?' or '#' comes after the first colon, so
            // "mailto:a" gets a null Scheme here, unlike Android, whose Uri gives "mailto".
            if (colon > 0 && rest.IndexOfAny(new[] { '/', '?', '#' }) > colon)
            {
                Scheme = rest.Substring(0, colon);
                rest = rest.Substring(colon + 1);
            }
            var hash = rest.IndexOf('#');
            if (hash >= 0)
            {
                rest = rest.Substring(0, hash);
            }
            var query = rest.IndexOf('?');
            if (query >= 0)
            {
                rest = rest.Substring(0, query);
            }
            if (rest.StartsWith("//"))
            {
                var end = rest.IndexOf('/', 2);
                Authority = end < 0 ? rest.Substring(2) : rest.Substring(2, end - 2);
                rest = end < 0 ? string.Empty : rest.Substring(end);
            }
            EncodedPath = rest;
        }

        public string Scheme { get; }

        public string Authority { get; }

        public string EncodedPath { get; }

        /// <summary>The decoded path.</summary>
        public string Path => System.Uri.UnescapeDataString(EncodedPath);

        /// <summary>The decoded path segments.</summary>
        internal IList<string> PathSegments
            => EncodedPath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(System.Uri.UnescapeDataString).ToList();

        public static Uri Parse(string uriString) => new Uri(uriString ?? throw new ArgumentNullException(nameof(uriString)));

        public override string ToString() => text;

        public override bool Equals(object obj) => obj is Uri other && other.text == text;

        public override int GetHashCode() => text.GetHashCode();
    }
}

namespace Android.Content
{
    using Android.Provider;
    using Uri = Android.Net.Uri;

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 1,
        GrantWriteUriPermission = 2,
    }

    public interface ISharedPreferences
    {
    }

    public class Context : Java.Lang.Object
    {
        public const string TelephonyService = "phone";

        public virtual ContentResolver ContentResolver { get; } = new ContentResolver();

        public virtual Context ApplicationContext => Android.App.Application.Instance;

        /// <summary>The app's private files: &lt;device dir&gt;/files.</summary>
        public virtual Java.IO.File FilesDir => new Java.IO.File(Path.Combine(DeviceStorage.DeviceDir, "files"));

        /// <summary>Where a database of that name is kept: &lt;device dir&gt;/databases/&lt;name&gt;.</summary>
        public virtual Java.IO.File GetDatabasePath(string name) => new Java.IO.File(Path.Combine(DeviceStorage.DeviceDir, "databases", name));

        /// <summary>
        /// Only TelephonyService gives a service here; any other name gives null, where Android
        /// returns the matching system service.
        /// </summary>
        public virtual Java.Lang.Object GetSystemService(string name)
            => name == TelephonyService ? new Android.Telephony.TelephonyManager() : null;
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionOpenDocumentTree = "android.intent.action.OPEN_DOCUMENT_TREE";

        private readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; set; }

        public Uri Data { get; set; }

        public Intent PutExtra(string name, Android.OS.IParcelable value)
        {
            extras[name] = value;
            return this;
        }
    }

    public class UriPermission : Java.Lang.Object
    {
        internal UriPermission(Uri uri, ActivityFlags flags)
        {
            Uri = uri;
            IsReadPermission = flags.HasFlag(ActivityFlags.GrantReadUriPermission);
            IsWritePermission = flags.HasFlag(ActivityFlags.GrantWriteUriPermission);
        }

        public Uri Uri { get; }

        public bool IsReadPermission { get; }

        public bool IsWritePermission { get; }
    }

    public class ContentResolver : Java.Lang.Object
    {
        private static string GrantsFile => Path.Combine(DeviceStorage.DeviceDir, "uri_permissions.txt");

        /// <summary>The persisted grants, one "flags uri" line each.</summary>
        public IList<UriPermission> PersistedUriPermissions
        {
            get
            {
                if (!File.Exists(GrantsFile))
                {
                    return new List<UriPermission>();
                }
                return File.ReadAllLines(GrantsFile)
                    .Where(line => line.Contains(' '))
                    .Select(line => new UriPermission(Uri.Parse(line.Substring(line.IndexOf(' ') + 1)), (ActivityFlags)int.Parse(line.Substring(0, line.IndexOf(' ')))))
                    .ToList();
            }
        }

        /// <summary>
        /// Any URI is stored here, where Android throws SecurityException unless the URI came with
        /// a persistable grant, such as one from the folder picker.
        /// </summary>
        public void TakePersistableUriPermission(Uri uri, ActivityFlags modeFlags)
        {
            var others = PersistedUriPermissions.Where(p => !p.Uri.Equals(uri))
                .Select(p => $"{(p.IsReadPermission ? 1 : 0) | (p.IsWritePermission ? 2 : 0)} {p.Uri}");
            File.WriteAllLines(GrantsFile, others.Append($"{(int)modeFlags} {uri}"));
        }

        /// <summary>Opens a document for writing: "w" and "wt" truncate, "wa" appends.</summary>
        public Stream OpenOutputStream(Uri uri, string mode)
        {
            var path = ExternalStorageDocuments.PathOf(uri);
            if (path == null)
            {
                throw new FileNotFoundException("No document for " + uri);
            }
            var treeId = ExternalStorageDocuments.TreeIdOf(uri);
            bool granted = PersistedUriPermissions.Any(p => p.IsWritePermission
                && ExternalStorageDocuments.IsWithin(ExternalStorageDocuments.TreeIdOf(p.Uri), treeId ?? ExternalStorageDocuments.DocumentIdOf(uri)));
            if (!granted)
            {
                throw new Java.Lang.SecurityException("Permission Denial: writing " + uri + " requires that you obtain access using ACTION_OPEN_DOCUMENT or related APIs");
            }
            // Any mode but "wa", "rw" included, truncates here, unlike Android, where "rw" keeps
            // the existing content.
            return new FileStream(path, mode == "wa" ? FileMode.Append : FileMode.Create, FileAccess.Write);
        }
    }

    /// <summary>The external storage documents provider: document ids "primary:&lt;relative path&gt;"
    /// for files under &lt;device dir&gt;/storage.</summary>
    internal static class ExternalStorageDocuments
    {
        public const string Authority = "com.android.externalstorage.documents";

        public static string TreeIdOf(Uri uri)
        {
            var segments = uri.PathSegments;
            return segments.Count >= 2 && segments[0] == "tree" ? segments[1] : null;
        }

        public static string DocumentIdOf(Uri uri)
        {
            var segments = uri.PathSegments;
            var at = segments.IndexOf("document");
            if (at >= 0 && at + 1 < segments.Count)
            {
                return segments[at + 1];
            }
            return TreeIdOf(uri);
        }

        public static bool IsWithin(string parentId, string childId)
            => parentId != null && childId != null
               && (childId == parentId || childId.StartsWith(parentId.EndsWith(":") ? parentId : parentId + "/"));

        public static string PathOf(Uri uri)
        {
            if (uri?.Authority != Authority)
            {
                return null;
            }
            return PathOf(DocumentIdOf(uri));
        }

        public static string PathOf(string documentId)
        {
            if (documentId == null || !documentId.StartsWith("primary:"))
            {
                return null;
            }
            var relative = documentId.Substring("primary:".Length);
            if (relative.Split('/').Any(part => part == ".."))
            {
                return null;
            }
            return Path.Combine(DeviceStorage.StorageDir, relative.Replace('/', Path.DirectorySeparatorChar));
        }

        public static Uri BuildDocumentUriUsingTree(string treeId, string documentId)
            => Uri.Parse($"content://{Authority}/tree/{System.Uri.EscapeDataString(treeId)}/document/{System.Uri.EscapeDataString(documentId)}");
    }
}

namespace Android.Provider
{
    using Uri = Android.Net.Uri;

    public static class DocumentsContract
    {
        public const string ExtraInitialUri = "android.provider.extra.INITIAL_URI";

        public static Uri BuildRootUri(string authority, string rootId)
            => Uri.Parse($"content://{authority}/root/{System.Uri.EscapeDataString(rootId)}");

        public static Uri BuildTreeDocumentUri(string authority, string documentId)
            => Uri.Parse($"content://{authority}/tree/{System.Uri.EscapeDataString(documentId)}");
    }
}

namespace AndroidX.DocumentFile.Provider
{
    using Android.Content;
    using Uri = Android.Net.Uri;

    /// <summary>A document of a granted tree (DocumentFile.FromTreeUri): a real file or folder.</summary>
    public class DocumentFile : Java.Lang.Object
    {
        private readonly string treeId;
        private readonly string documentId;

        private DocumentFile(string treeId, string documentId)
        {
            this.treeId = treeId;
            this.documentId = documentId;
        }

        private string FilePath => ExternalStorageDocuments.PathOf(documentId);

        public Uri Uri => ExternalStorageDocuments.BuildDocumentUriUsingTree(treeId, documentId);

        public string Name => Path.GetFileName(FilePath?.TrimEnd(Path.DirectorySeparatorChar));

        public bool IsDirectory => FilePath != null && Directory.Exists(FilePath);

        public bool IsFile => FilePath != null && File.Exists(FilePath);

        public static DocumentFile FromTreeUri(Context context, Uri treeUri)
        {
            var treeId = ExternalStorageDocuments.TreeIdOf(treeUri);
            return treeId == null ? null : new DocumentFile(treeId, ExternalStorageDocuments.DocumentIdOf(treeUri));
        }

        public DocumentFile[] ListFiles()
        {
            if (!IsDirectory)
            {
                return new DocumentFile[0];
            }
            // Entries come sorted by ordinal name here, where Android's provider promises no
            // order.
            return Directory.GetFileSystemEntries(FilePath)
                .OrderBy(p => p, StringComparer.Ordinal)
                .Select(p => Child(Path.GetFileName(p)))
                .ToArray();
        }

        /// <summary>Creates an empty file; a taken name gets " (1)", " (2)" ... before its extension.</summary>
        public DocumentFile CreateFile(string mimeType, string displayName)
        {
            // mimeType is ignored here, whereas the Android provider may add an extension that
            // matches it.
            if (!IsDirectory || string.IsNullOrEmpty(displayName))
            {
                return null;
            }
            var name = displayName;
            for (int n = 1; File.Exists(Path.Combine(FilePath, name)) || Directory.Exists(Path.Combine(FilePath, name)); n++)
            {
                name = $"{Path.GetFileNameWithoutExtension(displayName)} ({n}){Path.GetExtension(displayName)}";
            }
            File.WriteAllBytes(Path.Combine(FilePath, name), new byte[0]);
            return Child(name);
        }

        public DocumentFile CreateDirectory(string displayName)
        {
            if (!IsDirectory || string.IsNullOrEmpty(displayName))
            {
                return null;
            }
            var name = displayName;
            for (int n = 1; File.Exists(Path.Combine(FilePath, name)) || Directory.Exists(Path.Combine(FilePath, name)); n++)
            {
                name = $"{displayName} ({n})";
            }
            Directory.CreateDirectory(Path.Combine(FilePath, name));
            return Child(name);
        }

        private DocumentFile Child(string name)
            => new DocumentFile(treeId, documentId.EndsWith(":") ? documentId + name : documentId + "/" + name);
    }
}
