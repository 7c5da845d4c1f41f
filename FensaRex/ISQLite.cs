/*
 * Platform SQLite contract: opens a connection by database file name, and checks, deletes or
 * locates files.
 */
using SQLite;

namespace FensaRex
{
    public interface ISQLite
    {
        SQLiteConnection GetConnection(string databaseFileName);

        bool IsFileExists(string fileName);
        void DeleteFileIfExists(string fileName);
        string GetFilePathIfExists(string fileName);
    }
}
