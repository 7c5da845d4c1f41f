using FensaRex.DataContext.ViewModels;
using FensaRex.Views;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FensaRex.Commands
{
    /// <summary>
    /// Class that contains the invocation of Add deviation
    /// </summary>
    public class AddDeviationCommand : CommandBase
    {
        /// <summary>
        /// Overridden method of ICommand to invoke command
        /// </summary>
        /// <param name="parameter"></param>
        public override async void Execute(object parameter)
        {
            isExecuting = true;
            var deviationsViewModel = parameter as DeviationsViewModel;
            // isExecuting is already set here, so a wrong parameter returns with it still true.
            if (deviationsViewModel == null) return;

            // The view model is built off the UI thread; the page is pushed after the await.
            var deviationViewModel = await Task.Run<DeviationViewModel>(() =>
            {
                return new DeviationViewModel(deviationsViewModel, true);
            });

            DeviationDetailPage page = new DeviationDetailPage() { BindingContext = deviationViewModel };
            await Application.Current.MainPage.Navigation.PushAsync(page);
            isExecuting = false;
        }

    }
}
