/*
 * An MvvmCross messenger message carrying one sensor's update data, read-only once built, plus its
 * sender.
 */
using TorvoVik.Core.Server;
using MvvmCross.Plugins.Messenger;

namespace TorvoVik.Core.Services.Messages
{
    public sealed class SensorUpdateMessage : MvxMessage
    {
        public SensorUpdateMessage(object sender, SensorData sensorData)
            : base(sender)
        {
            SensorData = sensorData;
        }

        public SensorData SensorData { get; }
    }
}
