using System.IO;
using SQLite;

namespace FensaRex.Droid
{
    /// <summary>
    /// SQLite database files in the app's private databases folder.
    /// </summary>
    public class SQLite_Android : ISQLite
    {
        public SQLiteConnection GetConnection(string databaseFileName)
        {
            var path = GetDatabasePath(databaseFileName);
            // The folder does not exist before the first database is made.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return new SQLiteConnection(path);
        }

        public bool IsFileExists(string fileName)
        {
            return File.Exists(GetDatabasePath(fileName));
        }

        public void DeleteFileIfExists(string fileName)
        {
            var path = GetDatabasePath(fileName);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// The full path of the database file, or null when there is no such file.
        /// </summary>
        public string GetFilePathIfExists(string fileName)
        {
            var path = GetDatabasePath(fileName);
            return File.Exists(path) ? path : null;
        }

        private static string GetDatabasePath(string fileName)
        {
            return Android.App.Application.Context.GetDatabasePath(fileName).AbsolutePath;
        }
    }
}
