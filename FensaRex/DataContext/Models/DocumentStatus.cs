/*
 * Document sync states, stored as the numbers 0 to 3.
 */
namespace FensaRex.DataContext.Models
{
    public enum DocumentStatus
    {
        CheckedIn = 0,
        CheckedOut = 1,
        NotSynced = 2,
        Changed = 3,
    }
}
