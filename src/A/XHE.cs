/*
 * Keeps a shared collection of known devices and raises added and removed events as connections
 * appear, close or are created from port and identity data. Each connection kind is mapped to a
 * device wrapper, and the device is also stored as a service on its connection. Later close,
 * dispose and active-device lookups find the device through that service entry. Sync and
 * window-message calls are passed to IQC, and a private handler records whether the last sync
 * succeeded. A remotable service exposes the collection and active device, while helper classes
 * read a string table from an embedded resource that may be DES-encrypted and deflate-compressed.
 */
namespace A {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.ComponentModel.Design;
	using System.IO;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using System.Security;
	using System.Security.Cryptography;
	using System.Threading;
	public static class DeviceManager {
		public const int WmDeviceChange = 0x219;
		/// <summary>
		/// ConnectDevice locks this collection's SyncRoot around the whole find-then-add, so two
		/// calls with the same IMEI cannot both add a device.
		/// </summary>
		private static DeviceCollection devices;
		private static Boolean lastSyncSucceeded;
		private static ZWH deviceAdded;
		private static ZWH deviceRemoved;
		private static AVD connectionAddedHandler;
		private static AVD connectionRemovedHandler;
		private static AVD connectionDisposedHandler;
		/// <summary>
		/// Created once in BeginSync and reused, so every sync combines the same delegate instance.
		/// </summary>
		private static ZALRELIN.Device.SyncCompletedHandler syncCompletedHandler;
		private static EventHandler connectionClosedHandler;
		public static AGK Sync(ZALRELIN.Device.SyncCompletedHandler completed, Object state) {
			return DeviceManager.Sync(false, completed, state);
		}
		/// <summary>
		/// Starts the sync through BeginSync, calls IB on the returned task and hands the task back
		/// to the caller.
		/// </summary>
		public static AGK Sync(Boolean force, ZALRELIN.Device.SyncCompletedHandler completed, Object state) {
			ITK task = BeginSync(force, completed, state);
			task.IB();
			return task;
		}
		public static ITK BeginSync(Boolean force, ZALRELIN.Device.SyncCompletedHandler completed, Object state) {
			Boolean value = force;
			if (syncCompletedHandler == null) {
				syncCompletedHandler = new ZALRELIN.Device.SyncCompletedHandler(DeviceManager.OnSyncCompleted);
			}
			// The internal handler is combined first, and a combined delegate runs its members in
			// order, so LastSyncSucceeded is updated before the caller's callback runs. A null
			// completed leaves only the internal handler.
			ZALRELIN.Device.SyncCompletedHandler combined = (ZALRELIN.Device.SyncCompletedHandler)Delegate.Combine(syncCompletedHandler, completed);
			ZALRELIN.Device.SyncCompletedHandler handler = (ZALRELIN.Device.SyncCompletedHandler)SyncCompletedHandlerCast.From(combined);
			return IQC.I(value, handler, state);
		}
		private static void OnSyncCompleted(Object sender, ZALRELIN.Device.SyncCompletedEventArgs e) {
			lastSyncSucceeded = e.IsSuccessCompleted;
		}
		public static void SetState(Boolean value) {
			IQC.I(value);
		}
		public static Boolean RegisterWindow(HandleRef window) {
			return IQC.I(window);
		}
		public static void ProcessMessage(Int32 message, IntPtr wParam, IntPtr lParam) {
			IQC.I(message, wParam, lParam);
		}
		/// <summary>
		/// Returns null if a device with this IMEI and kind XVD.R already exists, if HQC.I rejects
		/// the kind, or if CreateDevice yields nothing. The added event fires while the lock is
		/// still held. Monitor is reentrant, so the inner add in devices.BB can lock the same
		/// object again.
		/// </summary>
		public static CBI ConnectDevice(String port, String manufacturer, String model, String imei, TUD kind) {
			CBI device = NoDevice.Value;
			Object syncRoot = devices.SyncRoot;
			Monitor.Enter(syncRoot);
			try {
				CBI existing = devices.BB(imei, XVD.R);
				if (existing == null) {
					if (HQC.I(kind)) {
						device = DeviceManager.CreateDevice(port, manufacturer, model, imei, kind);
						if (device != null) {
							Int32 index = devices.BB(device);
							RaiseDeviceAdded(device);
						}
					}
				}
			} finally {
				Monitor.Exit(syncRoot);
			}
			return device;
		}
		/// <summary>
		/// Only TUD.GI builds a device here. The other listed kinds, and any unlisted kind, return
		/// null.
		/// </summary>
		private static CBI CreateDevice(String port, String manufacturer, String model, String imei, TUD kind) {
			CBI device = NoDevice.Value;
			switch (kind) {
			case TUD.GI:
				if (model != null && manufacturer != null) {
					// Removes a repeated manufacturer prefix from the model. With manufacturer
					// "Foo" and model "Foo X1", the result is "X1".
					if (model.StartsWith(manufacturer)) {
						model = model.Substring(manufacturer.Length).Trim();
					}
				}
				OD connection = new OD(port, manufacturer, model, imei);
				// One cached delegate serves every connection, so the same instance can be removed
				// from any of them.
				if (connectionClosedHandler == null) {
					connectionClosedHandler = new EventHandler(DeviceManager.OnConnectionClosed);
				}
				connection.XD += connectionClosedHandler;
				device = CreateGiDevice(connection);
				// Stored on the connection, as OnConnectionAdded does, so the close handler finds it.
				((IServiceContainer)connection).AddService(Type.GetTypeFromHandle(DeviceTypeHandle.Get()), device);
				break;
			case TUD.UGPU:
				break;
			case TUD.PC:
				break;
			case TUD.AD:
				break;
			case TUD.EAEE:
				break;
			case TUD.WP:
				break;
			}
			return device;
		}
		/// <summary>
		/// The sender is cast with 'as', so a sender that is not a QVD is ignored rather than
		/// throwing. The device is found through the service entry added in CreateDevice or
		/// OnConnectionAdded.
		/// </summary>
		private static void OnConnectionClosed(Object sender, EventArgs e) {
			QVD connection = ConnectionCast.From(sender);
			if (connection != null) {
				CBI device = DeviceCast.From(((IServiceProvider)connection).GetService(Type.GetTypeFromHandle(DeviceTypeHandle.Get())));
				if (device != null) {
					DeviceManager.RemoveDevice(device);
				}
			}
		}
		private static void OnConnectionRemoved(QVD connection) {
			// Matches by descriptor equality against each device's connection descriptor, so a
			// connection object other than the original still finds its device.
			CBI device = devices.BB(connection.DE);
			if (device != null) {
				RemoveDevice(device);
			}
		}
		/// <summary>
		/// A device already attached to the connection is reused. Otherwise one is built from the
		/// descriptor kind and attached before it is added to the collection. Kinds not listed,
		/// such as TUD.EAEE or TUD.WP, produce no device and nothing is added.
		/// </summary>
		private static void OnConnectionAdded(QVD connection) {
			CBI device = DeviceCast.From(((IServiceProvider)connection).GetService(Type.GetTypeFromHandle(DeviceTypeHandle.Get())));
			if (device == null) {
				SUD descriptor = connection.DE;
				switch (descriptor.KU) {
				case TUD.GI:
					device = CreateGiDevice(connection);
					break;
				case TUD.UGPU:
				case TUD.WMDC:
					// A descriptor XX of 40 or more entries selects the long-id device. With a
					// length of 40 it is NYF, and with 39 it is DMG.
					if (descriptor.XX.Length >= 0x28) {
						device = CreateLongIdDevice(connection);
					} else {
						device = CreateShortIdDevice(connection);
					}
					break;
				case TUD.PC:
					device = CreatePcDevice(connection);
					break;
				case TUD.AD:
					device = CreateAdDevice(connection);
					break;
				}
				if (device != null) {
					((IServiceContainer)connection).AddService(Type.GetTypeFromHandle(DeviceTypeHandle.Get()), device);
				}
			}
			if (device != null) {
				AddDevice(device);
			}
		}
		/// <summary>
		/// Disposes the device attached to the connection, if there is one.
		/// </summary>
		private static void OnConnectionDisposed(QVD connection) {
			CBI device = DeviceCast.From(((IServiceProvider)connection).GetService(Type.GetTypeFromHandle(DeviceTypeHandle.Get())));
			if (device != null) {
				device.Dispose();
			}
		}
		/// <summary>
		/// Each Create helper casts the connection to its concrete type with a direct cast, which
		/// throws InvalidCastException if the descriptor kind and the actual connection type
		/// disagree.
		/// </summary>
		private static CBI CreateGiDevice(QVD connection) {
			JD typedConnection = GiConnectionCast.From(connection);
			NF device = new NF(typedConnection);
			return device;
		}
		private static CBI CreateLongIdDevice(QVD connection) {
			ZXE typedConnection = LongIdConnectionCast.From(connection);
			NYF device = new NYF(typedConnection);
			return device;
		}
		private static CBI CreateShortIdDevice(QVD connection) {
			VVD typedConnection = ShortIdConnectionCast.From(connection);
			DMG device = new DMG(typedConnection);
			return device;
		}
		private static CBI CreateAdDevice(QVD connection) {
			YQL typedConnection = AdConnectionCast.From(connection);
			YNL device = new YNL(typedConnection);
			return device;
		}
		private static CBI CreatePcDevice(QVD connection) {
			LYJ typedConnection = PcConnectionCast.From(connection);
			LBK device = new LBK(typedConnection);
			return device;
		}
		/// <summary>
		/// The collection does its own locking, and the event is raised after the add completes.
		/// </summary>
		private static void AddDevice(CBI device) {
			Int32 index = devices.BB(device);
			RaiseDeviceAdded(device);
		}
		private static void RemoveDevice(CBI device) {
			devices.Remove(device);
			RaiseDeviceRemoved(device);
		}
		private static void RaiseDeviceAdded(CBI device) {
			// Added events are suppressed while IsBusy is true. Removed events are always raised.
			if (!IsBusy) {
				// Copying the field to a local keeps a concurrent unsubscribe from nulling it
				// between the check and the call.
				ZWH handler = deviceAdded;
				if (handler != null) {
					handler(device);
				}
			}
		}
		private static void RaiseDeviceRemoved(CBI device) {
			ZWH handler = deviceRemoved;
			if (handler != null) {
				handler(device);
			}
		}
		public static DeviceCollection Devices {
			get {
				return devices;
			}
		}
		public static Boolean LastSyncSucceeded {
			get {
				return lastSyncSucceeded;
			}
		}
		public static Boolean IsBusy {
			get {
				return IQC.Z;
			}
		}
		/// <summary>
		/// The getter returns the device attached to IQC's current connection, or null. The setter
		/// stores the device's FC connection, and null clears the current connection.
		/// </summary>
		public static CBI ActiveDevice {
			get {
				QVD connection = IQC.I;
				if (connection != null) {
					return DeviceCast.From(((IServiceProvider)connection).GetService(Type.GetTypeFromHandle(DeviceTypeHandle.Get())));
				}
				return null;
			}
			set {
				if (value != null) {
					IQC.I = (QVD)value.FC;
				} else {
					IQC.I = NoConnection.Value;
				}
			}
		}
		/// <summary>
		/// Lock-free subscribe: combine onto a snapshot and publish it only if the field still
		/// holds that snapshot. If another thread changed it first, CompareExchange returns the
		/// newer value and the loop retries with it.
		/// </summary>
		public static event ZWH DeviceAdded {
			add {
				ZWH current = deviceAdded;
				ZWH original = null;
				do {
					original = current;
					ZWH updated = (ZWH)Delegate.Combine(original, value);
					current = Interlocked.CompareExchange<ZWH>(ref deviceAdded, DeviceEventCast.From(updated), current);
				} while ((Object)current != (Object)original);
			}
			remove {
				ZWH current = deviceAdded;
				ZWH original = null;
				do {
					original = current;
					ZWH updated = (ZWH)Delegate.Remove(original, value);
					current = Interlocked.CompareExchange<ZWH>(ref deviceAdded, DeviceEventCast.From(updated), current);
				} while ((Object)current != (Object)original);
			}
		}
		/// <summary>
		/// Same compare-exchange loop as DeviceAdded, applied to the removed-device handlers.
		/// </summary>
		public static event ZWH DeviceRemoved {
			add {
				ZWH current = deviceRemoved;
				ZWH original = null;
				do {
					original = current;
					ZWH updated = (ZWH)Delegate.Combine(original, value);
					current = Interlocked.CompareExchange<ZWH>(ref deviceRemoved, DeviceEventCast.From(updated), current);
				} while ((Object)current != (Object)original);
			}
			remove {
				ZWH current = deviceRemoved;
				ZWH original = null;
				do {
					original = current;
					ZWH updated = (ZWH)Delegate.Remove(original, value);
					current = Interlocked.CompareExchange<ZWH>(ref deviceRemoved, DeviceEventCast.From(updated), current);
				} while ((Object)current != (Object)original);
			}
		}
	}
	/// <summary>
	/// Wraps a List guarded by the list's own ICollection.SyncRoot. Adds, removals, lookups, Clear
	/// and the indexer setter lock. Count, Contains, CopyTo(CBI[]), the indexer getter and both
	/// enumerators read without locking.
	/// </summary>
	public sealed class DeviceCollection : ICollection, YWH, IEnumerable
		, ICollection<CBI>, IEnumerable<CBI>
	{
		private List<CBI> items;
		internal DeviceCollection() {
			items = new List<CBI>();
		}
		/// <summary>
		/// Returns the index the new item occupies, which is the count before the add. With three
		/// items present, it returns 3.
		/// </summary>
		public Int32 BB(CBI device) {
			Object syncRoot = SyncRoot;
			Monitor.Enter(syncRoot);
			try {
				Int32 index = items.Count;
				items.Add(device);
				return index;
			} finally {
				Monitor.Exit(syncRoot);
			}
		}
		public Boolean Remove(CBI item) {
			Object syncRoot = SyncRoot;
			Monitor.Enter(syncRoot);
			try {
				return items.Remove(item);
			} finally {
				Monitor.Exit(syncRoot);
			}
		}
		/// <summary>
		/// Removes by position. An index outside 0..Count-1 throws ArgumentOutOfRangeException from
		/// the list.
		/// </summary>
		public void BB(Int32 index) {
			Object syncRoot = SyncRoot;
			Monitor.Enter(syncRoot);
			try {
				items.RemoveAt(index);
			} finally {
				Monitor.Exit(syncRoot);
			}
		}
		public CBI BB(QVD connection) {
			return BB(connection.DE);
		}
		/// <summary>
		/// Iterates under the lock, so the list cannot change during the scan. Returns null when no
		/// device's connection descriptor equals the argument.
		/// </summary>
		public CBI BB(SUD descriptor) {
			Object syncRoot = SyncRoot;
			Monitor.Enter(syncRoot);
			try {
				CBI device;
				foreach (Object item in this) {
					device = DeviceCast.From(item);
					if (descriptor.Equals(device.FC.DE)) {
						return device;
					}
				}
				return NoDevice.Value;
			} finally {
				Monitor.Exit(syncRoot);
			}
		}
		/// <summary>
		/// A null or empty IMEI returns null at once. Devices with an empty IMEI are skipped. The
		/// match is case-insensitive, so "abc" finds "ABC", but the connection kind must also equal
		/// the argument.
		/// </summary>
		public CBI BB(String imei, XVD kind) {
			Object syncRoot = SyncRoot;
			Monitor.Enter(syncRoot);
			try {
				if (!String.IsNullOrEmpty(imei)) {
					CBI device;
					foreach (Object item in this) {
						device = DeviceCast.From(item);
						if (!String.IsNullOrEmpty(device.SC.IMEI)) {
							if (String.Compare(imei, device.SC.IMEI, true) == 0) {
								if (device.FC.JD == kind) {
									return device;
								}
							}
						}
					}
				}
			} finally {
				Monitor.Exit(syncRoot);
			}
			return null;
		}
		public void CopyTo(Array array, Int32 index) {
			Object syncRoot = SyncRoot;
			Monitor.Enter(syncRoot);
			try {
				((ICollection)items).CopyTo(array, index);
			} finally {
				Monitor.Exit(syncRoot);
			}
		}
		public Int32 Count {
			get {
				return items.Count;
			}
		}
		public Boolean IsSynchronized {
			get {
				return true;
			}
		}
		/// <summary>
		/// Copies the list under the lock, so a caller can walk the array while other threads
		/// change the collection.
		/// </summary>
		public CBI[] BB() {
			Object syncRoot = SyncRoot;
			Monitor.Enter(syncRoot);
			try {
				return items.ToArray();
			} finally {
				Monitor.Exit(syncRoot);
			}
		}
		public Object SyncRoot {
			get {
				return ((ICollection)items).SyncRoot;
			}
		}
		/// <summary>
		/// Returns the live list enumerator without locking. If another thread changes the list
		/// during enumeration, the next MoveNext throws InvalidOperationException.
		/// </summary>
		public IEnumerator GetEnumerator() {
			return items.GetEnumerator();
		}
		[IndexerName("Item")]
		public CBI this[Int32 index] {
			get {
				return items[index];
			}
			set {
				Object syncRoot = SyncRoot;
				Monitor.Enter(syncRoot);
				try {
					items[index] = value;
				} finally {
					Monitor.Exit(syncRoot);
				}
			}
		}
		/// <summary>
		/// The explicit ICollection&lt;CBI&gt;.Add discards the index returned by BB.
		/// </summary>
		void ICollection<CBI>.Add(CBI device) {
			BB(device);
		}
		public void Clear() {
			Object syncRoot = SyncRoot;
			Monitor.Enter(syncRoot);
			try {
				items.Clear();
			} finally {
				Monitor.Exit(syncRoot);
			}
		}
		public Boolean Contains(CBI item) {
			return items.Contains(item);
		}
		public void CopyTo(CBI[] array, Int32 arrayIndex) {
			items.CopyTo(array, arrayIndex);
		}
		public Boolean IsReadOnly {
			get {
				return false;
			}
		}
		IEnumerator<CBI> IEnumerable<CBI>.GetEnumerator() {
			return items.GetEnumerator();
		}
	}
	/// <summary>
	/// Returning null from InitializeLifetimeService gives the remoted object an unlimited lease,
	/// so it is not disconnected when a lease expires.
	/// </summary>
	public class DeviceManagerService : MarshalByRefObject, WWH, XWH {
		public DeviceManagerService() {
		}
		public override Object InitializeLifetimeService() {
			return null;
		}
		public YWH I {
			get {
				return DeviceManager.Devices;
			}
		}
		public CBI Z {
			get {
				return DeviceManager.ActiveDevice;
			}
			set {
				DeviceManager.ActiveDevice = value;
			}
		}
	}
	internal class ResourceStrings {
		internal static readonly byte[] data = null;
		/// <summary>
		/// Runs once per AppDomain. The resource name is stored Base64-encoded and is decoded as
		/// UTF-8 before the manifest lookup.
		/// </summary>
		static ResourceStrings() {
			if (data == null) {
				String name = "RGV2aWNlTWFuYWdlbWVudCQ=";
				Byte[] nameBytes = Convert.FromBase64String(name);
				name = System.Text.Encoding.UTF8.GetString(nameBytes, 0, nameBytes.Length);
				Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
				data = ResourceDecoder.Read(0x61, stream);
			}
		}
		public ResourceStrings() {
		}
		/// <summary>
		/// Reads a length-prefixed UTF-16 string. A first byte with its top bit clear is the length
		/// itself (0x0A gives 10 bytes, so 5 characters). A top-bit pattern of 10 gives a 15-bit
		/// length over two bytes (0x81 0x00 gives 256), and 11 gives a 30-bit length over four
		/// bytes. The length counts bytes, not characters. Results are interned, so repeated
		/// lookups share one instance.
		/// </summary>
		internal static String Get(Int32 offset) {
			Int32 length = 0;
			if ((data[offset] & 0x80) == 0) {
				length = data[offset];
				offset++;
			} else if ((data[offset] & 0x40) == 0) {
				length = (data[offset] & 0x7f) << 8;
				length |= data[offset + 1];
				offset += 2;
			} else {
				length = (data[offset] & 0x3f) << 24;
				length |= data[offset + 1] << 16;
				length |= data[offset + 2] << 8;
				length |= data[offset + 3];
				offset += 4;
			}
			if (length < 1) {
				return String.Empty;
			}
			String text = System.Text.Encoding.Unicode.GetString(data, offset, length);
			return String.Intern(text);
		}
	}
	/// <summary>
	/// The decrypt and inflate buffers are static and reused by every call, which is why ReadLocked
	/// serializes decoding.
	/// </summary>
	internal class ResourceDecoder {
		private static readonly Object syncRoot = new Object();
		private static readonly Int32 decryptBufferCapacity = Int32.MaxValue;
		private static readonly Int32 inflateBufferCapacity = Int32.MinValue;
		private static readonly MemoryStream decryptBuffer = new MemoryStream(0);
		private static readonly MemoryStream inflateBuffer = new MemoryStream(0);
		private static readonly Byte options = 0;
		/// <summary>
		/// Keeps the simple assembly name, the text before the first comma of FullName.
		/// </summary>
		private static String GetAssemblyName(System.Reflection.Assembly assembly) {
			String name = assembly.FullName;
			Int32 comma = name.IndexOf(',');
			if (comma >= 0) {
				name = name.Substring(0, comma);
			}
			return name;
		}
		/// <summary>
		/// Reads the 16 hex digits after "PublicKeyToken=", skipping 0xf = 15 characters for that
		/// prefix, into 8 bytes. BitConverter uses machine byte order, so on little-endian hardware
		/// the reverse restores the written order: "0123456789abcdef" becomes 01 23 ... ef. A
		/// "null" token returns NoBytes.Value, and a parse failure returns null.
		/// </summary>
		private static Byte[] GetPublicKeyToken(System.Reflection.Assembly assembly) {
			try {
				String name = assembly.FullName;
				Int32 start = name.IndexOf("PublicKeyToken=");
				if (start < 0) {
					start = name.IndexOf("publickeytoken=");
				}
				if (start < 0) {
					return NoBytes.Value;
				}
				start += 0xf;
				if (name[start] == 'n' || name[start] == 'N') {
					return NoBytes.Value;
				}
				String hex = name.Substring(start, 0x10);
				Int64 token = Int64.Parse(hex, System.Globalization.NumberStyles.HexNumber);
				Byte[] tokenBytes = BitConverter.GetBytes(token);
				Array.Reverse(tokenBytes);
				return tokenBytes;
			} catch {
			}
			return null;
		}
		internal static Byte[] ReadLocked(Stream input) {
			Byte[] result = null;
			Object lockObject = null;
			Monitor.Enter(lockObject = syncRoot);
			try {
				result = Decode(0x61, input);
			} finally {
				Monitor.Exit(lockObject);
			}
			return result;
		}
		/// <summary>
		/// If taking the lock raises HostProtectionException, decoding runs without the lock.
		/// </summary>
		internal static Byte[] Read(Int64 token, Stream input) {
			try {
				return ResourceDecoder.ReadLocked(input);
			} catch (HostProtectionException) {
				return ResourceDecoder.Decode(0x61, input);
			}
		}
		/// <summary>
		/// The first byte is complemented into flags, so a flag is on when its bit is clear in the
		/// stream: a first byte of 0xF5 gives 0x0A, which enables both decryption (bit 2) and
		/// inflation (bit 8). Three more header bytes are skipped. When neither flag is set, the
		/// remaining input is returned unchanged.
		/// </summary>
		internal static Byte[] Decode(Int64 token, Stream input) {
			Stream source = input;
			MemoryStream result = NoStream.Value;
			UInt16 flags = (UInt16)input.ReadByte();
			flags = (UInt16)~flags;
			for (Int32 headerIndex = 1; headerIndex < 4; headerIndex++) {
				Int32 skipped = input.ReadByte();
			}
			if ((flags & 2) != 0) {
				DESCryptoServiceProvider des = new DESCryptoServiceProvider();
				Byte[] iv = ByteArrays.Create(8);
				// The stream supplies the 8-byte IV and then the 8-byte key, in that order.
				Int32 ivRead = input.Read(iv, 0, 8);
				des.IV = iv;
				Byte[] key = ByteArrays.Create(8);
				Int32 keyRead = input.Read(key, 0, 8);
				Boolean keyIsEmpty = true;
				Byte[] keyBytes = key;
				for (Int32 keyIndex = 0; keyIndex < (Int32)ByteArrayLength.Of(keyBytes); keyIndex++) {
					Byte keyByte = keyBytes[keyIndex];
					if (keyByte != 0) {
						keyIsEmpty = false;
						break;
					}
				}
				// When every key byte read is zero, the executing assembly's public key token is
				// used as the key instead.
				if (keyIsEmpty) {
					key = GetPublicKeyToken(System.Reflection.Assembly.GetExecutingAssembly());
				}
				des.Key = key;
				if (decryptBuffer == null) {
					if (decryptBufferCapacity == Int32.MaxValue) {
						decryptBuffer.Capacity = (Int32)input.Length;
					} else {
						decryptBuffer.Capacity = decryptBufferCapacity;
					}
				}
				decryptBuffer.Position = 0L;
				ICryptoTransform decryptor = des.CreateDecryptor();
				Int32 inputBlockSize = decryptor.InputBlockSize;
				Int32 outputBlockSize = decryptor.OutputBlockSize;
				Byte[] outputBlock = ByteArrays.Create(decryptor.OutputBlockSize);
				Byte[] inputBlock = ByteArrays.Create(decryptor.InputBlockSize);
				Int32 offset = (Int32)input.Position;
				// Full blocks are decrypted while more than one block remains, leaving the last
				// block to TransformFinalBlock, which strips padding. With 8-byte blocks, a
				// 52-byte stream and the data starting at 20, the loop handles offsets 20, 28 and
				// 36, and the final call takes bytes 44 to 51.
				while (offset + inputBlockSize < input.Length) {
					Int32 blockRead = input.Read(inputBlock, 0, inputBlockSize);
					Int32 written = decryptor.TransformBlock(inputBlock, 0, inputBlockSize, outputBlock, 0);
					decryptBuffer.Write(outputBlock, 0, written);
					offset += inputBlockSize;
				}
				Int32 lastRead = input.Read(inputBlock, 0, (Int32)(input.Length - offset));
				Byte[] finalBlock = decryptor.TransformFinalBlock(inputBlock, 0, (Int32)(input.Length - offset));
				decryptBuffer.Write(finalBlock, 0, (Int32)ByteArrayLength.Of(finalBlock));
				// Rewinding the decrypted buffer lets the inflate step read plaintext from its
				// start.
				source = decryptBuffer;
				source.Position = 0L;
				result = decryptBuffer;
			}
			if ((flags & 8) != 0) {
				try {
					if (inflateBuffer == null) {
						if (inflateBufferCapacity == Int32.MinValue) {
							inflateBuffer.Capacity = (Int32)source.Length * 2;
						} else {
							inflateBuffer.Capacity = inflateBufferCapacity;
						}
					}
					inflateBuffer.Position = 0L;
					// Reads in 1000-byte chunks until a read returns fewer than 1000 bytes. If
					// inflation throws, the exception is swallowed and the result stays whatever
					// the decrypt step produced.
					System.IO.Compression.DeflateStream inflater = new System.IO.Compression.DeflateStream(source, System.IO.Compression.CompressionMode.Decompress);
					Int32 chunkSize = 1000;
					Byte[] chunk = ByteArrays.Create(chunkSize);
					Int32 count;
					do {
						count = inflater.Read(chunk, 0, chunkSize);
						if (count > 0) {
							inflateBuffer.Write(chunk, 0, count);
						}
					} while (count >= chunkSize);
					result = inflateBuffer;
				} catch (Exception) {
				}
			}
			if (result != null) {
				return result.ToArray();
			}
			// Reached only when neither step produced a result. It reads from just past the four
			// header bytes to the end of the stream.
			Byte[] remaining = ByteArrays.Create((Int32)(input.Length - input.Position));
			input.Read(remaining, 0, (Int32)ByteArrayLength.Of(remaining));
			return remaining;
		}
	}
	/// <summary>
	/// Each cast helper uses a direct cast that throws InvalidCastException on a wrong type.
	/// ConnectionCast and DisposableCast are the exceptions: they use 'as' and return null.
	/// </summary>
	internal sealed class DeviceEventCast {
		internal static ZWH From(Object value) {
			return (ZWH)value;
		}
	}
	/// <summary>
	/// This type handle is the service key under which devices are attached to their connections.
	/// </summary>
	internal sealed class DeviceTypeHandle {
		internal static RuntimeTypeHandle Get() {
			Type type = typeof(CBI);
			return type.TypeHandle;
		}
	}
	internal sealed class DeviceCast {
		internal static CBI From(Object value) {
			return (CBI)value;
		}
	}
	internal sealed class PcConnectionCast {
		internal static LYJ From(Object value) {
			return (LYJ)value;
		}
	}
	internal sealed class AdConnectionCast {
		internal static YQL From(Object value) {
			return (YQL)value;
		}
	}
	internal sealed class ShortIdConnectionCast {
		internal static VVD From(Object value) {
			return (VVD)value;
		}
	}
	internal sealed class LongIdConnectionCast {
		internal static ZXE From(Object value) {
			return (ZXE)value;
		}
	}
	internal sealed class GiConnectionCast {
		internal static JD From(Object value) {
			return (JD)value;
		}
	}
	internal sealed class ConnectionCast {
		internal static QVD From(Object value) {
			return value as QVD;
		}
	}
	internal sealed class SyncCompletedHandlerCast {
		internal static ZALRELIN.Device.SyncCompletedHandler From(Object value) {
			return (ZALRELIN.Device.SyncCompletedHandler)value;
		}
	}
	internal sealed class DisposableCast {
		internal static IDisposable From(Object value) {
			return value as IDisposable;
		}
	}
	internal sealed class ByteArrays {
		internal static Byte[] Create(Int32 length) {
			Byte[] bytes = new Byte[length];
			return bytes;
		}
	}
	internal sealed class ByteArrayLength {
		internal static UIntPtr Of(Byte[] bytes) {
			return (UIntPtr)bytes.Length;
		}
	}
	/// <summary>
	/// The No* holders each expose a null value of their type.
	/// </summary>
	internal sealed class NoConnection {
		internal static QVD Value = null;
	}
	internal sealed class NoDevice {
		internal static CBI Value = null;
	}
	internal sealed class NoStream {
		internal static MemoryStream Value = null;
	}
	internal sealed class NoBytes {
		internal static Byte[] Value = null;
	}
}
