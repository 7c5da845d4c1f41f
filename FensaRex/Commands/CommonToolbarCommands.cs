/*
 * Exposes one static set of toolbar commands, so every page binds to the same command objects. App
 * runs the LogoutCommand from this set when a session expires.
 */
namespace FensaRex.Commands
{
    /// <summary>
    /// The toolbar's commands, one instance of each shared by every page.
    /// </summary>
    public class CommonToolbarCommands
    {
        public static CommonToolbarCommands Instance { get; } = new CommonToolbarCommands();

        public HomeCommand HomeCommand { get; } = new HomeCommand();
        public HelpCommand HelpCommand { get; } = new HelpCommand();
        public LogoutCommand LogoutCommand { get; } = new LogoutCommand();
        public SyncCommand SyncCommand { get; } = new SyncCommand();
        public ShowMyActivitiesCommand MyActivitiesCommand { get; } = new ShowMyActivitiesCommand();
        public TimeTrackingCommand TimeTrackingCommand { get; } = new TimeTrackingCommand();
    }
}
