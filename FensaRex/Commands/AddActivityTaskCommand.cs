using FensaRex.DataContext.Models;
using FensaRex.DataContext.ViewModels;
using System.Threading.Tasks;
using FensaRex.Views;
using Xamarin.Forms;

namespace FensaRex.Commands
{
	/// <summary>
	/// Class that contains the invocation of Add activity Task
	/// </summary>
	public class AddActivityTaskCommand : CommandBase
	{
		/// <summary>
		/// Declares no Execute of its own, so it adds nothing beyond CommandBase.
		/// </summary>
		public AddActivityTaskCommand() : base()
		{

		}
	}
}
