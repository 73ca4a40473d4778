/*
 * Holds a lock-guarded list of USB device base infos and finds entries by device id or device
 * node, returning the first match in insertion order or null. It follows the same locking scheme
 * as the device connection list: mutations, copies and lookups lock the inner list's SyncRoot,
 * which is exposed to callers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
namespace ZALRELIN.Device.Management
{
    public sealed class USBDeviceBaseInfoList : ICollection
    {
        private readonly List<IUSBDeviceBaseInfo> m_list;
        public USBDeviceBaseInfoList()
        {
            m_list = new List<IUSBDeviceBaseInfo>();
        }
        public int Add(IUSBDeviceBaseInfo item)
        {
            lock (SyncRoot)
            {
                // The returned index is the pre-add count, the position the item occupies right
                // after the add.
                int result = m_list.Count;
                m_list.Add(item);
                return result;
            }
        }

        public bool Remove(IUSBDeviceBaseInfo item)
        {
            lock (SyncRoot)
                return m_list.Remove(item);
        }

        public IUSBDeviceBaseInfo Find(string deviceId)
        {
             lock (SyncRoot)
             {
                 foreach (IUSBDeviceBaseInfo item in this)
                 {
                     // Ordinal, case-insensitive comparison with no null guard: a null deviceId
                     // matches only an item whose Id is also null.
                     if (string.Equals(item.Id, deviceId,StringComparison.OrdinalIgnoreCase))
                     {
                         return item;
                     }
                 }
                 return null;
             }
        }
        public IUSBDeviceBaseInfo Find(DeviceNodeInfo nodeInfo)
        {
            lock (SyncRoot)
            {
                foreach (IUSBDeviceBaseInfo item in this)
                {
                    // Calls Equals on nodeInfo itself, so a null nodeInfo throws
                    // NullReferenceException once the list has any entry, and returns null on an
                    // empty list.
                    if (nodeInfo.Equals(item.DeviceNode))
                    {
                        return item;
                    }
                }
                return null;
            }
        }
        public bool Contains(string deviceId)
        {
            lock (SyncRoot)
            {
                foreach (IUSBDeviceBaseInfo item in this)
                {
                    // Mirrors Find(string) but returns a flag.
                    if (string.Equals(item.Id, deviceId, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return false;
            }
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
        public bool IsSynchronized {get { return true; }}
        public IUSBDeviceBaseInfo[] ToArray()
        {
            lock (SyncRoot)
            {
                return m_list.ToArray();
            }
        }
        public object SyncRoot
        {
            get {return ((ICollection)m_list).SyncRoot;}
        }
        #endregion
        #region IEnumerable Members
        public IEnumerator GetEnumerator()
        {
            // Not locked; enumerators, including those used by the Find and Contains loops, stay
            // valid only while the list is unchanged, which those loops ensure by holding
            // SyncRoot.
            return ((IEnumerable)m_list).GetEnumerator();
        }
        #endregion
        #region Indexers
        // Items
        public IUSBDeviceBaseInfo this[int index]
        {
            get { return m_list[index]; }
            set { lock (SyncRoot) m_list[index] = value; }
        }
        #endregion
    }
}
