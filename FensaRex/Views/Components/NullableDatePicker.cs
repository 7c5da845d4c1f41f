using System;
using Xamarin.Forms;

namespace FensaRex.Views.Components
{
    /// <summary>
    /// A date picker whose date may be empty: NullableDate is null until a date is picked.
    /// </summary>
    public class NullableDatePicker : DatePicker
    {
        public static readonly BindableProperty NullableDateProperty =
            BindableProperty.Create(nameof(NullableDate), typeof(DateTime?), typeof(NullableDatePicker), null, BindingMode.TwoWay,
                propertyChanged: OnNullableDateChanged);

        public static readonly BindableProperty CanBorderVisibleProperty =
            BindableProperty.Create(nameof(CanBorderVisible), typeof(bool), typeof(NullableDatePicker), true);

        public static readonly BindableProperty AndroidFontSizeProperty =
            BindableProperty.Create(nameof(AndroidFontSize), typeof(float), typeof(NullableDatePicker), 0f);

        public NullableDatePicker()
        {
            DateSelected += (sender, e) => NullableDate = e.NewDate;
        }

        /// <summary>
        /// An empty date leaves the picker's own date as it is, so clearing it selects no date.
        /// </summary>
        private static void OnNullableDateChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (newValue is DateTime date)
            {
                ((NullableDatePicker)bindable).Date = date;
            }
        }

        public DateTime? NullableDate
        {
            get { return (DateTime?)GetValue(NullableDateProperty); }
            set { SetValue(NullableDateProperty, value); }
        }

        public bool CanBorderVisible
        {
            get { return (bool)GetValue(CanBorderVisibleProperty); }
            set { SetValue(CanBorderVisibleProperty, value); }
        }

        public float AndroidFontSize
        {
            get { return (float)GetValue(AndroidFontSizeProperty); }
            set { SetValue(AndroidFontSizeProperty, value); }
        }
    }
}
