/*
 * Downloads the selected study document from the server and saves it to device storage and to the
 * local database. Execute shows the busy indicator, builds a FileDownloadContext from the selected
 * StudyElectronicDocument and checks folder access. The HTTP request then runs on a background
 * task, and its result goes to DownloadFileTaskComplete. That handler hides the indicator, writes
 * the bytes through IFileAccessService, asking before it replaces an existing file, and stores
 * them on the matching database record. The indicator is hidden either when folder access is
 * refused or as the first step of the completion handler.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FensaRex.DataContext.Models;
using FensaRex.DataContext.ViewModels;
using FensaRex.Helpers;
using FensaRex.Services;
using FensaRex.Services.Contexts;
using Xamarin.Forms;

namespace FensaRex.Commands
{
    public class DownloadStudyFileCommand : CommandBase
    {
        private StudyFilesViewModel studyFilesViewModel;

        /// <summary>
        /// The parameter must be a StudyFilesViewModel whose SelectedItem is a
        /// StudyElectronicDocument, or the casts throw. The method is async void, so the caller
        /// does not wait for the download.
        /// </summary>
        public override async void Execute(object parameter)
        {
            await App.ShowBusyIndicator();
            studyFilesViewModel = (StudyFilesViewModel)parameter;
            var studyElectronicDocument = (StudyElectronicDocument)studyFilesViewModel.SelectedItem;
            var documentContext = GetDocumentContext(studyElectronicDocument);
            var fileAccessService = DependencyService.Get<IFileAccessService>();

            // Without folder access nothing is downloaded. The indicator is hidden here because
            // the completion handler will not run on this path.
            if (!await CommonHelper.IsFolderAccessGranted())
            {
                await App.HideBusyIndicator();
                return;
            }

            // The download task is started and not awaited. The continuation receives the finished
            // task whether the download returned bytes, returned null or threw.
            Task.Run(() => DownloadFileRunTaskAsync(documentContext, studyElectronicDocument.StudyCode)).ContinueWith(task =>
                         DownloadFileTaskComplete(task, documentContext, fileAccessService, studyElectronicDocument.StudyCode));
        }

        /// <summary>
        /// Copies the document's identifying fields, including the owner key's IncId and SqlId,
        /// into the context sent to the server. IsFileCheckOut is always false in this request.
        /// </summary>
        private FileDownloadContext GetDocumentContext(StudyElectronicDocument studyElectronicDocument)
        {
            return new FileDownloadContext()
            {
                ElectronicDocumentName = studyElectronicDocument.ElectronicDocumentName,
                Creator = studyElectronicDocument.Creator,
                ElectronicDocumentCode = studyElectronicDocument.ElectronicDocumentCode,
                Extension = studyElectronicDocument.Extension,
                MimeTypeName = studyElectronicDocument.MimeTypeName,
                MimeTypeCode = studyElectronicDocument.MimeTypeCode,
                ElectronicDocumentIncId = studyElectronicDocument.OwnerKey.IncId,
                ElectronicDocumentSqlId = studyElectronicDocument.OwnerKey.SqlId,
                ModifiedOn = studyElectronicDocument.ModifiedOn,
                CheckOutBy = studyElectronicDocument.CheckOutBy,
                IsFileCheckOut = false
            };
        }

        /// <summary>
        /// Posts the document and search contexts to the DownloadStudyDocument endpoint and returns
        /// the response body. It returns null when credentials are missing, when the response is
        /// null or when the status is not 200. A 403 or 500 also shows an alert, and any other
        /// status returns null silently.
        /// </summary>
        private async Task<byte[]> DownloadFileRunTaskAsync(FileDownloadContext documentContext, string studyCode)
        {
            HttpResponseMessage responseMessage;
            var userName = CommonHelper.GetStringValueFromAppProperties("UserName");
            var tokenId = CommonHelper.GetStringValueFromAppProperties("TokenId");
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(tokenId))
                return null;
            // tokenId must be a GUID string, or the Guid constructor throws. The study code
            // narrows the server search.
            var searchContext = new SearchContext(userName, App.DeviceId, new Guid(tokenId)) { StudyCode = studyCode };

            // Each context is serialized to its own JSON string and added as a string element, so
            // the body is an array of two JSON-encoded strings.
            var parameters = new JArray();
            parameters.Add(JsonConvert.SerializeObject(documentContext));
            parameters.Add(JsonConvert.SerializeObject(searchContext));
            var endpoint = Constants.UriPath.DownloadStudyDocument;

            var client = new BELRAVELWebClient();
            responseMessage = await client.PostDetails(endpoint, parameters);

            if (responseMessage != null)
            {
                if (responseMessage.StatusCode == HttpStatusCode.OK)
                {
                    var byteArray = await responseMessage.Content.ReadAsByteArrayAsync();
                    return byteArray.ToArray();
                }
                else if (responseMessage.StatusCode == HttpStatusCode.Forbidden)
                {
                    App.ShowAlert(Messages.FileDoesNotExist);
                }
                else if (responseMessage.StatusCode == HttpStatusCode.InternalServerError)
                {
                    App.ShowAlert(Messages.ServerError);
                }
            }

            return null;
        }

        /// <summary>
        /// Receives the finished download task. Null or empty content ends silently, because the
        /// download method has already shown any alert for a failed request.
        /// </summary>
        private async void DownloadFileTaskComplete(Task<byte[]> documentContentTask, FileDownloadContext documentContext, IFileAccessService fileAccessService, string studyCode)
        {
            await App.HideBusyIndicator();
            // Result rethrows, wrapped in an AggregateException, if the download task faulted.
            var documentContent = documentContentTask.Result;
            if (documentContent == null || documentContent.Length == 0)
                return;

            // The record is looked up by study code and document name. With no record, the bytes
            // are neither written to a file nor stored.
            var documentToDownload = App.Database.GetStudyDataElectronicDocument(studyCode, documentContext.ElectronicDocumentName);

            if (documentToDownload != null)
            {
                string result = string.Empty;
                // SaveData returns a string and a flag. When the flag is true the file already
                // exists, and after the user confirms, Item1 is passed to WriteData. Otherwise
                // Item1 is already the final result.
                Tuple<string, bool> saveResult = await fileAccessService.SaveData(documentToDownload.ElectronicDocumentName, studyCode, documentContent);

                if (saveResult.Item2)
                {
                    var confirmation = await App.GetConfirmation(string.Format(Messages.FileReplaceConfirmation, documentToDownload.ElectronicDocumentName));

                    // Declining keeps the existing file and leaves the database record unchanged.
                    if (!confirmation)
                        return;

                    result = await fileAccessService.WriteData(saveResult.Item1, documentToDownload.ElectronicDocumentName, documentContent);
                }
                else
                {
                    result = saveResult.Item1;
                }

                // The result is either one of the two error constants, compared ignoring case, or
                // the location shown in the success message.
                if (result.Equals_InvariantCultureIgnoreCase(Constants.ErrorMessages.NotEnoughSpace))
                {
                    await App.ShowAlert(Messages.NotEnoughSpace);
                    return;
                }
                else if (result.Equals_InvariantCultureIgnoreCase(Constants.ErrorMessages.WriteFailed))
                {
                    await App.ShowAlert(Messages.WriteFailed);
                    return;
                }

                await App.ShowAlert(string.Format(Messages.DownloadSuccess, result));

                // The content is stored on the record only after a successful write, so a failed
                // write leaves the record untouched.
                documentToDownload.Content = documentContent;
                App.Database.UpdateStudyElectronicDocument(documentToDownload);
            }
        }


        internal static class Messages
        {
            public const string FileDoesNotExist = "This file does not exist in the server, therefore you cannot download the file. Please sync and retry.";
            public const string ServerError = "Server not responding, please retry after some time";
            public const string FileReplaceConfirmation = "File {0} already exists. Do you want to replace it.?";
            public const string DownloadSuccess = "File downloaded successfully \n Path : .. {0}";
            public const string NotEnoughSpace = "There is no sufficient space available to store files. Please free some space and proceed";
            public const string WriteFailed = "There is an issue while saving the file to the device. Hence file could not be saved.";
        }
    }
}
