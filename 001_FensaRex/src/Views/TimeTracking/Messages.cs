namespace FensaRex.Views.TimeTracking
{
    /// <summary>
    /// Message texts for the time tracking views.
    /// </summary>
    internal static class Messages
    {
        public const string UnsavedChangesMessage = "You have unsaved changes, please save and continue.";
    }
}
