/*
 * Forwards each SearchBar text change to the bar's SearchCommand, so a search runs on every edit
 * and not only on submit.
 */
using Xamarin.Forms;
namespace FensaRex.Views.Behaviors
{
    public class SearchBarTextChangedBehavior : Behavior<SearchBar>
    {
        protected override void OnAttachedTo(SearchBar bindable)
        {
            base.OnAttachedTo(bindable);
            bindable.TextChanged += Bindable_TextChanged;
        }

        protected override void OnDetachingFrom(SearchBar bindable)
        {
            base.OnDetachingFrom(bindable);
            bindable.TextChanged -= Bindable_TextChanged;
        }

        private void Bindable_TextChanged(object sender, TextChangedEventArgs e)
        {
            var searchBar = (SearchBar)sender;
            // Does nothing when no SearchCommand is bound; after the text is cleared, the
            // parameter is the empty new text.
            searchBar.SearchCommand?.Execute(e.NewTextValue);
        }
    }
}
