/*
 * Shows a trial's details and builds two list row templates in code. One template is for child
 * activities: a status image, the code and name, and an end date picker, with a tap that runs a
 * command from the page's binding context. The other is for past days' effort: a date label and
 * two time entries. The constructor assigns both templates before adding the toolbar. Back
 * navigation is refused while the activity stopwatch runs. Styles and converters are looked up
 * first in the page's resources, then in the application's resources.
 */
using System;
using System.Threading.Tasks;
using FensaRex.Helpers;
using FensaRex.Views.Components;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TrialDetailPage : CommonToolBarPage
    {
        public TrialDetailPage()
        {
            InitializeComponent();
            // Each template is assigned as the view's ItemTemplate here, so every row the view
            // creates is built by that template's factory lambda.
            childActivitiesView.ItemTemplate = CreateActivityItemTemplate();
            pastDaysEffortView.ItemTemplate = CreateDailyEffortTemplate();

            // The navigation bar's back button is hidden, so leaving the page is left to the
            // toolbar and the hardware back key, which OnBackButtonPressed guards.
            AddToolBar(contentGrid, false, true);
            NavigationPage.SetHasBackButton(this, false);
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the press as handled, so the page stays open and the user sees
            // the alert until the stopwatch is stopped.
            if (App.IsActivityTimeStopClockRunning)
            {
                App.ShowAlert(Constants.ErrorMessages.StopWatchRunning);
                return true;
            }
            return base.OnBackButtonPressed();
        }

        private async void ImageButton_OnClicked(object sender, EventArgs e)
        {
            // IsExpanded is read only after a 100 ms pause. When the dates expander is then open,
            // it is scrolled to the centre of the view with animation; when closed, nothing
            // happens.
            await Task.Delay(100);

            if (DatesExpander.IsExpanded)
            {
                await TrialDetailsScrollView.ScrollToAsync(DatesExpander, ScrollToPosition.Center, true);
            }
        }

        #region Daily effort template
        private DataTemplate CreateDailyEffortTemplate()
        {
            // The factory runs once per row, so every row gets its own grid, label and entries.
            // The row's binding context supplies Date, WorkingHours and TravelTime.
            return new DataTemplate(() =>
            {
                var grid = new Grid();
                // There are three equal star columns: the date goes in column 0, working hours in
                // column 1 and travel time in column 2.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                var dateLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetRow(dateLabel, 0);
                Grid.SetColumn(dateLabel, 0);
                // The format shows a two-digit day, the abbreviated month and, after a comma, the
                // abbreviated weekday, taken from the current culture.
                dateLabel.SetBinding(Label.TextProperty, new Binding("Date", stringFormat: "{0:dd MMM, ddd}"));
                grid.Children.Add(dateLabel);

                grid.Children.Add(CreateEffortEntry("WorkingHours", 1));
                grid.Children.Add(CreateEffortEntry("TravelTime", 2));

                return grid;
            });
        }

        /// <summary>
        /// Builds one time entry for the given column. The same mappingName is used both as the
        /// entry's MappingName value and as the binding path, so the two always name the same row
        /// property.
        /// </summary>
        private CustomTimeEntry CreateEffortEntry(string mappingName, int column)
        {
            var entry = new CustomTimeEntry
            {
                Placeholder = "HH:MM",
                ReturnType = ReturnType.Done,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Start,
                HeightRequest = 40d,
                WidthRequest = GetEffortEntryWidth()
            };
            Grid.SetColumn(entry, column);
            entry.SetValue(CustomTimeEntry.MappingNameProperty, mappingName);
            entry.FontSize = Device.GetNamedSize(NamedSize.Small, entry);
            // The binding uses the converter that FindEffortConverter finds. When that lookup
            // returns null, the binding has no converter and the value passes through unchanged.
            entry.SetBinding(Entry.TextProperty, new Binding(mappingName, converter: FindEffortConverter()));
            return entry;
        }

        private static double GetEffortEntryWidth()
        {
            // Android gets a width of 75 and UWP gets 85; any other platform falls to the default
            // branch and gets 0.
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    return 75d;
                case Device.UWP:
                    return 85d;
                default:
                    return 0d;
            }
        }

        /// <summary>
        /// Looks for the "effortConverted" key on the page first, then in the application
        /// resources. The result is null if the key is absent or the stored object is not an
        /// IValueConverter.
        /// </summary>
        private IValueConverter FindEffortConverter()
        {
            object converter;
            if (Resources != null && Resources.TryGetValue("effortConverted", out converter))
                return converter as IValueConverter;
            if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue("effortConverted", out converter))
                return converter as IValueConverter;
            return null;
        }
        #endregion

        /// <summary>
        /// Unlike FindEffortConverter, the application lookup uses the indexer, so a key found in
        /// neither dictionary ends in an exception rather than null.
        /// </summary>
        private object GetResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;

            return Application.Current.Resources[key];
        }

        private DataTemplate CreateActivityItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var tapGesture = new TapGestureRecognizer();
                // The binding's source is the page itself, not the row. The path therefore reaches
                // the page's binding context for ActivityTappedCommand, while the parameter "."
                // passes the row's own item as the command argument.
                tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.ActivityTappedCommand", source: this));
                tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));

                var statusImage = new Image
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start
                };
                // The status image source comes from ActivityStatus through the
                // StatusCircleImageConverter resource. The cast requires that resource to be a
                // value converter.
                statusImage.SetBinding(Image.SourceProperty, new Binding("ActivityStatus", converter: (IValueConverter)GetResource("StatusCircleImageConverter")));

                var primaryCodeLabel = new Label
                {
                    TextColor = (Color)GetResource("primaryColor"),
                    FontSize = 12,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalTextAlignment = TextAlignment.Center
                };
                primaryCodeLabel.SetBinding(Label.TextProperty, new Binding("PrimaryCode"));

                var primaryNameLabel = new Label
                {
                    TextColor = (Color)GetResource("primaryColor"),
                    FontSize = 12,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalTextAlignment = TextAlignment.Center
                };
                primaryNameLabel.SetBinding(Label.TextProperty, new Binding("PrimaryName"));

                var namesLayout = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                namesLayout.Children.Add(primaryCodeLabel);
                namesLayout.Children.Add(primaryNameLabel);

                var statusLayout = new StackLayout
                {
                    BackgroundColor = Color.White,
                    Orientation = StackOrientation.Horizontal,
                    Padding = new Thickness(5, 2, 5, 2),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                Grid.SetColumn(statusLayout, 0);
                statusLayout.Children.Add(statusImage);
                statusLayout.Children.Add(namesLayout);

                var endDatePicker = new NullableDatePicker
                {
                    VerticalOptions = LayoutOptions.Center,
                    WidthRequest = 175,
                    HorizontalOptions = new OnPlatform<LayoutOptions>
                    {
                        Android = LayoutOptions.Fill,
                        WinPhone = LayoutOptions.CenterAndExpand
                    }
                };
                Grid.SetColumn(endDatePicker, 1);
                // The two-way binding writes a picked date back to the item's ActivityEndDate, and
                // the picker is editable only while CanEditFields is true.
                endDatePicker.SetBinding(NullableDatePicker.NullableDateProperty, new Binding("ActivityEndDate", BindingMode.TwoWay));
                endDatePicker.SetBinding(VisualElement.IsEnabledProperty, new Binding("CanEditFields"));
                endDatePicker.SetValue(NullableDatePicker.CanBorderVisibleProperty, false);
                endDatePicker.SetValue(NullableDatePicker.AndroidFontSizeProperty, 7f);

                var itemGrid = new Grid
                {
                    BackgroundColor = Color.White,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                // There are two equal star columns: the status and names in column 0 and the end
                // date picker in column 1.
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                itemGrid.Children.Add(statusLayout);
                itemGrid.Children.Add(endDatePicker);

                // The grey background shows through the 1-unit padding around the white item grid
                // and draws a one-unit border. The tap gesture is attached to this border layout.
                var borderLayout = new StackLayout
                {
                    BackgroundColor = (Color)GetResource("greyBorderColor"),
                    Padding = new Thickness(1),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                borderLayout.GestureRecognizers.Add(tapGesture);
                borderLayout.Children.Add(itemGrid);

                var rootLayout = new StackLayout
                {
                    BackgroundColor = Color.White
                };
                rootLayout.Children.Add(borderLayout);

                return rootLayout;
            });
        }
    }
}
