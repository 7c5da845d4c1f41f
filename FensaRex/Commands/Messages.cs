/*
 * Holds the shared prompt text asking to save unsaved changes before continuing.
 */
namespace FensaRex.Commands
{
    internal static class Messages
    {
        public const string UnsavedChangesMessage = "You have unsaved changes, do you want to save and continue?";
    }
}
