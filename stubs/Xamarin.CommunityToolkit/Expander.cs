// Stand-in for the Xamarin.CommunityToolkit package: the Expander view. A Header view that
// toggles IsExpanded when tapped (through a TapGestureRecognizer added to it, so any renderer
// that taps gesture recognizers can use it) and a Content view that is visible only while
// expanded. Children are stacked vertically.
using System;
using Xamarin.Forms;

[assembly: XmlnsDefinition("http://xamarin.com/schemas/2020/toolkit", "Xamarin.CommunityToolkit.UI.Views")]

namespace Xamarin.CommunityToolkit.UI.Views
{
    [ContentProperty(nameof(Content))]
    public class Expander : Layout<View>
    {
        public static readonly BindableProperty HeaderProperty = BindableProperty.Create(
            nameof(Header), typeof(View), typeof(Expander), null,
            propertyChanged: (b, o, n) => ((Expander)b).OnHeaderChanged((View)o, (View)n));

        public static readonly BindableProperty ContentProperty = BindableProperty.Create(
            nameof(Content), typeof(View), typeof(Expander), null,
            propertyChanged: (b, o, n) => ((Expander)b).OnContentChanged((View)o, (View)n));

        public static readonly BindableProperty IsExpandedProperty = BindableProperty.Create(
            nameof(IsExpanded), typeof(bool), typeof(Expander), false, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((Expander)b).ApplyExpansion());

        private readonly TapGestureRecognizer headerTap;

        public Expander()
        {
            headerTap = new TapGestureRecognizer();
            headerTap.Tapped += (sender, e) => IsExpanded = !IsExpanded;
        }

        public View Header
        {
            get => (View)GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        public View Content
        {
            get => (View)GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        private void OnHeaderChanged(View oldHeader, View newHeader)
        {
            if (oldHeader != null)
            {
                oldHeader.GestureRecognizers.Remove(headerTap);
                Children.Remove(oldHeader);
            }
            if (newHeader != null)
            {
                newHeader.GestureRecognizers.Add(headerTap);
                Children.Insert(0, newHeader);
            }
        }

        private void OnContentChanged(View oldContent, View newContent)
        {
            if (oldContent != null)
            {
                Children.Remove(oldContent);
            }
            if (newContent != null)
            {
                Children.Add(newContent);
            }
            ApplyExpansion();
        }

        /// <summary>
        /// Content is shown or hidden at once by IsVisible; the toolkit's Expander animates the
        /// change and offers direction, a command and a Tapped event, none of which exist here.
        /// </summary>
        private void ApplyExpansion()
        {
            var content = Content;
            if (content != null)
            {
                content.IsVisible = IsExpanded;
            }
            InvalidateLayout();
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            double width = 0, height = 0, minWidth = 0, minHeight = 0;
            foreach (var child in Children)
            {
                if (!child.IsVisible)
                {
                    continue;
                }
                var size = child.Measure(widthConstraint, double.PositiveInfinity, MeasureFlags.IncludeMargins);
                width = Math.Max(width, size.Request.Width);
                minWidth = Math.Max(minWidth, size.Minimum.Width);
                height += size.Request.Height;
                minHeight += size.Minimum.Height;
            }
            return new SizeRequest(new Size(width, height), new Size(minWidth, minHeight));
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            var top = y;
            foreach (var child in Children)
            {
                if (!child.IsVisible)
                {
                    continue;
                }
                var childHeight = child.Measure(width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height;
                LayoutChildIntoBoundingRegion(child, new Rectangle(x, top, width, childHeight));
                top += childHeight;
            }
        }
    }
}
