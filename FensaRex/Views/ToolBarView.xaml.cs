/*
 * Supplies a reusable toolbar view that exposes commands from the shared CommonToolbarCommands
 * singleton as bindable properties. The constructor makes the view its own binding context, sets
 * button visibility from its flags, and can assign the home command. Host pages can then bind
 * command parameters for the home, sync and time-tracking buttons.
 */
using FensaRex.Commands;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ToolBarView : Xamarin.Forms.ContentView
    {
        private ICommand homeCommand;
        public ToolBarView(bool addMyActivities, bool canAddSyncButton = true, bool canHomeButtonCommandEnabled = true, bool canLogoutButtonVisible = true)
        {
            InitializeComponent();
            // Setting the context to the view itself lets bindings resolve against the command
            // properties below.
            BindingContext = this;
            // The my-activities and time-tracking buttons share one visibility flag.
            btnMyActivities.IsVisible = addMyActivities;
            btnTimeTracking.IsVisible = addMyActivities;
            syncButton.IsVisible = canAddSyncButton;
            logoutButton.IsVisible = canLogoutButtonVisible;

            // When this is false, HomeCommand stays null unless a caller sets it later.
            if (canHomeButtonCommandEnabled)
            {
                HomeCommand = CommonToolbarCommands.Instance.HomeCommand;
            }
        }

        public bool IsMyActivitiesVisible { get; set; }

        public ICommand HomeCommand
        {
            get { return homeCommand; }
            set
            {
                // A change is only raised when the reference differs, so re-assigning the same
                // command notifies nothing.
                if (homeCommand != value)
                {
                    homeCommand = value;
                    OnPropertyChanged(nameof(HomeCommand));
                }
            }
        }

        /// <summary>
        /// These read the singleton on each get and raise no change notifications.
        /// </summary>
        public ICommand MyActivitiesCommand => CommonToolbarCommands.Instance.MyActivitiesCommand;

        public ICommand SyncCommand => CommonToolbarCommands.Instance.SyncCommand;

        public ICommand LogoutCommand => CommonToolbarCommands.Instance.LogoutCommand;

        public ICommand HelpCommand => CommonToolbarCommands.Instance.HelpCommand;

        public ICommand TimeTrackingCommand => CommonToolbarCommands.Instance.TimeTrackingCommand;

        /// <summary>
        /// The binding replaces any CommandParameter binding already on the home button.
        /// </summary>
        public void SetCommandParameterForHomeButton(Binding binding)
        {
            homeButton.SetBinding(Xamarin.Forms.Button.CommandParameterProperty, binding);
        }

        public void SetCommandParameterForSyncButton(Binding binding)
        {
            syncButton.SetBinding(Xamarin.Forms.Button.CommandParameterProperty, binding);
        }

        public void SetCommandParameterForTimeTrackingButton(Binding binding)
        {
            btnTimeTracking.SetBinding(Xamarin.Forms.Button.CommandParameterProperty, binding);
        }
    }
}
