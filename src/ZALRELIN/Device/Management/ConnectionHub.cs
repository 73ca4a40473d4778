/*
 * Keeps the program's list of live device connections (USB and wireless) and raises events when
 * devices appear, disappear or are disposed. Device ids come from scan tasks and from OS
 * device-change callbacks. Each id is resolved through _informer, ConnectionFilter and
 * USBDriverManager into device info, then into a platform-specific connection, which
 * _HandleConnectionInserted(IDeviceConnection) adds to _connections before raising
 * ConnectionInserted. A connection that reports loss moves to _barelys, where a timer disposes it
 * after 5 seconds unless a later insert reclaims it. Scans, notifications and wireless adds
 * serialize on _connections.SyncRoot, and once CloseAllConnection sets _isClosedAll, scan loops
 * stop early and insert events are no longer raised.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using ZALRELIN.Common;
using ZALRELIN.Device.Connection;
using ZALRELIN.Device.Interop;
using ZALRELIN.Device.Util;

namespace ZALRELIN.Device.Management
{
	/// <summary>
	/// 连接管理器。
	/// </summary>
	public static class ConnectionHub
	{
		/// <summary>
		/// Value of the Win32 WM_DEVICECHANGE message, the kind of message whose parameters
		/// WmDeviceChange passes on to USBDevice.
		/// </summary>
		public const int WM_DEVICECHANGE = 0x0219;

		#region private static DeviceConnectionList _connections

		/// <summary>
		/// Live connections. Their SyncRoot is the lock taken by scans, device notifications and
		/// wireless adds. Entries are added only by _HandleConnectionInserted(IDeviceConnection)
		/// and removed by the Losted handler or CloseAllConnection.
		/// </summary>
		private static DeviceConnectionList _connections = new DeviceConnectionList();

		#endregion

		#region private static DeviceConnectionList _barelys

		/// <summary>
		/// Connections that reported loss and wait for disposal. A replug found by
		/// _HandleConnectionInserted(string) takes the same object back out, and _OnTimerElapsed
		/// disposes those lost for 5 seconds or more.
		/// </summary>
		private static DeviceConnectionList _barelys = new DeviceConnectionList();

		#endregion

		#region private static USBDeviceBaseInfoList _unsupportDevices

		/// <summary>
		/// Infos of devices that could not be turned into a connection.
		/// _HandleUnsupportDeviceInserted skips an Id that is already present, so each Id appears
		/// at most once.
		/// </summary>
		private static USBDeviceBaseInfoList _unsupportDevices = new USBDeviceBaseInfoList();

		#endregion

		#region private static DeviceNodeInformer _informer

		/// <summary>
		/// Resolves device id strings to DeviceNodeInfo objects and looks up cached older nodes for
		/// the same hardware.
		/// </summary>
		private static DeviceNodeInformer _informer = new DeviceNodeInformer();

		#endregion

		#region private static System.Timers.Timer _timer

		/// <summary>
		/// Sweep timer. It is null while no lost connection is pending, is replaced on every
		/// _InitializeTimer call and is nulled by _DisposeTimer.
		/// </summary>
		private static System.Timers.Timer _timer = null;

		#endregion        
		#region private static bool _isLoaded

		/// <summary>
		/// Set from IsSuccessCompleted each time a USB scan completes and reaches the end of
		/// _HandleScanCompleted.
		/// </summary>
		private static bool _isLoaded = false;

		#endregion

		#region private static int _preventingEventCount

		/// <summary>
		/// Nesting depth of BeginPreventingEvents/EndPreventingEvents. While it is above zero, a
		/// lost connection only bumps _barelyCount instead of starting the timer, and the outermost
		/// EndPreventingEvents starts the timer for those deferred losses.
		/// </summary>
		private static int _preventingEventCount = 0;

		#endregion

		#region private static int _barelyCount

		/// <summary>
		/// Number of lost connections waiting for a sweep. _HandleConnectionLosted increments it
		/// while events are deferred, and it is reset from _barelys.Count after each sweep.
		/// </summary>
		private static int _barelyCount = 0;

		#endregion

		#region private static bool _isClosedAll

		/// <summary>
		/// Set by CloseAllConnection and not cleared anywhere in this class. Scan loops test it to
		/// abort, and insert events check it before firing.
		/// </summary>
		private static bool _isClosedAll = false;

		#endregion        

		#region public static bool Loaded

		/// <summary>
		/// 表示是否完成初始化。
		/// </summary>
		public static bool Loaded
		{
			get { return _isLoaded; }
		}

		#region public static bool IsClosedAll

		/// <summary>
		/// 表示是否正在关闭，发出这个信号通知关闭所有手机操作。
		/// </summary>
		public static bool IsClosedAll
		{
			get { return _isClosedAll; }
		}

		#endregion

		#endregion

		#region public static DeviceConnectionList Devices

		/// <summary>
		/// 设备连接列表。
		/// </summary>
		public static DeviceConnectionList Devices
		{
			get { return _connections; }
		}

		#endregion

		#region public static USBDeviceBaseInfoList UnsupportDevices

		/// <summary>
		/// 当期连接的不受支持的USB设备列表。
		/// </summary>
		public static USBDeviceBaseInfoList UnsupportDevices
		{
			get { return _unsupportDevices; }
		}

		#endregion

		#region public static event DeviceConnectionChangedEventHandler ConnectionInserted

		/// <summary>
		/// Backing delegate for ConnectionInserted, read into a local before each raise.
		/// </summary>
		private static DeviceConnectionChangedEventHandler __DeviceConnectionInsertedEvent;
		/// <summary>
		/// 当有设备连接进来时的事件。
		/// </summary>
		public static event DeviceConnectionChangedEventHandler ConnectionInserted
		{
			add
			{
				// Lock-free subscribe: combine the handler into the last value read, then
				// CompareExchange stores the result only if the field still holds that value.
				// Otherwise the loop retries with the value another thread just stored, so
				// concurrent subscribers are not lost.
				DeviceConnectionChangedEventHandler _oldHandler = __DeviceConnectionInsertedEvent;
				DeviceConnectionChangedEventHandler _assumed;

				do
				{
					_assumed = _oldHandler;
					_oldHandler = Interlocked.CompareExchange<DeviceConnectionChangedEventHandler>(
									ref __DeviceConnectionInsertedEvent, (DeviceConnectionChangedEventHandler)Delegate.Combine(_assumed, value), _oldHandler);
				} while (_oldHandler != _assumed);
			}
			remove
			{
				// Same retry loop for unsubscribing. Delegate.Remove drops the last occurrence of
				// the handler, and removing a handler that was never added stores the unchanged
				// list and exits after one pass.
				DeviceConnectionChangedEventHandler _oldHandler = __DeviceConnectionInsertedEvent;
				DeviceConnectionChangedEventHandler _assumed;

				do
				{
					_assumed = _oldHandler;
					_oldHandler = Interlocked.CompareExchange<DeviceConnectionChangedEventHandler>(
									ref __DeviceConnectionInsertedEvent, (DeviceConnectionChangedEventHandler)Delegate.Remove(_assumed, value), _oldHandler);
				} while (_oldHandler != _assumed);
			}
		}

		#endregion

		#region public static event DeviceConnectionChangedEventHandler ConnectionRemoved

		/// <summary>
		/// Backing delegate for ConnectionRemoved. This event is raised when a connection moves to
		/// _barelys or is closed with raiseEvent true, and it is not suppressed after
		/// CloseAllConnection.
		/// </summary>
		private static DeviceConnectionChangedEventHandler __DeviceConnectionRemovedEvent;
		/// <summary>
		/// 当设备连接移除时的事件。
		/// </summary>
		public static event DeviceConnectionChangedEventHandler ConnectionRemoved
		{
			add
			{
				DeviceConnectionChangedEventHandler _oldHandler = __DeviceConnectionRemovedEvent;
				DeviceConnectionChangedEventHandler _assumed;

				do
				{
					_assumed = _oldHandler;
					_oldHandler = Interlocked.CompareExchange<DeviceConnectionChangedEventHandler>(
									ref __DeviceConnectionRemovedEvent, (DeviceConnectionChangedEventHandler)Delegate.Combine(_assumed, value), _oldHandler);
				} while (_oldHandler != _assumed);
			}
			remove
			{
				DeviceConnectionChangedEventHandler _oldHandler = __DeviceConnectionRemovedEvent;
				DeviceConnectionChangedEventHandler _assumed;

				do
				{
					_assumed = _oldHandler;
					_oldHandler = Interlocked.CompareExchange<DeviceConnectionChangedEventHandler>(
									ref __DeviceConnectionRemovedEvent, (DeviceConnectionChangedEventHandler)Delegate.Remove(_assumed, value), _oldHandler);
				} while (_oldHandler != _assumed);
			}
		}

		#endregion

		#region public static event DeviceConnectionChangedEventHandler ConnectionDisposed

		/// <summary>
		/// Backing delegate for ConnectionDisposed, raised after a lost connection is swept or a
		/// connection is disposed by CloseAllConnection.
		/// </summary>
		private static DeviceConnectionChangedEventHandler __DeviceConnectionDisposedEvent;
		/// <summary>
		/// 当设备连接关闭时的事件。
		/// </summary>
		public static event DeviceConnectionChangedEventHandler ConnectionDisposed
		{
			add
			{
				DeviceConnectionChangedEventHandler _oldHandler = __DeviceConnectionDisposedEvent;
				DeviceConnectionChangedEventHandler _assumed;

				do
				{
					_assumed = _oldHandler;
					_oldHandler = Interlocked.CompareExchange<DeviceConnectionChangedEventHandler>(
									ref __DeviceConnectionDisposedEvent, (DeviceConnectionChangedEventHandler)Delegate.Combine(_assumed, value), _oldHandler);
				} while (_oldHandler != _assumed);
			}
			remove
			{
				DeviceConnectionChangedEventHandler _oldHandler = __DeviceConnectionDisposedEvent;
				DeviceConnectionChangedEventHandler _assumed;

				do
				{
					_assumed = _oldHandler;
					_oldHandler = Interlocked.CompareExchange<DeviceConnectionChangedEventHandler>(
									ref __DeviceConnectionDisposedEvent, (DeviceConnectionChangedEventHandler)Delegate.Remove(_assumed, value), _oldHandler);
				} while (_oldHandler != _assumed);
			}
		}

		#endregion

		#region public static event UnsupportDeviceEventHandler UnsupportDeviceInserted

		/// <summary>
		/// Backing delegate for UnsupportDeviceInserted, raised once per new unsupported Id and not
		/// after CloseAllConnection.
		/// </summary>
		private static UnsupportDeviceEventHandler __UnsupportDeviceInsertedEvent;
		/// <summary>
		/// 当有不可识别的设备连接时的事件。
		/// </summary>
		public static event UnsupportDeviceEventHandler UnsupportDeviceInserted
		{
			add
			{
				UnsupportDeviceEventHandler _oldHandler = __UnsupportDeviceInsertedEvent;
				UnsupportDeviceEventHandler _assumed;

				do
				{
					_assumed = _oldHandler;
					_oldHandler = Interlocked.CompareExchange<UnsupportDeviceEventHandler>(
									ref __UnsupportDeviceInsertedEvent, (UnsupportDeviceEventHandler)Delegate.Combine(_assumed, value), _oldHandler);
				} while (_oldHandler != _assumed);
			}
			remove
			{
				UnsupportDeviceEventHandler _oldHandler = __UnsupportDeviceInsertedEvent;
				UnsupportDeviceEventHandler _assumed;

				do
				{
					_assumed = _oldHandler;
					_oldHandler = Interlocked.CompareExchange<UnsupportDeviceEventHandler>(
									ref __UnsupportDeviceInsertedEvent, (UnsupportDeviceEventHandler)Delegate.Remove(_assumed, value), _oldHandler);
				} while (_oldHandler != _assumed);
			}
		}

		#endregion

		#region public static event UnsupportDeviceEventHandler UnsupportDeviceRemoved

		/// <summary>
		/// Backing delegate for UnsupportDeviceRemoved, raised when an unsupported device's node is
		/// no longer available.
		/// </summary>
		private static UnsupportDeviceEventHandler __UnsupportDeviceRemovedEvent;
		/// <summary>
		/// 当有不可识别的设备移除时的事件。
		/// </summary>
		public static event UnsupportDeviceEventHandler UnsupportDeviceRemoved
		{
			add
			{
				UnsupportDeviceEventHandler _oldHandler = __UnsupportDeviceRemovedEvent;
				UnsupportDeviceEventHandler _assumed;

				do
				{
					_assumed = _oldHandler;
					_oldHandler = Interlocked.CompareExchange<UnsupportDeviceEventHandler>(
									ref __UnsupportDeviceRemovedEvent, (UnsupportDeviceEventHandler)Delegate.Combine(_assumed, value), _oldHandler);
				} while (_oldHandler != _assumed);
			}
			remove
			{
				UnsupportDeviceEventHandler _oldHandler = __UnsupportDeviceRemovedEvent;
				UnsupportDeviceEventHandler _assumed;

				do
				{
					_assumed = _oldHandler;
					_oldHandler = Interlocked.CompareExchange<UnsupportDeviceEventHandler>(
									ref __UnsupportDeviceRemovedEvent, (UnsupportDeviceEventHandler)Delegate.Remove(_assumed, value), _oldHandler);
				} while (_oldHandler != _assumed);
			}
		}

		#endregion

		/// <summary>
		/// Runs once before any member of the hub is first used. It initializes ConnectionFilter
		/// before any scan can query it and hooks process exit so connections are closed then.
		/// </summary>
		static ConnectionHub()
		{
			ConnectionFilter.Initialize();

			AppDomain.CurrentDomain.ProcessExit += delegate
				{
					// Captured before the close, because CloseAllConnection empties _connections
					// and the count would then read 0.
					int _closeCount = _connections.Count;
					// False means no ConnectionRemoved events at exit, but each connection is
					// still disposed and ConnectionDisposed is still raised.
					CloseAllConnection(false);
					if (_closeCount > 0)//加入此逻辑是遇到缓存写入过程还没结束就直接退出了，导致数据丢失。
					{
						// The exit is held back one second only when at least one connection was
						// open; with none, the process ends without waiting.
						Thread.Sleep(1000);
					}
				};
		}

		#region public static IAsyncTask WirelessScan(SyncCompletedHandler completed, object userState)

		/// <summary>
		/// 扫描无线可连接的手机。
		/// </summary>
		/// <param name="completed"></param>
		/// <param name="userState"></param>
		/// <returns></returns>
		public static IAsyncTask WirelessScan(SyncCompletedHandler completed, object userState)
		{
			string _taskName = string.Empty;
			AsyncTask _task = AsyncTask.NewTask(_taskName, delegate(AsyncTask task, object state)
															{
																// The wireless query runs on the task's thread
																// before the lock is taken, so probing the network
																// does not block USB inserts and removals.
																List<ZALRELIN.Device.Connection.IWirelessConnectionInfo> _infos = ConnectionFilter.QueryWirelessHandSetInfo(task);
																lock (_connections.SyncRoot)
																{
																	// Collects every connection matched or created in
																	// this scan. The second loop treats any non-Serial
																	// connection missing from it as gone.
																	Dictionary<IDeviceConnection, IWirelessConnectionInfo> _connectionDict = new Dictionary<IDeviceConnection, IWirelessConnectionInfo>();
																	foreach (IWirelessConnectionInfo _info in _infos)
																	{
																		// Returning false ends the task without the removal
																		// pass, so stale wireless connections stay until a
																		// later scan.
																		if (_isClosedAll)
																		{
																			return false;
																		}
																		// Infos for unsupported platforms are neither added
																		// nor recorded as seen. An existing non-Serial
																		// connection matching such an info is therefore
																		// removed below.
																		if (!ConnectionFilter.IsSupportPlatform(_info.OSPlatform))
																		{
																			continue;
																		}
																        IDeviceConnection _findConnection = _connections.Find(_info);
																        if (_findConnection != null)
																        {
																            _connectionDict.Add(_findConnection, _info);
																        }
																        else
																        {
																            // An unknown device gets a new connection that is
																            // registered at once, which adds it to _connections
																            // and raises ConnectionInserted.
																            IDeviceConnection _connection = _info.CreateConnection();
																            _HandleConnectionInserted(_connection);
																            _connectionDict.Add(_connection, _info);
																        }
																    }
																	//根据扫描到的连接数据更新已经存在连接列表
																	BeginPreventingEvents();
																	try
																	{
																		// Walks from the end so that, if a removal shrinks
																		// _connections during the loop, the indexes not yet
																		// visited stay valid.
																		for (int _i = _connections.Count - 1; _i >= 0; _i--)
																		{
																			if (_isClosedAll)
																			{
																				return false;
																			}
																			IDeviceConnection _connection = _connections[_i];
																			// Serial (USB) connections are left to the USB scan.
																			// Only other modes are checked against this wireless
																			// result.
																			if (_connection.Mode != DeviceConnectionMode.Serial)
																			{
																				if (!_connectionDict.ContainsKey(_connection))
																				{
																					_HandleConnectionRemoved(_connection);
																				}
																			}
																		}
																	}
																	finally
																	{
																		// The finally block keeps the counter balanced even
																		// on the early return false. Reaching zero starts
																		// the sweep timer for any losses deferred during the
																		// loop.
																		EndPreventingEvents();
																	}
																}
																return true;
															}, null, completed, userState);
			_task.Start();
			return _task;
		}

		#endregion

		#region public static IAsyncTask Scan(SyncCompletedHandler completed, object userState)
		/// <summary>
		/// 扫描连接上的外部设备。
		/// <para>注：此方法会触发相关连接变化事件。</para>
		/// </summary>
		/// <param name="completed">异步扫描完成后回调的方法。</param>
		/// <param name="userState">异步扫描任务用户自定义对象。</param>
		/// <returns></returns>
		/// <remarks>事件的触发顺序先是<see cref="E:ConnectionInserted">连接插入事件</see>或者<see cref="E:UnsupportDeviceInserted">不可识别的手机插入事件</see>，
		/// 再是<see cref="E:ConnectionRemoved">连接移除事件</see>或者<see cref="E:UnsupportDeviceRemoved">不可识别的手机移除事件</see></remarks>
		public static IAsyncTask Scan(SyncCompletedHandler completed, object userState)
		{
			// Same as Scan(false, ...), which lets the scan task reuse its last result when a scan
			// has already run.
			return Scan(false, completed, userState);
		}
		/// <summary>
		/// 扫描连接上的外部设备。
		/// <para>注：此方法会触发相关连接变化事件。</para>
		/// </summary>
		/// <param name="rescan">如果此参数为true重新扫描连接上的手机，如果为false且第一次扫描过则直接返回最近一次扫描结果。</param>
		/// <param name="completed">异步扫描完成后回调的方法。</param>
		/// <param name="userState">异步扫描任务用户自定义对象。</param>
		/// <returns></returns>
		/// <remarks>事件的触发顺序先是<see cref="E:ConnectionInserted">连接插入事件</see>或者<see cref="E:UnsupportDeviceInserted">不可识别的手机插入事件</see>，
		/// 再是<see cref="E:ConnectionRemoved">连接移除事件</see>或者<see cref="E:UnsupportDeviceRemoved">不可识别的手机移除事件</see></remarks>
		public static IAsyncTask Scan(bool rescan, SyncCompletedHandler completed, object userState)
		{
			// The task is built and queued on the scheduler by _NewScanTask, and only then
			// started.
			AsyncTask _task = _NewScanTask(rescan, completed, userState);
			_task.Start();
			return _task;
		}

		/// <summary>
		/// Builds a USB scan task whose completion first updates the hub's lists and then calls the
		/// caller's callback.
		/// </summary>
		internal static AsyncTask _NewScanTask(bool rescan, SyncCompletedHandler completed, object userState)
		{
			bool _rescan = rescan;
			// Multicast delegates run in the order they were combined, so _HandleScanCompleted
			// finishes before completed runs. With completed null, the sum is just the hub's
			// handler.
			USBScanTask _task = new USBScanTask(_rescan, new SyncCompletedHandler(_HandleScanCompleted) + completed, userState);
			USBScanTask.Scheduler.Add(_task);
			return _task;
		}

		/// <summary>
		/// Reconciles _connections with a finished USB scan: each reported id is inserted, then
		/// older connections that are no longer present are removed.
		/// </summary>
		private static void _HandleScanCompleted(object sender, SyncCompletedEventArgs args)
		{
			if (_isClosedAll)
			{
				return;
			}
			USBScanTask _task0 = (USBScanTask)args.Task;
			lock (_connections.SyncRoot)
			{
				//目前的连接
				IDeviceConnection[] _cons = _connections.ToArray();
				List<string> _scanResults = _task0.ScanResultList;
				// A null result list changes no connection, but _isLoaded is still updated below.
				if (_scanResults != null)
				{

					foreach (string _deviceId in _scanResults)
					{
						if (_isClosedAll)
						{
							// Aborting here also skips the _isLoaded update.
							return;
						}
						// Every reported id goes through the full insert path. An id that already
						// has a live connection only has its id refreshed and, if it was lost, is
						// told it was plugged back in.
						_HandleConnectionInserted(_deviceId);
					}
					//根据扫描到的连接数据更新已经存在连接列表
					BeginPreventingEvents();
					try
					{
						for (int _i = _cons.Length - 1; _i >= 0; _i--)
						{
							if (_isClosedAll)
							{
								return;
							}
							IDeviceConnection _connection = _cons[_i];
							// A Serial connection whose id is absent from the scan result is
							// removed, and the node check below is skipped for it.
							if (_connection.Mode == DeviceConnectionMode.Serial)
							{
								if (!_scanResults.Contains(_connection.DeviceInfo.Id))
								{
									_HandleConnectionRemoved(_connection);
									continue;
								}
							}
							//再次确认该USB设备是否已经拔出
							if(_connection.DeviceInfo.OSPlatform == OSPlatform.Windows)
							{
								IUSBDeviceBaseInfo _info = _connection.DeviceInfo as IUSBDeviceBaseInfo;	
								if(!ConnectionFilter.CheckTreeNodeAvailable(_info.DeviceNode))
								{
									_HandleConnectionRemoved(_connection);
								}
							}
						}
					}
					finally
					{
						EndPreventingEvents();
					}
				}
			}
			// Leaves Loaded false after a failed scan, and true after a successful one.
			_isLoaded = args.IsSuccessCompleted;
		}

		#endregion

		#region public static bool RegisterUSBDevicesNotify(HandleRef hRecipient)

		/// <summary>
		/// Registers the window handle for USB device notifications. _begin handles each change as
		/// it arrives, and _eventHandler runs a full Scan when USBDevice invokes it.
		/// </summary>
		public static bool RegisterUSBDevicesNotify(HandleRef hRecipient)
		{
			HandleRef _handle = hRecipient;

			USBDevice.BeginUpdateEvent _begin = delegate(USBDevice.DeviceChangeInfo info, bool mayScan)
			{
				string _deviceKey = info.DeviceName;
				// An empty interface name sends the raw device name through identity lookup. Here
				// mayScan true takes the insert path and false takes the remove path.
				if (string.IsNullOrEmpty(USBDevice.GetInterfaceName(_deviceKey)))
				{
					_deviceKey = USBDevice.GetDeviceIdentity(_deviceKey, mayScan);
					// On removal, an identity that cannot be resolved falls back to the raw device
					// name, so the removal is still attempted.
					if (!mayScan && string.IsNullOrEmpty(_deviceKey))
					{
						_deviceKey = info.DeviceName;
					}
					if (!string.IsNullOrEmpty(_deviceKey))
					{
						lock (_connections.SyncRoot)
						{
							if (mayScan)
							{
								_HandleConnectionInserted(_deviceKey);
							}
							else
							{
								_HandleConnectionRemoved(_deviceKey);
							}
						}
					}
				}
				else if (mayScan && info.ClassGuid == DeviceClassGuids.GUID_DEVINTERFACE_WPD)
				{
					// A WPD interface arrival never creates a connection. It only refreshes the
					// info of an existing connection that has no WPD name yet.
					_deviceKey = USBDevice.GetDeviceIdentity(_deviceKey, mayScan);
					if (!string.IsNullOrEmpty(_deviceKey))
					{
						DeviceNodeInfo _deviceNode = _informer.GetDeviceNode(_deviceKey);
						IUSBDeviceConnection _usbCon = _connections.Find(_deviceNode);
						if (_usbCon != null)
						{
							if (!_usbCon.DeviceInfo.HasWpdName)
							{
								_usbCon.DeviceInfo.Refresh();
							}
						}
					}
				}
				else
				{
					// Any other interface change only refreshes the cached device node, without
					// raising events.
					_deviceKey = USBDevice.GetDeviceIdentity(_deviceKey, mayScan);
					if (!string.IsNullOrEmpty(_deviceKey))
					{
						DeviceNodeInfo _deviceNode = _informer.GetDeviceNode(_deviceKey);
						_deviceNode.Refresh(false);
					}
				}
			};
			EventHandler _eventHandler = delegate
			{
				ConnectionHub.Scan(null, null);
			};
			return USBDevice.RegisterUSBDevice(_handle, _begin, _eventHandler);
		}

		#endregion

		#region public static void WmDeviceChange(int Msg, IntPtr WParam, IntPtr LParam)

		/// <summary>
		/// 发现通用串行总线(USB)设备事件处理函数
		/// </summary>
		/// <param name="Msg">消息类型</param>
		/// <param name="WParam">消息类型补充信息，主要用于区分外部设备的插入和移除</param>
		/// <param name="LParam">设备数据信息</param>
		public static void WmDeviceChange(int Msg, IntPtr WParam, System.IntPtr LParam)
		{
			// Passes the raw message parameters to USBDevice, which turns them into the callbacks
			// registered above.
			USBDevice.WmDeviceChange(Msg, WParam, LParam);
		}

		#endregion

		#region private static void BeginPreventingEvents()

		private static void BeginPreventingEvents()
		{
			// Calls must be paired with EndPreventingEvents; the callers here do this through
			// try/finally.
			_preventingEventCount++;
		}

		#endregion

		#region private static void EndPreventingEvents()

		private static void EndPreventingEvents()
		{
			_preventingEventCount--;
			// Only the outermost End acts. For example, after two Begins the first End leaves the
			// count at 1, and only the second End, reaching 0, can start the timer.
			if (_preventingEventCount == 0)
			{
				if (_barelyCount > 0)
				{
					_InitializeTimer();
				}
			}
		}
		#endregion

		#region private static void _InitializeTimer()

		private static void _InitializeTimer()
		{
			// Any previous timer is closed first, so at most one sweep timer runs and each call
			// restarts the 5-second wait.
			_DisposeTimer();
			System.Timers.Timer t = new System.Timers.Timer();
			t.Elapsed += _OnTimerElapsed;
			// System.Timers.Timer raises Elapsed on a thread-pool thread, so the sweep runs
			// outside the caller's thread.
			t.Interval = 5000;
			t.AutoReset = true;
			_timer = t;
			t.Start();
		}

		#endregion

		#region private static void _DisposeTimer()

		private static void _DisposeTimer()
		{
			System.Timers.Timer t = _timer;
			if (t != null)
			{
				// The field is cleared before Close, so a tick already running sees null and does
				// not re-enable a closed timer.
				_timer = null;
				t.Close();
			}
		}

		#endregion

		#region private static void _OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)

		/// <summary>
		/// The timer is paused while it sweeps so ticks cannot overlap. _timer is read again
		/// afterwards because the sweep may have disposed it and set it to null.
		/// </summary>
		private static void _OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			System.Timers.Timer t = _timer;
			if (t != null)
			{
				t.Enabled = false;
			}
			_OnTimerElapsed();
			//确认关闭计时器
			t = _timer;
			if (_barelyCount > 0 && (t != null))
			{
				t.Enabled = true;
				// Later ticks come every 3 seconds. For example, a connection lost 3 s before the
				// first tick is kept, then removed on the next tick at about 6 s.
				t.Interval = 3000;
			}
		}

		#endregion

		#region private static void _OnTimerElapsed()

		private static void _OnTimerElapsed()
		{
			lock (_barelys.SyncRoot)
			{
				// Walks backwards because RemoveAt shifts the entries after the removed index.
				for (int _i = _barelys.Count - 1; _i >= 0; _i--)
				{
					IDeviceConnection _connection = _barelys[_i];
					string _connectionId = _connection.DeviceInfo.Id;
					double _elapsedSeconds = (DateTime.Now - _connection.LostTime).TotalSeconds;
					// Five or more seconds since the connection's LostTime: for example, lost at
					// 10:00:00 and checked at 10:00:05.2 gives 5.2 and is disposed, while 10:00:03
					// gives 3 and is kept.
					if (_elapsedSeconds >= 5)
					{
						try
						{
							// The entry is removed before Dispose, so a Dispose that throws is
							// only logged and the connection is still dropped and still reported
							// through ConnectionDisposed.
							_barelys.RemoveAt(_i);
							_connection.Dispose();
						}
						catch (Exception error)
						{
							ZALRELIN.Common.Loger.WriteLine("Dispose a lost device connection failed.", error);
						}
						_HandleConnectionDisposed(_connection);
						ZALRELIN.Common.Loger.WriteLine(string.Format("Remove connection(id={0}) from disconnect list.", _connectionId), LogLevel.Info);
					}
				}
				// The count is rebuilt from the list. When the list is empty the timer is closed
				// and _timer becomes null.
				_barelyCount = _barelys.Count;
				if (_barelyCount == 0)
				{
					_DisposeTimer();
				}
			}
		}


		#endregion

		#region private static void _HandleDeviceInfoLogging(string deviceId, IDeviceNodeInfo _deviceNode)

		/// <summary>
		/// Writes the raw node fields of an inserted device to the log. Text fields are logged only
		/// when non-empty, while the numeric ids are always logged.
		/// </summary>
		private static void _HandleDeviceInfoLogging(string deviceId, IDeviceNodeInfo _deviceNode)
		{
			ZALRELIN.Common.Loger.WriteLine("Insert deviced info:", LogLevel.Info);
			ZALRELIN.Common.Loger.WriteLine(string.Format("\t\t\tID: {0}", deviceId), LogLevel.Info);
			if (!string.IsNullOrEmpty(_deviceNode.Manufacturer))
			{
				ZALRELIN.Common.Loger.WriteLine(string.Format("\t\t\tManufacturer: {0}", _deviceNode.Manufacturer), LogLevel.Info);
			}
			if (!string.IsNullOrEmpty(_deviceNode.Product))
			{
				ZALRELIN.Common.Loger.WriteLine(string.Format("\t\t\tProduct: {0}", _deviceNode.Product), LogLevel.Info);
			}
			if (!string.IsNullOrEmpty(_deviceNode.FriendlyName))
			{
				ZALRELIN.Common.Loger.WriteLine(string.Format("\t\t\tFriendlyName: {0}", _deviceNode.FriendlyName), LogLevel.Info);
			}
			if (!string.IsNullOrEmpty(_deviceNode.SerialNumber))
			{
				ZALRELIN.Common.Loger.WriteLine(string.Format("\t\t\tSerialNumber: {0}", _deviceNode.SerialNumber), LogLevel.Info);
			}
			ZALRELIN.Common.Loger.WriteLine(string.Format("\t\t\tVID: {0}", _deviceNode.VID), LogLevel.Info);
			ZALRELIN.Common.Loger.WriteLine(string.Format("\t\t\tPID: {0}", _deviceNode.PID), LogLevel.Info);
			ZALRELIN.Common.Loger.WriteLine(string.Format("\t\t\tClassId: {0}", _deviceNode.ClassId), LogLevel.Info);
			ZALRELIN.Common.Loger.WriteLine(string.Format("\t\t\tSubClassId: {0}", _deviceNode.SubClassId), LogLevel.Info);
			ZALRELIN.Common.Loger.WriteLine(string.Format("\t\t\tProtocolId: {0}", _deviceNode.ProtocolId), LogLevel.Info);
		}

		#endregion
        
		#region private static void _HandleConnectionInserted(string deviceId)

		/// <summary>
		/// Turns one device id into a connection, or reuses one. The order is: live connection,
		/// then a connection waiting in _barelys, then a new one built from driver info.
		/// </summary>
		private static void _HandleConnectionInserted(string deviceId)
		{
			DeviceNodeInfo _deviceNode = _informer.GetDeviceNode(deviceId);
			_HandleDeviceInfoLogging(deviceId, _deviceNode);

			// Nodes the filter rejects stop here with only a log line, and do not count as
			// unsupported devices either.
			if (!ConnectionFilter.IgnoreDeviceNode(_deviceNode))//过滤掉不应该认为是可能的手机设备
			{
				// Monitor locks are reentrant, so this lock also works when the caller, such as a
				// scan or notification, already holds it.
				lock (_connections.SyncRoot)//先锁住再操作
				{
					//不管是否支持弹出U盘都应该先弹出驱动器后续无法识别再加入弹出名单，
					//存在用户仓里即使判断不是用户仓也有可能存在用户仓功能
					_deviceNode.EjectUsbStor();
					bool _isNew = false;

					//如果已经连接成功
					IUSBDeviceConnection _usbCon = null;
					// An already-live connection only has a changed id updated and, if it was
					// marked lost, is told it was plugged in again. No insert event is raised for
					// it.
					_usbCon = _connections.Find(_deviceNode);
					if (_usbCon != null)
					{
						IUSBDeviceBaseInfo _deviceInfo = _usbCon.DeviceInfo;
						if (_deviceInfo.Id != deviceId)//device id 可能会有变化，根据这个更新id
						{
							// The stored id is replaced by the node's id and the info refreshed,
							// so later lookups by the new id find this connection.
							_deviceInfo.ChangeId(_deviceNode.Id);
							_deviceInfo.Refresh();
						}
						//做断开设备处理
						IDeviceConnectionNotify _notify = _usbCon as IDeviceConnectionNotify;
						if (_notify != null && _usbCon.IsLosted)
						{
							_notify.OnPlugged();
						}
						return;//已经连接上的手机无需再操作
					}
					//如果曾经连接过又不可用
					_usbCon = _barelys.Find(_deviceNode);
					if (_usbCon != null)
					{
						_barelys.Remove(_usbCon);
						IUSBDeviceBaseInfo _deviceInfo = _usbCon.DeviceInfo;
						if (_deviceInfo.Id != deviceId)//device id 可能会有变化，根据这个更新id
						{
							_deviceInfo.ChangeId(_deviceNode.Id);
							_deviceInfo.Refresh();
						}
						//已经完成插入
						IDeviceConnectionNotify _notify = _usbCon as IDeviceConnectionNotify;
						if (_notify != null)
						{
							if (_usbCon.IsLosted)
							{
								_notify.OnPlugged();
							}
						}
						_HandleConnectionInserted((IDeviceConnection)_usbCon);
						return;//已经连接上的手机无需再操作
					}
					//获取用户已经内部缓存的当前设备信息
					DeviceNodeInfo _oldDeviceInfo = _informer.FindOldDeviceNodeInfo(_deviceNode);
					if (_oldDeviceInfo != null && _oldDeviceInfo != _deviceNode)
					{
						_deviceNode.AssignOldId(_oldDeviceInfo.Id);
						_isNew = true;
					}

					//按照已经确定读取的设备信息识别
					USBDeviceBaseInfo _m = USBDriverManager.GetDeviceInfo(_deviceNode);
					if (_isNew)
					{
						_m.IsUnknown = true;
					}
					// The phone check result is only logged. The branches below decide from the
					// platform and the port checks.
					bool _isSupport = ConnectionFilter.CheckIsPhone(_m, _deviceNode);//判断是否是手机
					if (_m.Manufacturer != _deviceNode.Manufacturer)
					{
						ZALRELIN.Common.Loger.WriteLine(string.Format("\t\t\tManufacturer: {0}", _m.Manufacturer), LogLevel.Info);
					}
					if (_m.Model != _deviceNode.Product)
					{
						ZALRELIN.Common.Loger.WriteLine(string.Format("\t\t\tModel: {0}", _m.Model), LogLevel.Info);

					}
					if (_m.FriendlyName != _deviceNode.FriendlyName)
					{
						ZALRELIN.Common.Loger.WriteLine(string.Format("\t\t\tFriendlyName: {0}", _m.FriendlyName), LogLevel.Info);
					}
					ZALRELIN.Common.Loger.WriteLine(string.Format("\t\t\tSupport: {0}", _isSupport), LogLevel.Info);

					//一个android手机VID=19d2会存在三个pid如果之前拔下线存在已卸载的驱动器则不重新安装驱动
					if (_m.OSPlatform == OSPlatform.Android)
					{
						// On this port an Android-looking device is set to Unknown and dropped,
						// without a connection and without an unsupported-device event.
						if (ConnectionFilter.CheckIsWinPhoneTweakPort(_deviceNode.VID, _deviceNode.PID))
						{
							_m.OSPlatform = OSPlatform.Unknown;
							return;
						}
					}

					// A known platform or one of the three special port kinds leads to the
					// info-level insert. An unknown device with a manufacturer that opens as a
					// mobile device also does. Anything else is dropped silently.
					if (_m.OSPlatform != OSPlatform.Unknown)
					{
						_HandleConnectionInserted(_m);
					}
					else if (ConnectionFilter.CheckIsWindowsPhoneDiskPort(_m))//pid=618E连接后会触发此消息且此消息VID,PID的信息和设备管理器中不一致，这会导致读取设备信息出错
					{
						_HandleConnectionInserted(_m);
					}
					else if (ConnectionFilter.CheckIsWPConnectPort(_m))//Android手机开启下载模式后此通知消息也是这种情况
					{
						_HandleConnectionInserted(_m);
					}
					else if (ConnectionFilter.CheckIsWindowsPhoneTweakPort(_m))//windowsPhone 外部调试端口通知消息
					{
						_HandleConnectionInserted(_m);
					}
					else if (_m.OSPlatform == OSPlatform.Unknown)
					{
						if (!string.IsNullOrEmpty(_m.Manufacturer))//由于此消息发送太快，WPD无法得到设备厂商判断淘汰
						{
							if (ConnectionFilter.TryMobileDeviceOpen(_deviceNode))
							{
								_HandleConnectionInserted(_m);
							}
						}
					}
				}
			}
			else
			{
				ZALRELIN.Common.Loger.WriteLine(string.Format("\t\t\t\t\tIgnore device node info:{0}", deviceId), LogLevel.Info);
			}
		}

		#endregion

		#region private static void _HandleConnectionRemoved(string deviceId)

		private static void _HandleConnectionRemoved(string deviceId)
		{
			// Logs the removal before the node lookup, so the id is recorded even when no node is
			// found.
			ZALRELIN.Common.Loger.WriteLine(string.Format("Remove deviced info:\r\n\t\t\t\t\tID: {0}", deviceId), LogLevel.Info);

			DeviceNodeInfo _deviceNode = _informer.GetDeviceNode(deviceId);
			if (_deviceNode != null)
			{
				// Nothing happens while the node still reports itself available, or when no node
				// is found for the id.
				if (!_deviceNode.IsAvailable)
				{
					//如果已经连接成功
					IUSBDeviceConnection _con = null;
					// A live connection goes through the removal check. Otherwise the id is
					// dropped from the unsupported list if it is there.
					_con = _connections.Find(_deviceNode);
					if (_con != null)
					{
						_HandleConnectionRemoved(_con);
					}
					else
					{
						//从不支持设备里除移
						_RemoveUnsupportDevices(deviceId);
					}

				}
			}
		}

		#endregion

		#region private static void _HandleConnectionInserted(USBDeviceBaseInfo _usbDevInfo)

		/// <summary>
		/// Picks a connection factory by platform. When the platform is unsupported or has no
		/// factory, the info is recorded as an unsupported device instead.
		/// </summary>
		private static void _HandleConnectionInserted(USBDeviceBaseInfo _usbDevInfo)
		{
			IDeviceConnection _connection = null;
			if (ConnectionFilter.IsSupportPlatform(_usbDevInfo))
			{
				switch (_usbDevInfo.OSPlatform)
				{
					case OSPlatform.Android:
						_connection = _CreateUsbAndroidConnection(_usbDevInfo);
						break;
					case OSPlatform.WindowsPhone:
					case OSPlatform.Windows:
						// Windows-family devices are reclassified by PSN length: 40 or more
						// characters makes WindowsPhone, exactly 16 makes Windows, and anything
						// else is mapped from the node's PID.
						if (_usbDevInfo.PSN.Length >= 40)
						{
							_usbDevInfo.OSPlatform = OSPlatform.WindowsPhone;
						}
						else if (_usbDevInfo.PSN.Length == 16)
						{
							_usbDevInfo.OSPlatform = OSPlatform.Windows;
						}
						else
						{
							_usbDevInfo.OSPlatform = ConnectionFilter.GetOSPlatformFromPID(_usbDevInfo.DeviceNode.PID);
						}
						// Support is checked again because the platform may have just changed. A
						// platform outside the two cases below leaves the connection null and
						// leads to the unsupported path.
						if (ConnectionFilter.IsSupportPlatform(_usbDevInfo))
						{
							switch (_usbDevInfo.OSPlatform)
							{
								case OSPlatform.WindowsPhone:
									_connection = _CreateUsbWinPhoneConnection(_usbDevInfo);
									break;
								case OSPlatform.Windows:
									_connection = _CreateUsbWinPhoneBackupConnection(_usbDevInfo);
									break;
							}
						}
						break;
					case OSPlatform.Symbian:
						_connection = _CreateUsbSymbianConnection(_usbDevInfo);
						break;
					case OSPlatform.iPhone:
						_connection = _CreateUsbIOSConnection(_usbDevInfo);
						break;
				}
			}
			if (_connection != null)
			{
				_HandleConnectionInserted(_connection);
			}
			else
			{
				_HandleUnsupportDeviceInserted(_usbDevInfo);
			}
		}

		/// <summary>
		/// Each factory builds one platform connection from the info. Only the Windows backup
		/// factory also sets the platform itself.
		/// </summary>
		private static IDeviceConnection _CreateUsbAndroidConnection(USBDeviceBaseInfo _usbDevInfo)
		{
			IDeviceConnection _connection = new AndroidDevice.AndroidConnection(_usbDevInfo);
			return _connection;
		}

		private static IDeviceConnection _CreateUsbWinPhoneConnection(USBDeviceBaseInfo _usbDevInfo)
		{
			IDeviceConnection _connection = new IOSDevice.WPConnection(_usbDevInfo);
			return _connection;
		}

		private static IDeviceConnection _CreateUsbWinPhoneBackupConnection(USBDeviceBaseInfo _usbDevInfo)
		{
			// Forces Windows so the backup connection always gets that platform, whatever the info
			// held before.
			_usbDevInfo.OSPlatform = OSPlatform.Windows;
			IDeviceConnection _connection = new WinPhoneBackupDevice.WinPhoneBackupConnection(_usbDevInfo);
			return _connection;
		}

		private static IDeviceConnection _CreateUsbSymbianConnection(USBDeviceBaseInfo _usbDevInfo)
		{
			IDeviceConnection _connection = new SymbianDevice.SymbianConnection(_usbDevInfo);
			return _connection;
		}

		private static IDeviceConnection _CreateUsbIOSConnection(USBDeviceBaseInfo _usbDevInfo)
		{
			IDeviceConnection _connection = new IOSDevice.IOSConnection(_usbDevInfo);
			return _connection;
		}


		#endregion

		#region public static IAsyncTask AddWirelessConnection(OSPlatform osplatform, string address, string argument2, SyncCompletedHandler completed, object userState)

		/// <summary>
		/// 通过制定平台、主机地址和端口创建无线设备连接
		/// </summary>
		/// <param name="osplatform">移动开放平台。</param>
		/// <param name="address">主机网络地址IPV4(192.168.1.110)或者IPV6(fe80::4572:4ebb:52d6:ffc6%9)。</param>
		/// <param name="argument2">端口</param>
		/// <param name="completed">异步操作完成后调用的异步回调方法。</param>
		/// <param name="userState">异步任务自定义数据对象。</param>
		/// <returns>返回异步任务接口。</returns>
		public static IAsyncTask AddWirelessConnection(OSPlatform osplatform, string address, string argument2, SyncCompletedHandler completed, object userState)
		{
			string _taskName = string.Empty;
			// Runs the wireless query as a child task and waits for it. On success it reuses a
			// matching connection or creates and registers a new one. On failure it returns false
			// and leaves task.Result unset.
			AsyncTask _task = AsyncTask.NewTask(_taskName, delegate(AsyncTask task, OSPlatform arg1, string arg2, string arg3)
                                                                 {
                                                                     bool _result = false;
                                                                     IAsyncTaskControl _task1 = ConnectionFilter.QueryWirelessHandSetInfoAsyn(arg1, arg2, arg3, null, null);                                                          
                                                                     _result = task.ExecuteTask(_task1, 1);
                                                                     if (_result)
                                                                     {
                                                                         // Reached only when the child task succeeded, so its
                                                                         // result is read as the wireless info.
                                                                         IWirelessConnectionInfo _info = (IWirelessConnectionInfo)IAsyncTaskHelper.WaitResultValue(_task1, -1);
                                                                         lock (_connections.SyncRoot)
                                                                         {
                                                                             IDeviceConnection _findConnection = _connections.Find(_info);
                                                                             if (_findConnection == null)
                                                                             {
                                                                                 IDeviceConnection _connection = _info.CreateConnection();
                                                                                 _HandleConnectionInserted(_connection);
                                                                                 // The caller reads the new or existing connection
                                                                                 // from the task's Result.
                                                                                 task.Result = _connection;
                                                                             }
                                                                             else
                                                                             {
                                                                                 task.Result = _findConnection;
                                                                             }
                                                                         }
                                                                     }
                                                                     return _result;
                                                                 }, osplatform, address, argument2, completed, userState);
			_task.Start();
			return _task;
		}

		#endregion

		#region private static void _HandleConnectionInserted(IDeviceConnection _connection)

		/// <summary>
		/// Registers a connection: subscribes the hub's handlers, appends it to _connections and
		/// raises ConnectionInserted unless closing.
		/// </summary>
		private static void _HandleConnectionInserted(IDeviceConnection _connection)
		{
			ZALRELIN.Common.Loger.WriteLine(string.Format("Find new device({0}) with support.", _connection.DeviceInfo.Id), LogLevel.Info);
			// Each handler is removed before being added, so a connection registered again (for
			// example one taken back from _barelys) ends up with exactly one subscription per
			// event.
			_connection.DeviceInfo.Changed -= _DeviceInfo_Changed;
			_connection.DeviceInfo.Changed += _DeviceInfo_Changed;
			_connection.Connected -= _Connection_Connected;
			_connection.Connected += _Connection_Connected;
			_connection.Losted -= _HandleConnectionLosted;
			_connection.Losted += _HandleConnectionLosted;
			_connection.PreventingEventsChanged -= _Connection_PEvents;
			_connection.PreventingEventsChanged += _Connection_PEvents;
			_connection.TcpListenChanged -= _Connection_TcpListenChanged;
			_connection.TcpListenChanged += _Connection_TcpListenChanged;
			int _index = _connections.Add(_connection);
			_JoinConnectionInsertedEvent(_connection);
		}

		#endregion

		#region public static void CloseAllConnection(bool raiseEvent)
		/// <summary>
		/// 关闭所有已经可以使用的设备连接。
		/// </summary>
		public static void CloseAllConnection(bool raiseEvent)
		{
            // The flag is set first so running scan loops and the timer sweep stop early and
            // insert events are suppressed during the shutdown.
            _isClosedAll = true;
			// Unregistering before the close stops new device notifications from adding
			// connections while the list is being emptied.
			USBDevice.UnregisterUSBDevice();
			_DisposeTimer();
			DeviceConnectionManager.CloseAllConnection();
			IDeviceConnection[] _connectionArray = _connections.ToArray();
			// A direct sweep disposes lost connections that are 5 s old or more. The remaining,
			// more recently lost entries are then cleared from _barelys.
			_OnTimerElapsed();
			_barelys.Clear();
			// Works from a snapshot, so removing from _connections does not disturb the loop.
			// ConnectionDisposed is raised for every connection, while ConnectionRemoved is raised
			// only when raiseEvent is true.
			for (int _i = _connectionArray.Length - 1; _i >= 0; _i--)
			{
				IDeviceConnection _connection = _connectionArray[_i];
				bool _isRemoved = _connections.Remove(_connection);
				if (raiseEvent)
				{
					_JoinConnectionRemovedEvent(_connection);
				}
				_connection.Dispose();
				_HandleConnectionDisposed(_connection);
			}
		}

		#endregion

		#region private static void _HandleConnectionLosted(object sender, EventArgs e)

		/// <summary>
		/// Runs when a connection raises Losted. Unless the connection is preventing
		/// CheckAvailable, it is moved from _connections to _barelys and ConnectionRemoved is
		/// raised. A preventing connection is only logged and stays live.
		/// </summary>
		private static void _HandleConnectionLosted(object sender, EventArgs e)
		{
			IDeviceConnection _connection = (IDeviceConnection)sender;
			if (!_connection.CheckIsPreventingEvents(PreventingEvents.CheckAvailable))
			{
				ZALRELIN.Common.Loger.WriteLine(string.Format("Bareling a lost device connection({0}).", _connection.DeviceInfo.Id), LogLevel.Info);
				// Unsubscribing means a second Losted from the same connection cannot add it to
				// _barelys twice; re-registration subscribes it again.
				_connection.Losted -= _HandleConnectionLosted;
				int _index = _barelys.Add(_connection);
				bool _isRemoved = _connections.Remove(_connection);
				_JoinConnectionRemovedEvent(_connection);
				if (_preventingEventCount == 0)
				{
					// Every loss restarts a fresh 5-second timer, which also delays the sweep of
					// earlier lost connections.
					_InitializeTimer();
				}
				else
				{
					// While events are deferred, the loss is only counted. EndPreventingEvents
					// starts the timer once the count returns to zero.
					_barelyCount += 1;
				}
			}
			else
			{
				ZALRELIN.Common.Loger.WriteLine(string.Format("Disposing a lost device connection({0}).", _connection.DeviceInfo.Id), LogLevel.Info);
			}
		}

		#endregion

		#region private static void _DeviceInfo_Changed(object sender, EventArgs e)
		/// <summary>
		/// 设备连接发生变化的事件。
		/// </summary>
		/// <param name="sender">事件对象 (IDeviceBaseInfo)</param>
		/// <param name="e"></param>
		private static void _DeviceInfo_Changed(object sender, EventArgs e)
		{
			// Every change to a connection's device info is saved to the device history through
			// USBDriverManager.
			IDeviceBaseInfo _info = sender as IDeviceBaseInfo;
			USBDriverManager.SaveDeviceHistory(_info);
		}

		#endregion

		#region private static void _Connection_Connected(object sender, EventArgs e)

		private static void _Connection_Connected(object sender, EventArgs e)
		{
			// Only USB connections are handled here; other connection kinds are ignored.
			IUSBDeviceConnection _connection = sender as IUSBDeviceConnection;
			if (_connection != null)
			{
				IUSBDeviceBaseInfo _deviceInfo = _connection.DeviceInfo;
				// A missing large icon is filled from model info already known to
				// USBDriverManager, but only if the info can be assigned.
				if (string.IsNullOrEmpty(_deviceInfo.LargeIcon))
				{
					//保存连接过的机型信息以便下次使用从网络下载的信息
					DeviceBaseInfo _knownInfo = USBDriverManager.FindDeviceInfoByModel(_deviceInfo.Manufacturer, _deviceInfo.Model);
					if (_knownInfo != null)
					{
						IMobileAssignable _assignable = _deviceInfo as IMobileAssignable;
						if (_assignable != null)
						{
							_assignable.Assign(_knownInfo);
						}
					}
				}
				// History is saved on every connect. Devices flagged IsUnknown (for example those
				// matched to an older cached node on insert) also have their info uploaded.
				USBDriverManager.SaveDeviceHistory(_deviceInfo);
				if (_deviceInfo.IsUnknown)
				{
					ZALRELIN.Common.Loger.WriteLine(string.Format("上传没有被识别的手机型号{0}的资料。", _connection.DeviceInfo.Id), LogLevel.Info);
					USBDriverManager.UploadNewDeviceInfo(_deviceInfo);
				}
			}
		}

		#endregion

		#region private static void _HandleConnectionRemoved(IDeviceConnection connection)

		private static void _HandleConnectionRemoved(IDeviceConnection connection)
		{
			// Non-USB connections skip the wait and availability check and are told they were lost
			// right away.
			IUSBDeviceBaseInfo _info = connection.DeviceInfo as IUSBDeviceBaseInfo;
			if (_info != null)
			{
				if (connection.CheckIsPreventingEvents(PreventingEvents.CheckAvailable)
					|| _info.OSPlatform == OSPlatform.Android && (connection.Status == DeviceConnectionStatus.Connecting
						|| connection.Status == DeviceConnectionStatus.InstallingDriver
						|| connection.Status == DeviceConnectionStatus.Restarting))
				{
					// Blocks the calling thread for 5 seconds, while it still holds any lock the
					// caller took, before checking the node again.
					Thread.Sleep(5000);
				}
				// A node that is available again after the wait is kept, and OnLosted is not
				// called.
				if (_info.DeviceNode.IsAvailable)
				{
					return;
				}
			}
			IDeviceConnectionNotify _notify = connection as IDeviceConnectionNotify;
			if (_notify != null)
			{
				_notify.OnLosted();
			}
		}

		#endregion

		#region private static void _Connection_PEvents(object sender, EventArgs e)

		/// <summary>
		/// When a connection stops preventing events, a full USB scan runs to pick up changes
		/// missed meanwhile, unless the hub is closing.
		/// </summary>
		private static void _Connection_PEvents(object sender, EventArgs e)
		{
			IDeviceConnection _connection = sender as IDeviceConnection;
			if (_connection != null)
			{
				if (!_connection.IsPreventingEvents && !IsClosedAll)
				{
					Scan(null, null);
				}
			}
		}

		#endregion

		#region private static void _Connection_TcpListenChanged(object sender, EventArgs e)

		private static void _Connection_TcpListenChanged(object sender, EventArgs e)
		{
			// Any change in a connection's TCP listening state triggers a new wireless scan.
			ConnectionHub.WirelessScan(null, null);
		}

		#endregion
        
		#region private static void _HandleUnsupportDeviceInserted(USBDeviceBaseInfo _usbDevInfo)

		private static void _HandleUnsupportDeviceInserted(USBDeviceBaseInfo _usbDevInfo)
		{
			// Deduplicated by Id, so a device reported twice is added and announced only once.
			if (!_unsupportDevices.Contains(_usbDevInfo.Id))
			{
				_unsupportDevices.Add(_usbDevInfo);
				_JoinUnsupportDeviceInsertedEvent(_usbDevInfo);
			}
		}

		//不可识别的设备移除
		private static void _RemoveUnsupportDevices(string id)
		{
			// Only an Id present in the list raises UnsupportDeviceRemoved; unknown ids are
			// ignored.
			IUSBDeviceBaseInfo _info = _unsupportDevices.Find(id);
			if (_info != null)
			{
				_unsupportDevices.Remove(_info);
				_JoinUnsupportDeviceRemovedEvent(_info);
			}
		}



		#endregion

		#region private static void _JoinUnsupportDeviceInsertedEvent(IUSBDeviceBaseInfo info)

		private static void _JoinUnsupportDeviceInsertedEvent(IUSBDeviceBaseInfo info)
		{
			// No UnsupportDeviceInserted events are raised after CloseAllConnection.
			if (!IsClosedAll)
			{
				// The delegate is copied to a local before the null check, so an unsubscribe on
				// another thread cannot turn it null between the check and the call.
				UnsupportDeviceEventHandler _temp = __UnsupportDeviceInsertedEvent;
				if (_temp != null)
				{
					_temp(info);
				}
			}
		}

		#endregion

		#region private static void _JoinUnsupportDeviceRemovedEvent(IUSBDeviceBaseInfo info)

		private static void _JoinUnsupportDeviceRemovedEvent(IUSBDeviceBaseInfo info)
		{
			// Not gated on closing, unlike the inserted counterpart.
			UnsupportDeviceEventHandler _temp = __UnsupportDeviceRemovedEvent;
			if (_temp != null)
			{
				_temp(info);
			}
		}

		#endregion

		#region private static void _HandleConnectionDisposed(IDeviceConnection dev)

		private static void _HandleConnectionDisposed(IDeviceConnection dev)
		{
			// ConnectionDisposed is raised even during CloseAllConnection, so subscribers see
			// every disposal.
			DeviceConnectionChangedEventHandler _temp = __DeviceConnectionDisposedEvent;
			if (_temp != null)
			{
				_temp(dev);
			}
		}

		#endregion

		#region private static void _JoinConnectionInsertedEvent(IDeviceConnection dev)

		private static void _JoinConnectionInsertedEvent(IDeviceConnection dev)
		{
			// Suppressed after CloseAllConnection, so a scan finishing late adds no visible
			// connection events.
			if (!_isClosedAll)
			{
				DeviceConnectionChangedEventHandler _temp = __DeviceConnectionInsertedEvent;
				if (_temp != null)
				{
					_temp(dev);
				}
			}
		}

		#endregion

		#region private static void _JoinConnectionRemovedEvent(IDeviceConnection dev)

		private static void _JoinConnectionRemovedEvent(IDeviceConnection dev)
		{
			// Not gated on closing, which lets CloseAllConnection(true) report each removal.
			DeviceConnectionChangedEventHandler _temp = __DeviceConnectionRemovedEvent;
			if (_temp != null)
			{
				_temp(dev);
			}
		}

		#endregion
        
	}

}
