// Stand-in for the Xamarin.Plugin.FilePicker package: only FileData, the return type of the
// app's IFileUploadService.PickFile (a picked file's name, path and bytes).
namespace Plugin.FilePicker.Abstractions
{
    public class FileData
    {
        public FileData()
        {
        }

        public FileData(string filePath, string fileName, byte[] dataArray)
        {
            FilePath = filePath;
            FileName = fileName;
            DataArray = dataArray;
        }

        public string FileName { get; set; }

        public string FilePath { get; set; }

        public byte[] DataArray { get; set; }
    }
}
