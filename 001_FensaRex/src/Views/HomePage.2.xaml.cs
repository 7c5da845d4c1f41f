using Xamarin.Forms;
using FensaRex.Views.Components;

namespace FensaRex.Views {

    public partial class HomePage : FensaRex.Views.CommonToolBarPage {

        /// <summary>
        /// Builds one study row: a bordered header grid (expander, study code, download icon) above
        /// a list of child trials that shows only while the study is expanded.
        /// </summary>
        private ViewCell CreateStudyCell() {
            var cell = new ViewCell();

            var outerLayout = new StackLayout {
                BackgroundColor = Color.White
            };

            var rowLayout = new StackLayout {
                BackgroundColor = Color.White,
                Padding = new Thickness(1d),
                HeightRequest = 40d
            };

            // The grey background shows through the 1-unit padding around the white grid, which
            // draws the row's border.
            var borderLayout = new StackLayout {
                BackgroundColor = (Color)FindStaticResource("greyBorderColor"),
                Padding = new Thickness(1d),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            var grid = new Grid {
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            // Column 0 is Auto-sized for the expander, column 1 takes the remaining width, and
            // column 2 stays fixed at 25 units for the download icon.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(19d, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25d) });

            var expanderLayout = new StackLayout {
                HorizontalOptions = LayoutOptions.End,
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            var expanderTap = new TapGestureRecognizer();
            // The cell's own BindingContext is the study item, so the command is reached through
            // the list view's BindingContext, and "." passes the study itself as the parameter.
            expanderTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.ExpandCollapseCommand", source: listView));
            expanderTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
            expanderLayout.GestureRecognizers.Add(expanderTap);

            var expanderIcon = new Image {
                Margin = new Thickness(5d),
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.End
            };
            expanderIcon.SetBinding(Image.SourceProperty, new Binding("IsStudyExpanded", converter: (IValueConverter)FindStaticResource("BoolToExpanderIconConverter")));
            expanderLayout.Children.Add(expanderIcon);
            // No column is set here, so the expander stays in column 0, to the left of the study
            // code.
            grid.Children.Add(expanderLayout);

            var studyLayout = new StackLayout {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White
            };
            Grid.SetColumn(studyLayout, 1);
            var studyTap = new TapGestureRecognizer();
            studyTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.StudyTappedCommand", source: listView));
            studyTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
            studyLayout.GestureRecognizers.Add(studyTap);

            var studyCodeLabel = new Label {
                TextColor = (Color)FindStaticResource("primaryColor"),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = 15d,
                FontAttributes = FontAttributes.Bold
            };
            studyCodeLabel.SetBinding(Label.TextProperty, "StudyCode");
            studyLayout.Children.Add(studyCodeLabel);
            grid.Children.Add(studyLayout);

            var downloadIcon = new Image {
                Source = ImageSource.FromFile("DownloadIcon.png"),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(downloadIcon, 2);
            // The icon still occupies its fixed 25-unit column when hidden, so the study code
            // column width does not shift between rows.
            downloadIcon.SetBinding(VisualElement.IsVisibleProperty, "IsAdhocEsmActivity");
            grid.Children.Add(downloadIcon);

            borderLayout.Children.Add(grid);
            rowLayout.Children.Add(borderLayout);
            outerLayout.Children.Add(rowLayout);

            var trialsView = new StackView();
            trialsView.SetBinding(StackView.ItemsProperty, "ChildTrials");
            // Shares IsStudyExpanded with the expander icon, so the arrow and the trial list
            // always change together.
            trialsView.SetBinding(VisualElement.IsVisibleProperty, "IsStudyExpanded");
            trialsView.SetValue(StackView.ItemTemplateProperty, new DataTemplate(CreateTrialCell));
            outerLayout.Children.Add(trialsView);

            cell.View = outerLayout;
            return cell;
        }

        /// <summary>
        /// Looks up the page's own resources first, then falls back to the application resources; a
        /// key found in neither throws from the application dictionary indexer.
        /// </summary>
        private object FindStaticResource(string key) {
            if (Resources != null && Resources.TryGetValue(key, out object value))
                return value;
            return Application.Current.Resources[key];
        }
    }
}
