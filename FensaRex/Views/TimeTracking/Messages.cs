/*
 * Time tracking texts. EffortExceedsMessage takes the subject as {0} and the available effort as
 * {1}.
 */
namespace FensaRex.Views.TimeTracking
{
    internal static class Messages
    {
        public const string UnsavedChangesMessage = "You have unsaved changes, please save and continue.";
        public const string EffortExceedsMessage = "Effort for {0} exceeds 24 hours. Available effort is {1}.";
        public const string SavedSuccessfully = "Saved successfully.";
    }
}
