/*
 * Sends GET and POST requests with a JSON Accept header and a five-minute timeout to paths
 * relative to App.ServiceUrl. Each call checks device connectivity first, and when offline it
 * hides the busy indicator and shows an alert instead of sending. Each call creates and disposes
 * its own HttpClient. Request failures are turned into null, default or synthetic 500 results, so
 * callers get a value back instead of an exception. In both POST overloads a 203 Non-Authoritative
 * Information status means the session token is invalid, and Logout signs the user out on the UI
 * thread.
 */
using FensaRex.DataContext.Models;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;
using FensaRex.Commands;
using Plugin.Connectivity;
using FensaRex.Helpers;
using System.Text;

namespace FensaRex.Services
{
    public class BELRAVELWebClient : ISCEWebClient
    {
        #region Private Members

        /// <summary>
        /// User-facing texts, shown in alerts or placed in the body of synthetic error responses.
        /// </summary>
        internal class Message
        {
            public const string ServerResponseFailedText = "Server not responding, please retry after some time";
            public const string NoNetwork = "Kindly connect to network and try again.";
            public const string InvalidTokenMsg = "You're logged-in to another device. You'll be logged out now.";

        }
        #endregion Private Members
        /// <summary>
        /// Counted in minutes, because it is passed as the minutes argument of TimeSpan(hours,
        /// minutes, seconds).
        /// </summary>
        private const int timeOut = 5;
        #region Public Methods
        /// <summary>
        /// Used both as the Accept header and as the content type of POST bodies.
        /// </summary>
        private string mediaType = "application/json";
        /// <summary>
        /// Gets the details.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <returns></returns>
        public async Task<HttpResponseMessage> GetDetails(string url)
        {
            // When offline the caller gets null rather than a response, so callers must check for
            // null.
            if (!CheckIsNetworkConnected().Result)
            {
                await App.HideBusyIndicator();
                await App.ShowAlert(Message.NoNetwork);
                return null;
            }

            // The client is disposed when this block ends, after the response to return has been
            // chosen.
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.Timeout = new TimeSpan(0, timeOut, 0); // TimeOut is 5 minutes.
                httpClient.BaseAddress = new Uri(App.ServiceUrl);
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(mediaType));
                HttpResponseMessage response;
                try
                {
                    response = await httpClient.GetAsync(url).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Thrown errors, such as a timeout surfacing as TaskCanceledException, are
                    // shown in a dialog and become a 500 response carrying the retry text.
                    ErrorMessageDialog.ShowError(ex);
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(Message.ServerResponseFailedText) };
                }

