/*
 * Platform contract whose PickFile asynchronously returns the chosen file's FileData.
 */
using Plugin.FilePicker.Abstractions;
using System.Threading.Tasks;

namespace FensaRex.NativeServices
{
    public interface IFileUploadService
    {
        Task<FileData> PickFile();
    }
}
