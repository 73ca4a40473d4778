/*
 * Delegates and arguments for device events; SyncCompletedEventArgs carries what DeviceInfo.Loaded
 * reports, which MobileDeviceBase.Connect sets to NewDevice or Success with the device as
 * userState.
 */
using System;

namespace ZALRELIN.Device
{
    public delegate void SyncCompletedHandler(object sender, SyncCompletedEventArgs e);

    public class SyncCompletedEventArgs : EventArgs
    {
        public SyncCompletedEventArgs(SyncResult result, object userState)
        {
            Result = result;
            UserState = userState;
        }

        public SyncResult Result { get; private set; }
        public object UserState { get; private set; }
    }

    public delegate void ConnectionStepChangedEventHandler(object sender, ConnectionStepChangedEventArgs e);

    /// <summary>
    /// Holds no data; handlers learn only that a step changed.
    /// </summary>
    public class ConnectionStepChangedEventArgs : EventArgs
    {
    }

    public delegate void DeviceShutdowningEventHandler(object sender, EventArgs e);
}
