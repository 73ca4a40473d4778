/*
 * Keeps the list of connected mobile devices that the device manager adds to, removes from and
 * searches. Every method that changes the list, the three Find methods, FindByIMEI, ToArray and
 * the non-generic CopyTo lock the inner List's SyncRoot, and DeviceManager.AddWiFiDevice takes the
 * same lock around a search and an add. Because Monitor locks are reentrant, a caller already
 * holding SyncRoot can call these methods without blocking itself. Lookups scan the list in order
 * and return the first match or null.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace ZALRELIN.Device.Management
{
    public sealed class DeviceList : ICollection, IDeviceCollect, ICollection<IMobileDevice>
    {
        /// <summary>
        /// Backing store; duplicates are allowed, since no method checks for an existing entry
        /// before adding.
        /// </summary>
        List<IMobileDevice> list;

        /// <summary>
        /// Internal, so code outside this assembly cannot create a list; DeviceManager creates the
        /// instance it exposes.
        /// </summary>
        internal DeviceList()
        {
            list = new List<IMobileDevice>();
        }

        #region Add Remove methods

        /// <summary>
        /// Returns the new item's index, which is the Count read just before the add; with two
        /// devices listed, adding a third returns 2. Holding the lock keeps that count and the add
        /// together against other locked callers.
        /// </summary>
        public int Add(IMobileDevice item)
        {
            object monitor = SyncRoot;
            lock (monitor)
            {
                int index = list.Count;
                list.Add(item);
                return index;
            }
        }

        /// <summary>
        /// Removes the first entry equal to item and returns false when there is none.
        /// </summary>
        public bool Remove(IMobileDevice item)
        {
            object monitor = SyncRoot;
            lock (monitor)
            {
                return list.Remove(item);
            }
        }

        /// <summary>
        /// An index outside 0..Count-1 makes List.RemoveAt throw ArgumentOutOfRangeException.
        /// </summary>
        public void RemoveAt(int index)
        {
            object monitor = SyncRoot;
            lock (monitor)
            {
                list.RemoveAt(index);
            }
        }

        #endregion

        #region 查找设备处理
        public IMobileDevice Find(IDeviceConnection connection)
        {
            // A null connection throws NullReferenceException here, before any lock is taken.
            return Find(connection.DeviceInfo);
        }

        /// <summary>
        /// Linear scan under the lock, comparing with deviceInfo.Equals, so the argument's own
        /// Equals decides what counts as the same device.
        /// </summary>
        public IMobileDevice Find(IDeviceBaseInfo deviceInfo)
        {
            object monitor = SyncRoot;
            lock (monitor)
            {
                foreach (IMobileDevice device in this)
                {
                    if (deviceInfo.Equals(device.Connection.DeviceInfo))
                    {
                        return device;
                    }
                }
                return null;
            }
        }
        public IMobileDevice FindByIMEI(string imei, DeviceConnectionMode mode)
        {
            object monitor = SyncRoot;
            lock (monitor)
            {
                // A null or empty IMEI skips the scan and returns null. Devices with no IMEI never
                // match, the comparison ignores case, and the connection mode must also match.
                if (string.IsNullOrEmpty(imei) == false)
                {
                    foreach (IMobileDevice device in this)
                    {
                        if (string.IsNullOrEmpty(device.DeviceInfo.IMEI) == false
                            && string.Compare(imei, device.DeviceInfo.IMEI, true) == 0
                            && device.Connection.Mode == mode
                            )
                        {
                            return device;
                        }
                    }

                }
            }
            return null;
        }

        /// <summary>
        /// A device matches on Id or on PSN, and PSN is tried only when psn is non-empty.
        /// string.Equals treats two nulls as equal, so a null id matches a device whose Id is null.
        /// </summary>
        public IMobileDevice Find(string id, string psn)
        {
            object monitor = SyncRoot;
            lock (monitor)
            {
                foreach (IMobileDevice device in this)
                {
                    if (string.Equals(device.Connection.DeviceInfo.Id, id)
                        ||(string.IsNullOrEmpty(psn) == false && string.Equals(device.Connection.DeviceInfo.PSN, psn))
                        )
                    {
                        return device;
                    }
                }

            }
            return null;
        }

        #endregion

        #region ICollection Members

        public void CopyTo(Array array, int index)
        {
            object monitor = SyncRoot;
            lock (monitor)
            {
                ((ICollection)list).CopyTo(array, index);
            }
        }

        public int Count
        {
            get
            {
                return list.Count;
            }
        }

        /// <summary>
        /// Reports true, but Count, reading the indexer, Contains, typed CopyTo and both enumerators
        /// do not take the lock. Callers that enumerate must lock SyncRoot themselves.
        /// </summary>
        public bool IsSynchronized
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Returns a new array, so later adds and removes do not change it.
        /// </summary>
        public IMobileDevice[] ToArray()
        {
            object monitor = SyncRoot;
            lock (monitor)
            {
                return list.ToArray();
            }
        }
        /// <summary>
        /// The lock shared by this class and DeviceManager, taken from the inner List.
        /// </summary>
        public object SyncRoot
        {
            get
            {
                return ((ICollection)list).SyncRoot;
            }
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// foreach over a DeviceList binds to this public method, so items arrive as object and are
        /// cast to the loop variable's type.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return ((ICollection)list).GetEnumerator();
        }

        public IMobileDevice this[int index]
        {
            get
            {
                return list[index];
            }
            set
            {
                // Only the setter locks; an index outside 0..Count-1 throws.
                lock (SyncRoot)
                {
                    list[index] = value;
                }
            }
        }

        #endregion

        #region ICollection<IMobileDevice> Members

        /// <summary>
        /// Explicit ICollection&lt;T&gt;.Add, which discards the index the public Add returns.
        /// </summary>
        void ICollection<ZALRELIN.Device.IMobileDevice>.Add(IMobileDevice item)
        {
            Add(item);
        }

        public void Clear()
        {
            object monitor = SyncRoot;
            lock (monitor)
            {
                list.Clear();
            }
        }

        public bool Contains(IMobileDevice item)
        {
            return list.Contains(item);
        }

        public void CopyTo(IMobileDevice[] array, int arrayIndex)
        {
            ((ICollection<IMobileDevice>)list).CopyTo(array, arrayIndex);
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Used when the list is treated as IEnumerable&lt;IMobileDevice&gt;, for example by LINQ.
        /// </summary>
        IEnumerator<IMobileDevice> IEnumerable<IMobileDevice>.GetEnumerator()
        {
            return ((IEnumerable<IMobileDevice>)list).GetEnumerator();
        }

        #endregion
    }

}
