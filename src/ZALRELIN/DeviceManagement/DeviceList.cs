/*
 * Keeps the connected mobile devices in an untyped ArrayList and looks them up or removes them by
 * device id, IMEI or equal device info, with every string compared ignoring case. Find first looks
 * for an exact id and then falls back to a device node match, rewriting that node's id so later id
 * lookups and IMEI matching see the new id. Removals by device or by index record the VID, PID and
 * serial number of a removed device whose info is unknown in the internal lastremoved fields. The
 * IList indexer setter throws, so entries change only through add, insert, remove or clear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ZALRELIN.Device;

namespace ZALRELIN.DeviceManagement
{
    public class DeviceList : IList
    {
        private ArrayList list;

        /// <summary>
        /// These hold the node VID, PID and serial number of the last removed device whose info was
        /// unknown and had a device node; any other removal, and Clear, leaves them unchanged.
        /// </summary>
        internal int lastremovedvid;
        internal int lastremovedpid;
        internal string lastremovedpsn; 

        public DeviceList()
        {
            this.list = new ArrayList();
        }

        /// <summary>
        /// Returns an entry whose id equals deviceId, else the first entry whose node
        /// IsSame(deviceId), else null; the pid is read as hex, so a pid text of "1A" gives 26.
        /// </summary>
        public IMobileDevice Find(string deviceId)
        {
            // 根据vid、pid、serial number查找
            int pid = 0;
            // A parse failure leaves pid at 0; the result is not checked, so a malformed id passes
            // pid 0 to ChangeId.
            Int32.TryParse(DeviceHelper.GetPid(deviceId), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out pid);

            foreach (IMobileDevice device in this)
            {
                IDeviceNodeInfo di = device.DeviceInfo.DeviceNode;
                // Id equality is checked before the node match, and a node matches only while no
                // entry has the exact id, so an exact id hit never triggers ChangeId.
                if ((String.Compare(deviceId, device.DeviceInfo.Id, true) == 0)) {
                    return device;
                }

                if (null != di)
                {
                    if (di.IsSame(deviceId) && !Contains(deviceId))
                    {
                        // 根据pid、pid匹配时修改设备的ID值为新的值，如果直接根据pid查找而没有修改id的话，
                        // 当有多台设备连接时影响Find()中直接根据id值查找以及FindByIMEI中的去重判断.
                        di.ChangeId(deviceId, pid);
                        return device;
                    }
                }
            }

            return null;
        }

        public IMobileDevice[] FindByIMEI(string imei)
        {
            return FindByIMEI(imei, null);
        }

        /// <summary>
        /// Returns every matching entry, possibly several, and an empty array for a null or empty
        /// imei; entries with an empty IMEI never match, and skipDevice is skipped by reference.
        /// </summary>
        public IMobileDevice[] FindByIMEI(string imei, IMobileDevice skipDevice)
        {
            List<IMobileDevice> foundDevices = new List<IMobileDevice>();

            if (!String.IsNullOrEmpty(imei))
            {
                // Find a existing device with the same IMEI
                foreach (IMobileDevice device in this)
                {
                    if (device != skipDevice && !String.IsNullOrEmpty(device.DeviceInfo.IMEI))
                    {
                        if (string.Compare(imei, device.DeviceInfo.IMEI, true) == 0)
                        {
                            foundDevices.Add(device);
                        }
                    }
                }
            }

            return foundDevices.ToArray();
        }

        /// <summary>
        /// Removes only the first other entry whose DeviceInfo equals findDevice's, skipping
        /// findDevice itself by reference, and returns whether anything was removed.
        /// </summary>
        public bool RemoveSame(IMobileDevice findDevice)
        {
            // Remove existing device with the same device info
            for (int i = 0; i < this.Count; ++i)
            {
                IMobileDevice device = this[i];
                if (device != findDevice)
                {
                    if (device.DeviceInfo.Equals(findDevice.DeviceInfo))
                    {
                        RemoveAt(i);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Removes only the first entry whose id matches; it goes through RemoveAt, so the removal
        /// is recorded.
        /// </summary>
        public bool Remove(string deviceId)
        {
            // Remove existing device with the same id
            for (int i = 0; i < this.Count; ++i)
            {
                IMobileDevice device = this[i];
                if (String.Compare(deviceId, device.DeviceInfo.Id, true) == 0)
                {
                    RemoveAt(i);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// This has no empty check, so a null imei compares equal to an entry whose IMEI is null,
        /// because String.Compare treats two nulls as equal.
        /// </summary>
        public bool RemoveByIMEI(string imei, IMobileDevice skipDevice)
        {
            // Remove existing device with the same IMEI
            for (int i = 0; i < this.Count; ++i)
            {
                IMobileDevice device = this[i];
                if (device != skipDevice)
                {
                    if (String.Compare(imei, device.DeviceInfo.IMEI, true) == 0)
                    {
                        RemoveAt(i);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the same case-insensitive id comparison as Find and Remove(string).
        /// </summary>
        public bool Contains(string deviceId)
        {
            foreach (IMobileDevice device in this)
            {
                if (String.Compare(deviceId, device.DeviceInfo.Id, true) == 0)
                    return true;
            }
            return false;
        }

        #region IList Members

        /// <summary>
        /// Returns the index given by ArrayList.Add, which is the new count minus one.
        /// </summary>
        public int Add(IMobileDevice value)
        {
            return this.list.Add(value);
        }

        public void Insert(int index, IMobileDevice value)
        {
            this.list.Insert(index, value);
        }

        public void Clear()
        {
            this.list.Clear();
        }

        public bool Contains(IMobileDevice value)
        {
            return this.list.Contains(value);
        }

        public int IndexOf(IMobileDevice device)
        {
            return this.list.IndexOf(device);
        }

        /// <summary>
        /// Records only when the device info is unknown and a device node exists; a null value
        /// changes nothing.
        /// </summary>
        private void RecordLastRemove(IMobileDevice value) { 
            if (null != value) { 
                if (value.DeviceInfo.IsUnknown) { 
                    IDeviceNodeInfo dni = value.DeviceInfo.DeviceNode;
                    if (null != dni) { 
                        lastremovedvid = dni.VID;
                        lastremovedpid = dni.PID;
                        lastremovedpsn = dni.SerialNumber;
                    }
                }
            }
        }

        /// <summary>
        /// The removal is recorded before the list is searched, so the fields change even when the
        /// value is not in the list.
        /// </summary>
        public void Remove(IMobileDevice value) {
            this.RecordLastRemove(value);
            this.list.Remove(value);
        }

        public int Count
        {
            get { return this.list.Count; }
        }

        public IMobileDevice this[int index]
        {
            get { return (IMobileDevice)this.list[index]; }
        }

        public IEnumerator GetEnumerator()
        {
            return this.list.GetEnumerator();
        }

        /// <summary>
        /// A value that is not an IMobileDevice throws InvalidCastException here.
        /// </summary>
        int System.Collections.IList.Add(object value)
        {
            return this.Add((IMobileDevice)value);
        }

        bool System.Collections.IList.Contains(object value)
        {
            return list.Contains(value);
        }

        int System.Collections.IList.IndexOf(object value)
        {
            return this.list.IndexOf(value);
        }

        void System.Collections.IList.Insert(int index, object value)
        {
            this.Insert(index, (IMobileDevice)value);
        }

        public bool IsFixedSize
        {
            get { return this.list.IsFixedSize; }
        }

        public bool IsReadOnly
        {
            get { return this.list.IsReadOnly; }
        }

        void System.Collections.IList.Remove(object value)
        {
            Remove((IMobileDevice)value);
        }

        /// <summary>
        /// The entry is read through the typed indexer first, so an out-of-range index throws
        /// before anything is recorded or removed.
        /// </summary>
        public void RemoveAt(int index)
        {
            this.RecordLastRemove(this[index]);
            this.list.RemoveAt(index);
        }

        object System.Collections.IList.this[int index]
        {
            get
            {
                return list[index];
            }
            set
            {
                // Replacing an entry is refused.
                throw new NotSupportedException();
            }
        }

        #endregion

        #region ICollection Members

        public void CopyTo(Array array, int index)
        {
            list.CopyTo(array, index);
        }

        public IMobileDevice[] ToArray()
        {
            // Copies into a typed IMobileDevice array; ArrayList.ToArray throws if any element is
            // not of that type.
            return (IMobileDevice[])this.list.ToArray(typeof(IMobileDevice));
        }

        public bool IsSynchronized
        {
            get { return this.list.IsSynchronized; }
        }

        public object SyncRoot
        {
            get { return this.list.SyncRoot; }
        }

        #endregion
    }
}
