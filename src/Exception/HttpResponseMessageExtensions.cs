using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Correction.Exception
{
    /// <summary>
    /// Carries the failed response so callers can read its status code and body; the message stays
    /// the default.
    /// </summary>
    public class HttpResponseException : System.Exception
    {
        /// <summary>
        /// Gets the HTTP response message associated with this exception.
        /// </summary>
        public HttpResponseMessage Response { get; }
        public HttpResponseException(HttpResponseMessage response) => Response = response;
    }

    public static class HttpResponseMessageExtensions
    {
        /// <summary>
        /// Unlike EnsureSuccessStatusCode, the response is neither disposed nor read here, and it
        /// stays reachable through the exception.
        /// </summary>
        public static void EnsureSuccessCode(this HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpResponseException(response);
            }
        }

        /// <summary>
        /// EnsureSuccessCode, then the JSON body; an empty body or the literal "null" is an invalid
        /// result.
        /// </summary>
        public static async Task<T> ReadJsonAsync<T>(this HttpResponseMessage response)
        {
            response.EnsureSuccessCode();
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync())
                   ?? throw new InvalidOperationException("Invalid result");
        }
    }
}
