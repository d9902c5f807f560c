/*
 * An immutable alert event for one sensor, with value equality over all four of its members. Two
 * instances with the same sensor id, alert text, persistence flag and timestamp compare equal and
 * hash alike, so they can be used as dictionary keys or deduplicated in sets.
 */
using System;
using System.Reactive.Linq;
using Newtonsoft.Json;

namespace TorvoVik.Core.Models
{
    public sealed class SensorAlert : IEquatable<SensorAlert>
    {
        #region Sensor Main Data

        public string SensorId { get; }

        public string Alert { get; }

        public bool IsPersistent { get; }

        public DateTimeOffset Timestamp { get; }

        /// <summary>
        /// Strings are compared ordinally and null-safely, and DateTimeOffset equality compares the
        /// UTC instant, so the same moment written with different offsets still counts as equal.
        /// </summary>
        public bool Equals(SensorAlert other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return string.Equals(SensorId, other.SensorId) && string.Equals(Alert, other.Alert)
                && IsPersistent == other.IsPersistent && Timestamp.Equals(other.Timestamp);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }            

            // Objects of any other type are unequal, and a SensorAlert is passed on to the typed
            // overload.
            return obj is SensorAlert && Equals((SensorAlert)obj);
        }

        public override int GetHashCode()
        {
            // Combines the same four members that Equals compares, multiplying by 397 before each
            // XOR, with a null string contributing 0; arithmetic overflow wraps silently in the
            // default unchecked context.
            return ((((SensorId != null ? SensorId.GetHashCode() : 0)*397) ^ (Alert != null ? Alert.GetHashCode() : 0))*397 ^ IsPersistent.GetHashCode())*397 ^ Timestamp.GetHashCode();
        }

        #endregion

        #region Constructors

        public SensorAlert(string id, string alert, bool persistent, DateTimeOffset timestamp)
        {
            SensorId = id;
            Alert = alert;
            IsPersistent = persistent;
            Timestamp = timestamp;
        }

        #endregion
    }
}
