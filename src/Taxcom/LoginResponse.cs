/*
 * Reads the session token from the sign-in reply.
 */
using Newtonsoft.Json;

namespace Correction.Taxcom
{
    public class LoginResponse
    {
        [JsonProperty("sessionToken")]
        public string SessionToken { get; set; }
    }
}
