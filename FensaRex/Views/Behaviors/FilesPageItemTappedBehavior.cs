/*
 * Routes a tap on a files list row to the FilesViewModel bound to the list. The tapped item is
 * stored as SelectedItem, the list's highlight is cleared, and the view model's FileTappedCommand
 * runs with the view model as its parameter.
 */
using Xamarin.Forms;
using FensaRex.DataContext.ViewModels;
namespace FensaRex.Views.Behaviors
{
    /// <summary>
    /// Hands the tapped file of a trial's files list to FileTappedCommand, as
    /// StudyFilesPageItemTappedBehaviour does for study files.
    /// </summary>
    public class FilesPageItemTappedBehavior : Behavior<ListView>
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
            var viewModel = (FilesViewModel)listView.BindingContext;
            viewModel.SelectedItem = e.Item;
            listView.SelectedItem = null;
            // SelectedItem is set first, so it already holds the tapped file when the command
            // runs.
            viewModel.FileTappedCommand.Execute(viewModel);
        }
    }
}
