/*
 * Keeps one shared, lock-guarded list of device connections, turns each arriving device into a
 * typed connection object chosen by its platform kind, and raises added and removed events as
 * entries come and go. Synchronize builds a SynchronizeProcess and starts it with PL. The
 * process's completion chain runs OnSyncCompleted ahead of the caller's handler, so SyncSucceeded
 * is already set when that handler runs. DeviceConnectionCollection locks the list's own SyncRoot,
 * the same object AddPortConnection locks, and can look up entries by device identity or by IMEI
 * plus connection type. StringTable and ResourceDecoder load an embedded resource once, strip a
 * header, optionally DES-decrypt and inflate it, and serve length-prefixed UTF-16 strings from the
 * result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

using ZALRELIN.Device;

namespace A
{
    public static class DeviceConnectionManager
    {
        /// <summary>
        /// Decimal form of 0x0219, the Win32 WM_DEVICECHANGE message number.
        /// </summary>
        public const int WmDeviceChange = 537;

        /// <summary>
        /// Single static collection shared by every caller; AddPortConnection and the collection's
        /// own methods lock its SyncRoot.
        /// </summary>
        private static DeviceConnectionCollection connections = new DeviceConnectionCollection();
        /// <summary>
        /// Written only by OnSyncCompleted, so it holds the result of the most recent completed
        /// sync and stays false until one completes.
        /// </summary>
        private static bool _syncSucceeded;

        /// <summary>
        /// Not raised while IsBusy is true, and a suppressed notification is not queued for later.
        /// </summary>
        public static event ConnectionEventHandler ConnectionAdded;
        /// <summary>
        /// Raised on every unregister, whether or not the connection was found in the collection.
        /// </summary>
        public static event ConnectionEventHandler ConnectionRemoved;

        /// <summary>
        /// Same as the three-argument overload with stopTelematics set to false.
        /// </summary>
        public static XJN Synchronize(
            ZALRELIN.Device.SyncCompletedHandler handler,
            object state)
        {
            return DeviceConnectionManager.Synchronize(false, handler, state);
        }

        /// <summary>
        /// Creates the process and starts it at once through PL, then returns it so the caller can
        /// track it.
        /// </summary>
        public static XJN Synchronize(
            bool stopTelematics,
            ZALRELIN.Device.SyncCompletedHandler handler,
            object state)
        {
            YMN synchronizeProcess = DeviceConnectionManager.CreateSynchronizeProcess(
                stopTelematics,
                handler,
                state);

            synchronizeProcess.PL();
            return synchronizeProcess;
        }

        /// <summary>
        /// Builds the process without starting it. The handler passed on is OnSyncCompleted
        /// combined with the caller's handler, and a combined delegate invokes its left operand
        /// first. If handler is null, combining with null leaves only OnSyncCompleted in the chain.
        /// </summary>
        public static YMN CreateSynchronizeProcess(
            bool stopTelematics,
            ZALRELIN.Device.SyncCompletedHandler handler,
            object state)
        {
            YMN synchronizeProcess = new SynchronizeProcess(
                stopTelematics,
                SyncCompletedHandlerCast.Cast(new SyncCompletedHandler(DeviceConnectionManager.OnSyncCompleted)) +
                SyncCompletedHandlerCast.Cast(handler),
                state);

            return synchronizeProcess;
        }

        private static void OnSyncCompleted(object sender, SyncCompletedEventArgs e)
        {
            _syncSucceeded = e.IsSuccessCompleted;
        }

        /// <summary>
        /// Forwards directly to SSB.I; no state in this class changes.
        /// </summary>
        public static void Initialize(bool stopTelematics)
        {
            SSB.I(stopTelematics);
        }

        public static bool Register(HandleRef manager)
        {
            return SSB.I(manager);
        }

        /// <summary>
        /// Passes the raw window message through unchanged, for example a WmDeviceChange message
        /// and its parameters.
        /// </summary>
        public static void ProcessMessage(
            int msg,
            nint wParam,
            nint lParam)
        {
            SSB.I(msg, wParam, lParam);
        }

        /// <summary>
        /// The port string is used as the IMEI key with GUQ.Usb when checking for an existing
        /// entry. The method returns the newly created connection only when no entry matches, JSB.I
        /// accepts the type and creation yields non-null. In every other case it returns
        /// ConnectionHolder.Value, even when a matching entry already exists.
        /// </summary>
        public static YMP AddPortConnection(
            string name,
            string name2,
            string driver,
            string port,
            HOB type)
        {
            YMP connection =
                ConnectionHolder.Value;

            // The check and the add sit under one lock, so two calls for the same port cannot both
            // insert. Add takes the same monitor again, which works because Monitor locks are
            // reentrant.
            lock (connections.SyncRoot)
            {
                YMP existConnection =
                    connections.Find(port, GUQ.Usb);

                if (null == existConnection)
                {
                    if (JSB.I(type))
                    {
                        connection =
                            DeviceConnectionManager.CreatePortConnection(
                            name,
                            name2,
                            driver,
                            port,
                            type);

                        if (null != connection)
                        {
                            int index =
                                connections.Add(connection);

                            // ConnectionAdded handlers run while the collection lock is still
                            // held.
                            DeviceConnectionManager.RaiseConnectionAdded(connection);
                        }
                    }
                }
            }

            return connection;
        }

        /// <summary>
        /// Only HOB.Telematics produces a connection here; any other type returns
        /// ConnectionHolder.Value.
        /// </summary>
        private static YMP CreatePortConnection(
            string name,
            string name2,
            string driver,
            string port,
            HOB type)
        {
            YMP connection = ConnectionHolder.Value;

            switch (type)
            {
                case HOB.Telematics:
                    // Removes a leading name2 from the driver text and trims the rest, for example
                    // name2 "Modem" and driver "Modem v2 " give "v2".
                    if (null != driver &&
                        driver.StartsWith(name2)
                        )
                    {
                        driver =
                            driver.Substring(name2.Length).
                            Trim()
                            ;
                    }

                    EB comDevice = new EB(name, name2, driver, port);
                    // When the port device raises FQ, OnPortDeviceRemoved unregisters the
                    // connection attached to it.
                    comDevice.FQ += DeviceConnectionManager.OnPortDeviceRemoved;

                    connection =
                        DeviceConnectionManager.CreateTelematicsConnection(comDevice);

                    break;
            }

            return connection;
        }

        /// <summary>
        /// Senders that are not RUQ come out of the as-cast as null and are ignored. The connection
        /// is found through the service attached to the device, not through a collection search.
        /// </summary>
        private static void OnPortDeviceRemoved(object sender, EventArgs args)
        {
            RUQ device =
                DeviceAs.Cast(sender);

            if (null != device)
            {
                YMP connection =
                    ConnectionCast.Cast(device.GetService(
                    ConnectionType.Get()))
                    ;

                if (null != connection)
                {
                    DeviceConnectionManager.UnregisterConnection(connection);
                }
            }
        }

        /// <summary>
        /// Looks up by device identity (DB). Find returns ConnectionHolder.Value when nothing
        /// matches, and the null check filters that case.
        /// </summary>
        private static void OnDeviceRemoved(RUQ connection)
        {
            YMP serviceConnection =
                connections.Find(connection.DB)
                ;

            if (null != serviceConnection)
            {
                DeviceConnectionManager.UnregisterConnection(serviceConnection);
            }
        }

        /// <summary>
        /// Reuses a connection already attached to the device as a YMP service. Only when none is
        /// attached does it build one according to the identity's PH kind.
        /// </summary>
        private static void OnDeviceArrived(RUQ connection)
        {
            YMP serviceConnection =
                ConnectionCast.Cast(connection.GetService(ConnectionType.Get()))
                ;

            if (null == serviceConnection)
            {
                TOB devID =
                    connection.DB;

                switch (devID.PH)
                {
                    case HOB.Telematics:
                        serviceConnection = DeviceConnectionManager.CreateTelematicsConnection(connection);
                        break;

                    case HOB.Apple:
                    case HOB.Android:
                        // Identifiers of 40 or more characters get a UDID connection and shorter
                        // ones a serial connection. For example, a 40-character id goes to
                        // CreateUdidConnection and a 12-character id goes to
                        // CreateSerialConnection.
                        if (devID.PY.Length >= 40)
                        {
                            serviceConnection =
                                DeviceConnectionManager.CreateUdidConnection(
                                connection);
                        }
                        else
                        {
                            serviceConnection =
                                DeviceConnectionManager.CreateSerialConnection(
                                connection);
                        }

                        break;

                    case HOB.BlackBerry:
                        serviceConnection =
                            DeviceConnectionManager.CreateBlackBerryConnection(connection);
                        break;

                    case HOB.Symbian:
                        serviceConnection =
                            DeviceConnectionManager.CreateSymbianConnection(connection);
                        break;
                }

                // Attaching the new connection as a service lets later arrivals, removals and
                // DisposeConnection find it on the device itself.
                if (null != serviceConnection)
                {
                    connection.AddService(
                        ConnectionType.Get(),
                        serviceConnection
                        );
                }
            }

            // Reused connections are registered again as well, and the collection's Add does not
            // check for duplicates.
            if (null != serviceConnection)
            {
                DeviceConnectionManager.RegisterConnection(serviceConnection);
            }
        }

        /// <summary>
        /// Disposes the attached connection but leaves it in the collection and raises no event.
        /// </summary>
        private static void DisposeConnection(RUQ connection)
        {
            YMP serviceConnection =
                ConnectionCast.Cast(connection.GetService(ConnectionType.Get()))
                ;

            if (null != serviceConnection)
            {
                serviceConnection.Dispose();
            }
        }

        /// <summary>
        /// These factory methods use throwing casts, so a device of the wrong runtime type causes
        /// an InvalidCastException instead of a null result.
        /// </summary>
        private static YMP CreateTelematicsConnection(RUQ connection)
        {
            FV serviceConnection =
                new FV(
                TelematicsDeviceCast.Cast(connection)
                );

            return serviceConnection;
        }

        private static YMP CreateUdidConnection(RUQ connection)
        {
            DDV device =
                UdidDeviceCast.Cast(
                connection
                );

            YMP serviceConnection = new OJV(device);

            return serviceConnection;
        }

        private static YMP CreateSerialConnection(RUQ connection)
        {
            HUQ deviceDetails =
                DeviceDetailsCast.Cast(connection)
                ;

            JUV serviceConnection = new JUV(deviceDetails);
            return serviceConnection;
        }

        private static YMP CreateSymbianConnection(RUQ connection)
        {
            JOI symbianDevice =
                SymbianDeviceCast.Cast(connection)
                ;

            RQI serviceConnection = new RQI(symbianDevice);

            return serviceConnection;
        }

        private static YMP CreateBlackBerryConnection(RUQ connection)
        {
            PON bbDevice =
                BlackBerryDeviceCast.Cast(
                connection
                );

            SON serviceConnection = new SON(bbDevice);
            return serviceConnection;
        }

        private static void RegisterConnection(YMP connection)
        {
            connections.Add(connection);

            DeviceConnectionManager.RaiseConnectionAdded(connection);
        }

        /// <summary>
        /// The result of Remove is not checked, so removal listeners are told even when the entry
        /// was already gone.
        /// </summary>
        private static void UnregisterConnection(YMP connection)
        {
            bool r = connections.Remove(connection);

            DeviceConnectionManager.RaiseConnectionRemoved(connection);
        }

        private static void RaiseConnectionAdded(YMP connection)
        {
            // Only the added event is gated on IsBusy; the removed event has no such check.
            if (false == DeviceConnectionManager.IsBusy)
            {
                // Copying the event to a local before the null check keeps a concurrent
                // unsubscribe from leaving a null delegate to invoke.
                ConnectionEventHandler handler = DeviceConnectionManager.ConnectionAdded;
                if (null != handler)
                {
                    handler(connection);
                }
            }
        }

        private static void RaiseConnectionRemoved(YMP connection)
        {
            ConnectionEventHandler handler = DeviceConnectionManager.ConnectionRemoved;
            if (null != handler)
            {
                handler(connection);
            }
        }

        /// <summary>
        /// Returns the live collection, not a copy. Callers that enumerate it should hold SyncRoot
        /// or use ToArray.
        /// </summary>
        public static DeviceConnectionCollection Connections
        {
            get
            {
                return connections;
            }
        }

        public static bool SyncSucceeded
        {
            get
            {
                return _syncSucceeded;
            }
        }

        public static bool IsBusy
        {
            get
            {
                return SSB.Z;
            }
        }
    }

    /// <summary>
    /// Wraps a List of YMP. Add, Remove, RemoveAt, Find, CopyTo and ToArray lock the list's
    /// SyncRoot; Count, the indexer and GetEnumerator do not.
    /// </summary>
    public sealed class DeviceConnectionCollection : ICollection
    {
        private List<YMP> items;

        internal DeviceConnectionCollection()
            : base()
        {
            this.items = new List<YMP>();
        }

        /// <summary>
        /// The index is read before adding, so it is the new item's position; with three items
        /// present it returns 3.
        /// </summary>
        public int Add(YMP connection)
        {
            lock (this.SyncRoot)
            {
                int index = this.items.Count;
                this.items.Add(connection);

                return index;
            }
        }

        public bool Remove(YMP connection)
        {
            lock (this.SyncRoot)
            {
                return this.items.Remove(connection);
            }
        }

        public void RemoveAt(int index)
        {
            lock (this.SyncRoot)
            {
                this.items.RemoveAt(index);
            }
        }

        public YMP Find(RUQ c)
        {
            return this.Find(c.DB);
        }

        /// <summary>
        /// Compares devInfo with each connection's VW.DB using Equals, returns the first match, and
        /// returns ConnectionHolder.Value when nothing matches.
        /// </summary>
        public YMP Find(TOB devInfo)
        {
            lock (this.SyncRoot)
            {
                foreach (YMP connection in this)
                {
                    if (devInfo.Equals(connection.VW.DB))
                    {
                        return connection;
                    }
                }

                return ConnectionHolder.Value;
            }
        }

        /// <summary>
        /// A null or empty imei returns null at once, and entries whose own IMEI is empty are
        /// skipped. The IMEI comparison ignores case, and the connection type must also match.
        /// Unlike Find(TOB), a miss returns null here.
        /// </summary>
        public YMP Find(string imei, GUQ connectionType)
        {
            lock (this.SyncRoot)
            {
                if (false == String.IsNullOrEmpty(imei))
                {
                    foreach (YMP connection in this)
                    {
                        if (false == String.IsNullOrEmpty(connection.AW.IMEI))
                        {

                            if (0 == String.Compare(imei,
                                connection.AW.IMEI, true))
                            {
                                if (connection.VW.NQ == connectionType)
                                {
                                    return connection;
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }

        public void CopyTo(Array array, int index)
        {
            lock (this.SyncRoot)
            {
                ((ICollection)this.items).CopyTo(array, index);
            }
        }

        public int Count
        {
            get
            {
                return this.items.Count;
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
        /// A snapshot taken under the lock, which can be iterated without holding it.
        /// </summary>
        public YMP[] ToArray()
        {
            lock (this.SyncRoot)
            {
                return this.items.ToArray();
            }
        }

        /// <summary>
        /// This is the list's own sync object, the same one
        /// DeviceConnectionManager.AddPortConnection locks.
        /// </summary>
        public Object SyncRoot
        {
            get
            {
                return ((ICollection)this.items).SyncRoot;
            }
        }

        /// <summary>
        /// Enumerates the live list without taking the lock, and List's enumerator throws if the
        /// list changes during enumeration.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        public YMP this[int index]
        {
            get
            {
                return this.items[index];
            }
            set
            {
                this.items[index] = value;
            }
        }
    }

    class SynchronizeProcess : YMN
    {
        public static readonly TJN Descriptor = new PAN();

        private bool stopTelematics;
        private List<string> items;

        public SynchronizeProcess(
            bool stopTelematics,
            ZALRELIN.Device.SyncCompletedHandler handler,
            object state)
            : base(handler, state)
        {
            this.stopTelematics = stopTelematics;
            return;
        }

        /// <summary>
        /// When stopTelematics is set, it first calls NB with a YBB built from an empty string. It
        /// then logs string-table entry 1199 at MKN.Info and replaces items with the list from
        /// NQB.I(). It returns false on every path.
        /// </summary>
        protected override bool I(object state)
        {
            bool finishAll = false;

            if (this.stopTelematics)
            {
                this.NB(YBB.DL(string.Empty));
            }

            JKN.I(StringTable.Get(1199), MKN.Info);

            this.items = NQB.I();

            return finishAll;
        }

        public override Object QL
        {
            get
            {
                return this.items;
            }
        }

        public List<string> Items
        {
            get
            {
                return this.items;
            }
        }
    }
}

namespace A
{
    /// <summary>
    /// Holds one byte array decoded from an embedded resource in the static constructor, so loading
    /// happens once per AppDomain before the first Get.
    /// </summary>
    internal class StringTable
    {
        internal static readonly byte[] data;

        static StringTable()
        {
            if (null == StringTable.data)
            {
                // The resource name is stored as Base64 of its UTF-8 bytes and turned back into
                // text before lookup.
                string assemblyToDataFileName = "RGV2aWNlTWFuYWdlbWVudCQ=";

                byte[] temp = Convert.FromBase64String(assemblyToDataFileName);
                assemblyToDataFileName = Encoding.UTF8.GetString(temp, 0, temp.Length);

                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(assemblyToDataFileName))
                {
                    StringTable.data = ResourceDecoder.Decode(97L, s);
                }
            }

            return;
        }

        /// <summary>
        /// offset is a byte position in data where a length prefix starts. A clear top bit means a
        /// one-byte length from 0 to 127. A 10 prefix means a 14-bit big-endian length over two
        /// bytes, and 11 means a 30-bit length over four bytes. For example, bytes 0x81 0x04 give
        /// (1&lt;&lt;8)|4 = 260 bytes, or 130 UTF-16 characters.
        /// </summary>
        internal static string Get(int offset)
        {
            int length = 0;

            if (0 == (data[offset] & 128)) // 10000000
            {
                length = data[offset];
                offset++;
            }
            else if (0 == (data[offset] & 64)) // 01000000
            {
                length = (data[offset] & 127/*01111111*/) << 8;
                length |= data[offset + 1];

                offset += 2;
            }
            else
            {
                length = (data[offset] & 63/*00111111*/) << 24;
                length |= data[offset + 1] << 16;
                length |= data[offset + 2] << 8;
                length |= data[offset + 3];

                offset += 4;
            }

            // A zero-length entry returns String.Empty without reading any text bytes.
            if (length < 1)
            {
                return String.Empty;
            }

            string result = Encoding.Unicode.GetString(data, offset, length);
            // Interning makes repeated lookups of the same entry return one shared string
            // instance.
            return String.Intern(result);
        }
    }
}

