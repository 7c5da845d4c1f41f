/*
 * Builds the home screen entirely in code: a trials count label, a list of studies, an "Add
 * Activity" bar and a last-sync footer, all bound to a new HomeViewModel. Each study row opens
 * into its trials, and each trial opens into its activities. The rows are made by three factory
 * methods nested through DataTemplates: CreateStudyCell, then CreateTrialCell, then
 * CreateActivityCell. Every tap in a row binds to a command on the list view's BindingContext and
 * passes the tapped item as the parameter. Converters are registered in the page's own
 * ResourceDictionary before any template runs, so the templates can look them up.
 */
using FensaRex.DataContext.ViewModels;
using FensaRex.Views.Behaviors;
using FensaRex.Views.Components;
using FensaRex.Views.Converters;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace FensaRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomePage : CommonToolBarPage
    {
        /// <summary>
        /// Filled by InitializeComponent and handed to AddToolBar afterwards, so it is null until
        /// the constructor's first call returns.
        /// </summary>
        private Grid contentGrid;
        /// <summary>
        /// Used as the Source of every row's command bindings. A row's own BindingContext is its
        /// study, trial or activity item, so the commands must be read from the list's
        /// BindingContext, the HomeViewModel.
        /// </summary>
        private ListView listView;
        private HomePage HomePageView;

        /// <summary>
        /// The order matters: AddToolBar receives contentGrid, which exists only after
        /// InitializeComponent has built it.
        /// </summary>
        public HomePage()
        {
            InitializeComponent();
            AddToolBar(contentGrid, true);
        }

        /// <summary>
        /// Stands in for XAML-generated setup. The page Resources are assigned first so that the
        /// converters are found when the item templates are later inflated. Grid rows 0 and 1 size
        /// to content, row 2 (the list) takes all remaining height, row 3 is fixed at 50 for the
        /// Add Activity bar, and row 4 holds the sync footer. No child is placed in row 0 here. The
        /// Add Activity tap takes its command from the page's BindingContext and passes that same
        /// context as the parameter.
        /// </summary>
        private void InitializeComponent()
        {
            HomePageView = this;

            var resources = new ResourceDictionary();
            resources.Add("BoolToExpanderIconConverter", new BoolToExpanderIconConverter());
            resources.Add("StatusColorConverter", new StatusColorConverter());
            resources.Add("StatusCircleImageConverter", new StatusCircleImageConverter());
            Resources = resources;

            BackgroundColor = (Color)Application.Current.Resources["pageBackgroundColor"];
            BindingContext = new HomeViewModel();

            contentGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(50) },
                    new RowDefinition { Height = GridLength.Auto }
                }
            };

            var trialsLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                TextColor = (Color)Application.Current.Resources["primaryColor"],
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            Grid.SetRow(trialsLabel, 1);
            trialsLabel.SetBinding(Label.TextProperty, new Binding("TrialCount", stringFormat: "Trials ({0})"));
            contentGrid.Children.Add(trialsLabel);

            listView = new ListView
            {
                HasUnevenRows = true,
                SeparatorVisibility = SeparatorVisibility.None
            };
            Grid.SetRow(listView, 2);
            listView.SetBinding(ListView.ItemsSourceProperty, new Binding("Studies"));
            listView.Behaviors.Add(new ListViewNoSelectionBehavior());
            listView.ItemTemplate = new DataTemplate(CreateStudyCell);
            // Registered by name so HomeCommand can find the list with FindByName.
            var nameScope = new NameScope();
            NameScope.SetNameScope(this, nameScope);
            ((INameScope)nameScope).RegisterName("listView", listView);
            contentGrid.Children.Add(listView);

            var addActivityGrid = new Grid
            {
                HorizontalOptions = LayoutOptions.Fill,
                HeightRequest = 50,
                BackgroundColor = (Color)Application.Current.Resources["primaryColor"]
            };
            Grid.SetRow(addActivityGrid, 3);

            var addActivityLabel = new Label
            {
                Text = "Add Activity",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = (Color)Application.Current.Resources["whiteTextColor"],
                BackgroundColor = Color.Transparent
            };
            var addActivityTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            addActivityTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.SearchEsmActivitiesCommand", source: this));
            addActivityTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            addActivityLabel.GestureRecognizers.Add(addActivityTap);
            addActivityGrid.Children.Add(addActivityLabel);
            contentGrid.Children.Add(addActivityGrid);

            var lastSyncLabel = new Label
            {
                Margin = new Thickness(0.5),
                BackgroundColor = (Color)Application.Current.Resources["primaryColor"],
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Start
            };
            Grid.SetRow(lastSyncLabel, 4);
            lastSyncLabel.SetBinding(Label.TextProperty, new Binding("LastSyncronizedTime", stringFormat: "Last synchronized on : {0}"));
            contentGrid.Children.Add(lastSyncLabel);

            Content = contentGrid;
        }

        /// <summary>
        /// Called once for each study the ListView shows. The row is a 40-high white strip wrapping
        /// a grey layout with padding 1, which makes a one-unit border around the white header
        /// grid. Below it sits a StackView of the study's trials.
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

            // The grey background shows only through the 1-unit padding, so it reads as a thin
            // border around the white grid it holds.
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
            // Column 0 sizes to the expander icon. The single star column takes all the remaining
            // width, so its factor of 19 has no effect on its own. The last column is fixed at 25
            // for the download icon.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(19d, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25d) });

            // Has no column set, so it sits in column 0.
            var expanderLayout = new StackLayout {
                HorizontalOptions = LayoutOptions.End,
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            var expanderTap = new TapGestureRecognizer();
            // The parameter "." is the study item itself, so the view model can tell which row's
            // expanded state to toggle.
            expanderTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.ExpandCollapseCommand", source: listView));
            expanderTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
            expanderLayout.GestureRecognizers.Add(expanderTap);

            var expanderIcon = new Image {
                Margin = new Thickness(5d),
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.End
            };
            // The converter is looked up while the template is being built, not when the binding
            // updates. The key must already be in the page or app resources at that point.
            expanderIcon.SetBinding(Image.SourceProperty, new Binding("IsStudyExpanded", converter: (IValueConverter)FindStaticResource("BoolToExpanderIconConverter")));
            expanderLayout.Children.Add(expanderIcon);
            grid.Children.Add(expanderLayout);

            var studyLayout = new StackLayout {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White
            };
            Grid.SetColumn(studyLayout, 1);
            var studyTap = new TapGestureRecognizer();
            // Only the middle column (the study code) opens the study. Taps on the expander column
            // go to ExpandCollapseCommand instead.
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
            // The icon is shown only for items whose IsAdhocEsmActivity is true.
            downloadIcon.SetBinding(VisualElement.IsVisibleProperty, "IsAdhocEsmActivity");
            grid.Children.Add(downloadIcon);

            borderLayout.Children.Add(grid);
            rowLayout.Children.Add(borderLayout);
            outerLayout.Children.Add(rowLayout);

            // Nested list of the study's ChildTrials, each built by CreateTrialCell. It is visible
            // only while IsStudyExpanded is true, which is the same flag that drives the expander
            // icon.
            var trialsView = new StackView();
            trialsView.SetBinding(StackView.ItemsProperty, "ChildTrials");
            trialsView.SetBinding(VisualElement.IsVisibleProperty, "IsStudyExpanded");
            trialsView.SetValue(StackView.ItemTemplateProperty, new DataTemplate(CreateTrialCell));
            outerLayout.Children.Add(trialsView);

            cell.View = outerLayout;
            return cell;
        }

        /// <summary>
        /// Looks in the page's dictionary first, then falls back to the application indexer without
        /// a TryGetValue guard. By contrast, GetStaticResource checks the app dictionary before
        /// reading from it.
        /// </summary>
        private object FindStaticResource(string key) {
            if (Resources != null && Resources.TryGetValue(key, out object value))
                return value;
            return Application.Current.Resources[key];
        }

        /// <summary>
        /// Builds one trial row: a bordered header grid (expander, status bar, trial code, download
        /// icon) above the trial's child activities, shown only while the trial is expanded.
        /// </summary>
        private View CreateTrialCell() {
            var outerLayout = new StackLayout {
                Padding = new Thickness(3d),
                BackgroundColor = Color.White
            };

            var borderLayout = new StackLayout {
                Padding = new Thickness(1d),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = (Color)FindStaticResource("greyBorderColor")
            };

            var outerGrid = new Grid {
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            // The header grid goes in column 1, so column 0 only indents trials under their study.
            // With 0.8 and 19 stars on a 330-wide row, the indent is 330 × 0.8 / 19.8 ≈ 13.3.
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.8d, GridUnitType.Star) });
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(19d, GridUnitType.Star) });

            var grid = new Grid {
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetColumn(grid, 1);
            // The columns hold the expander (auto), the status bar (10), the trial code (the rest)
            // and the download icon (25).
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10d) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25d) });

            var expanderLayout = new StackLayout {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(5d, 2d, 5d, 0d),
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White
            };
            var expanderTap = new TapGestureRecognizer();
            // This is the same command the study rows use, but here the parameter is the trial
            // item. The icon reads IsExpanded rather than IsStudyExpanded.
            expanderTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.ExpandCollapseCommand", source: listView));
            expanderTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
            expanderLayout.GestureRecognizers.Add(expanderTap);
            var expanderIcon = new Image {
                Margin = new Thickness(5d),
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Start
            };
            expanderIcon.SetBinding(Image.SourceProperty, new Binding("IsExpanded", converter: (IValueConverter)FindStaticResource("BoolToExpanderIconConverter")));
            expanderLayout.Children.Add(expanderIcon);
            grid.Children.Add(expanderLayout);

            // The narrow frame shows the trial's status colour and is tappable like the code.
            var statusFrame = new Frame {
                VerticalOptions = LayoutOptions.Fill,
                CornerRadius = 0f,
                WidthRequest = 5d
            };
            Grid.SetColumn(statusFrame, 1);
            // The colour is taken from the nested TrialActivity, not from the trial item directly.
            statusFrame.SetBinding(VisualElement.BackgroundColorProperty, new Binding("TrialActivity.ActivityStatus", converter: (IValueConverter)FindStaticResource("StatusColorConverter")));
            var statusTap = new TapGestureRecognizer();
            statusTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.TrialTappedCommand", source: listView));
            statusTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
            statusFrame.GestureRecognizers.Add(statusTap);
            grid.Children.Add(statusFrame);

            var trialLayout = new StackLayout {
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetColumn(trialLayout, 2);
            var trialTap = new TapGestureRecognizer();
            // Both the status frame and the code area raise TrialTappedCommand with the same
            // trial, so either part of the row opens it.
            trialTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.TrialTappedCommand", source: listView));
            trialTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
            trialLayout.GestureRecognizers.Add(trialTap);
            var trialCodeLabel = new Label {
                TextColor = (Color)FindStaticResource("primaryColor"),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Bold,
                FontSize = 15d
            };
            trialCodeLabel.SetBinding(Label.TextProperty, "TrialActivity.PrimaryCode");
            trialLayout.Children.Add(trialCodeLabel);
            grid.Children.Add(trialLayout);

            var downloadIcon = new Image {
                Source = ImageSource.FromFile("DownloadIcon.png"),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(downloadIcon, 3);
            downloadIcon.SetBinding(VisualElement.IsVisibleProperty, "TrialActivity.IsAdhocEsmActivity");
            grid.Children.Add(downloadIcon);

            outerGrid.Children.Add(grid);
            borderLayout.Children.Add(outerGrid);
            outerLayout.Children.Add(borderLayout);

            // Lists the trial's ChildActivities through CreateActivityCell. It is visible only
            // while IsExpanded is true.
            var activitiesView = new StackView();
            activitiesView.SetBinding(StackView.ItemsProperty, "ChildActivities");
            activitiesView.SetBinding(VisualElement.IsVisibleProperty, "IsExpanded");
            activitiesView.SetValue(StackView.ItemTemplateProperty, new DataTemplate(CreateActivityCell));
            outerLayout.Children.Add(activitiesView);

            return outerLayout;
        }

        /// <summary>
        /// Returns object because the DataTemplate constructor takes a Func&lt;object&gt;. Each
        /// activity row is a fixed 50 high. The tap recognizer sits on the border layout, so a tap
        /// anywhere in the row raises ActivityTappedCommand with the activity item.
        /// </summary>
        private object CreateActivityCell() {
            var root = new StackLayout {
                BackgroundColor = Color.White,
                HeightRequest = 50d
            };

            var border = new StackLayout {
                BackgroundColor = (Color)GetStaticResource("greyBorderColor"),
                Padding = new Thickness(1d),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.ActivityTappedCommand", source: listView));
            tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            border.GestureRecognizers.Add(tapGestureRecognizer);

            var grid = new Grid {
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            // Column 0 holds nothing, so the 1:19 star ratio indents the content by 1/20 of the
            // width left after the fixed 25. For example, with 345 units that is 16.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(19, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) });

            // The horizontal orientation places the status circle to the left of the stacked code
            // and name labels.
            var content = new StackLayout {
                BackgroundColor = Color.White,
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(5d, 2d, 5d, 2d),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetColumn(content, 1);

            var statusImage = new Image {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start
            };
            // The status image is picked by the converter from ActivityStatus.
            statusImage.SetBinding(Image.SourceProperty, new Binding("ActivityStatus", converter: (IValueConverter)GetStaticResource("StatusCircleImageConverter")));
            content.Children.Add(statusImage);

            var texts = new StackLayout {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            var codeLabel = new Label {
                TextColor = (Color)GetStaticResource("primaryColor"),
                FontSize = 12d,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Start,
                VerticalTextAlignment = TextAlignment.Center
            };
            // The first line shows ParentActivityCode in bold, and the second line shows
            // PrimaryName.
            codeLabel.SetBinding(Label.TextProperty, new Binding("ParentActivityCode"));
            texts.Children.Add(codeLabel);

            var nameLabel = new Label {
                TextColor = (Color)GetStaticResource("primaryColor"),
                FontSize = 12d,
                HorizontalOptions = LayoutOptions.Start,
                VerticalTextAlignment = TextAlignment.Center
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("PrimaryName"));
            texts.Children.Add(nameLabel);

            content.Children.Add(texts);
            grid.Children.Add(content);

            var downloadImage = new Image {
                Source = ImageSource.FromFile("DownloadIcon.png"),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(downloadImage, 2);
            downloadImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsAdhocEsmActivity"));
            grid.Children.Add(downloadImage);

            border.Children.Add(grid);
            root.Children.Add(border);
            return root;
        }

        /// <summary>
        /// Checks the page's dictionary and then the application's, guarding against a null
        /// Application.Current or a null resource dictionary. If neither has the key, it throws
        /// KeyNotFoundException with the key in the message, rather than returning null.
        /// </summary>
        private object GetStaticResource(string key) {
            object value;
            if (Resources != null && Resources.TryGetValue(key, out value))
                return value;
            if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            throw new KeyNotFoundException("StaticResource not found for key " + key);
        }
    }
}
