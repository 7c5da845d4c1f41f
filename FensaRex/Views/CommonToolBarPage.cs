/*
 * Builds a shared set of toolbar commands for pages, all taken from the singleton
 * CommonToolbarCommands. On platforms other than UWP it adds ToolbarItems to the page. On UWP it
 * instead places a ToolBarView inside a grid the caller passes in and hides the navigation bar.
 * While the page is shown, it listens for "HomeIconClicked" messages and runs the home command
 * with the page's BindingContext.
 */
using FensaRex.DataContext.Models;
using FensaRex.DataContext.ViewModels;
using Xamarin.Forms;

namespace FensaRex.Views
{
    public class CommonToolBarPage : ContentPage
    {
        private bool navigationBarAdded;
        /// <summary>
        /// Both flags default to true, so the parameterless constructor shows the Home and Logout
        /// items.
        /// </summary>
        private bool canHomeCommandEnabled = true;
        private bool canLogoutButtonVisible = true;

        public CommonToolBarPage()
        {
        }

        /// <summary>
        /// A call with no arguments resolves to the parameterless constructor, so this one runs
        /// only when at least one flag is passed.
        /// </summary>
        public CommonToolBarPage(bool canHomeCommandEnabled = true, bool canLogoutButtonVisible = true)
        {
            this.canHomeCommandEnabled = canHomeCommandEnabled;
            this.canLogoutButtonVisible = canLogoutButtonVisible;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Subscribing here and unsubscribing in OnDisappearing means only pages currently on
            // screen react to the message. Senders must publish with Application as the sender
            // type, or this handler is not matched.
            MessagingCenter.Subscribe<Xamarin.Forms.Application>(this, "HomeIconClicked", OnHomeIconClicked);
        }

        /// <summary>
        /// Items appear in the order they are added. Primary items go on the bar itself, while
        /// Home, Help and Logout are Secondary and go to the overflow menu. Help is always added.
        /// </summary>
        private void Init(bool addMyActivities, bool canAddSyncButton)
        {
            if (addMyActivities)
            {
                this.ToolbarItems.Add(new ToolbarItem()
                {                    
                    Text = "Time Tracking",
                    IconImageSource = "clock.png",
                    Priority = 1,
                    Order = ToolbarItemOrder.Primary,
                    Command = Commands.CommonToolbarCommands.Instance.TimeTrackingCommand
                });
                this.ToolbarItems.Add(new ToolbarItem()
                {
                    Text = "My Activities",
                    IconImageSource = "myactivities.png",
                    Priority = 1,
                    Order = ToolbarItemOrder.Primary,
                    Command = Commands.CommonToolbarCommands.Instance.MyActivitiesCommand
                });
            }
            if (canAddSyncButton)
            {
                var syncButton = new ToolbarItem()
                {
                    Text = "Sync",
                    IconImageSource = "syncicon.png",
                    Priority = 1,
                    Order = ToolbarItemOrder.Primary,
                    Command = Commands.CommonToolbarCommands.Instance.SyncCommand
                };
                // The parameter is bound rather than copied, so the command receives whatever
                // BindingContext the page holds when Sync is tapped.
                syncButton.SetBinding(ToolbarItem.CommandParameterProperty, new Binding("BindingContext", source: this));
                this.ToolbarItems.Add(syncButton);
            }
            if (canHomeCommandEnabled)
            {
                var homeButton = new ToolbarItem()
                {
                    Text = "Home",
                    Priority = 0,
                    Order = ToolbarItemOrder.Secondary,
                    Command = Commands.CommonToolbarCommands.Instance.HomeCommand
                };
                homeButton.SetBinding(ToolbarItem.CommandParameterProperty, new Binding("BindingContext", source: this));
                this.ToolbarItems.Add(homeButton);
            }
            this.ToolbarItems.Add(new ToolbarItem()
            {
                Text = "Help",
                Priority = 0,
                Order = ToolbarItemOrder.Secondary,
                Command = Commands.CommonToolbarCommands.Instance.HelpCommand
            });
            if (canLogoutButtonVisible)
            {
                this.ToolbarItems.Add(new ToolbarItem()
                {
                    Text = "Logout",
                    Priority = 0,
                    Order = ToolbarItemOrder.Secondary,
                    Command = Commands.CommonToolbarCommands.Instance.LogoutCommand
                });
            }
        }

        private void OnHomeIconClicked(Xamarin.Forms.Application sender)
        {
            // When Home is disabled, the message is ignored, matching the missing Home item.
            if (canHomeCommandEnabled)
            {
                ExecuteHomeCommand(BindingContext);
            }
        }

        private static void ExecuteHomeCommand(object parameter)
        {
            Commands.CommonToolbarCommands.Instance.HomeCommand.Execute(parameter);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            MessagingCenter.Unsubscribe<Xamarin.Forms.Application>(this, "HomeIconClicked");
        }

        /// <summary>
        /// This is a plain method, not an IDisposable implementation, so callers must invoke it
        /// explicitly. It disposes the BindingContext only if it derives from one of the two base
        /// types.
        /// </summary>
        public void Dispose()
        {
            if (this.BindingContext is ViewModelBase viewModelBase)
            {
                viewModelBase.Dispose();
            }
            if (this.BindingContext is BindingModelBase bindingModelBase)
            {
                bindingModelBase.Dispose();
            }
        }

        protected void AddToolBar(Grid contentGrid, bool addMyActivities = false, bool canAddSyncButton = true)
        {
            // Outside UWP, contentGrid is ignored and the method returns early, so the navigation
            // bar stays visible to show the native items.
            if (Device.RuntimePlatform != Device.UWP)
            {
                Init(addMyActivities, canAddSyncButton);
                return;
            }
            if (!navigationBarAdded && Device.RuntimePlatform == Device.UWP && contentGrid != null)
            {
                // This places contentGrid in row 0 of its parent grid. The toolbar view is added
                // as a child of contentGrid, and its buttons get the same live BindingContext
                // parameter as the native items.
                Grid.SetRow(contentGrid, 0);
                ToolBarView toolbarView = new ToolBarView(addMyActivities, canAddSyncButton, canHomeCommandEnabled, canLogoutButtonVisible);
                toolbarView.SetCommandParameterForHomeButton(new Binding("BindingContext", source: this));
                toolbarView.SetCommandParameterForSyncButton(new Binding("BindingContext", source: this));
                toolbarView.SetCommandParameterForTimeTrackingButton(new Binding("BindingContext", source: this));
                contentGrid.Children.Add(toolbarView);
            }
            // On UWP the navigation bar is hidden even when contentGrid is null, in which case no
            // toolbar view is added.
            NavigationPage.SetHasNavigationBar(this, false);
        }
    }
}
