/*
 * Pushes a new MyActivitiesPage onto the main page's navigation stack, without awaiting the push.
 */
using FensaRex.Views;
using Xamarin.Forms;

namespace FensaRex.Commands
{
    public class ShowMyActivitiesCommand : CommandBase
    {
        public override void Execute(object parameter)
        {
            Application.Current.MainPage.Navigation.PushAsync(new MyActivitiesPage());
        }
    }
}
