/*
 * Contract for time tracking lookup entries holding a code and a name.
 */
namespace FensaRex.DataContext.Models.TimeTrackingModels
{
    public interface ILookupItem
    {
        string Code { get; set; }
        string Name { get; set; }
    }
}
