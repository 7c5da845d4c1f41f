namespace FensaRex.Helpers
{
    using System;

    /// <summary>
    /// Thread helper class
    /// </summary>
    public static class ThreadHelper
    {
        /// <summary>
        /// Gets the main thread identifier.
        /// </summary>
        /// <value>The main thread identifier.</value>
        public static int MainThreadId { get; private set; }

        /// <summary>
        /// Initializes ThreadHelper with the specified main thread identifier.
        /// </summary>
        /// <param name="mainThreadId">The main thread identifier.</param>
        public static void Initialize(int mainThreadId)
        {
            // Must run on the UI thread at startup; until then MainThreadId is 0 and
            // IsOnMainThread is false for every thread.
            MainThreadId = mainThreadId;
        }

        /// <summary>
        /// Gets a value indicating whether or not the thread calling this method is the main UI thread.
        /// </summary>
        /// <value><c>true</c> if this instance is on main thread; otherwise, <c>false</c>.</value>
        public static bool IsOnMainThread
        {
            // Compares managed thread ids, which holds only while the recorded id is the main
            // thread's.
            get { return Environment.CurrentManagedThreadId == MainThreadId; }
        }
    }
}
