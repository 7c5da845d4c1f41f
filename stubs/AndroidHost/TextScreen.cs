// The text-screen host (stand-in for the Android system and the Xamarin.Forms renderers): starts
// the activity on a fresh stand-in main thread, performs one input line at a time on it, waits
// until the app is idle and returns what was printed plus the page on top as text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Android.App;
using Android.OS;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace FensaRex.AndroidHost
{
    public sealed partial class TextScreen
    {
        private readonly Func<Activity> createActivity;
        private readonly Instrumentation instrumentation = new Instrumentation();
        private MainThread mainThread;
        private Renderer renderer;
        private Activity activity;
        private CaptureWriter capture;
        private TextWriter originalOut;

        public TextScreen(Func<Activity> createActivity)
        {
            this.createActivity = createActivity ?? throw new ArgumentNullException(nameof(createActivity));
        }

        /// <summary>The main thread counts as idle after this long without work.</summary>
        public TimeSpan QuietPeriod { get; set; } = TimeSpan.FromMilliseconds(200);

        /// <summary>The longest wait for idle (busy indicator shown or work going on).</summary>
        public TimeSpan MaximumWait { get; set; } = TimeSpan.FromSeconds(90);

        public bool IsRunning => mainThread != null;

        /// <summary>True once the app has ended (back at the root page, Quit, or quit).</summary>
        public bool Ended { get; private set; }

        /// <summary>Starts the app on a fresh main thread (environment variables already set) and
        /// returns the first screen.</summary>
        public string Start()
        {
            if (IsRunning)
            {
                throw new InvalidOperationException("The app is running; Stop it first.");
            }
            Ended = false;
            capture = new CaptureWriter();
            originalOut = Console.Out;
            Console.SetOut(capture);
            mainThread = MainThread.Start();
            renderer = new Renderer(mainThread);
            mainThread.AfterEachItem = renderer.Sync;
            mainThread.Post(() =>
            {
                renderer.Attach();
                activity = createActivity();
                instrumentation.CallActivityOnCreate(activity, null);
                instrumentation.CallActivityOnStart(activity);
                instrumentation.CallActivityOnResume(activity);
            });
            return WaitAndShow();
        }

        /// <summary>Performs one input line on the main thread, waits until idle and returns
        /// everything printed since the previous call plus the screen.</summary>
        public string Send(string line)
        {
            if (!IsRunning)
            {
                return "!! THE APP IS NOT RUNNING\n";
            }
            line = (line ?? string.Empty).Trim();
            if (line == "quit")
            {
                var printed = capture.Drain();
                Stop();
                return printed;
            }
            var answer = Regex.Match(line, @"^answer\s+(.*)$");
            if (answer.Success)
            {
                renderer.QueueAnswer(answer.Groups[1].Value);
            }
            else
            {
                mainThread.Post(() => Perform(line));
            }
            return WaitAndShow();
        }

        /// <summary>Ends the app and its main thread; Start may be called again afterwards.</summary>
        public void Stop()
        {
            if (!IsRunning)
            {
                return;
            }
            if (!Ended)
            {
                mainThread.TryInvoke(() =>
                {
                    EndActivity();
                    return true;
                }, TimeSpan.FromSeconds(10), out _);
                WaitIdle(TimeSpan.FromSeconds(10));
            }
            mainThread.Stop();
            renderer.Detach();
            while (PopupNavigation.PopupStack.Count > 0)
            {
                PopupNavigation.PopAsync(false);
            }
            typeof(MessagingCenter).GetMethod("ClearSubscribers", BindingFlags.Static | BindingFlags.NonPublic)?.Invoke(null, null);
            Xamarin.Forms.Application.ClearCurrent();
            Console.SetOut(originalOut);
            mainThread = null;
            renderer = null;
            activity = null;
        }

        private void EndActivity()
        {
            instrumentation.CallActivityOnPause(activity);
            instrumentation.CallActivityOnStop(activity);
            instrumentation.CallActivityOnDestroy(activity);
        }

        private string WaitAndShow()
        {
            if (!WaitIdle(MaximumWait))
            {
                Console.Out.WriteLine($"!! STILL BUSY AFTER {MaximumWait.TotalSeconds:0} s");
            }
            string screen = string.Empty;
            if (!Ended && activity != null && activity.IsFinishing)
            {
                mainThread.TryInvoke(() =>
                {
                    EndActivity();
                    return true;
                }, TimeSpan.FromSeconds(10), out _);
                WaitIdle(TimeSpan.FromSeconds(10));
                Ended = true;
                Console.Out.WriteLine("!! APP ENDED");
            }
            if (!Ended && !mainThread.TryInvoke(() => Screen.Capture().ToString(), TimeSpan.FromSeconds(10), out screen))
            {
                screen = "!! THE MAIN THREAD DOES NOT ANSWER\n";
            }
            return capture.Drain() + screen;
        }

        /// <summary>Waits until the main thread has been quiet for QuietPeriod, no busy indicator shows
        /// and no background work (Task.Run) has waited for a pool thread during QuietPeriod.</summary>
        private bool WaitIdle(TimeSpan maximum)
        {
            var deadline = DateTime.UtcNow + maximum;
            var lastPending = DateTime.MinValue;
            while (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(20);
                if (ThreadPool.PendingWorkItemCount > 0)
                {
                    lastPending = DateTime.UtcNow;
                }
                if (mainThread.IsQuietFor(QuietPeriod) && !IsBusy() && DateTime.UtcNow - lastPending >= QuietPeriod)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsBusy()
        {
            try
            {
                return Xamarin.Forms.Application.Current?.MainPage?.IsBusy == true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Console.Out while the app runs: everything printed, kept until drained.</summary>
        private sealed class CaptureWriter : TextWriter
        {
            private readonly StringBuilder text = new StringBuilder();

            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                lock (text)
                {
                    text.Append(value);
                }
            }

            public override void Write(string value)
            {
                lock (text)
                {
                    text.Append(value);
                }
            }

            public override void Write(char[] buffer, int index, int count)
            {
                lock (text)
                {
                    text.Append(buffer, index, count);
                }
            }

            public override void WriteLine(string value)
            {
                lock (text)
                {
                    text.Append(value).Append('\n');
                }
            }

            public override void WriteLine()
            {
                Write('\n');
            }

            public string Drain()
            {
                lock (text)
                {
                    var all = text.ToString();
                    text.Clear();
                    return all;
                }
            }
        }
    }
}
