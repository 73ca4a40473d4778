/*
 * Implements IMobileDevice with almost no behaviour: it wraps the given base info in a DeviceInfo
 * and otherwise reports a disconnected device with no capabilities. Every manager property returns
 * null, and every bool operation returns false. Connect, DisConnect, EnterRestoreMode and
 * LeaveRestoreMode still raise their events, so listeners see the usual sequence even though the
 * call reports failure. Event subscription is lock-free: each accessor retries a compare-and-swap
 * until its delegate field is replaced without interference.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Security.Permissions;
using System.Threading;
using ZALRELIN.Common;
using ZALRELIN.Device;
using ZALRELIN.DeviceManagement;

namespace ZALRELIN.DeviceManagement
{
    public class UnknownDevice : IMobileDevice
    {

        /// <summary>
        /// Built once in the constructor and returned by DeviceInfo; together with the event fields
        /// it is the only state.
        /// </summary>
        private DeviceInfo _info;

        public UnknownDevice(DeviceBaseInfo info)
        {
            _info = new DeviceInfo(info);
        }

        /// <summary>
        /// Empty, so subscribed handlers stay attached after Dispose.
        /// </summary>
        public void Dispose()
        {
        }

        #region device reboot event property var
        /// <summary>
        /// Backing delegates for the custom event accessors, where null means no subscriber.
        /// Raisers copy a field to a local first, so a concurrent unsubscribe cannot null it
        /// between the check and the call.
        /// </summary>
        private EventHandler BeginRebootEvent;
        private EventHandler EndRebootEvent;
        private EventHandler BeginConnectedEvent;
        private EventHandler EndConnectedEvent;
        private EventHandler ConnectedEvent;
        private EventHandler DisConnectedEvent;
        private EventHandler EnteredRestoreModeEvent;
        private EventHandler LeavedRestoreModeEvent;

        private ConnectionStepChangedEventHandler ConnectStepChangedEvent;
        #endregion

        /// <summary>
        /// Lock-free add and remove: read the current delegate, build the new one, and publish it
        /// only if the field still holds what was read; otherwise retry with the value
        /// CompareExchange returned. Two threads subscribing at once both end up in the list, and
        /// neither overwrites the other.
        /// </summary>
        public event EventHandler BeginReboot
        {
            add
            {
                EventHandler handler;
                EventHandler tmp = this.BeginRebootEvent;
                do
                {
                    handler = tmp;
                    // Delegate.Combine with a null handler returns value itself, so the first
                    // subscriber becomes the whole list.
                    EventHandler updated = (EventHandler)Delegate.Combine(handler, value);
                    tmp = Interlocked.CompareExchange(ref this.BeginRebootEvent, updated, handler);
                }
                while (tmp != handler);
            }
            remove
            {
                EventHandler handler;
                EventHandler tmp = this.BeginRebootEvent;
                do
                {
                    handler = tmp;
                    // Delegate.Remove drops the last occurrence of value. Removing a handler that
                    // is not subscribed leaves the list unchanged, and removing the only one
                    // yields null.
                    EventHandler updated = (EventHandler)Delegate.Remove(handler, value);
                    tmp = Interlocked.CompareExchange(ref this.BeginRebootEvent, updated, handler);
                }
                while (tmp != handler);
            }
        }
        /// <summary>
        /// Same compare-and-swap loop as BeginReboot, applied to EndRebootEvent.
        /// </summary>
        public event EventHandler EndReboot
        {
            add
            {
                EventHandler handler;
                EventHandler tmp = EndRebootEvent;
                do
                {
                    handler = tmp;
                    EventHandler updated = (EventHandler)Delegate.Combine(handler, value);
                    tmp = Interlocked.CompareExchange(ref EndRebootEvent, updated, handler);
                }
                while (tmp != handler);
            }
            remove
            {
                EventHandler handler;
                EventHandler tmp = EndRebootEvent;
                do
                {
                    handler = tmp;
                    EventHandler updated = (EventHandler)Delegate.Remove(handler, value);
                    tmp = Interlocked.CompareExchange(ref EndRebootEvent, updated, handler);
                }
                while (tmp != handler);
            }
        }

        /// <summary>
        /// Copies the field to a local before the null check, so the delegate invoked is the one
        /// checked. Handlers run synchronously on the caller's thread.
        /// </summary>
        protected void OnBeginReboot(EventArgs e)
        {
            EventHandler handler = this.BeginRebootEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        protected void OnEndReboot(EventArgs e)
        {
            EventHandler handler = this.EndRebootEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Has the EventHandler signature, so it can be subscribed to another object's event to
        /// forward it. The incoming sender is dropped, and this instance becomes the sender.
        /// </summary>
        public void WillReboot(object sender, EventArgs e)
        {
            OnBeginReboot(e);
        }

        /// <summary>
        /// Forwards to OnEndReboot in the same way, again with this instance as sender.
        /// </summary>
        public void RebootFinished(object sender, EventArgs e)
        {
            OnEndReboot(e);
        }
        /// <summary>
        /// Raised first by Connect.
        /// </summary>
        public event EventHandler BeginConnected
        {
            add
            {
                EventHandler handler;
                EventHandler tmp = BeginConnectedEvent;
                do
                {
                    handler = tmp;
                    EventHandler updated = (EventHandler)Delegate.Combine(handler, value);
                    tmp = Interlocked.CompareExchange(ref BeginConnectedEvent, updated, handler);
                }
                while (tmp != handler);
            }
            remove
            {
                EventHandler handler;
                EventHandler tmp = BeginConnectedEvent;
                do
                {
                    handler = tmp;
                    EventHandler updated = (EventHandler)Delegate.Remove(handler, value);
                    tmp = Interlocked.CompareExchange(ref BeginConnectedEvent, updated, handler);
                }
                while (tmp != handler);
            }
        }
        public event EventHandler EndConnected
        {
            add
            {
                EventHandler handler;
                EventHandler tmp = EndConnectedEvent;
                do
                {
                    handler = tmp;
                    EventHandler updated = (EventHandler)Delegate.Combine(handler, value);
                    tmp = Interlocked.CompareExchange(ref EndConnectedEvent, updated, handler);
                }
                while (tmp != handler);
            }
            remove
            {
                EventHandler handler;
                EventHandler tmp = EndConnectedEvent;
                do
                {
                    handler = tmp;
                    EventHandler updated = (EventHandler)Delegate.Remove(handler, value);
                    tmp = Interlocked.CompareExchange(ref EndConnectedEvent, updated, handler);
                }
                while (tmp != handler);
            }
        }
        /// <summary>
        /// Raised second by Connect, between BeginConnected and EndConnected.
        /// </summary>
        public event EventHandler Connected
        {
            add
            {
                EventHandler handler;
                EventHandler tmp = ConnectedEvent;
                do
                {
                    handler = tmp;
                    EventHandler updated = (EventHandler)Delegate.Combine(handler, value);
                    tmp = Interlocked.CompareExchange(ref ConnectedEvent, updated, handler);
                }
                while (tmp != handler);
            }
            remove
            {
                EventHandler handler;
                EventHandler tmp = ConnectedEvent;
                do
                {
                    handler = tmp;
                    EventHandler updated = (EventHandler)Delegate.Remove(handler, value);
                    tmp = Interlocked.CompareExchange(ref ConnectedEvent, updated, handler);
                }
                while (tmp != handler);
            }
        }
        /// <summary>
        /// Raised by DisConnect and therefore also by Eject.
        /// </summary>
        public event EventHandler DisConnected
        {
            add
            {
                EventHandler handler;
                EventHandler tmp = DisConnectedEvent;
                do
                {
                    handler = tmp;
                    EventHandler updated = (EventHandler)Delegate.Combine(handler, value);
                    tmp = Interlocked.CompareExchange(ref DisConnectedEvent, updated, handler);
                }
                while (tmp != handler);
            }
            remove
            {
                EventHandler handler;
                EventHandler tmp = DisConnectedEvent;
                do
                {
                    handler = tmp;
                    EventHandler updated = (EventHandler)Delegate.Remove(handler, value);
                    tmp = Interlocked.CompareExchange(ref DisConnectedEvent, updated, handler);
                }
                while (tmp != handler);
            }
        }

        public event EventHandler EnteredRestoreMode
        {
            add
            {
                EventHandler handler;
                EventHandler tmp = EnteredRestoreModeEvent;
                do
                {
                    handler = tmp;
                    EventHandler updated = (EventHandler)Delegate.Combine(handler, value);
                    tmp = Interlocked.CompareExchange(ref EnteredRestoreModeEvent, updated, handler);
                }
                while (tmp != handler);
            }
            remove
            {
                EventHandler handler;
                EventHandler tmp = EnteredRestoreModeEvent;
                do
                {
                    handler = tmp;
                    EventHandler updated = (EventHandler)Delegate.Remove(handler, value);
                    tmp = Interlocked.CompareExchange(ref EnteredRestoreModeEvent, updated, handler);
                }
                while (tmp != handler);
            }
        }
        public event EventHandler LeavedRestoreMode
        {
            add
            {
                EventHandler handler;
                EventHandler tmp = LeavedRestoreModeEvent;
                do
                {
                    handler = tmp;
                    EventHandler updated = (EventHandler)Delegate.Combine(handler, value);
                    tmp = Interlocked.CompareExchange(ref LeavedRestoreModeEvent, updated, handler);
                }
                while (tmp != handler);
            }
            remove
            {
                EventHandler handler;
                EventHandler tmp = LeavedRestoreModeEvent;
                do
                {
                    handler = tmp;
                    EventHandler updated = (EventHandler)Delegate.Remove(handler, value);
                    tmp = Interlocked.CompareExchange(ref LeavedRestoreModeEvent, updated, handler);
                }
                while (tmp != handler);
            }
        }

        /// <summary>
        /// Uses ConnectionStepChangedEventHandler but otherwise runs the same loop as the
        /// EventHandler events.
        /// </summary>
        public event ConnectionStepChangedEventHandler ConnectStepChanged
        {
            add
            {
                ConnectionStepChangedEventHandler handler;
                ConnectionStepChangedEventHandler tmp = ConnectStepChangedEvent;
                do
                {
                    handler = tmp;
                    ConnectionStepChangedEventHandler updated = (ConnectionStepChangedEventHandler)Delegate.Combine(handler, value);
                    tmp = Interlocked.CompareExchange(ref ConnectStepChangedEvent, updated, handler);
                }
                while (tmp != handler);
            }
            remove
            {
                ConnectionStepChangedEventHandler handler;
                ConnectionStepChangedEventHandler tmp = ConnectStepChangedEvent;
                do
                {
                    handler = tmp;
                    ConnectionStepChangedEventHandler updated = (ConnectionStepChangedEventHandler)Delegate.Remove(handler, value);
                    tmp = Interlocked.CompareExchange(ref ConnectStepChangedEvent, updated, handler);
                }
                while (tmp != handler);
            }
        }

        /// <summary>
        /// Both accessors ignore the handler, so subscribing and unsubscribing do nothing and the
        /// event is never raised.
        /// </summary>
        public event DeviceShutdowningEventHandler Shutdowning
        {
            add
            { }
            remove
            { }
        }

        /// <summary>
        /// Reports None, so no preparation is requested before Connect.
        /// </summary>
        public DeviceConnectPrepareStatus ConnectPrepareCheck()
        {
            return DeviceConnectPrepareStatus.None;
        }

        /// <summary>
        /// Raises BeginConnected, Connected and EndConnected in that order, each only if it has a
        /// subscriber, then still returns false. A handler that throws stops the remaining events,
        /// and the exception reaches the caller.
        /// </summary>
        public bool Connect()
        {
            EventHandler handler = this.BeginConnectedEvent;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
            handler = this.ConnectedEvent;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
            handler = this.EndConnectedEvent;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
            return false;
        }

        /// <summary>
        /// Nothing to cancel, since Connect finishes synchronously.
        /// </summary>
        public void CancelConnect()
        {

        }

        /// <summary>
        /// Raises DisConnected even though Status never reports a connection, then returns false.
        /// </summary>
        public bool DisConnect()
        {
            EventHandler handler = this.DisConnectedEvent;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
            return false;
        }

        /// <summary>
        /// Behaves exactly like DisConnect, including the DisConnected event.
        /// </summary>
        public bool Eject()
        {
            return DisConnect();
        }

        /// <summary>
        /// Uses the same copy-then-invoke pattern as the other raisers.
        /// </summary>
        private void OnStepChanged(ConnectionStepChangedEventArgs e)
        {
            ConnectionStepChangedEventHandler handler = this.ConnectStepChangedEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Raises the event and returns false; IsRestoreMode stays false afterwards.
        /// </summary>
        public bool EnterRestoreMode()
        {
            EventHandler handler = this.EnteredRestoreModeEvent;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
            return false;
        }

        /// <summary>
        /// Mirrors EnterRestoreMode: raises LeavedRestoreMode and returns false.
        /// </summary>
        public bool LeaveRestoreMode()
        {
            EventHandler handler = this.LeavedRestoreModeEvent;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
            return false;
        }

        public bool Shutdown()
        {
            return false;
        }

        public bool Reboot()
        {
            return false;
        }



        public bool IsStorageExists
        {
            get { return false; }
        }

        public bool IsOnline
        {
            get { return false; }
        }

        public bool IsBlockingEvents
        {
            get
            {
                return false;
            }
            // Discards the assigned value, so reading back always gives false.
            set
            {
            }
        }
        /// <summary>
        /// Gives callers null in place of an image.
        /// </summary>
        public Bitmap GetScreenshot()
        {
            return null;
        }

        /// <summary>
        /// Fixed at Disconnected, whatever Connect or DisConnect did.
        /// </summary>
        public DeviceConnectionStatus Status
        {
            get { return DeviceConnectionStatus.Disconnected; }
        }
        public DeviceConnectionMode ConnectionMode
        {
            get { return DeviceConnectionMode.Unknow; }
        }

        /// <summary>
        /// The setter discards assignments, and the getter always returns an empty string.
        /// </summary>
        public string Address
        {
            get { return string.Empty; }
            set {}
        }

        public int Port
        {
            get { return 0; }
        }
        /// <summary>
        /// The only member that returns real data: the DeviceInfo built from the constructor's base
        /// info.
        /// </summary>
        public IDeviceInfo DeviceInfo
        {
            get { return _info; }
        }

        /// <summary>
        /// None, so any capability test on this device fails.
        /// </summary>
        public DeviceCapacitabilities Capacitabilities
        {
            get { return DeviceCapacitabilities.None; }
        }

        /// <summary>
        /// Returns null instead of an empty manager, like each manager property below, so
        /// dereferencing the result throws NullReferenceException.
        /// </summary>
        public IDaemonManager DaemonManager
        {
            get { return null; }
        }

        public IRootManager RootManager
        {
            get { return null; }
        }

        public IRootManager NewestRootManager
        {
            get { return null; }
        }

        public IDataStatistics Statistics
        {
            get { return null; }
        }

        public IStorageSpaceInfos StorageInfos
        {
            get { return null; }
        }

        /// <summary>
        /// Stays false even after EnterRestoreMode has raised its event.
        /// </summary>
        public bool IsRestoreMode
        {
            get { return false; }
        }

        public IDeviceSettings Settings
        {
            get { return null; }
        }

        public IFileManager FileManager
        {
            get { return null; }
        }

        public IAppManager AppManager
        {
            get { return null; }
        }

        public IContactManager ContactManager
        {
            get { return null; }
        }

        public ISmsManager SmsManager
        {
            get { return null; }
        }

        public ICallManager CallManager
        {
            get { return null; }
        }

        public ICalendarManager CalendarManager
        {
            get { return null; }
        }

        public IFtpManager FtpManager
        {
            get { return null; }
        }

        public IPhotoManager PhotoManager
        {
            get { return null; }
        }

        public IMusicManager MusicManager
        {
            get { return null; }
        }

        public IVideoManager VideoManager
        {
            get { return null; }
        }

        public IMediaLibManager MediaManager
        {
            get { return null; }
        }

        public IWipeManager WipeManager
        {
            get { return null; }
        }

        public IScanManager ScanManager
        {
            get { return null; }
        }

        public IPrivacyManager PrivacyManager
        {
            get { return null; }
        }

    }
}
