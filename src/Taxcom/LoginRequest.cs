/*
 * Serialized as the sign-in body carrying the login and password fields.
 */
using Newtonsoft.Json;

namespace Correction.Taxcom
{
    public class LoginRequest
    {
        [JsonProperty("login")]
        public string Login { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }
    }
}
