/*
 * Resolves USB-connected mobile devices to driver installation plans and to model, vendor and icon
 * descriptions, using two local SQLite databases: a downloadable driver database and a per-machine
 * device history. Driver lookups start from a built-in Android step list when the general driver
 * package is on disk; otherwise they query t_devicedriver by vid, OS version and bitness. Device
 * lookups try the history first, then t_deviceinfo by vid and pid, then the vendor-level
 * t_devicebaseinfo, and finally build an unknown-device entry. Every driver-database open goes
 * through DriverDBSqliteHelper, which first runs ReplaceDriverDB to install a pending download or
 * migrate an old copy, and the readers here hold driverDbSyncObject while doing so. Lookups also
 * queue a background version check that may download a newer database and rescan devices, and
 * unrecognized devices can be reported to configured HTTP endpoints on the thread pool.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Globalization;
using Mono.Data.Sqlite;
using ZALRELIN.Common;
using ZALRELIN.Device;
using ZALRELIN.Common.Data;
using ZALRELIN.Configuration;

namespace ZALRELIN.DeviceManagement
{
    /// <summary>
    /// Has only static members, so every caller in the process shares one set of update flags and
    /// one lock.
    /// </summary>
    public class USBDriverManager
    {
        /// <summary>
        /// Set to true when an update check finds the local database at least as new as the remote
        /// version, after a successful download, or when the remote version string comes back
        /// empty.
        /// </summary>
        private static bool driverDBIsNewest = false;
        /// <summary>
        /// Set to true each time a check is queued and back to false at the end of UpdateDriverDB.
        /// </summary>
        private static bool checkingDriverDBUpdate = false;
        /// <summary>
        /// Marks a downloaded database waiting in TempDriverDbPath; ReplaceDriverDB installs it
        /// only while this is true and clears it under the lock once the copy is done.
        /// </summary>
        private static bool downloadedTempDriverDB = false;

        /// <summary>
        /// The same file name is used for the bundled copy under the executable's Drivers folder
        /// and for the copy in the configured drivers directory.
        /// </summary>
        private const string generalAndroidUSBDriver = "driver_androidusb.zip";

        /// <summary>
        /// Created on the first CheckUpdateDriverDB call and reused for every later queue request.
        /// </summary>
        private static WaitCallback updateDriverDBWorker;

        /// <summary>
        /// Serializes opening and reading the driver database, the history reads in GetDeviceInfo,
        /// and the replacement or deletion of the driver database file. Monitor locks are
        /// re-entrant, so a thread holding it can still open a helper whose getter locks again
        /// inside ReplaceDriverDB.
        /// </summary>
        static private object driverDbSyncObject = new object();

        /// <summary>
        /// For Android or unknown-platform devices, returns a hard-coded list of setup steps that
        /// all point into the general driver package, provided that package can be found or copied
        /// into place. For any other platform, or when the package is absent, it returns whatever
        /// the database lookup in GetDriverInfo gives for the same vid, pid and prepare status.
        /// deviceId is used only for the composite-device check.
        /// </summary>
        public static USBDriverInfo GetGeneralDriverInfo(string deviceId, int vid, int pid, MobilePlatformID osplatform, DeviceConnectPrepareStatus prepareStatus)
        {
            if (osplatform == MobilePlatformID.Android || osplatform == MobilePlatformID.Unknow)
            { 
                // driversPath is the bundled package next to the executable; driverFile is its
                // destination in the configured drivers directory.
                string appPath = System.IO.Path.GetDirectoryName(MyApp.ExecutablePath);
                string driversPath = System.IO.Path.Combine(appPath, "Drivers\\" + generalAndroidUSBDriver);
                string driverFile = System.IO.Path.Combine(ZalrelinConfig.AppConfig.Drivers.DriversPath, generalAndroidUSBDriver);
                if (File.Exists(driversPath))
                {
                    // The copy happens only when the destination is missing, so an existing copy
                    // is never overwritten by a newer bundled file.
                    if(!File.Exists(driverFile))
                    {
                        File.Copy(driversPath, driverFile, true);
                        // File.Copy carries the source attributes over, so a read-only flag from
                        // the install folder is cleared here, letting later overwrites or deletes
                        // of the copy proceed.
                        File.SetAttributes(driverFile, FileAttributes.Normal);
                    }
                }
                // When neither the bundle nor an earlier copy exists, this block is skipped and
                // the method falls through to the database lookup at the end.
                if (File.Exists(driverFile))
                {
                    List<DriverSetupStep> dss = new List<DriverSetupStep>();
                    // The list always opens with this step; the same inf is added again near the
                    // end with a different flag pattern, so it can appear twice in the result.
                    DriverSetupStep step = new DriverSetupStep(0, 0, "androidwinusb.inf", string.Empty,
                        false, false, true, false);
                    dss.Add(step);

                    // Stays false; it is passed as the seventh constructor argument of every step
                    // built below.
                    bool installPCUSBDriver = false;
                    bool bUsbComposite = DeviceHelper.IsUSBCompositeDevice(deviceId);
                    // usb.inf is added only for composite devices on an OS below the IsVistaOrUp
                    // threshold, with the amd64 or i386 subfolder chosen from the OS bitness.
                    if (bUsbComposite && !OSUtils.IsVistaOrUp)
                    {
                        string usbdriver;
                        if (OSUtils.OSBits == OSBits.X64)
                            usbdriver = "amd64\\usb.inf";
                        else
                            usbdriver = "i386\\usb.inf";

                        step = new DriverSetupStep(0, 0, usbdriver,
                            string.Empty, false, true, installPCUSBDriver, true);
                        dss.Add(step);
                    }

                    // Cleared by two of the vendor cases below; decides whether androidusb.inf is
                    // appended as the final step.
                    bool installAndroidUSBDriver = true;

                    // The vid is cast to the vendor enum; a vid with no matching case adds no
                    // vendor step. For example, a non-composite device of such a vendor gets three
                    // steps: androidwinusb.inf, androidwinusb.inf again, then androidusb.inf.
                    switch((DeviceHelper.AndroidVenderIds)vid)
                    {
                    // This vendor gets no vendor-specific inf, and androidusb.inf is left off too,
                    // so its list holds only the generic steps.
                    case DeviceHelper.AndroidVenderIds.Google:
                        installAndroidUSBDriver = false;
                        break;
                    case DeviceHelper.AndroidVenderIds.Samsung:
                        // Composite and non-composite devices of this vendor get different infs;
                        // either way androidusb.inf is suppressed below.
                        if (bUsbComposite) // Samsung MTP
                            step = new DriverSetupStep(0, 0, "ssudbus.inf",
                                string.Empty, false, true, installPCUSBDriver, true);
                        else // Samsung ADB
                            step = new DriverSetupStep(0, 0, "ssadbus.inf",
                                string.Empty, false, true, installPCUSBDriver, true);
                        dss.Add(step);
                        installAndroidUSBDriver = false;
                        break;
                    case DeviceHelper.AndroidVenderIds.LG:
                        step = new DriverSetupStep(0, 0, "lgandbus.inf",
                            string.Empty, false, true, installPCUSBDriver, true);
                        dss.Add(step);
                        break;
                    case DeviceHelper.AndroidVenderIds.NEC:
                        step = new DriverSetupStep(0, 0, "N06CBus.inf",
                            string.Empty, false, true, installPCUSBDriver, true);
                        dss.Add(step);
                        break;
                    case DeviceHelper.AndroidVenderIds.Motorola:
                        // Only non-composite devices of this vendor get the vendor inf; composite
                        // ones keep just the generic steps.
                        if (!bUsbComposite) // Motorola Normal
                        {
                            step = new DriverSetupStep(0, 0, "motccgp.inf",
                                string.Empty, false, false, installPCUSBDriver, true);
                            dss.Add(step);
                        }
                        break;
                    case DeviceHelper.AndroidVenderIds.Sharp:
                        step = new DriverSetupStep(0, 0, "shu0bus.inf",
                            string.Empty, false, true, installPCUSBDriver, true);
                        dss.Add(step);
                        break;
					case DeviceHelper.AndroidVenderIds.ZTE:
						step = new DriverSetupStep(0, 0, "massfilter_hs.inf", 
							string.Empty, false, false, installPCUSBDriver, true);
						dss.Add(step);
						break;
                    case DeviceHelper.AndroidVenderIds.ASUS:
                        // Only pid 0x4D0F takes this early return; other pids of this vendor fall
                        // out of the switch and get the generic steps only.
                        if (pid == 0x4D0F)
                        {
                            step = new DriverSetupStep(0, 0, "generaladb.inf",
                                string.Empty, false, false, installPCUSBDriver, true);
                            dss.Add(step);

                            // This branch ends with androidusb.inf and never reaches the second
                            // androidwinusb.inf step added after the switch.
                            DriverSetupStep step2 = new DriverSetupStep(0, 0, "androidusb.inf",
                               string.Empty, false, true, installPCUSBDriver, false);
                            dss.Add(step2);
                            // Driver id 0 and DriverLocation.Local mark a result built from the
                            // local package rather than from a database row.
                            return new USBDriverInfo(0, vid, pid, driverFile,
                                DriverLocation.Local, OSUtils.OSVersion, (int)OSUtils.OSBits, dss.ToArray());
                        }
                        break;
                    case DeviceHelper.AndroidVenderIds.Pantech:
                        step = new DriverSetupStep(0, 0, "PSKTBus.inf",
                            string.Empty, false, true, installPCUSBDriver, true);
                        dss.Add(step);
                        break;
                    }

                    // Second androidwinusb.inf entry, added after any vendor-specific step.
                    step = new DriverSetupStep(0, 0, "androidwinusb.inf",
                        string.Empty, false, false, installPCUSBDriver, false);
                    dss.Add(step);

                    // Appended last, so when present it is always the final step in the list.
                    if (installAndroidUSBDriver)
                    {
                        DriverSetupStep step3 = new DriverSetupStep(0, 0, "androidusb.inf",
                           string.Empty, false, true, installPCUSBDriver, false);
                        dss.Add(step3);
                    }

                    // OS version and bitness come from the running machine, not from a database
                    // row as in the database-built results.
                    return new USBDriverInfo(0, vid, pid, driverFile, 
                        DriverLocation.Local, OSUtils.OSVersion, (int)OSUtils.OSBits, dss.ToArray());
                }
            }
            

            // Reached for other platforms and whenever the local package is missing.
            return GetDriverInfo(vid, pid, prepareStatus);
        }

        /// <summary>
        /// Queries t_devicedriver for the vid, keeping rows whose OS version and bitness match the
        /// current machine or are 0, which acts as a wildcard. FindBestMatchDriverInfo gets the
        /// first chance; otherwise the first row in pid-descending order whose pid equals the
        /// device pid or is empty wins. Returns null when nothing matches.
        /// </summary>
        public static USBDriverInfo GetDriverInfo(int vid, int pid, DeviceConnectPrepareStatus prepareStatus)
        { 
            // prepareStatus is a local copy, so the caller's value is untouched; adding
            // DriverSetup here removes that bit from the mask of still-needed steps that
            // FindBestMatchDriverInfo derives.
            prepareStatus = prepareStatus | DeviceConnectPrepareStatus.DriverSetup;

            int osVer = OSUtils.OSVersion;
            int osBit = (int)OSUtils.OSBits;
            // Queues a background check and does not wait, so this lookup reads whatever database
            // is on disk at this moment.
            CheckUpdateDriverDB();
            lock (driverDbSyncObject)
            {
                // The getter may first install a pending download or restore the database file,
                // all under the lock already held here.
                using (SqliteHelper helper = DriverDBSqliteHelper)
                {
                    // vid is written as four lowercase hex digits, so 0x12AB becomes '12ab' and
                    // the stored vid text must be lowercase for the comparison to match.
                    string cmdText = string.Format("select * from t_devicedriver where vid='{0}' and " +
                        "(pcosversion={1} or pcosversion=0) and (pcosbit={2} or pcosbit=0) ", vid.ToString("x4"), osVer, osBit);
                    using (DataTable dt = helper.ExecuteDataTable(cmdText))
                    {
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            // pid is stored as hex text; in descending order empty pids sort last,
                            // so rows naming a specific pid are tried before a catch-all row.
                            dt.DefaultView.Sort = "pid desc";
                            int rows = dt.Rows.Count;

                            USBDriverInfo dbInfo = FindBestMatchDriverInfo(dt, helper, vid, pid, prepareStatus);
                            if (dbInfo != null)
                                return dbInfo;

                            for (int i = 0; i < rows; i++)
                            {
                                DataRowView dr = dt.DefaultView[i];
                                string spid = dr["pid"].ToString().Trim();
                                int idbpid = 0;
                                // A pid that is empty or not valid hex leaves idbpid at 0.
                                int.TryParse(spid, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out idbpid);
                                // A row matches when its pid text is non-empty and parses to the
                                // device pid, or when it is empty. With pid 0x1234 and rows '1234'
                                // and '' in that order, the '1234' row is returned.
                                if ((spid.Length > 0 && pid == idbpid) || string.IsNullOrEmpty(spid))
                                {
                                    return GetDriverInfo(dr, helper, vid, idbpid);
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Used only when the query result has a drivertype column; otherwise returns null at once
        /// so the plain pid loop in the caller decides.
        /// </summary>
        private static USBDriverInfo FindBestMatchDriverInfo(DataTable dt, SqliteHelper helper, int vid, int pid, DeviceConnectPrepareStatus prepareStatus)
        {
            if(dt.Columns.Contains("drivertype"))
            {
                // pickBit starts at int.MaxValue, so the first qualifying row is always taken.
                int pickBit = int.MaxValue;
                DataRowView pickRow = null;

                int rows = dt.Rows.Count;
                for(int i = 0; i < rows; ++i)
                {
                    DataRowView dr = dt.DefaultView[i];
                    string spid = dr["pid"].ToString().Trim();
                    int idbPid = 0;
                    int.TryParse(spid, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out idbPid);
                    // Accepts rows whose pid is ffff, 0 (which includes empty or unparseable text)
                    // or exactly the device pid.
                    if (idbPid == 0xFFFF || idbPid == 0 || idbPid == pid)
                    {
                        int driverType = (int)dr["drivertype"];
                        // A drivertype of 0 is treated as All, so such a row satisfies any set of
                        // needed steps.
                        if (driverType == 0)
                            driverType = (int)DeviceConnectPrepareStatus.All;

                        // prepare holds the bits of All that prepareStatus does not have, i.e.
                        // what still needs doing. If All were A|B|C and prepareStatus held A,
                        // prepare would be B|C.
                        int prepare = (~(int)prepareStatus) & (int)DeviceConnectPrepareStatus.All;
                        // A row qualifies when its drivertype contains every bit of prepare; when
                        // prepare is 0 every row passing the pid filter qualifies.
                        if ((prepare & driverType) == prepare)
                        {
                            // Because a qualifying row satisfies prepare & driverType == prepare,
                            // this count equals the bit count of prepare for each such row, so the
                            // strict less-than keeps the first qualifying row in pid-descending
                            // order.
                            var bitCount = BitCount(prepare & driverType);
                            if (bitCount < pickBit)
                            {
                                pickBit = bitCount;
                                pickRow = dr;
                            }
                        }
                    }
                }

                if(pickRow != null)
                {
                    // The result carries pid 0 rather than the row's own pid.
                    return GetDriverInfo(pickRow, helper, vid, 0); 
                }
            }

            return null;
        }

        /// <summary>
        /// Counts the set bits of a 32-bit value by summing adjacent fields of width 1, 2, 4, 8 and
        /// 16 in turn. For 11 (binary 1011), the first line yields 6, holding pair counts 2 and 1,
        /// the second yields 3, and the remaining lines leave 3.
        /// </summary>
        private static int BitCount(int i) 
        {
            i = (i & 0x55555555) + ((i >> 1) & 0x55555555);
            i = (i & 0x33333333) + ((i >> 2) & 0x33333333);
            i = (i & 0x0f0f0f0f) + ((i >> 4) & 0x0f0f0f0f);
            i = (i & 0x00ff00ff) + ((i >> 8) & 0x00ff00ff);
            i = (i & 0x0000ffff) + ((i >> 16) & 0x0000ffff);
            return i;
        }

        /// <summary>
        /// Builds a USBDriverInfo from one t_devicedriver row plus that driver's t_devicesetupstep
        /// rows, in ascending step order.
        /// </summary>
        private static USBDriverInfo GetDriverInfo(DataRowView dataRow, SqliteHelper helper, int vid, int dbpid)
        {
            int driverid = (int)dataRow["driverid"];
            string driverUrl = dataRow["driverurl"].ToString();
            // driverlocation is read through its text form; a non-numeric value throws here and
            // the exception reaches the caller.
            DriverLocation dl = (DriverLocation)int.Parse(dataRow["driverlocation"].ToString(), 
                CultureInfo.InvariantCulture);
            List<DriverSetupStep> steps = new List<DriverSetupStep>();
            string cmd = string.Format("select * from t_devicesetupstep where driverid={0} order by step",
                driverid);
            using (DataTable driversteps = helper.ExecuteDataTable(cmd))
            {
                // With three step rows, lastRow is 3 and only index 2 gets IsLastStep set; a
                // driver with no step rows yields an empty step array.
                int lastRow = driversteps.Rows.Count;
                for (int i = 0; i < driversteps.Rows.Count; ++i)
                {
                    DataRowView dsr = driversteps.DefaultView[i];
                    // needreboot is read as text; any non-zero integer means a reboot is needed.
                    DriverSetupStep setupstep = new DriverSetupStep(driverid,
                        (int)dsr["step"], dsr["driverfilename"].ToString(), 
                        dsr["driverargs"].ToString(),
                        int.Parse(dsr["needreboot"].ToString(), CultureInfo.InvariantCulture) != 0);
                    setupstep.IsLastStep = (i == lastRow - 1);
                    steps.Add(setupstep);
                }
            }
            // These come from the row and may be 0, the wildcard value the query accepts, rather
            // than the current machine's values.
            int osversion = (int)dataRow["pcosversion"]; 
            int osbits = (int)dataRow["pcosbit"];
            return new USBDriverInfo(driverid, vid, dbpid, driverUrl, dl,
                osversion, osbits, steps.ToArray());
        }

        /// <summary>
        /// Returns driverurl from the first t_devicebaseinfo row for the vid, or an empty string
        /// when there is none.
        /// </summary>
        public static string GetVenderDriverUrl(int vid)
        {
            lock (driverDbSyncObject)
            {
                using (SqliteHelper helper = DriverDBSqliteHelper)
                {
                    string cmd = string.Format("select driverurl from t_devicebaseinfo where vid='{0}'",
                        vid.ToString("x4"));
                    using (DataTable dt = helper.ExecuteDataTable(cmd))
                    {
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            return dt.Rows[0]["driverurl"].ToString();
                        }
                    }
                }
            }
            return string.Empty;
        }

        public static DeviceBaseInfo GetDeviceInfo(string deviceId)
        {
            // Wraps the id in a DeviceNodeInfo and uses the full lookup below.
            return GetDeviceInfo(new DeviceNodeInfo(deviceId));
        }
        /// <summary>
        /// Resolves the display data for a device node: saved history first, then t_deviceinfo by
        /// vid and pid, then the vendor-level fallback. An empty id returns null. Any exception
        /// deletes the driver database and retries once; a second failure yields an unknown-device
        /// entry.
        /// </summary>
        public static DeviceBaseInfo GetDeviceInfo(IDeviceNodeInfo devinfo)
        {
            // Queues a background version check; the lookup below does not wait for it.
            CheckUpdateDriverDB();
            string deviceId = devinfo.Id;
            bool bCreateNewDB = false;
            if (String.IsNullOrEmpty(deviceId))
                return null;
            // Runs at most twice: every path in the try block returns, and only a first exception
            // leads to another pass.
            while (true)
            {
                try
                {
                    lock (driverDbSyncObject)
                    {
                        // Entries written by SaveDeviceHistory take priority over the driver
                        // database.
                        if (File.Exists(ZalrelinConfig.AppConfig.Drivers.DeviceHistoryPath))
                        {
                            using (SqliteHelper helper = new SqliteHelper(ZalrelinConfig.AppConfig.Drivers.DeviceHistoryPath,
                                ZalrelinConfig.AppConfig.Drivers.PassWord, true))
                            {
                                string cmd = "select * from t_devicemodel where deviceid=@deviceid";
                                using (DataTable dt = helper.ExecuteDataTable(cmd,
                                    new SqliteParameter("@deviceid", deviceId.ToLower())))
                                {
                                    if (dt != null && dt.Rows.Count > 0)
                                    {
                                        DataRow deviceRow = dt.Rows[0];
                                        string smallicon = string.Empty;
                                        // smallicon, brand, alias and name are checked because a
                                        // history file may lack columns that
                                        // CreateDeviceHistoryDataBase or CheckAlterHistoryTable
                                        // have not added yet.
                                        if (dt.Columns.Contains("smallicon"))
                                        {
                                            smallicon = deviceRow["smallicon"].ToString();
                                        }

                                        string brand = string.Empty;
                                        if (dt.Columns.Contains("brand"))
                                        {
                                            brand = deviceRow["brand"].ToString();
                                        }

                                        string alias = string.Empty;
                                        if (dt.Columns.Contains("alias"))
                                        {
                                            alias = deviceRow["alias"].ToString();
                                        }

                                        var info = new DeviceBaseInfo(
                                            devinfo, 
                                            alias,
                                            deviceRow["manufacturer"].ToString(),
                                            brand,
                                            deviceRow["model"].ToString(),
                                            DBPlatformToMobilePlatform((DeviceOSPlatform)deviceRow["osplatform"]),
                                            smallicon,
                                            deviceRow["largeicon"].ToString());
                                        if (dt.Columns.Contains("name"))
                                        {
                                            info.DisplayName = deviceRow["name"].ToString();
                                        }
                                        

                                        return info;
                                    }
                                }
                            }
                        }

                        // No usable history entry, so the shared driver database is consulted.
                        using (SqliteHelper helper = DriverDBSqliteHelper)
                        {
                            string commandText = string.Empty;
                            string namepatten = string.Empty;
                            DataTable dt = null;
                            // Both ids are written as four lowercase hex digits, e.g. pid 0x0C
                            // becomes '000c'.
                            commandText = string.Format("select * from t_deviceinfo where vid='{0}' and pid='{1}'",
                                    devinfo.VID.ToString("x4"), devinfo.PID.ToString("x4"));

                            dt = helper.ExecuteDataTable(commandText);
                            using (dt)
                            {
                                if (dt != null && dt.Rows.Count > 0)
                                {
                                    // The sort column orders candidate rows; the highest sort
                                    // value is considered first.
                                    dt.DefaultView.Sort = "sort desc";
                                    int rows = dt.Rows.Count;
                                    // The serial number is the text each row's namepatten regex is
                                    // tested against.
                                    string name = devinfo.SerialNumber;

                                    // find model, may be model='Android' but has sub devices
                                    int findCount = 0;
                                    int modelIdx = -1;
                                    // Counts rows whose model equals the device description, bus
                                    // description or WPD name, ignoring case; modelIdx ends at the
                                    // last such row. Only a count of exactly one is used below.
                                    for (int j = 0; j < rows; j++)
                                    {
                                        DataRowView dr1 = dt.DefaultView[j];
                                        string model = dr1["model"].ToString();
                                        if (string.Equals(model, devinfo.Description, StringComparison.InvariantCultureIgnoreCase) ||
                                            string.Equals(model, devinfo.BusDescription, StringComparison.InvariantCultureIgnoreCase) ||
                                            string.Equals(model, devinfo.WpdName, StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            ++findCount;
                                            modelIdx = j;
                                        }
                                    }

                                    // Returns on the first row that passes the name-pattern
                                    // filter, so at most one row is turned into a result.
                                    for (int i = 0; i < rows; i++)
                                    {
                                        DataRowView dr = dt.DefaultView[i];
                                        namepatten = dr["namepatten"].ToString();
                                        // A blank pattern accepts any serial; a non-blank one is a
                                        // case-insensitive regex that must match somewhere in the
                                        // serial.
                                        if (namepatten.Trim().Length > 0 && !Regex.IsMatch(name, namepatten, RegexOptions.IgnoreCase))
                                            continue;

                                        string model = dr["model"].ToString();
                                        // Placeholder models containing 'Android Device' or
                                        // 'Unknown' are replaced by the WPD name, or the bus
                                        // description when that is empty, unless the replacement
                                        // contains 'MTP' (case-sensitive).
                                        if (model.IndexOf("Android Device", StringComparison.InvariantCultureIgnoreCase) >= 0
                                            || model.IndexOf("Unknown", StringComparison.InvariantCultureIgnoreCase) >= 0)
                                        {
                                            string wpdname = devinfo.WpdName;
                                            if (String.IsNullOrEmpty(wpdname))
                                            {
                                                wpdname = devinfo.BusDescription;
                                            }
                                            if (!String.IsNullOrEmpty(wpdname) && !wpdname.Contains("MTP"))
                                                model = wpdname;
                                        }

                                        if (findCount == 1 && modelIdx >= 0) // only has MTP device
                                        {
                                            // Swaps in the whole matched row, so alias,
                                            // manufacturer, icons and platform also come from it,
                                            // and its model overrides the placeholder replacement
                                            // above.
                                            dr = dt.DefaultView[modelIdx];
                                            model = dr["model"].ToString();
                                        }
                                        

                                        DeviceBaseInfo baseInfo = null;
                                        // For vendor Ven_0FCA the platform is forced only when the
                                        // bus description equals the given string exactly and the
                                        // pid is 0x8017; otherwise the general branch below
                                        // applies.
                                        if (devinfo.VID == (int)DeviceHelper.BlackBerryVender.Ven_0FCA)
                                        {
                                            if (devinfo.BusDescription == "Research In Motion, Ltd.")
                                            {
                                                if (devinfo.PID == 0x8017)
                                                {
                                                    baseInfo = new DeviceBaseInfo(devinfo,
                                                        dr["alias"].ToString(),
                                                        dr["manufacturer"].ToString(),
                                                        string.Empty,
                                                        model,
                                                        MobilePlatformID.BlackBerry,
                                                        dr["smallicon"].ToString(),
                                                        dr["largeicon"].ToString());
                                                }
                                            }
                                        }
                                        // General case: the platform comes from the row's
                                        // osplatform value.
                                        if(baseInfo == null)
                                        {
                                            baseInfo = new DeviceBaseInfo(devinfo,
                                                dr["alias"].ToString(),
                                                dr["manufacturer"].ToString(),
                                                string.Empty,
                                                model,
                                                DBPlatformToMobilePlatform((DeviceOSPlatform)dr["osplatform"]),
                                                dr["smallicon"].ToString(),
                                                dr["largeicon"].ToString());
                                        }

                                        return baseInfo;
                                    }
                                }
                            }

                            // No row passed the name filter, or no rows exist for this vid and
                            // pid, so fall back to vendor-level data.
                            return GetDeviceBaseInfo(devinfo, helper);
                        }
                    }
                }
                catch (Exception err)
                {
                    System.Diagnostics.Trace.WriteLine("Read device database error:" + err.Message);
                    // The driver database is deleted on the first failure whichever database
                    // raised it; on the retry, DriverDBSqliteHelper's ReplaceDriverDB copies
                    // OldDriverDbPath back in if that path differs and the file exists.
                    if (!bCreateNewDB)
                    {
                        bCreateNewDB = true;
                        // Under the lock, so that no update check opens, and so creates, it in between.
                        lock (driverDbSyncObject)
                            File.Delete(ZalrelinConfig.AppConfig.Drivers.DriverDbPath);
                        continue;
                    }
                }
                // Reached only after a second exception, because every path in the try block
                // returns.
                return CreateUnknownBaseInfo(devinfo);
            }
        }

        /// <summary>
        /// Maps the six platform values stored in the database to the runtime enum; any other value
        /// becomes Unknow.
        /// </summary>
        internal static MobilePlatformID DBPlatformToMobilePlatform(DeviceOSPlatform platform)
        {
            switch(platform)
            {
                case DeviceOSPlatform.Android:
                    return MobilePlatformID.Android;
                case DeviceOSPlatform.iOS:
                    return MobilePlatformID.iOS;
                case DeviceOSPlatform.Symbian:
                    return MobilePlatformID.Symbian;
                case DeviceOSPlatform.Windows:
                    return MobilePlatformID.Windows;
                case DeviceOSPlatform.BlackBerry:
                    return MobilePlatformID.BlackBerry;
                case DeviceOSPlatform.MTK:
                    return MobilePlatformID.MTK;
            }

            return MobilePlatformID.Unknow;
        }

        /// <summary>
        /// Inverse of DBPlatformToMobilePlatform for the same six platforms; anything else is
        /// stored as Unknown.
        /// </summary>
        internal static DeviceOSPlatform MobilePlatformToDBPlatform(MobilePlatformID platform)
        {
            switch(platform)
            {
                case MobilePlatformID.Android:
                    return DeviceOSPlatform.Android;
                case MobilePlatformID.iOS:
                    return DeviceOSPlatform.iOS;
                case MobilePlatformID.Symbian:
                    return DeviceOSPlatform.Symbian;
                case MobilePlatformID.Windows:
                    return DeviceOSPlatform.Windows;
                case MobilePlatformID.BlackBerry:
                    return DeviceOSPlatform.BlackBerry;
                case MobilePlatformID.MTK:
                    return DeviceOSPlatform.MTK;
            }
            return DeviceOSPlatform.Unknown;
        }

        /// <summary>
        /// Makes sure the history table exists and has the optional columns. HistoryTableAltered in
        /// the configuration records that the upgrade is done, so the ALTER statements are issued
        /// only once.
        /// </summary>
        public static void CreateDeviceHistoryDataBase()
        {
            using (SqliteHelper helper = new SqliteHelper(
                ZalrelinConfig.AppConfig.Drivers.DeviceHistoryPath, 
                ZalrelinConfig.AppConfig.Drivers.PassWord))
            {
                try
                {
                    string tableName = "t_devicemodel";
                    // Checked after the helper is constructed; whether the file exists at this
                    // point decides between creating the table and upgrading it.
                    if(!File.Exists(ZalrelinConfig.AppConfig.Drivers.DeviceHistoryPath))
                    {
                        // CREATE new DB
                        string strCreateTable = "create table t_devicemodel (deviceid varchar(256) not null, "
                            + "manufacturer varchar(256) not null, brand varchar(256), "
                            + "model varchar(256) not null, alias varchar(256), "
                            + "osplatform int not null, "
                            + "largeicon varchar(256), smallicon varchar(256), name varchar(256), primary key(deviceid))";

                        helper.ExecuteNonQuery(strCreateTable);
                        // A freshly created table already has every column, so the flag is set and
                        // the upgrade branch is skipped from now on.
                        ZalrelinConfig.AppConfig.Drivers.HistoryTableAltered = true;
                    }
                    else if(!ZalrelinConfig.AppConfig.Drivers.HistoryTableAltered)
                    {
                        // Each column is added independently; if one already exists its error is
                        // logged inside AlterTableAddColumn and the rest still run.
                        AlterTableAddColumn(helper, tableName, "smallicon");
                        AlterTableAddColumn(helper, tableName, "brand");
                        AlterTableAddColumn(helper, tableName, "alias");
                        AlterTableAddColumn(helper, tableName, "name");
                        // Set even when some ALTERs failed; CheckAlterHistoryTable, called from
                        // SaveDeviceHistory, still adds whatever a read shows to be missing.
                        ZalrelinConfig.AppConfig.Drivers.HistoryTableAltered = true;
                    }
                }
                catch (Exception err)
                {
                    // Failures are only traced, so callers go on to open the history file whatever
                    // state it is in.
                    System.Diagnostics.Trace.WriteLine(err.Message);
                }
            }
        }
        
        /// <summary>
        /// Adds any of the four optional columns absent from the schema of a result already read
        /// from the table, so no separate schema query is needed.
        /// </summary>
        static void CheckAlterHistoryTable(SqliteHelper helper, DataTable table, string tableName)
        {
            if (!table.Columns.Contains("smallicon"))
            {
                AlterTableAddColumn(helper, tableName, "smallicon");
            }
            if (!table.Columns.Contains("brand"))
            {
                AlterTableAddColumn(helper, tableName, "brand");
            }
            if (!table.Columns.Contains("alias"))
            {
                AlterTableAddColumn(helper, tableName, "alias");
            }
            if (!table.Columns.Contains("name"))
            {
                AlterTableAddColumn(helper, tableName, "name");
            }
        }

        /// <summary>
        /// Adds a varchar(256) column. Returns true only when the statement reports a positive
        /// count; any exception, such as SQLite's duplicate-column error, is logged and yields
        /// false.
        /// </summary>
        static bool AlterTableAddColumn(SqliteHelper helper, string tableName, string columnName)
        {
            try
            {
                string strAlterTable = string.Format("alter table {0} add column {1} varchar(256)", tableName, columnName);
                return helper.ExecuteNonQuery(strAlterTable) > 0;
            }
            catch (Exception e1)
            {
                System.Diagnostics.Trace.WriteLine(e1.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes the whole history file so the next save rebuilds it; returns false only when the
        /// delete throws.
        /// </summary>
        static bool DeleteDeviceHistory()
        {
            bool res = false;
            try
            {
                string pathDeviceHistory = ZalrelinConfig.AppConfig.Drivers.DeviceHistoryPath;
                File.Delete(pathDeviceHistory);
                res = true;
            }
            catch (Exception err)
            {
                System.Diagnostics.Trace.WriteLine("DeleteDeviceHistory file Error: " + err.Message);
            }
            return res;
        }

        /// <summary>
        /// Reports whether the history file holds a row for the device's lowercased id. A missing
        /// file, a null result or any query error gives false.
        /// </summary>
        public static bool IsDeviceExistsInHistory(IMobileDevice device)
        {
            if(File.Exists(ZalrelinConfig.AppConfig.Drivers.DeviceHistoryPath))
            {
                using (SqliteHelper helper = new SqliteHelper(ZalrelinConfig.AppConfig.Drivers.DeviceHistoryPath,
                    ZalrelinConfig.AppConfig.Drivers.PassWord, true))
                {
                    string cmdText = "select * from t_devicemodel where deviceid=@deviceid";
                    try
                    {
                        DataTable dt = helper.ExecuteDataTable(cmdText,
                            new SqliteParameter("@deviceid", device.DeviceInfo.Id.ToLower()));
                        if (dt != null)
                        {
                            // Filters the already-filtered result again with DataTable expression
                            // syntax, where a single quote inside the literal must be doubled.
                            DataRow[] rows = dt.Select(string.Format("deviceid='{0}'",
                                device.DeviceInfo.Id.ToLower().Replace("'", "''")));
                            return rows.Length > 0;
                        }
                    }
                    catch (Exception err)
                    {
                        System.Diagnostics.Trace.WriteLine("Get DeviceList Error: " + err.Message);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Inserts or updates one history row keyed by the lowercased device id. An empty or null
        /// id does nothing. Any failure deletes the whole history file, so earlier entries for
        /// other devices are lost as well.
        /// </summary>
        public static void SaveDeviceHistory(string deviceid, string manufacturer, string brand,
            string model, string alias, MobilePlatformID platForm, string largeicon, string smallicon, string displayname)
        {
            if (String.IsNullOrEmpty(deviceid))
                return;
            
            DeviceOSPlatform dbplatform = MobilePlatformToDBPlatform(platForm);
            // Creates or upgrades the history file first, so the read below has a table to query.
            CreateDeviceHistoryDataBase();
            try
            {
                using (SqliteHelper histReadHelper = new SqliteHelper(
                    ZalrelinConfig.AppConfig.Drivers.DeviceHistoryPath, 
                    ZalrelinConfig.AppConfig.Drivers.PassWord, false))
                {
                    SqliteParameter paramid = new SqliteParameter("@deviceid", deviceid.ToLower());
                    string commandText = "select * from t_devicemodel where deviceid = @deviceid";

                    DataTable dt = histReadHelper.ExecuteDataTable(commandText, 
                        paramid);

                    if(dt != null)
                    {
                        // Missing columns are added before the insert or update, since both
                        // statements name all nine columns.
                        CheckAlterHistoryTable(histReadHelper, dt, "t_devicemodel");
                    }

                    // A null result or an empty one means this device is new, so a row is
                    // inserted.
                    if (dt == null || dt.Rows.Count == 0)
                    {
                        // Called only for a device seen for the first time, not on later updates.
                        Utils.SaveDeviceHistory(deviceid);
                        string insertCommandText = "insert into t_devicemodel(deviceid, manufacturer, brand, model, osplatform, largeicon, smallicon, alias, name) values(@deviceid, @manufacturer, @brand, @model, @osplatform, @largeicon, @smallicon, @alias, @name)";

                        SqliteParameter paramm = new SqliteParameter("@manufacturer", manufacturer);
                        SqliteParameter paramb = new SqliteParameter("@brand", brand);
                        SqliteParameter paramod = new SqliteParameter("@model", model);
                        SqliteParameter paraminsertosplatform = new SqliteParameter("@osplatform", (int)dbplatform);
                        SqliteParameter paraminsertlargeicon = new SqliteParameter("@largeicon", largeicon);
                        SqliteParameter paraminsertsmallicon = new SqliteParameter("@smallicon", smallicon);
                        SqliteParameter paraminsertalias = new SqliteParameter("@alias", alias);
                        SqliteParameter paraminsertname = new SqliteParameter("@name", displayname);
                        histReadHelper.ExecuteNonQuery(insertCommandText, paramid,
                            paramm, paramb, paramod, paraminsertosplatform, paraminsertlargeicon, paraminsertsmallicon, paraminsertalias, paraminsertname);
                    }
                    else
                    {
                        // The named parameters bind by name, so passing @deviceid last still
                        // matches the where clause.
                        string updateCommandText = "update t_devicemodel set manufacturer=@manufacturer, brand=@brand, model=@model, osplatform=@osplatform, " +
                            "largeicon=@largeicon, smallicon=@smallicon, alias=@alias, name=@name where deviceid=@deviceid";
                        SqliteParameter paramm = new SqliteParameter("@manufacturer", manufacturer);
                        SqliteParameter paramb = new SqliteParameter("@brand", brand);
                        SqliteParameter paramod = new SqliteParameter("@model", model);
                        SqliteParameter paramupdateosplatform = new SqliteParameter("@osplatform", (int)dbplatform);
                        SqliteParameter paramupdatelargeicon = new SqliteParameter("@largeicon", largeicon);
                        SqliteParameter paramupdatesmallicon = new SqliteParameter("@smallicon", smallicon);
                        SqliteParameter paramupdatealias = new SqliteParameter("@alias", alias);
                        SqliteParameter paramupdatename = new SqliteParameter("@name", displayname);
                        histReadHelper.ExecuteNonQuery(updateCommandText,
                            paramm, paramb, paramod, paramupdateosplatform, paramupdatelargeicon, paramupdatesmallicon, 
                            paramupdatealias, paramupdatename, paramid);
                    }
                }
            }
            catch (Exception err)
            {
                System.Diagnostics.Trace.WriteLine("SaveDeviceHistory Error: " + err.Message);
                // Dropping the file lets the next SaveDeviceHistory call start again from a
                // freshly created table.
                DeleteDeviceHistory();
            }
        }

        /// <summary>
        /// Reports a device only when the lookup failed (IsUnknown) or the node has a non-zero
        /// OldPID, and only when VID and PID are both positive. The upload runs on the thread pool
        /// and the caller gets no result.
        /// </summary>
        public static void UploadNewDeviceInfo(IDeviceInfo deviceInfo)
        {
            var devinfo = deviceInfo.DeviceNode;
            if (devinfo == null)
                return;

            // Find device info fail
            if (deviceInfo.IsUnknown || devinfo.OldPID != 0)
            {
                if (devinfo.VID > 0 && devinfo.PID > 0)
                    ThreadPool.QueueUserWorkItem(UploadNewDeviceInfoWorker, deviceInfo);
            }
        }

        private static void UploadNewDeviceInfoWorker(object state)
        {
            // state is the IDeviceInfo queued by UploadNewDeviceInfo.
            IDeviceInfo deviceInfo = (IDeviceInfo)state;
            var devinfo = deviceInfo.DeviceNode;

            int pid = devinfo.PID;
            UploadNewDeviceID(devinfo.VID, pid, deviceInfo.Manufacturer, deviceInfo.Model, deviceInfo.OSPlatform);
            
            int oldPid = devinfo.OldPID;
            // With pid 0x1234 and OldPID 0x5678 two posts are sent, one per pid; an OldPID equal
            // to the pid or 0 sends just one.
            if(oldPid != 0 && oldPid != pid)
            {
                UploadNewDeviceID(devinfo.VID, oldPid, deviceInfo.Manufacturer, deviceInfo.Model, deviceInfo.OSPlatform);
            }
        }

        /// <summary>
        /// Posts a form-encoded record of vid, pid, manufacturer, model and platform to
        /// UploadNewDeviceInfoUrl. Every failure, including those thrown by GetResponse for error
        /// statuses, is only traced.
        /// </summary>
        private static void UploadNewDeviceID(int vid, int pid, string manufacturer, string model, MobilePlatformID osplatform)
        { 
            try
            {
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(
                    ZalrelinConfig.AppConfig.Drivers.UploadNewDeviceInfoUrl);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";

                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(
                    request.GetRequestStream(), Encoding.UTF8))
                {
                    // The body starts with '&' and sort is always 0; vid 0x12AB with pid 0x0C is
                    // sent as vid=12ab&pid=000c. Manufacturer and model are percent-encoded.
                    writer.Write("&vid={0:x4}&pid={1:x4}&manufacturer={2}&model={3}&osplatform={4}&sort=0",
                        vid, pid, Uri.EscapeDataString(manufacturer), 
                        Uri.EscapeDataString(model), (int)MobilePlatformToDBPlatform(osplatform));
                    writer.Flush();
                }

                using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)
                    request.GetResponse())
                {
                    switch (response.StatusCode)
                    {
                        case System.Net.HttpStatusCode.OK:
                            {
                                using (System.IO.StreamReader reader = new StreamReader(
                                    response.GetResponseStream(), Encoding.UTF8))
                                {
                                    // The reply body is read and discarded; only the status code
                                    // is inspected.
                                    reader.ReadToEnd();
                                }
                                break;
                            }
                    }
                }
            }
            catch (Exception err)
            {
                System.Diagnostics.Trace.WriteLine("UploadNewDeviceInfo error: " + err.Message);
            }
        }

        /// <summary>
        /// With sync true the caller gets the server's verdict. Otherwise the report is queued on
        /// the thread pool and false is returned at once, whatever the outcome.
        /// </summary>
        public static bool SendUnknownDeviceInfo(IDeviceInfo deviceInfo, string email, string comment, bool sync)
        {
            if (sync)
            {
                return SendUnknownDeviceInfoWorker(deviceInfo, email, comment);
            }
            else
            {
                ThreadPool.QueueUserWorkItem(SendUnknownDeviceInfoWorker, new object[] { deviceInfo, email, comment });
            }
            return false;
        }

        /// <summary>
        /// Unpacks the array queued by SendUnknownDeviceInfo, whose order must stay deviceInfo,
        /// email, comment.
        /// </summary>
        static void SendUnknownDeviceInfoWorker(object state)
        {
            object[] args = (object[])state;
            SendUnknownDeviceInfoWorker((IDeviceInfo)args[0], (string)args[1], (string)args[2]);
        }

        /// <summary>
        /// Posts a fuller report, including serial, USB class codes, email, comment, OS version and
        /// the expected interface status, to SendUnknownDeviceUrl. Returns true only for an HTTP
        /// 200 reply whose body contains 'SUCCESS'.
        /// </summary>
        static bool SendUnknownDeviceInfoWorker(IDeviceInfo deviceInfo, string email, string comment)
        { 
            try
            {
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)
                    System.Net.WebRequest.Create(ZalrelinConfig.AppConfig.Drivers.SendUnknownDeviceUrl);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(request.GetRequestStream(), Encoding.UTF8))
                {
                    var devinfo = deviceInfo.DeviceNode;
                    // Class, subclass and protocol are formatted as two lowercase hex digits, vid
                    // and pid as four.
                    writer.Write("&vid={0:x4}&pid={1:x4}&serialNumber={2}&class={3:x2}&subClass={4:x2}" +
                        "&protocol={5:x2}&manufacturer={6}&model={7}&email={8}&comment={9}&osplatform={10}" +
                        "&OSVer={11}&driverStatus={12}",
                        devinfo.VID, devinfo.PID, Uri.EscapeDataString(deviceInfo.PSN),
                        devinfo.ClassId, devinfo.SubClassId, devinfo.ProtocolId,
                        Uri.EscapeDataString(deviceInfo.Manufacturer),
                        Uri.EscapeDataString(deviceInfo.Model),
                        Uri.EscapeDataString(email),
                        Uri.EscapeDataString(comment), (int)MobilePlatformToDBPlatform(deviceInfo.OSPlatform),
                        Uri.EscapeDataString(deviceInfo.OSVersion),
                        Uri.EscapeDataString(deviceInfo.ExpectInterfaceStatus.ToString()));
                    writer.Flush();
                }

                using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)
                    request.GetResponse())
                {
                    switch (response.StatusCode)
                    {
                        case System.Net.HttpStatusCode.OK:
                            {
                                using (System.IO.StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                                {
                                    string str = reader.ReadToEnd();
                                    return str.Contains("SUCCESS");
                                }
                            }
                    }
                }
            }
            catch (Exception err)
            {
                // A null string passed to Uri.EscapeDataString throws, and that too ends here and
                // returns false.
                System.Diagnostics.Trace.WriteLine("SendUnknownDeviceInfo error: " + err.Message);
            }
            return false;
        }

        /// <summary>
        /// Builds the placeholder used when no database row fits. The manufacturer is the vendor
        /// enum's member name for the VID, or null when no member has that value; the model is the
        /// bus description or 'Unknown Device'.
        /// </summary>
        static DeviceBaseInfo CreateUnknownBaseInfo(IDeviceNodeInfo devinfo)
        {
            string venderName = Enum.GetName(typeof(DeviceHelper.AndroidVenderIds), devinfo.VID);
            string model = "Unknown Device";
            if(!string.IsNullOrEmpty(devinfo.BusDescription))
                model = devinfo.BusDescription;

			return new DeviceBaseInfo(devinfo,
				string.Empty,
				venderName,
                string.Empty,
				model,
				MobilePlatformID.Unknow, string.Empty, string.Empty, true);
        }

        /// <summary>
        /// Finds a catalog entry with a large icon for a free-text model name, trying four searches
        /// in turn and stopping at the first that returns rows. The result has no device node
        /// attached; null means every search came up empty.
        /// </summary>
        public static DeviceBaseInfo FindDeviceInfoByModel(string manufacturer, string model)
        {
            lock (driverDbSyncObject)
            {
                using (SqliteHelper helper = DriverDBSqliteHelper)
                {
                    const string fullSearchCmdText = "select * from t_deviceinfo where model like @model and length(largeicon) > 0";
                    // Suffix match: the input's tail of the same length as the stored model must
                    // equal it, so input 'Phone A10' matches a stored 'A10'.
                    const string subSearchCmdText1 = "select * from t_deviceinfo where model like substr(@model, length(@model) - length(model) + 1,length(model)) and length(largeicon) > 0";
                    // Prefix match: the input's head of the stored model's length must equal it,
                    // so 'A10 Plus' matches 'A10'.
                    const string subSearchCmdText2 = "select * from t_deviceinfo where model like substr(@model, 1, length(model)) and length(largeicon) > 0 order by model desc";
                    // Last resort: all named models of the manufacturer, longest-sorting text
                    // first, checked one by one against the input below.
                    const string manufacturerSearchCmdText = "select distinct * from t_deviceinfo where model <> 'Android Device' and length(largeicon) > 0 and manufacturer like @manufacturer order by model desc";
                    const string iconSearchCmdText = "select * from t_deviceinfo where largeicon=@largeicon";

                    // The input is used as a LIKE pattern, so % and _ in it act as wildcards, and
                    // SQLite's LIKE ignores ASCII case.
                    DataTable dt = helper.ExecuteDataTable(fullSearchCmdText, new SqliteParameter("@model", model));

                    if (dt == null || dt.Rows.Count == 0)
                    {
                        dt = helper.ExecuteDataTable(subSearchCmdText1, new SqliteParameter("@model", model));
                        if (dt == null || dt.Rows.Count == 0)
                        {
                            dt = helper.ExecuteDataTable(subSearchCmdText2, new SqliteParameter("@model", model));
                            if (dt == null || dt.Rows.Count == 0)
                            {
                                DataTable manufacturerTable = helper.ExecuteDataTable(manufacturerSearchCmdText, new SqliteParameter("@manufacturer", manufacturer));
                                foreach (DataRow dr in manufacturerTable.Rows)
                                {
                                    // \w* may match nothing, so this amounts to a case-insensitive
                                    // check that the stored model appears anywhere in the input;
                                    // 'XA10 Plus' contains 'A10'.
                                    if (Regex.IsMatch(model, @"\w*" + Regex.Escape(dr["model"].ToString()) + @"\w*", RegexOptions.IgnoreCase))
                                    {
                                        string iconPath = dr["largeicon"].ToString();
                                        // Re-queries by the found row's icon, so every row sharing
                                        // that image becomes a candidate, including ones without a
                                        // large icon.
                                        dt = helper.ExecuteDataTable(iconSearchCmdText, new SqliteParameter("@largeicon", iconPath));
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if (dt != null && dt.Rows.Count > 0)
                    {
                        // The highest sort value wins; the loop returns on its first pass.
                        dt.DefaultView.Sort = "sort desc";
                        int rows = dt.Rows.Count;

                        for (int i = 0; i < rows; i++)
                        {
                            DataRowView dr = dt.DefaultView[i];
                            return new DeviceBaseInfo(null, 
                                dr["alias"].ToString(),
                                dr["manufacturer"].ToString(), 
                                string.Empty,
                                dr["model"].ToString(), 
                                DBPlatformToMobilePlatform((DeviceOSPlatform)dr["osplatform"]),
                                dr["smallicon"].ToString(), 
                                dr["largeicon"].ToString());
                        }
                    }
                    dt.Dispose();
                }
            }

            return null;
        }

        /// <summary>
        /// Vendor-level fallback: the first t_devicebaseinfo row for the VID supplies manufacturer,
        /// platform and icons. Without such a row the unknown-device placeholder is returned.
        /// </summary>
        static DeviceBaseInfo GetDeviceBaseInfo(IDeviceNodeInfo devinfo, SqliteHelper helper)
        {
            string cmd = string.Format("select * from t_devicebaseinfo where vid='{0}'", devinfo.VID.ToString("x4"));
            using (DataTable dt = helper.ExecuteDataTable(cmd))
            {
                if (dt != null && dt.Rows.Count > 0)
                {
                    DataRow dataRow = dt.Rows[0];

                    string model = dataRow["model"].ToString();
                    // A non-empty bus description from the device replaces the vendor row's
                    // generic model.
                    if (!string.IsNullOrEmpty(devinfo.BusDescription))
                    {
                        model = devinfo.BusDescription;
                    }

                    return new DeviceBaseInfo(
                        devinfo,
                        string.Empty,
                        dataRow["manufacturer"].ToString(),
                        model,
                        DBPlatformToMobilePlatform((DeviceOSPlatform)dataRow["osplatform"]),
                        dataRow["smallicon"].ToString(),
                        dataRow["largeicon"].ToString(),
                        true);
                }
            }
            return CreateUnknownBaseInfo(devinfo);
        }
        
        /// <summary>
        /// The returned DataTable belongs to the caller; the helper is disposed before it is
        /// returned, once the rows have been loaded. The 'Android' placeholder manufacturer is left
        /// out.
        /// </summary>
        public static DataTable GetManufacturers()
        {
            lock (driverDbSyncObject)
            {
                using (SqliteHelper helper = DriverDBSqliteHelper)
                {
                    const string commandText = "select distinct manufacturer from t_deviceinfo where manufacturer <> 'Android' order by manufacturer";
                    return helper.ExecuteDataTable(commandText);
                }
            }
        }

        /// <summary>
        /// Same ownership as GetManufacturers; the placeholder manufacturer and the generic
        /// 'Android Device' model are left out.
        /// </summary>
        public static DataTable GetPhoneModels()
        {
            lock (driverDbSyncObject)
            {
                using (SqliteHelper helper = DriverDBSqliteHelper)
                {
                    const string commandText = "select distinct manufacturer, model from t_deviceinfo where manufacturer <>'Android' and model <> 'Android Device' order by model";
                    return helper.ExecuteDataTable(commandText);
                }
            }
        }

        /// <summary>
        /// Thread-pool worker: compares the local version with the remote one and, when the remote
        /// is newer, downloads the database to the temp path and installs it immediately.
        /// </summary>
        static void UpdateDriverDB(object userState)
        {
            // Reading the local version opens the database under the lock, which also runs
            // ReplaceDriverDB.
            string localVersion = DriverDBVersion;
            string remoteVersion = HttpHelper.Instance.Get(ZalrelinConfig.AppConfig.Drivers.DriverVersionURL, 10000);
            // An empty or null reply skips the update and marks the database as newest.
            if (!string.IsNullOrEmpty(remoteVersion))
            {

                int result = 0;
                try
                {
                    // System.Version compares numerically, so a local '1.2.10' beats a remote
                    // '1.2.9'. If either string does not parse, such as an empty local version,
                    // the fallback string comparison is used instead, which ranks '' below any
                    // non-empty remote version and so triggers a download.
                    Version lver = new Version(localVersion);
                    Version rver = new Version(remoteVersion);
                    result = lver.CompareTo(rver);
                }
                catch (Exception)
                {
                    result = string.Compare(localVersion, remoteVersion);
                }

                if (result >= 0)
                {
                    driverDBIsNewest = true;
                }
                else
                {
                    using (System.Net.WebClient wc = new System.Net.WebClient())
                    {
                        try
                        {
                            string saveTempFile = ZalrelinConfig.AppConfig.Drivers.TempDriverDbPath;

                            // The temp file's folder may not exist yet, and DownloadFile does not
                            // create it.
                            DirectoryInfo dir = new DirectoryInfo(Path.GetDirectoryName(saveTempFile));
                            if (!dir.Exists)
                            {
                                dir.Create();
                            }

                            wc.DownloadFile(ZalrelinConfig.AppConfig.Drivers.DriversDBUrl, saveTempFile);
                            System.Diagnostics.Trace.WriteLine(string.Format("Download Driver DB Ok, Version={0}", remoteVersion));
                            // The flag must be true before ReplaceDriverDB runs, or the downloaded
                            // file would not be installed.
                            downloadedTempDriverDB = true;
                            driverDBIsNewest = true;

                            // Installs now instead of waiting for the next DriverDBSqliteHelper
                            // access.
                            ReplaceDriverDB();
                        }
                        catch (Exception err)
                        {
                            System.Diagnostics.Trace.WriteLine("UpdateDriverDB Error : ");
                            System.Diagnostics.Trace.WriteLine(err.Message);
                        }
                    }
                }
            }
            else
            {
                driverDBIsNewest = true;
            }

            // Runs on every path that leaves the version checks without an exception, including a
            // failed download.
            checkingDriverDBUpdate = false;
        }

        /// <summary>
        /// Called from GetDriverInfo and GetDeviceInfo, so each of those lookups queues one more
        /// background run of UpdateDriverDB.
        /// </summary>
        public static void CheckUpdateDriverDB()
        {
            checkingDriverDBUpdate = true;
            if(updateDriverDBWorker == null)
                updateDriverDBWorker = new WaitCallback(UpdateDriverDB); 
            ThreadPool.QueueUserWorkItem(updateDriverDBWorker);
        }

        public static int GetDriverStartStep(string driverId)
        {
            // The start step is stored in the application configuration keyed by driverId;
            // SetDriverStartStep and DeleteDriverStartStep write to the same store.
            return ZalrelinConfig.AppConfig.Drivers.GetDriverStartStep(driverId);
        }

        public static void SetDriverStartStep(string driverId, int stepId)
        {
            ZalrelinConfig.AppConfig.Drivers.SetDriverStartStep(driverId, stepId);
        }

        public static void DeleteDriverStartStep(string driverId)
        {
            ZalrelinConfig.AppConfig.Drivers.DeleteDriverStartStep(driverId);
        }

        /// <summary>
        /// Puts the driver database into place: it first installs a pending download, then, if the
        /// configured path still has no file, copies the database from OldDriverDbPath. Runs on
        /// every DriverDBSqliteHelper access and after a download.
        /// </summary>
        static void ReplaceDriverDB()
        {
            string driverDbFile = ZalrelinConfig.AppConfig.Drivers.DriverDbPath;
            DirectoryInfo dir = new DirectoryInfo(Path.GetDirectoryName(driverDbFile));
            if (!dir.Exists)
            {
                dir.Create();
            }

            // Nothing to install unless UpdateDriverDB finished a download that has not been
            // copied yet.
            if (downloadedTempDriverDB)
            {
                string tempDriverDb = ZalrelinConfig.AppConfig.Drivers.TempDriverDbPath;
                FileInfo newDbTmp = new FileInfo(tempDriverDb);
                if (newDbTmp.Exists)
                {
                    try
                    {
                        // Re-entrant when reached through DriverDBSqliteHelper, whose callers
                        // already hold this lock.
                        lock (driverDbSyncObject)
                        {
                            newDbTmp.CopyTo(driverDbFile, true);
                            // The temp file is removed and the flag cleared inside the lock, so a
                            // concurrent caller cannot copy the same download a second time.
                            newDbTmp.Delete();
                            downloadedTempDriverDB = false;
                        }
                        System.Diagnostics.Trace.WriteLine("Replace DriverDb Ok");
                        // Rescanning lets connected devices be resolved again against the new
                        // database.
                        DeviceManager.ScanDevices(false);
                    }
                    catch (Exception err)
                    {
                        System.Diagnostics.Trace.WriteLine("Replace DriverDb Error:" + err.Message);
                    }
                }
            }

            string oldDriverDb = ZalrelinConfig.AppConfig.Drivers.OldDriverDbPath;
            // Migration applies only when the old and new paths differ, and it copies only into a
            // missing file, so an existing database is never overwritten here.
            if (!string.Equals(oldDriverDb, driverDbFile))
            {
                if (!File.Exists(driverDbFile) && File.Exists(oldDriverDb))
                {
                    lock (driverDbSyncObject)
                    {
                        File.Copy(oldDriverDb, driverDbFile, true);
                        // Clears a read-only flag carried over by the copy, so later replacements
                        // or deletions of the file can go ahead.
                        File.SetAttributes(driverDbFile, FileAttributes.Normal);
                    }
                }
            }
        }

        public static SqliteHelper DriverDBSqliteHelper
        {
            // Each access returns a new helper the caller must dispose; the callers here wrap it
            // in using. ReplaceDriverDB runs first, so a pending download or a deleted file is
            // dealt with before the open.
            get
            {
                ReplaceDriverDB();
                return new SqliteHelper(ZalrelinConfig.AppConfig.Drivers.DriverDbPath,
                        ZalrelinConfig.AppConfig.Drivers.PassWord, false);
            }
        }

        /// <summary>
        /// Reads the driver database's version text, or an empty string when there is none or the
        /// query fails.
        /// </summary>
        public static string DriverDBVersion
        {
            get
            {
                lock (driverDbSyncObject)
                {
                    using (SqliteHelper helper = DriverDBSqliteHelper)
                    {
                        try
                        {
                            string cmdText = "select * from t_version";
                            // With 'select *', ExecuteScalar yields the first column of the first
                            // row of t_version.
                            object objRes = helper.ExecuteScalar(cmdText);
                            if (objRes != null)
                                return objRes.ToString();
                        }
						catch
						{ }
						// Any query error ends up here too, and the empty result makes
						// UpdateDriverDB fall back to its string comparison.
						return string.Empty;
                    }
                }
            }
        }
    }
}
