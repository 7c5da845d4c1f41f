/*
 * Code and name pair set at construction and changeable afterwards.
 */
namespace FensaRex.DataContext.Models.TimeTrackingModels
{
    public class SubUnit
    {
        public SubUnit(string code, string name)
        {
            this.Code = code;
            this.Name = name;
        }

        public string Code { get; set; }
        public string Name { get; set; }
    }
}
