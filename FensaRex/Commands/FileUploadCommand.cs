/*
 * Picks a file, validates it and records it in the local database as a new electronic document for
 * the current activity. Execute reads the file, through a platform service on UWP or the
 * Essentials file picker on Android. It then checks the content, the extension, the activity code
 * in the name and a 5 MB limit. IsUploadFileSuccess collects upload comments, applies the
 * check-out rules (asking the server for the user's directory name when the file is checked out)
 * and inserts the document. FileUploadTaskComplete hides the busy indicator and, on success,
 * refreshes the list. The filesViewModel field is set by Execute and read by the later methods.
 */
using Newtonsoft.Json;
using FensaRex.DataContext.Models;
using FensaRex.DataContext.ViewModels;
using FensaRex.Helpers;
using FensaRex.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FensaRex.Commands
{
    public class FileUploadCommand : CommandBase
    {
        private FilesViewModel filesViewModel;
        private IFileAccessService accessAndroid;
        public override async void Execute(object parameter)
        {
            filesViewModel = (FilesViewModel)parameter;
            FileResult selectFileResult = null;
            Byte[] fileData = null;
            var filePath = string.Empty;
            var fileName = string.Empty;
            var fileAccessService = DependencyService.Get<IFileAccessService>();
            try
            {
                // On UWP the service returns the path and the bytes, and Item1 serves as both path
                // and name. On platforms other than UWP and Android no file is read, and the
                // no-content check below rejects the upload.
                if (Device.RuntimePlatform == Device.UWP)
                {
                    var data = await fileAccessService.GetSelectedFileData();
                    if (data == null) return;
                    filePath = data.Item1;
                    fileData = data.Item2;
                    fileName = data.Item1;
                }
                else if (Device.RuntimePlatform == Device.Android)
                {
                    selectFileResult = await FilePicker.PickAsync();
                    if (selectFileResult == null) return;
                    filePath = selectFileResult.FullPath;
                    // The picker's FileName is preferred. When it is empty, the name is taken from
                    // the last part of FullPath.
                    fileName = string.IsNullOrEmpty(selectFileResult.FileName) ? System.IO.Path.GetFileName(filePath) : selectFileResult.FileName;
                    // OpenReadAsync is waited on synchronously, and the whole file is copied into
                    // memory before validation.
                    using (var stream = selectFileResult.OpenReadAsync().Result)
                    using (var memoryStream = new System.IO.MemoryStream())
                    {
                        stream.CopyTo(memoryStream);
                        fileData = memoryStream.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                // A cancelled pick ends silently, and any other exception ends with the retry
                // alert.
                if (ex is TaskCanceledException) return;
                byte[] selectedFileData = null;
                if (!string.IsNullOrEmpty(filePath) && ex is System.IO.IOException)
                {
                    accessAndroid = DependencyService.Get<IFileAccessService>();
                }
                if (selectedFileData == null)
                {
                    await App.ShowAlert(Messages.FileUploadFailedRetry);
                    return;
                }
                else
                {
                    fileData = selectedFileData;
                }
            }

            if (fileData == null || fileData.Length == 0 || string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(fileName))
            {
                await App.ShowAlert(Messages.NoContentError);
                return;
            }
            // Any dot counts as an extension, so "report" is rejected but "report." passes.
            if (!fileName.Contains("."))
            {
                await App.ShowAlert(Messages.InvalidFilename);
                return;
            }
            // The name must contain the activity's PrimaryCode, ignoring case. Otherwise the user
            // can still confirm and continue.
            if (!fileName.Contains_InvariantCultureIgnoreCase(filesViewModel.Activity.PrimaryCode))
            {
                var result = await App.GetConfirmation(string.Format(Messages.FileNameMisMatchMessage, filesViewModel.Activity.PrimaryCode));
                if (!result)
                    return;
            }

            // The bytes are converted to KB rounded to one decimal, then to MB. 5,242,880 bytes
            // gives 5120.0 KB, exactly 5.0 MB, and passes. 5,300,000 bytes gives 5175.8 KB, about
            // 5.05 MB, and is rejected.
            if ((Math.Round((fileData.Length / (double)1024), 1)) / 1024 > 5)
            {
                await App.ShowAlert(Messages.MaxSizeExceeded);
                return;
            }
            // The completion step runs after every result, so the busy indicator is hidden even
            // when the upload returns false.
            var isFileUploadSuccess = await IsUploadFileSuccess(fileName, filePath, fileData);
            await FileUploadTaskComplete(isFileUploadSuccess);
        }

        /// <summary>
        /// Returns true when the document counts as uploaded. On the false paths an alert has
        /// already been shown, except when the directory lookup reports status 203, which ends
        /// silently.
        /// </summary>
        private async Task<bool> IsUploadFileSuccess(string fileName, string filePath, byte[] fileData)
        {
            var userName = CommonHelper.GetStringValueFromAppProperties("UserName");
            var isActiveDirectoryUser = false;          
            bool showInExtranet = true;
            string comments = string.Empty;
            var uploadCommentsViewModel = new UploadCommentsViewModel();

            // Comments are asked for before any check. Cancelling returns false before the busy
            // indicator is shown.
            if (!await CommonHelper.ShowUploadCommentsView(uploadCommentsViewModel))
            {
                await App.ShowAlert(Messages.UploadCancelled);
                return false;
            }
           
           await App.ShowBusyIndicator();
            var toUploadElectronicDocument = filesViewModel.ElectronicDocuments.FirstOrDefault(f => f.Document.ElectronicDocumentName.Equals_InvariantCultureIgnoreCase(fileName));
            // A same-named document that is already marked Changed and is not pending sync counts
            // as uploaded, and nothing new is inserted.
            if (toUploadElectronicDocument != null && toUploadElectronicDocument.DocumentStatus == DocumentStatus.Changed && !toUploadElectronicDocument.Document.IsSyncPending)
                return true;

            var filesList = filesViewModel.ElectronicDocuments.ToList();
            // Check-out rules apply to new files and to existing files that are not pending sync.
            // A pending file goes straight to insertion.
            if (toUploadElectronicDocument == null || !toUploadElectronicDocument.Document.IsSyncPending)
            {
                if (IsFileCheckedOut(filesList, fileName))
                {
                    // A null result (no credentials, no response or another status) lets the check
                    // continue with no directory name. A false flag stops the upload.
                    var adUserResult = await GetWindowsADUser();
                    if(adUserResult != null&& !adUserResult.Item2)
                        return false;

                    string user = adUserResult?.Item1;                      
                   
                    var adUserName = string.Empty;
                    if (!string.IsNullOrEmpty(user))
                    {
                        adUserName = user;
                        // For "DOM\abc,xyz", the part before the first comma is split at the
                        // backslash, and "abc" is compared with the stored UserName, ignoring
                        // case. A match marks the document as coming from a directory user.
                        var activeDirectoryUser = adUserName.Split(',')[0];
                        if (activeDirectoryUser.Split('\\').Length > 1 && userName.Equals_InvariantCultureIgnoreCase(activeDirectoryUser.Split('\\')[1]))
                        {
                            isActiveDirectoryUser = true;
                        }
                    }

                    // This is not null, because IsFileCheckedOut has just matched a document with
                    // the same name.
                    var electronicDocument = filesList.FirstOrDefault(f => f.Document.ElectronicDocumentName == fileName);

                    if (!IsFileCheckedOutToCurrentUser(electronicDocument, adUserName))
                    {
                        await App.ShowAlert(string.Format(Messages.FileAlreadyCheckOut, electronicDocument.Document.CheckOutBy));
                        return false;                       
                    }
                }
                else if (filesViewModel.ElectronicDocuments.Any(f => f.Document.ElectronicDocumentName == fileName))
                {
                    await App.ShowAlert(Messages.CheckOutBeforeUpload);
                    return false;
                }
            }

            showInExtranet = uploadCommentsViewModel.ShowInExtranet;
            // The plot and treatment numbers from the comments dialog are merged into the check-in
            // comment.
            comments = CommentWithPlotAndTrtNo.GetModifiedCheckInComment(uploadCommentsViewModel.Comments, uploadCommentsViewModel.PlotNo, uploadCommentsViewModel.TrtNo);

            var electronicDoc =  CommonHelper.CreateElectronicDocument(fileName, filePath, fileData,
                filesViewModel.Activity, comments, showInExtranet, isActiveDirectoryUser);            

            App.Database.InsertDataElectronicDocument(electronicDoc);          
            // The upload counts as successful when the activity update reports success.
            return App.Database.UpdateActivityModel(filesViewModel.Activity);
        }

        /// <summary>
        /// Hides the busy indicator for every result. On success it confirms the upload and reloads
        /// the document list so the new entry appears.
        /// </summary>
        private async Task FileUploadTaskComplete(bool uploadTaskComplete)
        {
            await App.HideBusyIndicator();
            if (!uploadTaskComplete)
                return;
            await App.ShowAlert(Messages.UploadSuccess);
            filesViewModel.GetElectronicDocuments();
        }

        /// <summary>
        /// True when a document with exactly this name, compared with case, has a non-empty
        /// CheckOutBy. A null list gives false.
        /// </summary>
        private bool IsFileCheckedOut(IEnumerable<DocumentWithStatus> availableFiles, string fileName)
        {
            return availableFiles != null && availableFiles.Any(f =>
                f.Document.ElectronicDocumentName == fileName && !string.IsNullOrEmpty(f.Document.CheckOutBy));
        }

        /// <summary>
        /// Compares the text of CheckOutBy before the first '-' with the stored UserName, ignoring
        /// case; for "abc-Name" that is "abc". When that holder is "esmagent", the file's Creator,
        /// whole or cut at the first '&lt;', is compared instead. Finally, the whole CheckOutBy is
        /// compared with the second comma-separated part of the directory name. An empty directory
        /// name has no second part.
        /// </summary>
        private bool IsFileCheckedOutToCurrentUser(DocumentWithStatus file, string activeDirectoryUserName)
        {
            if (file == null) return false;
            var checkedOutUser = file.Document.CheckOutBy.Split('-')[0];
            var currentUser = CommonHelper.GetStringValueFromAppProperties("UserName");
            if (checkedOutUser.Equals_InvariantCultureIgnoreCase(currentUser))
                return true;
            if (checkedOutUser.Equals_InvariantCultureIgnoreCase("esmagent"))
            {
                if (file.Document.Creator.Equals_InvariantCultureIgnoreCase(currentUser) || file.Document.Creator.Split('<')[0].Equals_InvariantCultureIgnoreCase(currentUser))
                        return true;
            }
            var activeDirectoryUserParts = activeDirectoryUserName.Split(',');
            if (activeDirectoryUserParts.Length > 1 && file.Document.CheckOutBy.Equals_InvariantCultureIgnoreCase(activeDirectoryUserParts[1]))
                return true;
            return false;
        }
        
        /// <summary>
        /// Asks the GetSharePointName endpoint for the user's directory name for the current
        /// activity. Returns (body, true) on 200, (null, false) on 203, and null when credentials
        /// are missing, no response arrives or any other status comes back.
        /// </summary>
        private async Task<Tuple<string,bool>> GetWindowsADUser()
        {
            var userName = CommonHelper.GetStringValueFromAppProperties("UserName");
            var tokenId = CommonHelper.GetStringValueFromAppProperties("TokenId");
            if (!string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(tokenId))
            {
                // tokenId must be a GUID string, or the constructor throws. Here the request body
                // is a single serialized SearchContext.
                var searchContext = new SearchContext(userName, App.DeviceId, new Guid(tokenId)) { ActivityCode = filesViewModel.Activity.PrimaryCode };

                var endpoint = Constants.UriPath.GetSharePointName;
                var parameters = JsonConvert.SerializeObject(searchContext);
                var client = new BELRAVELWebClient();
                var responseMessage = await client.PostDetails(endpoint, parameters);
                if(responseMessage != null)
                {
                    if (responseMessage.StatusCode == HttpStatusCode.NonAuthoritativeInformation)
                    {
                        return new Tuple<string, bool>(null,false);
                    }
                    else if(responseMessage.StatusCode == HttpStatusCode.OK)
                    {
                        return new Tuple<string, bool>(await responseMessage.Content.ReadAsStringAsync(), true);
                    }
                }                    
            }

            return null;
        }
        internal static class Messages
        {
            public const string InvalidFilename = "Invalid file name.";
            public const string NoContentError = "No Content found, Invalid Document.";
            public const string MaxSizeExceeded = "Maximum file size exceeded.";
            public const string UploadCancelled = "Upload Cancelled.";
            public const string FileAlreadyCheckOut = "This file is already checked out to {0}";
            public const string CheckOutBeforeUpload = "You must check out the file before proceeding file upload.";
            public const string FileUploadFailedRetry = "File upload failed, Please try again.";
            public const string UploadSuccess = "File uploaded successfully.";
            public const string FileNameMisMatchMessage = "File name doesn't match with trial code-{0}. Are you sure you want to continue?";             
        }
    }
}
