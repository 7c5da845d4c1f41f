/*
 * Uploads queued files to the server one at a time and records each file's result in the database
 * and the sync view model. TrySendFilesToServer walks the batches in list order, drains each
 * batch, and calls TryExecuteFileUpload for every file. It gathers the failure messages and shows
 * them together in one dialog after all batches are done. Each upload marks the file Uploading and
 * posts a JSON array holding the single-file list and the search context, blocking until the reply
 * arrives. The reply then decides between Uploaded and Failed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FensaRex.DataContext.Models;
using FensaRex.DataContext.ViewModels;
using FensaRex.Helpers;
using FensaRex.Services;
using FensaRex.Services.Contexts;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FensaRex.Commands
{
    public class SyncCommandHelper
    {
        private readonly List<IEnumerable<FileUploadContext>> fileUploadContexts;
        private readonly SearchContext searchContext;
        private readonly SyncViewModel syncViewModel;
        private readonly BELRAVELWebClient belravelWebClient;

        public SyncCommandHelper(List<IEnumerable<FileUploadContext>> fileUploadContexts, SearchContext searchContext, SyncViewModel syncViewModel)
        {
            this.fileUploadContexts = fileUploadContexts;
            this.searchContext = searchContext;
            this.syncViewModel = syncViewModel;
            this.belravelWebClient = new BELRAVELWebClient();
        }


        public bool TrySendFilesToServer()
        {
            var allFilesSent = true;
            var errorMessages = new StringBuilder();

            foreach (var fileBatch in fileUploadContexts)
            {
                // The parameterless TryTake returns false as soon as the collection is empty,
                // which ends the loop for this batch.
                BlockingCollection<FileUploadContext> fileUploadContextCollection = fileBatch.ToBlockingCollection();
                FileUploadContext file;
                while (fileUploadContextCollection.TryTake(out file))
                {
                    var uploadMessage = string.Empty;
                    // uploadMessage stays empty when the reply is null, has an invalid token or
                    // has no logs, so an empty line is appended for that failure.
                    if (!TryExecuteFileUpload(file, out uploadMessage))
                    {
                        allFilesSent = false;
                        errorMessages.AppendLine(uploadMessage);
                    }
                }
            }

            // Whitespace-only text shows no dialog, yet false is still returned. For example, two
            // failures with null replies give "\r\n\r\n" and no dialog.
            if (!string.IsNullOrWhiteSpace(errorMessages.ToString()))
            {
                ErrorMessageDialog.ShowMessage(errorMessages.ToString());
            }

            return allFilesSent;
        }

        private bool TryExecuteFileUpload(FileUploadContext file, out string message)
        {
            message = string.Empty;
            var files = new List<FileUploadContext>();
            files.Add(file);
            syncViewModel.SetCurrentFileStatus(file.Id, FileUploadStatus.Uploading);


            JArray data = new JArray
            {
                JsonConvert.SerializeObject(files),
                JsonConvert.SerializeObject(searchContext)
            };

            // .Result blocks the calling thread until the POST completes.
            var syncResult = belravelWebClient.PostDetails<SyncResultModel>(Constants.UriPath.UploadActivityFiles, data).Result;

            // Returns before any status update, so the view model keeps Uploading and the database
            // is not written.
            if (syncResult != null && syncResult.InvalidTokenId)
                return false;

            // All() is true for an empty log list, so SyncSuccess with zero logs counts as
            // uploaded. Null logs count as failed.
            if (syncResult != null && syncResult.SyncSuccess && syncResult.SyncLogs != null && syncResult.SyncLogs.All(a => a.IsSuccess))
            {
                App.Database.UpdateFileSyncStatus(file.Id, FileUploadStatus.Uploaded);
                syncViewModel.SetCurrentFileStatus(file.Id, FileUploadStatus.Uploaded);
            }
            else
            {
                App.Database.UpdateFileSyncStatus(file.Id, FileUploadStatus.Failed);
                syncViewModel.SetCurrentFileStatus(file.Id, FileUploadStatus.Failed);
                if (syncResult != null && syncResult.SyncLogs != null)
                {
                    var failedMessage = new StringBuilder();
                    foreach (var log in syncResult.SyncLogs)
                    {
                        // Messages are joined with no separator. OwnerCode is written only to the
                        // log.
                        failedMessage.Append(log.Message);
                        Logger.AddRecordToLog(log.Message);
                        Logger.AddRecordToLog(log.OwnerCode);
                    }
                    message = failedMessage.ToString();
                }
                return false;
            }
            return true;
        }
    }
}
