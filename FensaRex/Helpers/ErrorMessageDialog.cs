namespace FensaRex.Helpers
{
    using System;
    using System.Threading.Tasks;
    using Xamarin.Forms;

    /// <summary>
    /// Static class to display error messages
    /// </summary>
    public static class ErrorMessageDialog
    {
        #region PUBLIC METHODS
        /// <summary>
        /// Shows an error
        /// </summary>
        /// <param name="ex">The exception to show</param>
        /// <returns>A value indicating whether or not we could handle the exception.</returns>
        public static bool ShowError(Exception ex)
        {
            var tcs = new TaskCompletionSource<bool>();

            // A null exception shows nothing and returns false.
            if (ex != null)
            {
                // Check if we're on the UI thread
                if (ThreadHelper.IsOnMainThread)
                {
                    EvaluateAndDisplayError(ex);
                    tcs.SetResult(true);
                }
                else
                {
                    // Off the UI thread the work is queued to the main thread; the result is then
                    // read while that work may still be pending.
                    Device.BeginInvokeOnMainThread(
                        () =>
                        {
                            EvaluateAndDisplayError(ex);
                            tcs.SetResult(true);
                        });
                }
            }
            else
            {
                tcs.SetResult(false);
            }

            // Result blocks the caller until SetResult runs, so the queued path holds this thread
            // until the main thread runs the alert code.
            return tcs.Task.Result;
        }

        /// <summary>
        /// Shows a message
        /// </summary>
        /// <param name="message">Message to show</param>
        /// <param name="ex">Optional exception.</param>
        /// <returns>A value indicating whether or not we could handle the message and exception.</returns>
        public static bool ShowMessage(string message, Exception ex = null)
        {
            // The optional exception is passed to ShowAlert, which does not use it.
            var tcs = new TaskCompletionSource<bool>();

            // Check if we're on the UI thread
            if (ThreadHelper.IsOnMainThread)
            {
                ShowAlert(message, ex);
                tcs.SetResult(true);
            }
            else
            {
                // As in ShowError, the main thread must run this delegate before Result at the end
                // returns.
                Device.BeginInvokeOnMainThread(
                    () =>
                    {
                        ShowAlert(message, ex);
                        tcs.SetResult(true);
                    });
            }

            return tcs.Task.Result;
        }

        /// <summary>
        /// Shows an error
        /// </summary>
        /// <param name="message">Error to show</param>
        /// <returns>A value indicating whether or not we could handle the error.</returns>
        public static bool ShowError(string message)
        {
            var tcs = new TaskCompletionSource<bool>();

            // Check if we're on the UI thread
            if (ThreadHelper.IsOnMainThread)
            {
                DisplayError(message);
                tcs.SetResult(true);
            }
            else
            {
                Device.BeginInvokeOnMainThread(
                    () =>
                    {
                        DisplayError(message);
                        tcs.SetResult(true);
                    });
            }

            return tcs.Task.Result;
        }
        #endregion

        #region PRIVATE METHODS
        /// <summary>
        /// Evaluates the error.
        /// </summary>
        /// <param name="ex">Exception object</param>
        static void EvaluateAndDisplayError(Exception ex)
        {
            // Only a refused connection gets a user-facing "No Network" alert; every other
            // exception is logged with no alert.
            if (ex.ToString().Contains("Connection refused"))
            {
                ShowMessage("No Network");
            }

            Logger.AddRecordToLog(ex.ToString());
            // Fire-and-forget: the busy indicator task is not awaited, so hiding may finish after
            // this method returns.
            App.HideBusyIndicator().ConfigureAwait(false);
        }

        /// <summary>
        /// Shows the alert.
        /// </summary>
        /// <param name="message">Message string</param>
        /// <param name="ex">Optional exception.</param>
        static void ShowAlert(string message, Exception ex = null)
        {
            App.HideBusyIndicator().ConfigureAwait(false);

            // The alert is not awaited, so the log record is written before the user dismisses it.
            App.ShowAlert("Information", message).ConfigureAwait(false);

            Logger.AddRecordToLog(message);
        }

        /// <summary>
        /// Displays the error.
        /// </summary>
        /// <param name="message">The message to display.</param>
        static void DisplayError(string message)
        {
            App.HideBusyIndicator().ConfigureAwait(false);

            App.ShowAlert("Error", message).ConfigureAwait(false);

            Logger.AddRecordToLog(message);
        }
        #endregion
    }
}
