/*
 * Keeps a thread-shared list of device connections and looks them up by USB device node, by
 * wireless connection info, or by device id together with connection mode. Adds, removes, clears,
 * copies and lookups lock the inner list's SyncRoot, which is also exposed so callers can hold the
 * same lock across several calls. Lookups scan in insertion order and return the first match, or
 * null when nothing matches or the key is null or empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
namespace ZALRELIN.Device.Management
{
    public sealed class DeviceConnectionList : ICollection, ICollection<IDeviceConnection>
    {
        /// <summary>
        /// Backing store; every locked member uses this list's own SyncRoot as its lock object.
        /// </summary>
        private readonly List<IDeviceConnection> m_list;
        internal DeviceConnectionList()
        {
            m_list = new List<IDeviceConnection>();
        }
        public int Add(IDeviceConnection item)
        {
            lock (SyncRoot)
            {
                // Captures the count before adding, which is the index the new item lands at: with
                // two items stored, Add returns 2.
                int result = m_list.Count;
                m_list.Add(item);
                return result;
            }
        }
        public IUSBDeviceConnection Find(IDeviceNodeInfo nodeInfo)
        {
            if (nodeInfo != null)
            {
                lock (SyncRoot)
                {
                    // Enumerates through this collection's GetEnumerator, which does not lock
                    // itself; the surrounding lock is what keeps locked writers out during the
                    // scan.
                    foreach (IDeviceConnection item in this)
                    {
                        // Only USB-mode entries are cast to IUSBDeviceConnection, so the cast
                        // relies on every USB-mode item implementing that interface.
                        if (((DeviceConnectionMode.USB) == item.Mode))
                        {
                            IUSBDeviceConnection iusbitem = (IUSBDeviceConnection)item;
                            IDeviceNodeInfo deviceNode = iusbitem.DeviceInfo.DeviceNode;
                            if (nodeInfo.Equals(deviceNode))
                            {
                                return iusbitem;
                            }
                        }
                    }
                }
            }
            return null;
        }
        public IDeviceConnection Find(ZALRELIN.Device.Connection.IWirelessConnectionInfo nodeInfo)
        {
            if (nodeInfo != null)
            {
                lock (SyncRoot)
                {
                    foreach (IDeviceConnection item in this)
                    {
                        // USB-mode entries are skipped, and the match test is handed to the
                        // wireless info's IsEqual against each remaining connection.
                        if (((DeviceConnectionMode.USB) != item.Mode))
                        {
                            if (nodeInfo.IsEqual(item))
                            {
                                return item;
                            }
                        }
                    }
                }
            }
            return null;
        }
        public IDeviceConnection Find(string deviceId, DeviceConnectionMode mode)
        {
            if (!string.IsNullOrEmpty(deviceId))
            {
                lock (SyncRoot)
                {
                    foreach (IDeviceConnection item in this)
                    {
                        // Ids compare ordinally ignoring case, so "abc" matches "ABC", but the
                        // entry is returned only if its mode also equals the requested one;
                        // otherwise the scan continues.
                        if (string.Equals(item.DeviceInfo.Id, deviceId, StringComparison.OrdinalIgnoreCase))
                        {
                            if (item.Mode==mode)
                            {
                                return item;
                            }
                        }
                    }
                }
            }
            return null;
        }
        public bool Contains(string deviceId, DeviceConnectionMode mode)
        {
            if (!string.IsNullOrEmpty(deviceId))
            {
                lock (SyncRoot)
                {
                    // Same test as Find(string, DeviceConnectionMode), reporting presence instead
                    // of the entry.
                    foreach (IDeviceConnection item in this)
                    {
                        if (string.Equals(item.DeviceInfo.Id, deviceId, StringComparison.OrdinalIgnoreCase))
                        {
                            if (item.Mode == mode)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        #region ICollection Members
        public void CopyTo(Array array, int index)
        {
            lock (SyncRoot)
            { ((ICollection)m_list).CopyTo(array, index); }
        }
        public int Count
        {
            get { return (0 == m_list.Count) ? 0 : m_list.Count; }
        }
        /// <summary>
        /// Reports true although reading the indexer and Contains(item) run without the lock.
        /// </summary>
        public bool IsSynchronized {get { return true; }}
        public IDeviceConnection[] ToArray()
        {
            lock (SyncRoot)
            {
                return m_list.ToArray();
            }
        }
        public object SyncRoot
        {
            // Hands out the inner list's lock object, so external code locking SyncRoot is
            // serialized with these methods.
            get {return ((ICollection)m_list).SyncRoot;}
        }
        #endregion
        #region IEnumerable Members
        public IEnumerator GetEnumerator()
        {
            // Returns the list's own enumerator without locking; List enumerators throw
            // InvalidOperationException if the list is modified during enumeration, so callers
            // sharing the list should hold SyncRoot while iterating.
            return ((IEnumerable)m_list).GetEnumerator();
        }
        #endregion
        #region Indexers
        // Items
        public IDeviceConnection this[int index]
        {
            get { return m_list[index]; }
            set { lock (SyncRoot) m_list[index] = value; }
        }
        #endregion
        #region ICollection<IDeviceConnection> Members
        void ICollection<IDeviceConnection>.Add(IDeviceConnection item)
        {
            // Forwards to the public Add and drops the returned index, which this interface
            // signature has no room for.
            Add(item);
        }
        public void Clear()
        {
            lock (SyncRoot)
                m_list.Clear();
        }
        public bool Contains(IDeviceConnection item)
        {
            return m_list.Contains(item);
        }
        public void CopyTo(IDeviceConnection[] array, int arrayIndex)
        {
            lock (SyncRoot)
                m_list.CopyTo(array, arrayIndex);
        }
        public bool IsReadOnly
        {
            get { return false; }
        }
        public bool Remove(IDeviceConnection  item)
        {
            lock (SyncRoot)
                return m_list.Remove(item);
        }
        public void RemoveAt(int index)
        {
            lock (SyncRoot)
                m_list.RemoveAt(index);
        }
        #endregion
        #region IEnumerable<IDeviceConnection> Members
        IEnumerator<IDeviceConnection> IEnumerable<IDeviceConnection>.GetEnumerator()
        {
            // Same unlocked enumerator as the non-generic GetEnumerator, typed for
            // IDeviceConnection.
            return m_list.GetEnumerator();
        }
        #endregion 
    }
}
