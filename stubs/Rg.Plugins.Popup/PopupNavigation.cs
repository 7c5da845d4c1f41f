// Stand-in for the Rg.Plugins.Popup package: the popup stack (PopupNavigation) and the
// INavigation.PushPopupAsync extension. Push and pop run on the calling thread; the host, not
// this class, raises Appearing/Disappearing on the pages it shows.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Services
{
    public static class PopupNavigation
    {
        private static readonly object Gate = new object();
        private static readonly List<PopupPage> Stack = new List<PopupPage>();

        /// <summary>The pushed popup pages, bottom first (a snapshot).</summary>
        public static IReadOnlyList<PopupPage> PopupStack
        {
            get
            {
                lock (Gate)
                {
                    return Stack.ToArray();
                }
            }
        }

        internal static Task PushAsync(PopupPage page, bool animate = true)
        {
            if (page == null)
            {
                throw new ArgumentNullException(nameof(page));
            }

            lock (Gate)
            {
                if (Stack.Contains(page))
                {
                    throw new InvalidOperationException("The page has been pushed already. Pop or remove the page before pushing it again.");
                }
                Stack.Add(page);
            }
            // Give the page a parent so resource lookups and alerts reach the application.
            page.Parent = Application.Current;
            return Task.CompletedTask;
        }

        public static Task PopAsync(bool animate = true)
        {
            PopupPage page;
            lock (Gate)
            {
                if (Stack.Count == 0)
                {
                    throw new IndexOutOfRangeException("No Page in PopupStack");
                }
                page = Stack[Stack.Count - 1];
                Stack.RemoveAt(Stack.Count - 1);
            }
            page.Parent = null;
            return Task.CompletedTask;
        }
    }
}

namespace Rg.Plugins.Popup.Extensions
{
    public static class NavigationExtensions
    {
        public static Task PushPopupAsync(this INavigation sender, PopupPage page, bool animate = true)
        {
            return Services.PopupNavigation.PushAsync(page, animate);
        }
    }
}
