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
