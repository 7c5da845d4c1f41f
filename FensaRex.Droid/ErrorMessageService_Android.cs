using System;
using System.Globalization;
using System.IO;
using FensaRex.NativeServices;

namespace FensaRex.Droid
{
    /// <summary>
    /// Keeps the app's error records in a log file in the app's private files folder, to be sent
    /// to the eSM service on request.
    /// </summary>
    public class ErrorMessageService_Android : IErrorMessageService
    {
        private const string LogFileName = "ErrorLog.txt";
        private static readonly object LogLock = new object();

        /// <summary>
        /// Appends one record: the local time, the user details (may be empty) and the message.
        /// </summary>
        public void AddRecordToLog(string message, string userDetails)
        {
            var record = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss} | {1}{2}{3}{2}{2}",
                DateTime.Now, userDetails ?? string.Empty, Environment.NewLine, message);
            lock (LogLock)
            {
                File.AppendAllText(LogFilePath, record);
            }
        }

        /// <summary>
        /// The whole log, empty when nothing was logged.
        /// </summary>
        public string PrepareErrorLogs()
        {
            lock (LogLock)
            {
                return File.Exists(LogFilePath) ? File.ReadAllText(LogFilePath) : string.Empty;
            }
        }

        private static string LogFilePath
        {
            get
            {
                var folder = Android.App.Application.Context.FilesDir.AbsolutePath;
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, LogFileName);
            }
        }
    }
}
