/*
 * Takes a camera photo for an activity, asks the user for upload comments, saves the image to disk
 * and records it as an electronic document. Execute stops at the first failed check: camera
 * support, camera permission, photos permission, then folder access. GetMediaFile names the
 * capture from the activity's primary code and a millisecond timestamp. SaveMedia reads the photo
 * into memory, saves it through the file access service and inserts the document. It then reloads
 * the view model's document list.
 */
using Plugin.Media;
using Plugin.Media.Abstractions;
using FensaRex.Contracts;
using FensaRex.DataContext.Models;
using FensaRex.DataContext.ViewModels;
using FensaRex.Helpers;
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FensaRex.Commands
{

    public class TakePhotoCommand : CommandBase
    {

        /// <summary>
        /// Assigned in Execute just before SaveMedia can use it.
        /// </summary>
        private IFileAccessService fileAccessService;

        private IEnvironment environment;

        public TakePhotoCommand()
        {
            // Resolved once per command instance and used only for the file separator when cutting
            // the file name out of the saved path.
            environment = DependencyService.Get<IEnvironment>();
        }
        /// <summary>
        /// async void: control returns to the caller at the first await, and the caller cannot
        /// await completion.
        /// </summary>
        public override async void Execute(object parameter)
        {
            await CrossMedia.Current.Initialize();

            var mediaPicker = CrossMedia.Current;
            if (!mediaPicker.IsCameraAvailable || !mediaPicker.IsTakePhotoSupported)
            {
                await App.ShowAlert(Messages.CameraNotSupported);
                return;
            }

            var cameraPermission = await CommonHelper.CheckPermissions<Permissions.Camera>();
            // Both permissions are checked before either result is tested, so a camera denial is
            // reported even when both are denied.
            var storagePermission = await CommonHelper.CheckPermissions<Permissions.Photos>();

            if (cameraPermission != PermissionStatus.Granted)
            {
                await App.ShowAlert(string.Format(Messages.PermissionError, "Camera"));
                return;
            }
            if (storagePermission != PermissionStatus.Granted)
            {
                await App.ShowAlert(string.Format(Messages.PermissionError, "Photos storage"));
                return;
            }

            // Throws InvalidCastException unless the parameter is a FilesViewModel.
            var model = (FilesViewModel)parameter;

            fileAccessService = DependencyService.Get<IFileAccessService>();

            // Returns with no alert from this method when folder access is not granted.
            if (!await CommonHelper.IsFolderAccessGranted())
            {
                return;
            }

            var photo = await GetMediaFile(mediaPicker, model.Activity.PrimaryCode);
            if (photo == null) return;

            // The photo is disposed after SaveMedia, even if SaveMedia throws.
            using (photo)
            {
                await SaveMedia(photo, model);
            }
        }


        /// <summary>
        /// Returns null on cancel, on error or on a platform other than Android and UWP. A
        /// disk-full IOException produces the no-space alert, and any other error the failure alert.
        /// </summary>
        private async Task<MediaFile> GetMediaFile(IMedia mediaPicker, string activityCode)
        {
            // Example: 14:05:09.123 gives an eight-digit date, an underscore and "140509123", so
            // the code "ABC" yields "ABC_<date>_140509123.jpg".
            var captureDate = DateTime.Now.ToString("yyyyMMdd_HHmmssfff");

            var imageFileName = string.Format(activityCode + "_{0}.jpg", captureDate);
            if (Device.RuntimePlatform == Device.Android)
            {
                MediaFile photo = null;
                try
                {
                    // On Android the photo is taken at medium size and kept out of the album.
                    photo = await mediaPicker.TakePhotoAsync(new StoreCameraMediaOptions
                    {
                        PhotoSize = PhotoSize.Medium,
                        Name = imageFileName,
                        SaveToAlbum = false
                    });
                }
                catch (Exception exception)
                {
                    if (exception is IOException && !String.IsNullOrEmpty(exception.Message)
                        && exception.Message.Contains_InvariantCultureIgnoreCase("Disk full"))
                    {
                        await App.ShowAlert(Messages.NotEnoughSpace);
                    }
                    else
                    {
                        await App.ShowAlert(Messages.PictureFailed);
                    }
                }
                // photo is still null after a caught exception, so the caller sees null.
                return photo;
            }
            else if (Device.RuntimePlatform == Device.UWP)
            {
                try
                {
                    // On UWP the default size is used with cropping off. A caught exception falls
                    // through to the final null return.
                    return await mediaPicker.TakePhotoAsync(new StoreCameraMediaOptions
                    {
                        Name = imageFileName,
                        AllowCropping = false
                    });
                }
                catch (Exception exception)
                {
                    if (exception is IOException && !String.IsNullOrEmpty(exception.Message)
                        && exception.Message.Contains_InvariantCultureIgnoreCase("Disk full"))
                    {
                        await App.ShowAlert(Messages.NotEnoughSpace);
                    }
                    else
                    {
                        await App.ShowAlert(Messages.PictureFailed);
                    }
                }
            }
            return null;
        }

        private async Task SaveMedia(MediaFile photo, FilesViewModel model)
        {
            UploadCommentsViewModel viewModel = new UploadCommentsViewModel();
            // A dismissed comments dialog saves nothing and shows the cancelled alert.
            if (!await CommonHelper.ShowUploadCommentsView(viewModel))
            {
                await App.ShowAlert(Messages.PictureCancelled);
                return;
            }

            var syncWithExtranet = viewModel.ShowInExtranet;
            var comments = viewModel.Comments.GetModifiedCheckInComment(viewModel.PlotNo, viewModel.TrtNo);

            byte[] imageData = null;
            // The whole image is copied into a byte array so the same bytes can go both to disk
            // and into the document record.
            using (var stream = photo.GetStream())
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                imageData = ms.ToArray();
            }

            // Example: PlotNo "3" and an empty TrtNo give "_P3" and "", so the code "ABC" becomes
            // "ABC_P3".
            var plotNo = string.IsNullOrEmpty(viewModel.PlotNo) ? string.Empty : "_P" + viewModel.PlotNo;
            var trtNo = string.IsNullOrEmpty(viewModel.TrtNo) ? string.Empty : "_T" + viewModel.TrtNo;

            string activityCodeWithPlotTreatment = model.Activity.PrimaryCode + plotNo + trtNo;
            // Runs the synchronous save on the thread pool but blocks here until it returns. The
            // result is a path or one of the error sentinels tested below, compared ignoring case.
            string filePath = Task.Run(() => fileAccessService.SavePictureToDisk(activityCodeWithPlotTreatment, model.Activity.PrimaryCode, imageData)).GetAwaiter().GetResult();
            if (filePath.Equals_InvariantCultureIgnoreCase(Constants.ErrorMessages.NotEnoughSpace))
            {
                await App.ShowAlert(Messages.NotEnoughSpace);
                return;
            }
            else if (filePath.Equals_InvariantCultureIgnoreCase(Constants.ErrorMessages.WriteFailed))
            {
                await App.ShowAlert(Messages.WriteFailed);
                return;
            }

            // Takes the text after the last separator, for example "/data/ABC_P3.jpg" gives
            // "ABC_P3.jpg". With no separator, LastIndexOf gives -1 and the whole path is kept.
            string fileName = filePath.Substring(filePath.LastIndexOf(environment.FileSeparator) + 1);
            ElectronicDocument electronicDoc = CommonHelper.CreateElectronicDocument(fileName, filePath, imageData, model.Activity, comments, syncWithExtranet, false);

            // The document is inserted and the activity updated before the success alert. Then the
            // list is reloaded.
            App.Database.InsertDataElectronicDocument(electronicDoc);
            App.Database.UpdateActivityModel(model.Activity);
            await App.ShowAlert(Messages.FileAdded);
            model.GetElectronicDocuments();
        }
        /// <summary>
        /// Inside this class, Messages resolves to this nested class rather than the
        /// namespace-level one. PermissionError's {0} is filled with "Camera" or "Photos storage".
        /// </summary>
        public static class Messages
        {
            public const string CameraNotSupported = "This action is not supported in this mobile.";

            public const string PictureFailed = "Take Picture failed.";

            public const string PictureCancelled = "Take Picture cancelled.";

            public const string FileAdded = "File added successfully";

            public const string NotEnoughSpace = "There is no sufficient space available to store files. Please free some space and proceed";

            public const string WriteFailed = "There is an issue while saving the picture to the device. Hence file could not be saved.";

            public const string PermissionError = "{0} Permission is not granted.";
        }
    }
}
