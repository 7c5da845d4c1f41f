using FensaRex.DataContext.ViewModels;
using FensaRex.Views;
using System.Threading.Tasks;
using Xamarin.Forms;
namespace FensaRex.Commands
{
    /// <summary>
    /// Class that contains the invocation of deviation click/tap
    /// </summary>
    public class DeviationTappedCommand : CommandBase
    {
        /// <summary>
        /// Overridden method of ICommand to invoke command
        /// </summary>
        /// <param name="parameter"></param>
        public override async void Execute(object parameter)
        {
            // Any DeviationsBaseViewModel is accepted; other parameters do nothing.
            var deviationsViewModel = parameter as DeviationsBaseViewModel;
            if (deviationsViewModel != null)
            {
                isExecuting = true;
                var deviationViewModel = await Task.Run<DeviationViewModel>(() =>
                {
                    // False opens an existing deviation, unlike AddDeviationCommand which passes
                    // true.
                    return new DeviationViewModel(deviationsViewModel, false);
                });

                DeviationDetailPage page = new DeviationDetailPage() { BindingContext = deviationViewModel };
                await Application.Current.MainPage.Navigation.PushAsync(page);
                isExecuting = false;
            }
        }

    }
}
