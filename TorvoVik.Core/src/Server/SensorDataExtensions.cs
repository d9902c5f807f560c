/*
 * Maps SensorData from the server onto Sensor models, either by building a new Sensor or by
 * overwriting the matching fields of an existing one.
 */
using System;
using TorvoVik.Core.Models;

namespace TorvoVik.Core.Server
{
    public static class SensorDataExtensions
    {
        public static Sensor ToSensor(this SensorData data)
        {
            // Alert state, last alert time and IsInPersistence are not in this mapping, so they
            // keep the Sensor defaults.
            return new Sensor(data.Id, data.Latitude, data.Longitude)
                {
                    Battery = data.Battery,
                    IsOnline = data.IsOnline,
                    LastTransmissionSnr = data.Snr,
                    LastTransmissionErrorCount = data.ErrorCount,
                };
        }

        /// <summary>
        /// Mutates the given sensor in place and returns that same instance; the alert fields are
        /// left as they were.
        /// </summary>
        public static Sensor UpdateSensorWithData(this SensorData data, Sensor sensor)
        {
            // Ids are compared with ordinal string equality, so data for a different sensor is
            // rejected before any field changes.
            if (data.Id != sensor.Id)
            {
                throw new ArgumentException("Ids do not match");
            }

            sensor.Latitude = data.Latitude;
            sensor.Longitude = data.Longitude;
            sensor.Battery = data.Battery;
            sensor.IsOnline = data.IsOnline;
            sensor.LastTransmissionSnr = data.Snr;
            sensor.LastTransmissionErrorCount = data.ErrorCount;
            return sensor;
        }
    }
}
