/*
 * Static helpers that check whether the server reports itself connected, using one web client
 * created by the static constructor, and that read the device's unique id from the platform
 * environment service.
 */
using System.Net.Http;
using FensaRex.Services;
using Xamarin.Forms;

namespace FensaRex.Helpers
{
    public static class AndroidActvityHelper
    {
        static ISCEWebClient webClient;

        static AndroidActvityHelper()
        {
            webClient = new BELRAVELWebClient();
        }
        public static bool NetworkCheckOnline()
            {
            // Waits for the request to finish; the result is true only when a response arrives
            // with a success status and its body reads as true.
            HttpResponseMessage response = webClient.GetDetails(Constants.UriPath.IsConnected).Result;
            if (response != null && response.IsSuccessStatusCode)
            {
                return response.Content.ReadAsAsync<bool>().Result;
                
            }
            return false;
            }

        public static string GetIMEINumber()
        {
            var environment = DependencyService.Get<FensaRex.Contracts.IEnvironment>();
            return environment.GetUniqueId();
        }
    }
}
