using FensaRex.Models;
using FensaRex.Services;
using FensaRex.Views.Components;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TrialDetailPage : CommonToolBarPage
    {
        private ObservableCollection<ActivityEntry> alltaggedSpecies;
        private List<ActivityTypeResult> _allActivityTypeForCode;

        private List<ActivityType> _activityType;

        private readonly bool isFirstCall = true;
        private bool isFilter = true;

        DatabaseService databaseService;

        private string previousPage = "";

        private ActivityMethod selectedmethod;
        private ActivityPurpose selectedpurpose;
        private Species selectedspecies;
        private ActivityObjective selectedobjective;
        private ActivityEntry CurrentBindingTrialContext1;
        private CivilDawnDusk CurrentBindingTrialContext;

        private HotspotObject hotspotObject;

        DateTime Presentdate = DateTime.Now.AddDays(365);
        DateTime pastdate = DateTime.Now.AddDays(-365);
        DateTime cas = System.DateTime.Now;
        DateTime cae = System.DateTime.Now;
        DateTime sts = System.DateTime.Now;
        DateTime ste = System.DateTime.Now;

        private DateTime cloudCoverStartDate = DateTime.Now;
        private DateTime cloudCoverEndDate = DateTime.Now;
        private DateTime snowStartDate = DateTime.Now;
        private DateTime snowEndDate = DateTime.Now;

        private bool _createTrial;
        /// <summary>
        /// createTrial is kept so the page can tell creating a new trial apart from showing an
        /// existing one.
        /// </summary>
        public TrialDetailPage(bool createTrial = false)
        {
            InitializeComponent();

            _createTrial = createTrial;
        }

        #region Events
        protected override void OnViewModelSet()
        {
            base.OnViewModelSet();

            // Loading starts once the view model is set, since LoadData relies on viewModel being
            // available.
            LoadData();
        }

        #endregion

        #region Methods

        /// <summary>
        /// async void, so nothing awaits this call and any exception from the view model is not
        /// returned to OnViewModelSet.
        /// </summary>
        private async void LoadData()
        {
            await viewModel.TrialItemVieModel();
        }

        /// <summary>
        /// Looks up a key in the page's own resources first and falls back to the application
        /// resources. The fallback indexer throws if neither dictionary holds the key.
        /// </summary>
        private object GetResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;

            return Application.Current.Resources[key];
        }

        /// <summary>
        /// Builds the row template in code. The factory runs once for each row the list creates, so
        /// every row gets its own controls and gesture.
        /// </summary>
        private DataTemplate CreateActivityItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var tapGesture = new TapGestureRecognizer();
                // The command is resolved from the page's BindingContext, not the row's, because
                // each row's BindingContext is its ActivityEntry; the row itself goes as the
                // parameter on the next line.
                tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.ActivityTappedCommand", source: this));
                tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));

                var statusImage = new Image
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start
                };
                // The status value is turned into an image by a converter resolved once per row
                // from the resource lookup.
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
                // TwoWay so a date picked in the row is written back to the ActivityEntry; the
                // nullable picker lets an activity have no end date.
                endDatePicker.SetBinding(NullableDatePicker.NullableDateProperty, new Binding("ActivityEndDate", BindingMode.TwoWay));
                // The picker follows each row's CanEditFields, so an activity that cannot be
                // edited shows its end date read-only.
                endDatePicker.SetBinding(VisualElement.IsEnabledProperty, new Binding("CanEditFields"));
                endDatePicker.SetValue(NullableDatePicker.CanBorderVisibleProperty, false);
                endDatePicker.SetValue(NullableDatePicker.AndroidFontSizeProperty, 7f);

                var itemGrid = new Grid
                {
                    BackgroundColor = Color.White,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                // Two star columns of equal weight split the row in half: status and names on the
                // left, end date on the right.
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                itemGrid.Children.Add(statusLayout);
                itemGrid.Children.Add(endDatePicker);

                // A grey background with 1-unit padding around the white grid draws a one-pixel
                // border around each row.
                var borderLayout = new StackLayout
                {
                    BackgroundColor = (Color)GetResource("greyBorderColor"),
                    Padding = new Thickness(1),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                // The tap is attached to the bordered container, so it covers the status and name
                // column of the row.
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

        #endregion
    }
}
