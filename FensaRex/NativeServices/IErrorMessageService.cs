/*
 * Platform contract for adding log records with user details and preparing error logs.
 */
namespace FensaRex.NativeServices
{
    public interface IErrorMessageService
    {
        void AddRecordToLog(string message, string userDetails);
        string PrepareErrorLogs();
    }
}
