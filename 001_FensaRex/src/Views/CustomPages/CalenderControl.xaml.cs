using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FensaRex.DataContext.ViewModels;
using FensaRex.Utils;
using FensaRex.Utils.WebApiRequestProvider;
using FensaRex.Utils.WebApiRequestProvider.Models;
using FensaRex.Views.Components;
using FensaRex.Views.Popups;
using Rg.Plugins.Popup.Extensions;

namespace FensaRex.Views.CustomPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CalenderControl : StackLayout
    {
        /// <summary>
        /// Needs a BindingContext exposing Months, SelectedMonth and WeekDays with seven entries;
        /// each day column binds one entry by index.
        /// </summary>
        public CalenderControl()
        {
            // Builds the XAML tree, so the named buttons and layouts are null until this call
            // returns.
            InitializeComponent();
        }
    }
}