                // Any non-2xx status is replaced, so the server's own status and body are not
                // passed on; for example, a 404 reaches the caller as a 500 with
                // ServerResponseFailedText.
                if (response == null || !response.IsSuccessStatusCode)
                {
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(Message.ServerResponseFailedText) };
                }

                return response;
            }
        }
        /// <summary>
        /// Returns default(T) when offline, when the request throws, or when the body cannot be
        /// deserialized; on 203 it returns a fresh T with InvalidTokenId set, which needs T to have
        /// a public parameterless constructor for Activator.CreateInstance.
        /// </summary>
        public async Task<T> PostDetails<T>(string url, object JData) where T : BELRAVELWebResultBase
        {
            HttpResponseMessage response;             
            T serverResult = default(T);
            
            if (!await CheckIsNetworkConnected())
            {
                await App.HideBusyIndicator();
                await App.ShowAlert(Message.NoNetwork);
                return serverResult;
            }
            
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.Timeout = new TimeSpan(0, timeOut, 0); // TimeOut is 5 minutes.
                httpClient.BaseAddress = new Uri(App.ServiceUrl);
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(mediaType));
                // The body is JData.ToString(), so JData must already render as JSON text; a plain
                // object would send its type name.
                var content = new StringContent(JData.ToString(), Encoding.UTF8, mediaType);
                
                try
                {                    
                    response = await httpClient.PostAsync(url, content).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Connectivity is checked again to tell a dropped network from a server error:
                    // the first gets the no-network alert and the second the exception dialog, and
                    // both return default(T).
                    if(!CheckIsNetworkConnected().Result)
                    {
                        await App.HideBusyIndicator();
                        await App.ShowAlert(Message.NoNetwork);
                    }
                    else
                    {
                        ErrorMessageDialog.ShowError(ex);
                    }
                    return serverResult;
                }

                // Non-success statuses become 500, but any content the server sent is kept and is
                // still deserialized below.
                if (response == null || !response.IsSuccessStatusCode)
                {
                    response.StatusCode = HttpStatusCode.InternalServerError;
                    response.Content = (response.Content != null) ? response.Content : new StringContent(Message.ServerResponseFailedText);
                }
                // 203 is a 2xx code, so it passes the check above unchanged and is read here as an
                // invalid-token signal rather than as data.
                if (response.StatusCode == HttpStatusCode.NonAuthoritativeInformation)
                {
                    await Logout();
                    var result = Activator.CreateInstance<T>();
                    result.InvalidTokenId = true;
                    return result;
                }
                // Reached for every response that is not 203, including ones rewritten to 500
                // above.
                App.UpdateServerTokenExpiryTime();
                try
                {
                    // A body that cannot be read as T is reported through the error dialog, and
                    // serverResult stays default(T).
                    serverResult = response.Content.ReadAsAsync<T>().Result;
                }
                catch (Exception ex)
                {
                    ErrorMessageDialog.ShowError(ex);
                }
                return serverResult;
            }
        }
        /// <summary>
        /// Posts the details.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="JData">The j data.</param>
        /// <returns></returns>
        public async Task<HttpResponseMessage> PostDetails(string url, object JData)
        {
            // A null return from this overload means the device was offline, either before the
            // call or when it failed.
            if (!await CheckIsNetworkConnected())
            {
                await App.HideBusyIndicator();
                await App.ShowAlert(Message.NoNetwork);
                return null;
            }

            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.Timeout = new TimeSpan(0, timeOut, 0); // TimeOut is 5 minutes.
                httpClient.BaseAddress = new Uri(App.ServiceUrl);
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(mediaType));
                try
                {
                    // The body is built inside the try, so a null JData throws here and ends in
                    // the catch below.
                    var content = new StringContent(JData.ToString(), Encoding.UTF8, mediaType);
                    
                    var result = await httpClient.PostAsync(url, content).ConfigureAwait(false);

                    if (result != null)
                    {                        
                        // Unlike the typed overload, statuses are not rewritten: a 203 triggers
                        // Logout but is still returned, and error statuses reach the caller as
                        // sent.
                        if (result.StatusCode == HttpStatusCode.NonAuthoritativeInformation)
                        {
                            await Logout();                            
                        }
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    // Offline at failure time yields null, and any other exception yields a 500
                    // with the retry text.
                    if (!CheckIsNetworkConnected().Result)
                    {
                        await App.HideBusyIndicator();
                        await App.ShowAlert(Message.NoNetwork);
                        return null;
                    }
                    ErrorMessageDialog.ShowError(ex);

                    return new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(Message.ServerResponseFailedText) };

                }
                // Reached only if PostAsync gives no response object; the caller then gets a 403
                // with no content.
                return new HttpResponseMessage(HttpStatusCode.Forbidden);
            }
        }

        /// <summary>
        /// Reads the connectivity plugin's IsConnected flag inside a thread-pool task.
        /// </summary>
        public async Task<bool> CheckIsNetworkConnected()
        {
            return await Task.Run(() =>
            {
                return CrossConnectivity.Current.IsConnected;
            });
            
        }

        /// <summary>
        /// The alert is awaited before logging out, so the user sees the message first.
        /// </summary>
        private async Task Logout()
        {
            await App.HideBusyIndicator();
            await App.ShowAlert(Message.InvalidTokenMsg);
            // LogoutCommand and the modal pop must run on the UI thread; off it they are queued
            // with BeginInvokeOnMainThread, and this method returns before they run.
            if (ThreadHelper.IsOnMainThread)
            {                
                new LogoutCommand().Execute(null);
                await Application.Current.MainPage.Navigation.PopModalAsync();    
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    new LogoutCommand().Execute(null);
                    Application.Current.MainPage.Navigation.PopModalAsync();
                });
            }           
        }       
        #endregion
    }
}
