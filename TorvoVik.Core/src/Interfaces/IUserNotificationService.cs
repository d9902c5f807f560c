/*
 * Tells the user of a sensor detection, or of a sensor going online or offline.
 */
using System;

namespace TorvoVik.Core.Interfaces
{
    public interface IUserNotificationService
    {
        void NotifyOnDetection(string sensorId, string detection, DateTimeOffset timestamp);
        void NotifyOnPowerChange(string sensorId, bool isOnline);
    }
}
