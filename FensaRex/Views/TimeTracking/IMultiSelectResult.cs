namespace FensaRex.Views.TimeTracking
{
    /// <summary>
    /// Marks a page that hands a multi-selection back to its caller.
    /// </summary>
    public interface IMultiSelectResult
    {
    }
}
