/*
 * Forwards log records to a platform error-message service, tagged with the signed-in user and
 * zone, and uploads the collected error log to the back end. AddRecordToLog and SendErrorLogs
 * share one static service resolved through DependencyService. SendErrorLogs reads the token and
 * user name from app properties and the device id from the current user details, so it expects a
 * signed-in session.
 */
namespace FensaRex.Helpers
{
    using System;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using FensaRex.DataContext.Models;
    using FensaRex.NativeServices;
    using FensaRex.Services;
    using Xamarin.Forms;

    /// <summary>
    /// Static class to manage the behavior of app logging.
    /// </summary>
    public static class Logger
    {
        #region PUBLIC METHODS
        /// <summary>
        /// Adds a record to log.
        /// </summary>
        /// <param name="message">Message string.</param>
        public static void AddRecordToLog(string message)
        {
            // Stays empty when no user details are set, so records logged before sign-in carry no
            // session text.
            string sessionDetails = string.Empty;
            if (CommonHelper.UserDetails != null)
            {
                sessionDetails = string.Format("UserName: {0}, LoggedInZone: {1}", CommonHelper.UserDetails.UserName, CommonHelper.UserDetails.LoggedInZoneCode);
            }

            // Every caller, including ErrorMessageDialog, ends up here, so a failure in the
            // platform service surfaces at the caller.
            service.AddRecordToLog(message, sessionDetails);
        }

        /// <summary>
        /// Sends the error logs.
        /// </summary>
        /// <returns>Async Task</returns>
        public static async Task SendErrorLogs()
        {
            try
            {
                // The busy indicator shown next is hidden here only on the exception path.
                BELRAVELWebClient belravelWebClient = new BELRAVELWebClient();
                await App.ShowBusyIndicator();
                ErrorLogContext context = new ErrorLogContext();
                context.ErrorContent = service.PrepareErrorLogs();
                
                string tokenId = CommonHelper.GetStringValueFromAppProperties("TokenId");
                // Guid.Parse throws on a missing or malformed TokenId, and a null UserDetails
                // throws too; both land in the catch below.
                SearchContext searchContext = new SearchContext(CommonHelper.GetStringValueFromAppProperties("UserName"), CommonHelper.UserDetails.DeviceId, Guid.Parse(tokenId));

                JArray jsonObj = new JArray();
                // Each element is a string holding serialized JSON, not a nested object, so the
                // back end must parse the two strings separately.
                jsonObj.Add(JsonConvert.SerializeObject(context));
                jsonObj.Add(JsonConvert.SerializeObject(searchContext));

                System.Net.Http.HttpResponseMessage response = await belravelWebClient.PostDetails(Constants.UriPath.UploadMobErrorLog, jsonObj);

                if (response != null)
                {
                    // A 203 response ends the upload silently, without the success alert.
                    if (response.StatusCode == System.Net.HttpStatusCode.NonAuthoritativeInformation)
                    {
                        return;
                    }
                    if (response.IsSuccessStatusCode)
                    {
                        await App.ShowAlert(Messages.UpdatedSuccessfully);
                    }
                }
            }
            catch (Exception ex)
            {
                App.HideBusyIndicator();
                throw ex;
            }
        }
        #endregion

        /// <summary>
        /// Class for sending the error logs
        /// </summary>
        class ErrorLogContext
        {
            /// <summary>
            /// Gets or sets the error content.
            /// </summary>
            /// <value>The error content.</value>
            public string ErrorContent { get; set; }
        }

        /// <summary>
        /// Store a list of Error Messages.
        /// </summary>
        internal class Messages
        {
            /// <summary>
            /// The updated successfully message.
            /// </summary>
            public const string UpdatedSuccessfully = "Error log updated successfully.";
        }


        /// <summary>
        /// Resolved once when Logger's static fields initialize, so the platform implementation
        /// must already be registered with DependencyService by then.
        /// </summary>
        private static IErrorMessageService service = DependencyService.Get<IErrorMessageService>();
    }
}
