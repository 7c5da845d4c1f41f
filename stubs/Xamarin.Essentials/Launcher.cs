// Stand-in for Xamarin.Essentials Launcher: there is no other app to open a uri with, so the
// request is written to the console as "!! OPEN <uri>" (the text screen's device line) and
// reported as handled.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        public static Task<bool> OpenAsync(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri))
            {
                throw new ArgumentNullException(nameof(uri));
            }
            return OpenAsync(new Uri(uri));
        }

        public static Task<bool> OpenAsync(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException(nameof(uri));
            }
            Console.Out.WriteLine("!! OPEN " + uri.AbsoluteUri);
            Console.Out.Flush();
            return Task.FromResult(true);
        }
    }
}
