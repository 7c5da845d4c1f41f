// The text-screen host's entry point (stand-in for Android starting the app): starts
// FensaRex.Droid.MainActivity on the stand-in device, then reads input lines from stdin and
// prints what each one shows, until "quit", the end of input or the end of the app.
using System;
using FensaRex.Droid;

namespace FensaRex.AndroidHost
{
    public sealed partial class TextScreen
    {
        /// <summary>The FensaRex app: its MainActivity.</summary>
        public TextScreen() : this(() => new MainActivity())
        {
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            var stdout = Console.Out;
            var screen = new TextScreen();
            stdout.Write(screen.Start());
            stdout.Flush();
            string line;
            while (screen.IsRunning && !screen.Ended && (line = Console.ReadLine()) != null)
            {
                stdout.Write(screen.Send(line));
                stdout.Flush();
            }
            screen.Stop();
            return 0;
        }
    }
}
