/*
 * Two lock-guarded lists back the device layer: one holds connected mobile devices, the other
 * holds drivers. Each wraps a private List and locks on that list's own ICollection.SyncRoot
 * around adds, removals, snapshots and searches, so outside code that takes the same lock is
 * serialized with them. Device lookups split by type: a DeviceInfo search looks only at IosDevice
 * entries, while a DeviceDescriptor search looks only at the other types. Name lookups ignore case
 * but need an exact type. Driver lookups go by ID or by connection equality and return the first
 * match in insertion order.
 */
using System.Collections.Generic;
using System.Collections;

namespace ZALRELIN.Device
{
    public sealed class DeviceCollection : ICollection, ICollection<IMobileDevice>
    {
        private List<IMobileDevice> _devices = new List<IMobileDevice>();

        /// <summary>
        /// Internal, so instances can only be created inside this assembly; the class implements
        /// both the non-generic and the generic collection interfaces over one list.
        /// </summary>
        internal DeviceCollection() { }

        /// <summary>
        /// Returns the position the device takes, read as Count just before the add and inside the
        /// same lock. For example, adding to a list of 3 entries returns 3. Null and duplicate
        /// entries are stored as List allows.
        /// </summary>
        public int Add(IMobileDevice device)
        {
            lock (SyncRoot)
            {
                int index = _devices.Count;
                _devices.Add(device);

                return index;
            }
        }

