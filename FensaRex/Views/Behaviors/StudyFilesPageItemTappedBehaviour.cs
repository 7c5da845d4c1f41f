/*
 * On a tap in a ListView whose BindingContext is a StudyFilesViewModel, stores the tapped item in
 * the view model, clears the list's highlight, and then runs StudyFileTappedCommand with the view
 * model.
 */
using Xamarin.Forms;
using FensaRex.DataContext.ViewModels;
using FensaRex.Commands;
namespace FensaRex.Views.Behaviors
{
    public class StudyFilesPageItemTappedBehaviour : Behavior<ListView>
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
            // Throws InvalidCastException if the BindingContext is another type, and a null
            // context makes the next line throw.
            var viewModel = (StudyFilesViewModel)listView.BindingContext;
            // Set before the command runs, because the command receives the whole view model
            // rather than the tapped item.
            viewModel.SelectedItem = e.Item;
            listView.SelectedItem = null;
            StudyFileTappedCommand command = new StudyFileTappedCommand();
            command.Execute(viewModel);
        }
    }
}
