/*
 * Popup page whose content is built from its XAML, shown over a dimmed backdrop.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Pages;

namespace FensaRex.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class UploadCommentsPage : PopupPage
    {
		public UploadCommentsPage ()
		{
			InitializeComponent ();
            // Set after InitializeComponent, so this 50% transparent black replaces any background
            // the XAML sets.
            this.BackgroundColor = new Color(0,0,0, 0.5);
		}
	}
}