namespace A
{
    internal class ResourceDecoder
    {
        /// <summary>
        /// The lock object and the two buffers are static and reused by every decode, which is why
        /// Decode(Stream) serializes calls through syncRoot.
        /// </summary>
        private static readonly Object syncRoot;
        private static readonly int decryptCapacity;
        private static readonly int inflateCapacity;
        private static readonly MemoryStream decryptBuffer;
        private static readonly MemoryStream inflateBuffer;

        static ResourceDecoder()
        {
            decryptBuffer = MemoryStreamHolder.Value;
            inflateBuffer = MemoryStreamHolder.Value;

            decryptCapacity = int.MaxValue;
            inflateCapacity = int.MinValue;

            decryptBuffer = new MemoryStream(0);

            inflateBuffer = new MemoryStream(0);
            syncRoot = new Object();

            return;
        }

        private static string GetShortName(Assembly assembly)
        {
            string fullName = assembly.FullName;

            int i = fullName.IndexOf(',');
            if (i >= 0)
            {
                fullName = fullName.Substring(0, i);
            }

            return fullName;
        }

        /// <summary>
        /// Skips the 15 characters of "PublicKeyToken=" and returns ByteArrayHolder.Value if the
        /// token starts with n or N. Otherwise it parses the next 16 hex digits into a long and
        /// reverses BitConverter's bytes so they follow the text order, for example
        /// "0102030405060708" gives bytes 01 through 08. Any exception makes it return null.
        /// </summary>
        private static byte[] GetPublicKeyToken(Assembly assembly)
        {
            try
            {
                string fullName = assembly.FullName;
                int index = fullName.IndexOf("PublicKeyToken=");
                if (index < 0)
                {
                    index = fullName.IndexOf("publickeytoken=");
                }

                if (index < 0)
                {
                    return ByteArrayHolder.Value;
                }

                index += 15;

                if (fullName[index] == 'n' || fullName[index] == 'N')
                {
                    return ByteArrayHolder.Value;
                }

                string key = fullName.Substring(index, 16);
                long k = long.Parse(key, System.Globalization.NumberStyles.HexNumber);

                byte[] keyToken = BitConverter.GetBytes(k);
                Array.Reverse(keyToken);
                return keyToken;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Always decodes under the lock and always passes 97 as the key.
        /// </summary>
        internal static byte[] Decode(Stream stream)
        {
            byte[] result;

            lock (syncRoot)
            {
                result = ResourceDecoder.DecodeCore(97L, stream);
            }

            return result;
        }

        /// <summary>
        /// The given key is used only on the fallback path, which runs without the lock and only
        /// when Decode(Stream) throws HostProtectionException.
        /// </summary>
        internal static byte[] Decode(long key, Stream stream)
        {
            try
            {
                return ResourceDecoder.Decode(stream);
            }
            catch (HostProtectionException)
            {
                return ResourceDecoder.DecodeCore(key, stream);
            }
        }

        /// <summary>
        /// Skips three header bytes and inverts the fourth, so 0xF5 becomes flags 0xFF0A, where bit
        /// 0x02 selects DES decryption and bit 0x08 selects inflation. A ReadByte at end of stream
        /// returns -1, which casts to 0xFFFF and inverts to 0, selecting neither step.
        /// </summary>
        internal static byte[] DecodeCore(long key, Stream readStream)
        {
            Stream stream = readStream;
            MemoryStream ms = null;

            for (int i = 1; i < 4; ++i)
            {
                readStream.ReadByte();
            }

            ushort flags = (ushort)readStream.ReadByte();
            flags = (ushort)(flags ^ 0xffff);

            if ((flags & 0x02) != 0)
            {
                // After the header, the next 8 bytes are the IV and the following 8 the key. An
                // all-zero stored key is replaced by the executing assembly's public key token.
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();

                byte[] initBuffer = new byte[8];
                int len = readStream.Read(initBuffer, 0, 8);
                des.IV = initBuffer;
                byte[] key1 = new byte[8];
                readStream.Read(key1, 0, 8);
                bool isEmpty = true;
                foreach (byte b in key1)
                {
                    if (b != 0)
                    {
                        isEmpty = false;
                        break;
                    }
                }


                if (isEmpty)
                {
                    key1 = ResourceDecoder.GetPublicKeyToken(Assembly.GetExecutingAssembly());
                }

                des.Key = key1;

                if (ResourceDecoder.decryptBuffer == null)
                {
                    if (decryptCapacity == Int32.MaxValue)
                    {
                        ResourceDecoder.decryptBuffer.Capacity = (int)readStream.Length;
                    }
                    else
                    {
                        ResourceDecoder.decryptBuffer.Capacity = decryptCapacity;
                    }
                }

                ResourceDecoder.decryptBuffer.Position = 0;

                ICryptoTransform tr = des.CreateDecryptor();
                int inputSize = tr.InputBlockSize;
                int outputSize = tr.OutputBlockSize;
                byte[] outBuf = new byte[tr.OutputBlockSize];
                byte[] inBuf = new byte[tr.InputBlockSize];

                // Whole blocks are decrypted only while more than one block's worth remains, so
                // the last block always goes to TransformFinalBlock. With 8-byte blocks and 16
                // bytes left, one block is handled in the loop and the other in the final call.
                int n = (int)readStream.Position;
                while (n + inputSize < readStream.Length)
                {
                    int len1 = readStream.Read(inBuf, 0, inputSize);
                    int len2 = tr.TransformBlock(inBuf, 0, inputSize, outBuf, 0);
                    ResourceDecoder.decryptBuffer.Write(outBuf, 0, len2);
                    n += inputSize;
                }

                int len3 = readStream.Read(inBuf, 0, (int)(readStream.Length - n));
                byte[] dt = tr.TransformFinalBlock(inBuf, 0, (int)(readStream.Length - n));
                ResourceDecoder.decryptBuffer.Write(dt, 0, dt.Length);

                stream = ResourceDecoder.decryptBuffer;
                stream.Position = 0;
                ms = ResourceDecoder.decryptBuffer;
            }

            // Inflates the decrypted buffer when DES ran, otherwise it reads straight from the
            // input stream.
            if ((flags & 0x08) != 0)
            {
                if (inflateBuffer == null)
                {
                    if (inflateCapacity == Int32.MinValue)
                    {
                        ResourceDecoder.inflateBuffer.Capacity = (int)stream.Length * 2;
                    }
                    else
                    {
                        ResourceDecoder.inflateBuffer.Capacity = inflateCapacity;
                    }
                }

                ResourceDecoder.inflateBuffer.Position = 0;

                DeflateStream state = new DeflateStream(
                    stream,
                    CompressionMode.Decompress);

                const int BUFFER_SIZE = 1000;
                byte[] buf = new byte[BUFFER_SIZE];

                int len;
                // Reads in 1000-byte chunks and stops after the first read that returns fewer than
                // 1000 bytes.
                do
                {
                    len = state.Read(buf, 0, BUFFER_SIZE);
                    if (len > 0)
                    {
                        ResourceDecoder.inflateBuffer.Write(buf, 0, len);
                    }
                }
                while (len >= BUFFER_SIZE);

                ms = ResourceDecoder.inflateBuffer;
            }

            // When neither flag is set, ms stays null and the bytes remaining after the 4-byte
            // header are returned unchanged.
            if (ms != null)
            {
                return ms.ToArray();
            }

            byte[] buff = new byte[readStream.Length - readStream.Position];
            int length = readStream.Read(buff, 0, buff.Length);
            return buff;
        }
    }
}
