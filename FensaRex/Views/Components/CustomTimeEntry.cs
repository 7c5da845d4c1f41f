using Xamarin.Forms;

namespace FensaRex.Views.Components
{
    /// <summary>
    /// An HH:MM entry; MappingName names the timesheet property it edits.
    /// </summary>
    public class CustomTimeEntry : Entry
    {
        public static readonly BindableProperty MappingNameProperty =
            BindableProperty.Create(nameof(MappingName), typeof(string), typeof(CustomTimeEntry), string.Empty);

        public string MappingName
        {
            get { return (string)GetValue(MappingNameProperty); }
            set { SetValue(MappingNameProperty, value); }
        }
    }
}