        /// <summary>
        /// Walks the list under the lock and returns the first IosDevice entry whose
        /// BaseInfo.DeviceInfo equals the argument. Entries of any other type are skipped, and a
        /// null argument returns null without taking the lock.
        /// </summary>
        public IosMobileDevice Find(DeviceInfo deviceInfo)
        {
            if (null != deviceInfo)
            {
                lock (SyncRoot)
                {
                    foreach (IMobileDevice mobileDevice in this)
                    {
                        if (MobileDeviceType.IosDevice == mobileDevice.Type)
                        {
                            // The as-cast expects every entry whose Type is IosDevice to be an
                            // IosMobileDevice instance.
                            IosMobileDevice iosMobileDevice = mobileDevice as IosMobileDevice;
                            DeviceInfo iosDeviceInfo = iosMobileDevice.BaseInfo.DeviceInfo;
                            if (deviceInfo.Equals(iosDeviceInfo))
                            {
                                return iosMobileDevice;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Works opposite to the DeviceInfo search: IosDevice entries are skipped, and the first
        /// remaining device that the descriptor's Matches accepts is returned.
        /// </summary>
        public IMobileDevice Find(DeviceDescriptor descriptor)
        {
            if (null != descriptor)
            {
                lock (SyncRoot)
                {
                    foreach (IMobileDevice device in this)
                    {
                        if (MobileDeviceType.IosDevice != device.Type && descriptor.Matches(device))
                        {
                            return device;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The name comparison ignores case, but the type must match exactly. A null or empty name
        /// returns null.
        /// </summary>
        public IMobileDevice Find(string name, MobileDeviceType type)
        {
            if (!string.IsNullOrEmpty(name))
            {
                lock (SyncRoot)
                {
                    foreach (IMobileDevice device in this)
                    {
                        if (string.Equals(device.BaseInfo.Name, name, System.StringComparison.OrdinalIgnoreCase))
                        {
                            if (device.Type == type)
                            {
                                return device;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same test as Find(string, MobileDeviceType), reduced to a yes/no answer.
        /// </summary>
        public bool Contains(string name, MobileDeviceType type)
        {
            if (!string.IsNullOrEmpty(name))
            {
                lock (SyncRoot)
                {
                    foreach (IMobileDevice device in this)
                    {
                        if (string.Equals(device.BaseInfo.Name, name, System.StringComparison.OrdinalIgnoreCase))
                        {
                            if (device.Type == type)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }
        
        public void CopyTo(System.Array array, int index)
        {
            lock (SyncRoot)
            {
                ((ICollection)_devices).CopyTo(array, index);
            }
        }

        public int Count
        {
            get
            {
                return _devices.Count;
            }
        }

        /// <summary>
        /// Reports true because Add, Remove, Clear, ToArray and the searches lock SyncRoot; callers
        /// that enumerate should take the same lock.
        /// </summary>
        public bool IsSynchronized
        {
            get
            {
                return true;
            }
        }

        public IMobileDevice[] ToArray()
        {
            lock (SyncRoot)
            {
                return _devices.ToArray();
            }
        }

        /// <summary>
        /// The lock object is the inner list's own SyncRoot, so locking it from outside is
        /// serialized with the collection's locked members.
        /// </summary>
        public object SyncRoot
        {
            get
            {
                return ((ICollection)_devices).SyncRoot;
            }
        }

        /// <summary>
        /// Returns the inner list's enumerator without locking. The Find and Contains searches
        /// iterate it while they hold SyncRoot, and Monitor lets the same thread re-enter that
        /// lock.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return _devices.GetEnumerator();
        }

        public IMobileDevice this[int index]
        {
            get
            {
                return _devices[index];
            }
            set
            {
                _devices[index] = value;
            }
        }

        /// <summary>
        /// Explicit interface Add, reachable only through ICollection&lt;IMobileDevice&gt;; on the
        /// class itself, callers see the Add that returns the index.
        /// </summary>
        void ICollection<IMobileDevice>.Add(IMobileDevice item)
        {
            _devices.Add(item);
        }

        public void Clear()
        {
            lock (SyncRoot)
            {
                _devices.Clear();
            }
        }

        public bool Contains(IMobileDevice item)
        {
            return _devices.Contains(item);
        }

        public void CopyTo(IMobileDevice[] array, int arrayIndex)
        {
            _devices.CopyTo(array, arrayIndex);
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        public bool Remove(IMobileDevice item)
        {
            lock (SyncRoot)
            {
                return _devices.Remove(item);
            }
        }

        public void RemoveAt(int index)
        {
            _devices.RemoveAt(index);
        }

        IEnumerator<IMobileDevice> IEnumerable<IMobileDevice>.GetEnumerator()
        {
            return _devices.GetEnumerator();
        }
    }

    /// <summary>
    /// Uses the same SyncRoot locking as DeviceCollection, over BaseDriver entries and the
    /// non-generic ICollection only.
    /// </summary>
    public sealed class DriverCollection : ICollection
    {
        private List<BaseDriver> _baseDriverList;

        public DriverCollection()
        {
            _baseDriverList = new List<BaseDriver>();
        }

        public int Add(BaseDriver driver)
        {
            lock (SyncRoot)
            {
                int index = _baseDriverList.Count;
                _baseDriverList.Add(driver);

                return index;
            }
        }

        public bool Remove(BaseDriver driver)
        {
            lock (SyncRoot)
            {
                return _baseDriverList.Remove(driver);
            }
        }

        /// <summary>
        /// IDs are compared ignoring case. The first match in insertion order wins, and null is
        /// returned when no driver matches.
        /// </summary>
        public BaseDriver Find(string driverId)
        {
            lock (SyncRoot)
            {
                foreach (BaseDriver baseDriver in this)
                {
                    if (string.Equals(baseDriver.ID, driverId, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return baseDriver;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Whether two connections match is decided by the argument's Equals, applied to each
        /// driver's Connection.
        /// </summary>
        public BaseDriver Find(MobileConnection connection)
        {
            lock (SyncRoot)
            {
                foreach (BaseDriver baseDriver in this)
                {
                    if (connection.Equals(baseDriver.Connection))
                    {
                        return baseDriver;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Same case-insensitive ID test as Find(string), returned as a boolean.
        /// </summary>
        public bool Contains(string driverId)
        {
            lock (SyncRoot)
            {
                foreach (BaseDriver baseDriver in this)
                {
                    if (string.Equals(baseDriver.ID, driverId, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public void CopyTo(System.Array array, int index)
        {
            lock (SyncRoot)
            {
                ((ICollection)_baseDriverList).CopyTo(array, index);
            }
        }

        public int Count
        {
            get
            {
                return _baseDriverList.Count;
            }
        }

        public bool IsSynchronized
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Copies the list under the lock, so the array can be walked afterwards without holding
        /// SyncRoot.
        /// </summary>
        public BaseDriver[] ToArray()
        {
            lock (SyncRoot)
            {
                return _baseDriverList.ToArray();
            }
        }

        public object SyncRoot
        {
            get
            {
                return ((ICollection)_baseDriverList).SyncRoot;
            }
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            return _baseDriverList.GetEnumerator();
        }

        public BaseDriver this[int index]
        {
            get
            {
                return _baseDriverList[index];
            }
            set
            {
                _baseDriverList[index] = value;
            }
        }
    }
}
