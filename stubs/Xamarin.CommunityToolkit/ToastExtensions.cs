// Stand-in for the Xamarin.CommunityToolkit package: DisplayToastAsync. The device shows the
// message as a toast; here it is printed as `!! TOAST <message>` and closes after the duration.
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Extensions
{
    public static class ToastExtensions
    {
        public static Task DisplayToastAsync(this VisualElement visualElement, string message, int durationMilliseconds = 3000)
        {
            Console.WriteLine("!! TOAST " + message);
            return Task.Delay(durationMilliseconds);
        }
    }
}
