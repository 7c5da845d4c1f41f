/*
 * Downloads the selected file of a FilesViewModel to the device without checking it out. The busy
 * indicator appears first. Next folder access is checked. The document is then posted to the
 * download service on a thread-pool task. A continuation hides the indicator, saves the bytes with
 * the platform file service and asks before it replaces an existing file. It maps write failure
 * results to alerts. On success it stores the bytes on the existing local record. No check-out or
 * pending-sync checks are made.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FensaRex.DataContext.Models;
using FensaRex.DataContext.ViewModels;
using FensaRex.Helpers;
using FensaRex.Services;
using FensaRex.Services.Contexts;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FensaRex.Commands
{
    /// <summary>
    /// Class that contains the invocation of Download file
    /// </summary>
    public class DownloadFileCommand : CommandBase
    {
        /// <summary>
        /// Assigned on each Execute and read by the background task and the continuation.
        /// </summary>
        private FilesViewModel filesViewModel;
        /// <summary>
        /// Overridden method of ICommand to invoke command
        /// </summary>
        /// <param name="parameter"></param>
        public override async void Execute(object parameter)
        {
            // The indicator is hidden either when folder access is refused or in the continuation.
            await App.ShowBusyIndicator();
            filesViewModel = (FilesViewModel)parameter;

            var documentWithStatus = (DocumentWithStatus)filesViewModel.SelectedItem;
            var documentContext = GetDocumentContext(documentWithStatus);
            var fileAccessService = DependencyService.Get<IFileAccessService>(); // IOS / Android
            
            if (!await CommonHelper.IsFolderAccessGranted())
            {
                await App.HideBusyIndicator();
                return;
            }
            
            Task.Run(() => DownloadFileRunTaskAsync(documentContext))
                .ContinueWith(task => DownloadFileTaskComplete(task, documentContext, fileAccessService));
        }

        private FileDownloadContext GetDocumentContext(DocumentWithStatus documentWithStatus)
        {
            // Keeps the document's own Creator and sends IsFileCheckOut false, so the server gets
            // a plain download request.
            return new FileDownloadContext()
            {
                ElectronicDocumentName = documentWithStatus.Document.ElectronicDocumentName,
                Creator = documentWithStatus.Document.Creator,
                ElectronicDocumentCode = documentWithStatus.Document.ElectronicDocumentCode,
                Extension = documentWithStatus.Document.Extension,
                MimeTypeName = documentWithStatus.Document.MimeTypeName,
                MimeTypeCode = documentWithStatus.Document.MimeTypeCode,
                ElectronicDocumentIncId = documentWithStatus.Document.ElectronicDocumentIncId,
                ElectronicDocumentSqlId = documentWithStatus.Document.ElectronicDocumentSqlId,
                ModifiedOn = documentWithStatus.Document.ModifiedOn,
                CheckOutBy = documentWithStatus.Document.CheckOutBy,
                IsFileCheckOut = false
            };
        }

        // Handle actions to invoke download file process
        private async Task<byte[]> DownloadFileRunTaskAsync(FileDownloadContext documentContext)
        {
            HttpResponseMessage documentContentResult;

            string userName = CommonHelper.GetStringValueFromAppProperties("UserName");
            string tokenId = CommonHelper.GetStringValueFromAppProperties("TokenId");
            // A missing user name or token returns null before any request, and the continuation
            // then does nothing but hide the indicator.
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(tokenId))
                return null;

            var searchContext = new SearchContext(userName, App.DeviceId, new Guid(tokenId))
            {
                ActivityCode = filesViewModel.Activity.PrimaryCode
            };

            // Same body layout as check-out: the document context string first, then the search
            // context string.
            JArray parameters = new JArray() { JsonConvert.SerializeObject(documentContext), JsonConvert.SerializeObject(searchContext) };

            string serviceName = Constants.UriPath.DownloadDocument;
            BELRAVELWebClient belravelWebClient = new BELRAVELWebClient();
            documentContentResult = await belravelWebClient.PostDetails(serviceName, parameters);
            if (documentContentResult != null)
            {
                if (documentContentResult.StatusCode == HttpStatusCode.OK)
                {
                    return documentContentResult.Content.ReadAsByteArrayAsync().Result.ToArray();
                }
                else
                {
                    // The alerts are started and not awaited. The indicator is left for the
                    // continuation to hide.
                    if (documentContentResult.StatusCode == HttpStatusCode.Forbidden)
                        _ = App.ShowAlert(Messages.FileDoesNotExist);
                    else if (documentContentResult.StatusCode == HttpStatusCode.InternalServerError)
                        _ = App.ShowAlert(Messages.ServerError);
                }
            }
            return null;
        }

        private async void DownloadFileTaskComplete(Task<byte[]> documentContentTask, FileDownloadContext documentContext,IFileAccessService fileAccessService)
        {
            await App.HideBusyIndicator();

            byte[] documentContent = documentContentTask.Result;
            if (documentContent != null && documentContent.Length > 0)
            {
                var documentToDownload = App.Database.GetDataElectronicDocument(documentContext);
                if (documentToDownload == null)
                    return;

                string writeResult = string.Empty;

                // Item2 true means the replace prompt is shown. Otherwise Item1 already holds the
                // write result.
                var saveResult = await fileAccessService.SaveData(documentToDownload.ElectronicDocumentName, filesViewModel.Activity.PrimaryCode, documentContent);

                if (saveResult.Item2)
                {
                    // Declining returns before anything is written or stored.
                    if (!await App.GetConfirmation(string.Format(Messages.FileReplaceConfirmation, documentToDownload.ElectronicDocumentName)))
                        return;

                    // This call passes the document name as the second argument, not the activity
                    // code.
                    writeResult = await fileAccessService.WriteData(saveResult.Item1, documentToDownload.ElectronicDocumentName, documentContent);
                }
                else
                {
                    writeResult = saveResult.Item1;
                }

                // The result is compared without regard to case against the not-enough-space and
                // write-failed markers. A match shows an alert and skips the database update. Any
                // other string is treated as the saved path.
                if (writeResult.Equals_InvariantCultureIgnoreCase(Constants.ErrorMessages.NotEnoughSpace))
                {
                    await App.ShowAlert(Messages.NotEnoughSpace);
                    return;
                }
                if (writeResult.Equals_InvariantCultureIgnoreCase(Constants.ErrorMessages.WriteFailed))
                {
                    await App.ShowAlert(Messages.WriteFailed);
                    return;
                }

                await App.ShowAlert(string.Format(Messages.DownloadSuccess, writeResult));

                // Only Content changes on the existing record. Check-out fields stay as they were,
                // unlike check-out, which rebuilds the record.
                documentToDownload.Content = documentContent;
                App.Database.UpdateElectronicDocument(documentToDownload);
            }
        }

        /// <summary>
        /// DownloadSuccess puts the path at {0}, and FileReplaceConfirmation puts the file name at
        /// {0}.
        /// </summary>
        internal static class Messages
        {
            public const string FileDoesNotExist = "This file does not exist in the server, therefore you cannot download the file. Please  sync and retry.";
            public const string ServerError = "Server not responding, please retry after some time";
            public const string FileReplaceConfirmation = "File {0} already exists. Do you want to replace it.?";
            public const string DownloadSuccess = "File downloaded successfully \n Path : .. {0}";
            public const string NotEnoughSpace = "There is no sufficient space available to store files. Please free some space and proceed";
            public const string WriteFailed = "There is an issue while saving the picture to the device. Hence file could not be saved.";
        }
    }
}
