/*
 * A JSON-serializable snapshot of a sensor's id and position, using camelCase property names in
 * the serialized output.
 */
using Newtonsoft.Json;

namespace TorvoVik.Core.Server
{
    public sealed class SensorDescriptor
    {
        public SensorDescriptor(TorvoVik.Core.Models.Sensor sensor)
        {
            SensorId = sensor.Id;
            Latitude = sensor.Latitude;
            Longitude = sensor.Longitude;
        }

        [JsonProperty(PropertyName = "sensorId")]
        public string SensorId { get; }

        [JsonProperty(PropertyName = "latitude")]
        public double Latitude { get; set; }

        [JsonProperty(PropertyName = "longitude")]
        public double Longitude { get; set; }
    }
}
