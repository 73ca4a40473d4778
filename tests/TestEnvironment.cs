/*
 * Gives each test a fresh temporary folder and a DeviceManager wired to it. The constructor builds
 * the settings, a driver database from driverdb.sql, an empty device tree file and the event
 * subscriptions, and Dispose undoes them. The library finds its settings and tree through the
 * ZALRELIN_CONFIG and ZALRELIN_DEVICE_TREE environment variables, so Configure and Tree change
 * what it sees while it runs. DeviceManager is static and shared, so the assembly runs tests one
 * at a time, and Scan and Dispose wait on Devices.SyncRoot before touching the list. WaitUntil
 * polls and fails the test after a timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mono.Data.Sqlite;
using Xunit;
using ZALRELIN.Device;
using ZALRELIN.DeviceManagement;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZALRELIN.DeviceManagement.Tests
{
    /// <summary>
    /// A folder of its own for each test: settings pointing at it and at the stand-ins, a driver
    /// database made from the shipped schema, a device tree file, and the device manager's events.
    /// </summary>
    public abstract class TestEnvironment : IDisposable
    {
        public static readonly string RepoRoot = FindRepoRoot();
        /// <summary>
        /// Static, so settings file names stay unique across every test instance in the run.
        /// </summary>
        private static int settingsCount;

        /// <summary>
        /// A new Guid per instance keeps one test's files out of the next test's folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "zalrelin-tests", Guid.NewGuid().ToString("N"));
        public readonly int Port = FreePort();
        public readonly List<string> Events = new List<string>();
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        private readonly List<string> treeIds = new List<string>();
        private Process server;

        static TestEnvironment()
        {
            // With sixteen threads ready, queued scans and background work start at once instead
            // of waiting for the pool to grow. The waits here rely on that.
            ThreadPool.SetMinThreads(16, 16);
        }

        protected TestEnvironment()
        {
            Directory.CreateDirectory(Folder);
            string url = "http://127.0.0.1:" + Port;
            settings["DriverDbPath"] = Path.Combine(Folder, "driver.db");
            // The old and current database paths are the same file.
            settings["OldDriverDbPath"] = Path.Combine(Folder, "driver.db");
            // ServerTests checks that this temp folder is removed after an update.
            settings["TempDriverDbPath"] = Path.Combine(Folder, "temp", "driver.db");
            settings["DeviceHistoryPath"] = Path.Combine(Folder, "history.db");
            settings["DriversPath"] = Path.Combine(Folder, "drivers");
            settings["DriverInstallerPath"] = Path.Combine(RepoRoot, "stubs", "driverinstaller");
            settings["AdbPath"] = Path.Combine(RepoRoot, "stubs", "adb");
            settings["PassWord"] = string.Empty;
            settings["UploadNewDeviceInfoUrl"] = url + "/upload";
            settings["SendUnknownDeviceUrl"] = url + "/report";
            settings["DriverVersionURL"] = url + "/driverdb/version";
            settings["DriversDBUrl"] = url + "/driverdb/file";
            // The database exists before Configure points the library at it.
            MakeDriverDb(settings["DriverDbPath"]);
            Directory.CreateDirectory(settings["DriversPath"]);
            Environment.SetEnvironmentVariable("ZALRELIN_DEVICE_TREE", TreePath);
            // An empty tree means the library finds no devices left over from an earlier test.
            File.WriteAllText(TreePath, string.Empty);
            Configure();
            DeviceManager.DeviceInserted += OnInserted;
            DeviceManager.DeviceRemoved += OnRemoved;
            DeviceManager.UnsupportDeviceInserted += OnUnsupported;
        }

        public string TreePath { get { return Path.Combine(Folder, "tree.txt"); } }
        public string DriverDbPath { get { return settings["DriverDbPath"]; } }
        public string ServerFolder { get { return Path.Combine(Folder, "server"); } }

        /// <summary>
        /// Events fire on other threads, so every access to Events takes its lock.
        /// </summary>
        private void OnInserted(IMobileDevice d) { lock (Events) Events.Add("inserted " + d.DeviceInfo.Id); }
        private void OnRemoved(IMobileDevice d) { lock (Events) Events.Add("removed " + d.DeviceInfo.Id); }
        private void OnUnsupported(IMobileDevice d) { lock (Events) Events.Add("unsupported " + d.DeviceInfo.Id); }

        /// <summary>Writes the settings, with the given changes, to a new file and points the library at it.</summary>
        public void Configure(params string[] keyValues)
        {
            // Arguments come in key and value pairs, so Configure("AdbPath", x) changes one
            // setting. A trailing key with no value is ignored.
            for (int i = 0; i + 1 < keyValues.Length; i += 2)
                settings[keyValues[i]] = keyValues[i + 1];
            // Each call writes a new file, such as settings-3.config, and leaves the older ones in
            // place.
            string path = Path.Combine(Folder, "settings-" + Interlocked.Increment(ref settingsCount) + ".config");
            File.WriteAllLines(path, settings.Select(s => s.Key + "=" + s.Value));
            Environment.SetEnvironmentVariable("ZALRELIN_CONFIG", path);
        }

        public static void MakeDriverDb(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            ExecuteSql(path, File.ReadAllText(Path.Combine(RepoRoot, "src", "Data", "driverdb.sql")));
        }

        public static void ExecuteSql(string dbPath, string sql)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + dbPath))
            {
                connection.Open();
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.ExecuteNonQuery();
                }
            }
        }

        public void Sql(string sql)
        {
            ExecuteSql(DriverDbPath, sql);
        }

        /// <summary>Writes the device tree, one node a line, fields separated by '|' for tabs.</summary>
        public void Tree(params string[] lines)
        {
            // Ids build up across calls, so Dispose removes every device ever written, not only
            // those in the last tree.
            treeIds.AddRange(lines.Select(l => l.Split('|')[0]));
            // The '|' separators become tabs in the file.
            File.WriteAllLines(TreePath, lines.Select(l => l.Replace('|', '\t')));
        }

        /// <summary>Replaces text in the tree file at once, so the adb stand-in never reads half a file.</summary>
        public void RewriteTree(string oldText, string newText)
        {
            File.WriteAllText(TreePath + ".new", File.ReadAllText(TreePath).Replace(oldText, newText));
            // File.Replace swaps the whole file in one step.
            File.Replace(TreePath + ".new", TreePath, null);
        }

        /// <summary>An Android phone (Google vendor id) with its ADB interface.</summary>
        public static string[] AndroidPhone(string pid, string serial, string imei, string adbState = "device")
        {
            // The second line is the MI_01 interface, whose serial is the phone's with "01"
            // appended.
            string id = "USB\\VID_18D1&PID_" + pid + "\\" + serial;
            return new[]
            {
                id + "|status=started|bus=Phone " + serial + "|compat=USB\\Class_00&SubClass_00&Prot_00 USB\\COMPOSITE|adb=" + adbState + "|imei=" + imei + "|android=4.4|wifi=127.0.0.2",
                "USB\\VID_18D1&PID_" + pid + "&MI_01\\" + serial + "01|parent=" + id + "|status=started|compat=USB\\Class_ff&SubClass_42&Prot_01",
            };
        }

        public const string BlackBerry = "USB\\VID_0FCA&PID_8004\\BB01|status=started|bus=BlackBerry|compat=USB\\Class_00&SubClass_00&Prot_00";
        public const string VendorGadget = "USB\\VID_1234&PID_5678\\GADGET1|status=started|bus=Gadget|compat=USB\\Class_ff&SubClass_00&Prot_00";
        public const string Hub = "USB\\VID_05E3&PID_0608\\HUB1|status=started|bus=Hub|compat=USB\\Class_09&SubClass_00&Prot_00";
        public const string Keyboard = "USB\\VID_046D&PID_C31C\\KBD1|status=started|bus=Keyboard|compat=USB\\Class_03&SubClass_01&Prot_01";

        /// <summary>Scans, and waits for the given number of events and then for the scan to end.</summary>
        public List<string> Scan(int expectedEvents)
        {
            // A scan that finds the list busy is skipped, so this one starts when no other runs.
            WaitForScans();
            // Clearing first makes expectedEvents count only this scan's events.
            lock (Events)
                Events.Clear();
            DeviceManager.ScanDevices(true);
            WaitForEvents(expectedEvents);
            WaitForScans();
            lock (Events)
                return Events.ToList();
        }

        /// <summary>Lets queued scans start, then waits until none holds the device list.</summary>
        public static void WaitForScans()
        {
            // The pool takes work in the order it was queued, so once this runs, earlier scans have started.
            ManualResetEvent reached = new ManualResetEvent(false);
            // Queued after any pending scans, this item runs only once they have been handed to
            // threads.
            ThreadPool.QueueUserWorkItem(state => reached.Set());
            reached.WaitOne();
            // The pause gives a scan that has just started time to take the list's lock.
            Thread.Sleep(100);
            // Taking and releasing the lock at once shows that no scan holds it at this moment.
            while (!Monitor.TryEnter(DeviceManager.Devices.SyncRoot))
                Thread.Sleep(20);
            Monitor.Exit(DeviceManager.Devices.SyncRoot);
        }

        public void WaitForEvents(int count)
        {
            WaitUntil(() => { lock (Events) return Events.Count >= count; });
        }

        public static void WaitUntil(Func<bool> condition, int timeoutMs = 20000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // With the default of 20000 ms, a condition still false after twenty seconds fails
                // the test.
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out waiting");
                Thread.Sleep(20);
            }
        }

        public IMobileDevice Device(string id)
        {
            return DeviceManager.Devices.Find(id);
        }

        /// <summary>Starts the maker's server stand-in on this test's port.</summary>
        public void StartServer(string version, string dbFile)
        {
            // Runs StandIns.exe under mono with the port, the folder for saved requests, the
            // version to offer and the database to serve.
            server = Process.Start(new ProcessStartInfo("mono",
                "\"" + Path.Combine(RepoRoot, "stubs", "bin", "StandIns.exe") + "\" server " + Port + " \"" + ServerFolder + "\" " + version + " \"" + dbFile + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading the first line blocks until the server prints that it is listening, so no
            // request is sent too early.
            Assert.StartsWith("listening", server.StandardOutput.ReadLine());
        }

        public string[] ServerFiles(string prefix)
        {
            // Before the server has saved anything, the folder may not exist yet, and an empty
            // array is returned.
            return Directory.Exists(ServerFolder) ? Directory.GetFiles(ServerFolder, prefix + "-*.txt") : new string[0];
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port. Stopping the listener leaves it
            // for the server.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindRepoRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        public void Dispose()
        {
            // Unsubscribing first keeps teardown events out of this test's list.
            DeviceManager.DeviceInserted -= OnInserted;
            DeviceManager.DeviceRemoved -= OnRemoved;
            DeviceManager.UnsupportDeviceInserted -= OnUnsupported;
            // Emptying the tree means the next scan finds no devices.
            File.WriteAllText(TreePath, string.Empty);
            // The filter and unknown-device settings are static, so they are reset for the next
            // test.
            DeviceManager.PlatformFilter = MobilePlatformID.All;
            DeviceManager.ShowUnknownDevice = false;
            // CloseAllDevice closes nothing while a scan holds the list.
            WaitForScans();
            DeviceManager.CloseAllDevice(false);
            // Every id this test ever put in the tree is removed from the manager.
            foreach (string id in treeIds)
                DeviceManager.RemoveUSBDevice(id);
            // The server runs in its own process and would otherwise outlive the test.
            if (server != null && !server.HasExited)
                server.Kill();
        }
    }
}
