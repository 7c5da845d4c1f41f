using FensaRex.DataContext.ViewModels;
using FensaRex.DataContext.Models;
using FensaRex.Views.Behaviors;
using FensaRex.Views.Converters;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using System.Diagnostics;

namespace FensaRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomePage : CommonToolBarPage
    {
        
        /// <summary>
        /// Builds the page in code: row 0 empty, trial count, study list filling remaining space,
        /// 50-unit Add Activity bar, sync footer.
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
            var itemTemplate = new DataTemplate();
            var templateLoader = new ao
            {
                parentValues = new object[] { itemTemplate, listView, contentGrid, this },
                root = this
            };
            ((IDataTemplate)itemTemplate).LoadTemplate = templateLoader.LoadDataTemplate;
            listView.ItemTemplate = itemTemplate;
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
    }
}
