// Part of the text-screen host (stand-in for the Xamarin.Forms Android renderers): enables the
// pages it shows (IsPlatformEnabled), sends Appearing/Disappearing when the page on top changes,
// and answers alerts and action sheets (MessagingCenter) with the queued answer or the default.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FensaRex.AndroidHost
{
    internal sealed class Renderer
    {
        private readonly MainThread mainThread;
        private readonly Queue<string> answers = new Queue<string>();
        private List<Page> shownChain = new List<Page>();
        private List<Page> shownPopups = new List<Page>();
        private bool syncing;

        public Renderer(MainThread mainThread)
        {
            this.mainThread = mainThread;
        }

        public void Attach()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) => OnAlert(args));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, args) => OnActionSheet(args));
        }

        public void Detach()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
        }

        public void QueueAnswer(string text)
        {
            lock (answers)
            {
                answers.Enqueue(text);
            }
        }

        /// <summary>The modal on top, else the main page.</summary>
        public static Page RootPage
        {
            get
            {
                var app = Application.Current;
                var modals = app?.NavigationProxy.ModalStack;
                return modals != null && modals.Count > 0 ? modals[modals.Count - 1] : app?.MainPage;
            }
        }

        public static Page TopPopup => PopupNavigation.PopupStack.LastOrDefault();

        /// <summary>The root page and its current pages down to the one shown.</summary>
        public static List<Page> Chain(Page root)
        {
            var chain = new List<Page>();
            for (var page = root; page != null && !chain.Contains(page); page = CurrentOf(page))
            {
                chain.Add(page);
            }
            return chain;
        }

        public static Page CurrentOf(Page page)
        {
            switch (page)
            {
                case FlyoutPage flyout: return flyout.Detail;
                case IPageContainer<Page> container: return container.CurrentPage;
                default: return null;
            }
        }

        /// <summary>After each main-thread work item: enable new pages, then Appearing/Disappearing
        /// for the pages that came to or left the top, until nothing changes.</summary>
        public void Sync()
        {
            if (syncing || Application.Current == null)
            {
                return;
            }
            syncing = true;
            try
            {
                for (int round = 0; round < 20; round++)
                {
                    var app = Application.Current;
                    var roots = new List<Page> { app.MainPage };
                    roots.AddRange(app.NavigationProxy.ModalStack);
                    roots.AddRange(PopupNavigation.PopupStack);
                    foreach (var root in roots)
                    {
                        Enable(root);
                    }

                    var chain = Chain(RootPage);
                    var popups = PopupNavigation.PopupStack.Cast<Page>().ToList();
                    if (chain.SequenceEqual(shownChain) && popups.SequenceEqual(shownPopups))
                    {
                        return;
                    }
                    var oldChain = shownChain;
                    var oldPopups = shownPopups;
                    shownChain = chain;
                    shownPopups = popups;
                    foreach (var page in oldPopups.AsEnumerable().Reverse().Where(p => !popups.Contains(p)))
                    {
                        page.SendDisappearing();
                    }
                    foreach (var page in oldChain.AsEnumerable().Reverse().Where(p => !chain.Contains(p)))
                    {
                        page.SendDisappearing();
                    }
                    foreach (var page in chain)
                    {
                        page.SendAppearing();
                    }
                    foreach (var page in popups.Where(p => !oldPopups.Contains(p)))
                    {
                        page.SendAppearing();
                    }
                }
            }
            finally
            {
                syncing = false;
            }
        }

        private static void Enable(Page page)
        {
            if (page == null)
            {
                return;
            }
            if (!page.IsPlatformEnabled)
            {
                page.IsPlatformEnabled = true;
            }
            foreach (var child in page.LogicalChildren.OfType<Page>())
            {
                Enable(child);
            }
            if (page is FlyoutPage flyout)
            {
                Enable(flyout.Flyout);
                Enable(flyout.Detail);
            }
        }

        private string TakeAnswer()
        {
            lock (answers)
            {
                return answers.Count > 0 ? answers.Dequeue() : null;
            }
        }

        /// <summary>
        /// Unlike Android, where an alert waits for the user's tap, this stub answers at once: the
        /// next queued answer if it matches a button, else Accept, else Cancel; the result is
        /// posted, so DisplayAlert completes on a later main-thread turn.
        /// </summary>
        private void OnAlert(AlertArguments args)
        {
            var buttons = new[] { args.Accept, args.Cancel }.Where(b => b != null).ToList();
            var pressed = Choose(buttons, args.Accept ?? args.Cancel);
            Console.Out.WriteLine($"!! ALERT {args.Title} | {args.Message} | {string.Join(", ", buttons)} => {pressed}");
            bool result = args.Accept != null && pressed == args.Accept;
            mainThread.Post(() => args.SetResult(result));
        }

        /// <summary>
        /// Action sheets are answered at once in the same way; with no usable queued answer the
        /// first non-null choice is pressed, else Destruction, else Cancel, so a sheet with none of
        /// these gives null.
        /// </summary>
        private void OnActionSheet(ActionSheetArguments args)
        {
            var choices = (args.Buttons ?? Enumerable.Empty<string>()).Where(b => b != null).ToList();
            var buttons = new List<string>();
            if (args.Destruction != null)
            {
                buttons.Add(args.Destruction);
            }
            buttons.AddRange(choices);
            if (args.Cancel != null)
            {
                buttons.Add(args.Cancel);
            }
            var pressed = Choose(buttons, choices.FirstOrDefault() ?? buttons.FirstOrDefault());
            Console.Out.WriteLine($"!! ALERT {args.Title} |  | {string.Join(", ", buttons)} => {pressed}");
            mainThread.Post(() => args.SetResult(pressed));
        }

        private string Choose(List<string> buttons, string byDefault)
        {
            var answer = TakeAnswer();
            if (answer == null)
            {
                return byDefault;
            }
            var match = buttons.FirstOrDefault(b => b == answer)
                ?? buttons.FirstOrDefault(b => string.Equals(b.Trim(), answer.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match == null)
            {
                Console.Out.WriteLine($"!! NO BUTTON \"{answer}\" ON THIS ALERT; pressed \"{byDefault}\"");
                return byDefault;
            }
            return match;
        }
    }
}
