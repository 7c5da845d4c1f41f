#pragma warning disable 1591

namespace FensaRex.Views {
    using System.Collections.Generic;
    using Xamarin.Forms;
    
    
    public partial class HomePage : FensaRex.Views.CommonToolBarPage {
        
        private object LoadDataTemplate() {
            var root = new StackLayout {
                BackgroundColor = Color.White,
                HeightRequest = 50d
            };

            // The grey background shows through the 1-unit padding and acts as the row's border;
            // the tap recognizer is attached here so the whole bordered row is tappable.
            var border = new StackLayout {
                BackgroundColor = (Color)GetStaticResource("greyBorderColor"),
                Padding = new Thickness(1d),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            var tapGestureRecognizer = new TapGestureRecognizer();
            // The command lives on the page's view model, not on the row item, so the binding
            // takes listView as its source and reaches through its BindingContext; a plain
            // "ActivityTappedCommand" path would resolve against the row and find nothing.
            tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.ActivityTappedCommand", source: listView));
            // "." hands the whole row item to the command, so the handler receives the activity
            // itself rather than a field of it.
            tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            border.GestureRecognizers.Add(tapGestureRecognizer);

            var grid = new Grid {
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            // Star widths split the space left after the fixed 25-unit icon column in a 1:19
            // ratio; on a 345-unit row, column 0 gets 16, column 1 gets 304.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(19, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) });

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
            // The download icon is always created but shown only while IsAdhocEsmActivity is true.
            downloadImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsAdhocEsmActivity"));
            grid.Children.Add(downloadImage);

            border.Children.Add(grid);
            root.Children.Add(border);
            return root;
        }

        /// <summary>
        /// Page resources are searched before application resources, so a page key overrides an
        /// app-wide one with the same name.
        /// </summary>
        private object GetStaticResource(string key) {
            object value;
            if (Resources != null && Resources.TryGetValue(key, out value))
                return value;
            if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            // A missing key fails while the row template is being built, not later during binding.
            throw new KeyNotFoundException("StaticResource not found for key " + key);
        }
    }
}
