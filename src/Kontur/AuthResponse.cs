/*
 * Holds the two string values bound to the JSON keys "Sid" and "RefreshToken" of a deserialized
 * reply.
 */
using Newtonsoft.Json;

namespace Correction.Kontur
{
    public class AuthResponse
    {
        [JsonProperty("Sid")]
        public string Sid { get; set; }

        [JsonProperty("RefreshToken")]
        public string RefreshToken { get; set; }
    }
}
