/*
 * Exposes the static DeviceManager through the instance interfaces IDeviceManager and
 * IDeviceManagerEvents as an object that can be used across AppDomain boundaries by reference.
 * Every property and event forwards to DeviceManager, so all instances read and change the same
 * device list, current device and handler lists. Event add and remove accessors pass handlers
 * through, and some reach ConnectionHub through DeviceManager's own forwarding events.
 */
using System;

namespace ZALRELIN.Device.Management
{
    public class DeviceManagerService : MarshalByRefObject, IDeviceManager, IDeviceManagerEvents
    {
        /// <summary>
        /// Returning null gives the object an unlimited remoting lease, so a remote proxy to it
        /// does not expire.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #region IDeviceManager Members

        public IDeviceCollect Devices
        {
            // Returns the shared DeviceList typed as IDeviceCollect.
            get { return Management.DeviceManager.Devices; }
        }

        public IMobileDevice CurrentDevice
        {
            get
            {
                return Management.DeviceManager.CurrentDevice;
            }
            set
            {
                // Setting null clears the hub's current connection.
                Management.DeviceManager.CurrentDevice = value;
            }
        }
        #endregion

        #region IDeviceManagerEvents Members

        public event EventHandler CurrentDeviceChanged
        {
            add
            {
                // Through DeviceManager this lands on the hub's CurrentConnectionChanged event.
                Management.DeviceManager.CurrentDeviceChanged += value;
            }
            remove
            {
                Management.DeviceManager.CurrentDeviceChanged -= value;
            }
        }
        #endregion

        #region IDeviceManagerNotify Members

        public event DeviceListChangedEventHandler DeviceInserted
        {
            add
            {
                // Because the handlers are stored on DeviceManager's static events, a handler
                // added through one instance can be removed through another.
                Management.DeviceManager.DeviceInserted += value;
            }
            remove
            {
                Management.DeviceManager.DeviceInserted -= value;
            }
        }

        public event DeviceListChangedEventHandler DeviceRemoved
        {
            add
            {
                Management.DeviceManager.DeviceRemoved += value;
            }
            remove
            {
                Management.DeviceManager.DeviceRemoved -= value;
            }
        }

        public event UnsupportDeviceEventHandler UnsupportDeviceInserted
        {
            add
            {
                // Forwarded twice, through DeviceManager to the hub's UnsupportDeviceInserted
                // event.
                Management.DeviceManager.UnsupportDeviceInserted += value;
            }
            remove
            {
                Management.DeviceManager.UnsupportDeviceInserted -= value;
            }
        }

        public event UnsupportDeviceEventHandler UnsupportDeviceRemoved
        {
            add
            {
                Management.DeviceManager.UnsupportDeviceRemoved += value;
            }
            remove
            {
                Management.DeviceManager.UnsupportDeviceRemoved -= value;
            }
        }
        #endregion

        #region of IDeviceManager Members


        public event DeviceListChangingEventHandler DeviceDisposing
        {
            add
            {
                // Handlers receive the hub's CancelEventArgs, so setting Cancel in them reaches
                // the hub.
                Management.DeviceManager.DeviceDisposing += value;
            }
            remove
            {
                Management.DeviceManager.DeviceDisposing -= value;
            }
        }

        public event DeviceListChangedEventHandler DeviceDisposed
        {
            add
            {
                // Handlers receive a device that DeviceManager has already disposed.
                Management.DeviceManager.DeviceDisposed += value;
            }
            remove
            {
                Management.DeviceManager.DeviceDisposed -= value;
            }
        }

        #endregion

    }
}
