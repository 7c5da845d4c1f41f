/*
 * Shared enumerations: table selectors, file upload states that SyncCommandHelper moves through
 * Uploading to Uploaded or Failed, and application property keys.
 */
namespace FensaRex.Helpers
{
    public enum TableName
    {
        Activity = 1,
        ElectronicDocument = 2,
        ActivityAndDocument = 3,
    }

    public enum FileUploadStatus
    {
        NotStarted = 0,
        Waiting = 1,
        Uploading = 2,
        Uploaded = 3,
        Failed = 4
    }

    /// <summary>
    /// Application property keys, read by their names.
    /// </summary>
    public enum AppProperty
    {
        TokenId,
        UserName,
        ServerTokenExpiryTime
    }
}
