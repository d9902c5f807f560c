/*
 * Holds the current state of one sensor: its id, position, battery level, alert state, online
 * status and the quality figures of its last transmission. Every property except Id has a public
 * setter that goes through SetProperty. Server data creates or refreshes instances through
 * SensorDataExtensions, which copies position, battery, online status, SNR and error count, but
 * leaves alert fields and IsInPersistence alone.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Newtonsoft.Json;
using ReactiveUI;

namespace TorvoVik.Core.Models
{
    public sealed class Sensor : ModelObject
    {
        #region Sensor Main Data

        private string _id;
        /// <summary>
        /// The setter is private and only the constructor calls it, so a sensor's id cannot change
        /// after construction.
        /// </summary>
        public string Id
        {
            get { return _id; }
            private set { SetProperty(ref _id, value); }
        }

        private double _latitude;
        public double Latitude
        {
            get { return _latitude; }
            set { SetProperty(ref _latitude, value); }
        }

        private double _longitude;
        public double Longitude
        {
            get { return _longitude; }
            set { SetProperty(ref _longitude, value); }
        }

        private double _battery;
        public double Battery
        {
            get { return _battery; }
            set { SetProperty(ref _battery, value); }
        }

        /// <summary>
        /// A free-form string that starts as "Not Triggered" until something sets it.
        /// </summary>
        private string _alertState = "Not Triggered";
        public string AlertState
        {
            get { return _alertState; }
            set { SetProperty(ref _alertState, value); }
        }

        /// <summary>
        /// Stays at default(DateTimeOffset), the minimum value, until an alert time is assigned.
        /// </summary>
        private DateTimeOffset _lastAlertTime;
        public DateTimeOffset LastAlertTime
        {
            get { return _lastAlertTime; }
            set { SetProperty(ref _lastAlertTime, value); }
        }

        private bool _isOnline;
        public bool IsOnline
        {
            get { return _isOnline; }
            set { SetProperty(ref _isOnline, value); }
        }

        private bool _isInPersistence;
        public bool IsInPersistence
        {
            get { return _isInPersistence; }
            set { SetProperty(ref _isInPersistence, value); }
        }

        /// <summary>
        /// Filled from SensorData.Snr when a sensor is created or updated from server data.
        /// </summary>
        private double _lastTransmissionSnr;
        public double LastTransmissionSnr
        {
            get { return _lastTransmissionSnr; }
            set { SetProperty(ref _lastTransmissionSnr, value); }
        }

        private int _lastTransmissionErrorCount;
        public int LastTransmissionErrorCount
        {
            get { return _lastTransmissionErrorCount; }
            set { SetProperty(ref _lastTransmissionErrorCount, value); }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Only id and position are set here, so battery, online status and transmission figures
        /// keep their defaults until assigned.
        /// </summary>
        public Sensor(string id, double latitude, double longitude)
        {
            Id = id;
            Latitude = latitude;
            Longitude = longitude;
        }

        #endregion
    }
}
