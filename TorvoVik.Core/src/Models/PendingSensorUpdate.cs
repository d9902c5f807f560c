/*
 * Records that a sensor, identified only by its id, has an add-or-update or delete operation
 * waiting to be applied.
 */
using System.Reactive.Linq;
using Newtonsoft.Json;

namespace TorvoVik.Core.Models
{
    public sealed class PendingSensorUpdate : ModelObject
    {
        #region Sensor Main Data
        private string _id;
        public string SensorId
        {
            get { return _id; }
            set { SetProperty(ref _id, value); }
        }

        /// <summary>
        /// The enum is nested, so code outside the class refers to it as
        /// PendingSensorUpdate.Operation.
        /// </summary>
        public enum Operation
        {
            AddOrUpdate,
            Delete,
        }        

        private Operation _operation;
        public Operation PendingOperation
        {
            get { return _operation; }
            set { SetProperty(ref _operation, value); }
        }
        #endregion

        #region Constructors

        public PendingSensorUpdate(string sensorId, Operation operation)
        {
            SensorId = sensorId;
            PendingOperation = operation;
        }

        #endregion
    }
}
