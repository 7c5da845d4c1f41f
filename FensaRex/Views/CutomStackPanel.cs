/*
 * Builds, in code, a horizontal timesheet row whose BindingContext is expected to be a
 * TimesheetTaskModel_Droid. The row holds a bold activity code over a smaller name, an hours entry
 * tied to Effort through the HH:MM converter, and a Comments button. Setting IsSelected paints the
 * background with a fixed highlight colour, or back to transparent. The Comments button climbs the
 * parents to the nearest element bound to a TimeTrackingViewModel, records the task there and
 * pushes an AddCommentsView.
 */
using System;
using FensaRex.DataContext.Models.TimeTrackingModels;
using FensaRex.DataContext.ViewModels;
using FensaRex.Views.Components;
using FensaRex.Views.Converters;
using FensaRex.Views.TimeTracking;
using Xamarin.Forms;

namespace FensaRex.Views
{
    /// <summary>
    /// A row of the day's task list; IsSelected follows the row's selection state. The row shows
    /// the activity's code and name, the day's hours as HH:MM and opens the travel time and
    /// comments of the task.
    /// </summary>
    public class CutomStackPanel : StackLayout
    {
        /// <summary>
        /// The painting happens only in the change handler, so it runs when the value actually
        /// changes and not for the default false.
        /// </summary>
        public static readonly BindableProperty IsSelectedProperty =
            BindableProperty.Create(nameof(IsSelected), typeof(bool), typeof(CutomStackPanel), false,
                propertyChanged: (bindable, oldValue, newValue) => ((CutomStackPanel)bindable).BackgroundColor = (bool)newValue ? Color.FromHex("#b3dfff") : Color.Transparent);

        public CutomStackPanel()
        {
            Orientation = StackOrientation.Horizontal;
            Padding = new Thickness(4, 2, 2, 2);

            var codeLabel = new Label { FontAttributes = FontAttributes.Bold };
            // Bindings by property name resolve against the row's BindingContext; if that object
            // lacks the property, the label stays empty.
            codeLabel.SetBinding(Label.TextProperty, nameof(TimesheetTaskModel_Droid.ActivityCode));
            var nameLabel = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };
            nameLabel.SetBinding(Label.TextProperty, nameof(TimesheetTaskModel_Droid.ActivityName));
            Children.Add(new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Children = { codeLabel, nameLabel } });

            var hoursEntry = new CustomTimeEntry
            {
                Placeholder = "Hours",
                MappingName = nameof(TimesheetTaskModel_Droid.Effort),
                ReturnType = ReturnType.Done,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 75d
            };
            // Entry.Text binds two-way by default, so typed hours flow back through ConvertBack
            // into Effort.
            hoursEntry.SetBinding(Entry.TextProperty, new Binding(nameof(TimesheetTaskModel_Droid.Effort), converter: new TimesheetHoursToDoubleValueConverter()));
            Children.Add(hoursEntry);

            var commentsButton = new Button { Text = "Comments", VerticalOptions = LayoutOptions.Center };
            commentsButton.Clicked += CommentsButton_Clicked;
            Children.Add(commentsButton);
        }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        /// <summary>
        /// The calendar's view model is the binding context of the list holding the row.
        /// </summary>
        private async void CommentsButton_Clicked(object sender, EventArgs e)
        {
            var task = BindingContext as TimesheetTaskModel_Droid;
            Element element = this;
            // The walk stops at the first ancestor bound to the view model; if none is, element
            // ends as null.
            while (element != null && !(element.BindingContext is TimeTrackingViewModel))
            {
                element = element.Parent;
            }

            // The click does nothing when the row has no task or when no ancestor carries the view
            // model.
            if (task == null || !(element?.BindingContext is TimeTrackingViewModel viewModel))
            {
                return;
            }

            // The task is set before the push, so the view model already names it when the
            // comments page opens.
            viewModel.SelectedTimesheetTaskModelDroidForComments = task;
            await Application.Current.MainPage.Navigation.PushAsync(new AddCommentsView(task, viewModel));
        }
    }
}
