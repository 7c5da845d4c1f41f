/*
 * Bindable status with a code and name that do not notify on change.
 */
namespace FensaRex.DataContext.Models.TimeTrackingModels
{
    public class ActivityStatus : BindingModelBase
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
