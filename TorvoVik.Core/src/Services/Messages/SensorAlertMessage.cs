/*
 * An MvvmCross messenger message carrying one sensor alert, read-only once built, plus its sender.
 */
using TorvoVik.Core.Models;
using MvvmCross.Plugins.Messenger;


namespace TorvoVik.Core.Services.Messages
{
    public sealed class SensorAlertMessage : MvxMessage
    {
        public SensorAlertMessage(object sender, SensorAlert alert)
            : base(sender)
        {
            Alert = alert;
        }

        public SensorAlert Alert { get; }
    }
}
