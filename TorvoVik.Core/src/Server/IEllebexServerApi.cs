/*
 * Declares the sensor server's REST calls as a Refit interface: Refit builds the HTTP client from
 * the route attributes, fills {sensorId} from the parameter of that name and serializes each
 * [Body] argument.
 */
using System.Threading.Tasks;
using Refit;

namespace TorvoVik.Core.Server
{
    /// <summary>
    /// REST API of the sensor server. The first parameter of each call is the authorization
    /// token, sent as the Authorization header.
    /// </summary>
    public interface IEllebexServerApi
    {
        /// <summary>
        /// With Task&lt;string&gt;, Refit returns the raw response body as text, not a parsed
        /// object.
        /// </summary>
        [Post("/api/sensors")]
        Task<string> CreateSensor([Header("Authorization")] string token, [Body] SensorDescriptor descriptor);

        [Post("/api/sensors/batch")]
        Task<string> CreateSensors([Header("Authorization")] string token, [Body] SensorDescriptor[] descriptors);

        /// <summary>
        /// Deletes several sensors at once by posting their ids as the body.
        /// </summary>
        [Post("/api/sensors/delete")]
        Task DeleteSensors([Header("Authorization")] string token, [Body] string[] ids);

        [Get("/api/sensors/{sensorId}")]
        Task GetSensor([Header("Authorization")] string token, string sensorId);

        [Delete("/api/sensors/{sensorId}")]
        Task DeleteSensor([Header("Authorization")] string token, string sensorId);

        /// <summary>
        /// Latitude and longitude are neither in the route nor marked as the body, so Refit sends
        /// them as query-string parameters.
        /// </summary>
        [Put("/api/sensors/{sensorId}")]
        Task UpdateSensor([Header("Authorization")] string token, string sensorId, double latitude, double longitude);

        [Post("/api/gcm")]
        Task RegisterGcmToken([Header("Authorization")] string token, [Body] GcmRegistration registration);
    }
}
