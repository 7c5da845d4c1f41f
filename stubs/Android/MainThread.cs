// Stand-in for Android's main (UI) thread and its message queue (Looper/Handler): one dedicated
// thread runs posted work items in order; its SynchronizationContext posts to the same queue, so
// an await begun on the main thread resumes there, as on Android. Stand-in only: the host creates
// it (Start), runs the activity on it and asks it whether it is idle.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Android.OS
{
    public sealed class MainThread
    {
        private readonly object gate = new object();
        private readonly Queue<Action> queue = new Queue<Action>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Thread thread;
        private bool stopped;
        private bool running;
        private long lastActivity;

        private MainThread()
        {
            thread = new Thread(Loop) { Name = "main", IsBackground = true };
        }

        /// <summary>The main thread of the running app (the last one started).</summary>
        public static MainThread Current { get; private set; }

        /// <summary>Runs on the main thread after each work item (the host's renderer stand-in).</summary>
        public Action AfterEachItem { get; set; }

        public int ManagedThreadId => thread.ManagedThreadId;

        public bool IsCurrentThread => Thread.CurrentThread == thread;

        public bool IsStopped
        {
            get { lock (gate) { return stopped; } }
        }

        public static MainThread Start()
        {
            var mainThread = new MainThread();
            Current = mainThread;
            mainThread.thread.Start();
            return mainThread;
        }

        /// <summary>Queues the action (never runs it inline); ignored once stopped.</summary>
        public void Post(Action action)
        {
            lock (gate)
            {
                if (stopped)
                {
                    return;
                }
                queue.Enqueue(action);
                lastActivity = clock.ElapsedMilliseconds;
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>Runs the function on the main thread and waits for its result (inline when
        /// called on the main thread). Returns false when it did not finish within the timeout.</summary>
        public bool TryInvoke<T>(Func<T> func, TimeSpan timeout, out T result)
        {
            if (IsCurrentThread)
            {
                result = func();
                return true;
            }
            T value = default(T);
            Exception error = null;
            using (var done = new ManualResetEventSlim(false))
            {
                Post(() =>
                {
                    try
                    {
                        value = func();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                if (!done.Wait(timeout))
                {
                    result = default(T);
                    return false;
                }
            }
            if (error != null)
            {
                throw new InvalidOperationException("Failed on the main thread: " + error.Message, error);
            }
            result = value;
            return true;
        }

        public T Invoke<T>(Func<T> func)
        {
            TryInvoke(func, Timeout.InfiniteTimeSpan, out T result);
            return result;
        }

        public void Invoke(Action action)
        {
            Invoke<object>(() =>
            {
                action();
                return null;
            });
        }

        /// <summary>True when nothing is queued or running and nothing was for the given time.</summary>
        public bool IsQuietFor(TimeSpan quiet)
        {
            lock (gate)
            {
                return queue.Count == 0 && !running && clock.ElapsedMilliseconds - lastActivity >= quiet.TotalMilliseconds;
            }
        }

        /// <summary>Ends the loop; queued items are dropped. Waits for the thread unless called on it.</summary>
        public void Stop()
        {
            lock (gate)
            {
                stopped = true;
                queue.Clear();
                Monitor.PulseAll(gate);
            }
            if (!IsCurrentThread)
            {
                thread.Join(TimeSpan.FromSeconds(10));
            }
        }

        private void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new MainThreadSynchronizationContext(this));
            while (true)
            {
                Action action;
                lock (gate)
                {
                    while (queue.Count == 0 && !stopped)
                    {
                        Monitor.Wait(gate);
                    }
                    if (stopped)
                    {
                        return;
                    }
                    action = queue.Dequeue();
                    running = true;
                }
                Run(action);
                Run(AfterEachItem);
                lock (gate)
                {
                    running = false;
                    lastActivity = clock.ElapsedMilliseconds;
                }
            }
        }

        private static void Run(Action action)
        {
            if (action == null)
            {
                return;
            }
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // On a phone an exception escaping to the main loop ends the app; here it is
                // reported on the screen and the app goes on.
                Console.Out.WriteLine("!! UNHANDLED EXCEPTION " + ex);
            }
        }

        private sealed class MainThreadSynchronizationContext : SynchronizationContext
        {
            private readonly MainThread owner;

            public MainThreadSynchronizationContext(MainThread owner)
            {
                this.owner = owner;
            }

            public override void Post(SendOrPostCallback d, object state) => owner.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => owner.Invoke(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
