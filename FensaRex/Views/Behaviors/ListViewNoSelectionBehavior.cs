/*
 * Clears a ListView's selection as soon as an item is selected, so rows do not stay highlighted.
 * The handler is hooked when the behavior is attached and unhooked when it is detached.
 */
using Xamarin.Forms;

namespace FensaRex.Views.Behaviors
{
    public class ListViewNoSelectionBehavior : Behavior<ListView>
    {
        protected override void OnAttachedTo(ListView listView)
        {
            base.OnAttachedTo(listView);
            listView.ItemSelected += ListView_ItemSelected;
        }

        protected override void OnDetachingFrom(ListView listView)
        {
            base.OnDetachingFrom(listView);
            listView.ItemSelected -= ListView_ItemSelected;
        }

        private void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var list = (ListView)sender;
            if(list != null)
            {
                // Setting null raises ItemSelected again with no item; that call sets null once
                // more, which changes nothing and stops the loop.
                list.SelectedItem = null;
            }
        }
    }
}
