/*
 * Turns a tap on a deviations list row into opening that deviation. The tapped Deviation becomes
 * SelectedItem of the list's DeviationsBaseViewModel, the list's own highlight is cleared, and a
 * new DeviationTappedCommand runs with that view model.
 */
using Xamarin.Forms;
using FensaRex.DataContext.ViewModels;
using FensaRex.Commands;
namespace FensaRex.Views.Behaviors
{
    /// <summary>
    /// Opens the tapped deviation of a deviations list, as StudyFilesPageItemTappedBehaviour does
    /// for study files.
    /// </summary>
    public class DeviationsPageItemTappedBehavior : Behavior<ListView>
    {
        protected override void OnAttachedTo(ListView listView)
        {
            base.OnAttachedTo(listView);
            listView.ItemTapped += ListView_ItemTapped;
        }

        protected override void OnDetachingFrom(ListView listView)
        {
            base.OnDetachingFrom(listView);
            listView.ItemTapped -= ListView_ItemTapped;
        }

        private void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            var listView = (ListView)sender;
            // These casts throw InvalidCastException if the list's BindingContext is not a
            // DeviationsBaseViewModel or if a row item is not a Deviation.
            var viewModel = (DeviationsBaseViewModel)listView.BindingContext;
            viewModel.SelectedItem = (DataContext.Models.DeviationModels.Deviation)e.Item;
            listView.SelectedItem = null;
            DeviationTappedCommand command = new DeviationTappedCommand();
            command.Execute(viewModel);
        }
    }
}
