/*
 * Platform file storage contract. SavePictureToDisk's result is read by TakePhotoCommand either as
 * a path or as the NotEnoughSpace or WriteFailed sentinel. Other members save, write and pick
 * files, check the device clock format and set up the base folder.
 */
using System;
using System.Threading.Tasks;

namespace FensaRex
{
    public interface IFileAccessService
    {
        string SavePictureToDisk(string activityCodeWithPlotTreatment, string activityCode, byte[] imageData);
        Task<Tuple<string, bool>> SaveData(string fileName, string activityCode, byte[] content);
        Task<string> WriteData(string filePath, string fileShortName, byte[] content);
        string GetExternalStoragePath(string filePath);
        bool IsDevice24HourFormat();

        Task<Tuple<string, byte[]>> GetSelectedFileData();
        bool IsBaseFolderSetup();
        Task<bool> SetupBaseFolder();
    }
}
