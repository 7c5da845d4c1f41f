/*
 * Checks out the file selected in a FilesViewModel. Files already checked out by someone or still
 * waiting to upload are refused with an alert. Next the busy indicator is shown and folder access
 * is checked. Then the document is posted to the download service on a thread-pool task. A
 * continuation hides the indicator and saves the bytes to the device, asking before it replaces an
 * existing file. It then rewrites the local document record as checked out by the current user and
 * reloads the file list.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FensaRex.DataContext.Models;
using FensaRex.DataContext.ViewModels;
using FensaRex.Helpers;
using FensaRex.Services;
using FensaRex.Services.Contexts;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FensaRex.Commands
{
	/// <summary>
	/// Class that contains the invocation of Check out file
	/// </summary>
	public class CheckoutFileCommand : CommandBase
	{
		/// <summary>
		/// Set on every Execute and read later by the background download and its continuation, so
		/// they use the view model of the latest call.
		/// </summary>
		private FilesViewModel filesViewModel;

		/// <summary>
		/// Overridden method of ICommand to invoke command
		/// </summary>		
		public override async void Execute(object parameter)
		{
			// The parameter must be a FilesViewModel whose SelectedItem is a DocumentWithStatus,
			// otherwise the casts throw.
			filesViewModel = (FilesViewModel)parameter;
			var documentWithStatus = (DocumentWithStatus)filesViewModel.SelectedItem;
			// A non-empty CheckOutBy means a user already holds the file; that name fills {0} in
			// the alert.
			if (!string.IsNullOrEmpty(documentWithStatus.Document.CheckOutBy))
			{
				await App.ShowAlert(string.Format(Messages.FileAlreadyCheckedOut, documentWithStatus.Document.CheckOutBy));
				return;
			}

			if (documentWithStatus.Document.IsSyncPending)
			{
				await App.ShowAlert(Messages.SyncAndRetry);
				return;
			}

			var documentContext = GetDocumentContext(documentWithStatus);
			
			await App.ShowBusyIndicator();

			var fileAccessService = DependencyService.Get<IFileAccessService>(); // IOS / Android

			// Without folder access the indicator is hidden and nothing is requested.
			if (!await CommonHelper.IsFolderAccessGranted())
			{
				await App.HideBusyIndicator();
				return;
			}

			// Execute returns without awaiting. The continuation runs once the download task ends,
			// whether it returned bytes, returned null or faulted.
			Task.Run(() => DownloadFileRunTaskAsync(documentContext))
					.ContinueWith(task => DownloadFileTaskComplete(task, documentContext, fileAccessService));
		}

		private FileDownloadContext GetDocumentContext(DocumentWithStatus documentWithStatus)
		{
			// Unlike a plain download, Creator is the signed-in user and IsFileCheckOut is true.
			return new FileDownloadContext()
			{
				ElectronicDocumentName = documentWithStatus.Document.ElectronicDocumentName,
				Creator = CommonHelper.GetStringValueFromAppProperties("UserName"),
				ElectronicDocumentCode = documentWithStatus.Document.ElectronicDocumentCode,
				Extension = documentWithStatus.Document.Extension,
				MimeTypeName = documentWithStatus.Document.MimeTypeName,
				MimeTypeCode = documentWithStatus.Document.MimeTypeCode,
				ElectronicDocumentIncId = documentWithStatus.Document.ElectronicDocumentIncId,
				ElectronicDocumentSqlId = documentWithStatus.Document.ElectronicDocumentSqlId,
				ModifiedOn = documentWithStatus.Document.ModifiedOn,
				CheckOutBy = documentWithStatus.Document.CheckOutBy,
				IsFileCheckOut = true
			};
		}

		// Handle actions to invoke download file process
		private async Task<byte[]> DownloadFileRunTaskAsync(FileDownloadContext documentContext)
		{
			HttpResponseMessage documentContentResult;

			string userName = CommonHelper.GetStringValueFromAppProperties("UserName");
			string tokenId = CommonHelper.GetStringValueFromAppProperties("TokenId");
			// new Guid throws if the stored token is not a GUID string, which faults the task and
			// is shown by the continuation.
			var searchContext = new SearchContext(userName, App.DeviceId, new Guid(tokenId))
			{
				ActivityCode = filesViewModel.Activity.PrimaryCode
			};

			// The body is a JSON array of two JSON-encoded strings: the document context first,
			// then the search context.
			JArray parameters = new JArray();
			parameters.Add(JsonConvert.SerializeObject(documentContext));
			parameters.Add(JsonConvert.SerializeObject(searchContext));

			string serviceName = Constants.UriPath.DownloadDocument;
			BELRAVELWebClient belravelWebClient = new BELRAVELWebClient();
			documentContentResult = await belravelWebClient.PostDetails(serviceName, parameters);
			if (documentContentResult != null)
			{
				if (documentContentResult.StatusCode == HttpStatusCode.OK)
				{
					return documentContentResult.Content.ReadAsByteArrayAsync().Result;
				}
				else
				{
					// On a non-OK reply the indicator is hidden here. Only Forbidden and
					// InternalServerError get an alert, and any other status returns null
					// silently.
					await App.HideBusyIndicator();

					if (documentContentResult.StatusCode == HttpStatusCode.Forbidden)
						await App.ShowAlert(Messages.FileCheckOutForbidden);
					else if (documentContentResult.StatusCode == HttpStatusCode.InternalServerError)
						await App.ShowAlert(Messages.ServerError);
				}
			}
			return null;
		}

		private async void DownloadFileTaskComplete(Task<byte[]> documentContentTask, FileDownloadContext documentContext, IFileAccessService fileAccessService)
		{
			// The busy indicator is hidden on every path, including a null result and a faulted
			// download; a fault goes to ErrorMessageDialog (logged) instead of being rethrown here.
			await App.HideBusyIndicator();
			// A faulted download is shown through ErrorMessageDialog and nothing is saved.
			if (documentContentTask.IsFaulted)
			{
				ErrorMessageDialog.ShowError(documentContentTask.Exception.InnerException);
				return;
			}

			byte[] documentContent = documentContentTask.Result;
			if (documentContent != null && documentContent.Length > 0)
			{
				// If no local record matches the context, the downloaded bytes are discarded.
				var documentToDownload = App.Database.GetDataElectronicDocument(documentContext);
				if (documentToDownload == null)
					return;				

				// SaveData returns a pair: Item1 is the name or path shown to the user, and Item2
				// true leads to the replace prompt.
				var saveResult = await Task.Run(() => fileAccessService.SaveData(documentToDownload.ElectronicDocumentName, filesViewModel.Activity.PrimaryCode, documentContent));

				if (saveResult.Item2)
				{
					// Declining the replace skips the write, but the check-out is still recorded
					// in the database below.
					if (await App.GetConfirmation(string.Format(Messages.FileReplaceConfirmation, documentToDownload.ElectronicDocumentName)))
					{
						string writeResult = await fileAccessService.WriteData(saveResult.Item1, filesViewModel.Activity.PrimaryCode, documentContent);
						await App.ShowAlert(string.Format(Messages.DownloadSuccess, writeResult));
					}
				}
				else
				{
					await App.ShowAlert(string.Format(Messages.DownloadSuccess, saveResult.Item1));
				}

				// The record is rebuilt from the context, not copied from the local one. It is
				// marked checked out by the current user, not sync-pending and modified now, and
				// it holds the downloaded bytes.
				var document = new ElectronicDocument
				{
					ElectronicDocumentIncId = documentContext.ElectronicDocumentIncId,
					ElectronicDocumentSqlId = documentContext.ElectronicDocumentSqlId,
					ElectronicDocumentCode = documentContext.ElectronicDocumentCode,
					ElectronicDocumentName = documentContext.ElectronicDocumentName,
					Creator = documentContext.Creator,
					Extension = documentContext.Extension,
					MimeTypeCode = documentContext.MimeTypeCode,
					MimeTypeName = documentContext.MimeTypeName,
					IsSyncPending = false,
					ModifiedOn = DateTime.Now,
					IsFileCheckOut = true,
					CheckOutBy = CommonHelper.GetStringValueFromAppProperties("UserName"),
					Content = documentContent
				};

				// The document and its activity are saved, then the list is reloaded so it shows
				// the new check-out state.
				App.Database.UpdateElectronicDocument(document);

				App.Database.UpdateActivityModel(filesViewModel.Activity);

				filesViewModel.GetElectronicDocuments();
			}
		}

		internal static class Messages
		{
			public const string FileAlreadyCheckedOut =
				"This file is already checked-out by {0}. You can only download the file.";

			public const string FileCheckOutForbidden =
				"Forbidden! As the file might already be checked-out by other user. Please sync and retry.";

			public const string SyncAndRetry =
				"This file is pending upload to the server, therefore you cannot checkout the file. Please  sync and retry.";

			public const string ServerError = "Server not responding, please retry after some time";

			public const string FileReplaceConfirmation = "File {0} already exists. Do you want to replace it.?";

			public const string DownloadSuccess = "File checked out successfully \n Path : .. {0}";
		}
	}
}
