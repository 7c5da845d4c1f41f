/*
 * Lookup category with code, name and core activity code.
 */
namespace FensaRex.DataContext.Models.TimeTrackingModels
{
    public class NonEsmActivityCategory : ILookupItem
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string CoreCoreActivityCode { get; set; }
    }
}
