using System.Linq;
using Xamarin.Forms;

namespace FensaRex.Views.Behaviors
{
    /// <summary>
    /// Makes the page dots at the foot of each help page clickable: the n-th dot shows the n-th
    /// page of the carousel.
    /// </summary>
    public class HelpPageLogoClickBehavior : Behavior<CarouselPage>
    {
        protected override void OnAttachedTo(CarouselPage carouselPage)
        {
            base.OnAttachedTo(carouselPage);
            // The pages are added after the behavior, so each one is hooked up as it comes.
            carouselPage.ChildAdded += (sender, e) =>
            {
                var dotsRow = (((ContentPage)e.Element).Content as Grid)?.Children.OfType<StackLayout>()
                    .LastOrDefault(layout => layout.Children.Any() && layout.Children.All(child => child is Image));
                for (int index = 0; dotsRow != null && index < dotsRow.Children.Count; index++)
                {
                    var pageIndex = index;
                    var tapGestureRecognizer = new TapGestureRecognizer();
                    tapGestureRecognizer.Tapped += (tapped, args) => carouselPage.CurrentPage = carouselPage.Children[pageIndex];
                    dotsRow.Children[index].GestureRecognizers.Add(tapGestureRecognizer);
                }
            };
        }
    }
}
