/*
 * A week-navigation strip: a StackLayout whose bindable properties let a page bind a date and two
 * commands. The click handlers pass CurrentDate to the matching command and leave it unchanged, so
 * moving the week falls to whoever owns the command.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaRex.Views.CustomPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CalenderControl : StackLayout
    {
        /// <summary>
        /// The default is DateTime.Today read once, when the type is first initialized, not per
        /// instance.
        /// </summary>
        public static readonly BindableProperty CurrentDateProperty =
            BindableProperty.Create(nameof(CurrentDate), typeof(DateTime), typeof(CalenderControl), DateTime.Today);

        /// <summary>
        /// There is no default value, so both commands stay null until bound.
        /// </summary>
        public static readonly BindableProperty NextWeekCommandProperty =
            BindableProperty.Create(nameof(NextWeekCommand), typeof(ICommand), typeof(CalenderControl));

        public static readonly BindableProperty PreviousWeekCommandProperty =
            BindableProperty.Create(nameof(PreviousWeekCommand), typeof(ICommand), typeof(CalenderControl));

        public CalenderControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The selected day; the week shown is the one that holds it.
        /// </summary>
        public DateTime CurrentDate
        {
            get { return (DateTime)GetValue(CurrentDateProperty); }
            set { SetValue(CurrentDateProperty, value); }
        }

        public ICommand NextWeekCommand
        {
            get { return (ICommand)GetValue(NextWeekCommandProperty); }
            set { SetValue(NextWeekCommandProperty, value); }
        }

        public ICommand PreviousWeekCommand
        {
            get { return (ICommand)GetValue(PreviousWeekCommandProperty); }
            set { SetValue(PreviousWeekCommandProperty, value); }
        }

        private void prevWeekbtn_Clicked(object sender, EventArgs e)
        {
            // The null check makes the click a no-op when no command is bound; the command
            // receives the date before any change.
            PreviousWeekCommand?.Execute(CurrentDate);
        }

        private void nextWeekbtn_Clicked(object sender, EventArgs e)
        {
            NextWeekCommand?.Execute(CurrentDate);
        }
    }
}
