/*
 * Names the JSON field "registrationToken" that carries a registration token when serialized.
 */
using Newtonsoft.Json;

namespace TorvoVik.Core.Server
{
    public class GcmRegistration
    {
        public GcmRegistration(string token) => RegistrationToken = token;

        [JsonProperty("registrationToken")]
        public string RegistrationToken { get; set; }
    }
}
