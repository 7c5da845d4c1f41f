/*
 * HTTP client contract: GET, raw POST, and a typed POST whose result type must derive from
 * BELRAVELWebResultBase.
 */
using FensaRex.DataContext.Models;
using System.Net.Http;
using System.Threading.Tasks;

namespace FensaRex.Services
{
    public interface ISCEWebClient
    {
        Task<HttpResponseMessage> GetDetails(string url);
        Task<T> PostDetails<T>(string url, object JData) where T : BELRAVELWebResultBase;
        Task<HttpResponseMessage> PostDetails(string url, object JData);
    }
}
