// Stand-in for Windows' device APIs (setupapi, cfgmgr32, newdev and RegisterDeviceNotification).
// Nothing here calls Windows: the device tree is a plain text file named by the environment
// variable ZALRELIN_DEVICE_TREE, one node a line, the instance id followed by tab-separated
// key=value fields: parent, status (started, nodriver, phantom, partial, private, legacy, missing,
// ejected), bus (bus-reported description), desc, compat (compatible ids, space-separated), wpd,
// driver, and for the adb stand-in adb (its state), imei, android and wifi. Installing a driver or
// ejecting a node writes the file back; INFs copied to the driver store go to "<tree>.store/".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

[assembly: InternalsVisibleTo("StandIns")]

namespace ZALRELIN.Device
{
    internal static class NativeMethods
    {
        public enum OEMSourceMediaType { Manual }
        public enum OemCopyStyle { Silent }
        public enum InstallFlags { Default }

        // GUID_DEVINTERFACE_USB_DEVICE
        public static readonly Guid[] USBDEVINTERFACE_GUIDLIST = { new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED") };

        private static readonly object treeLock = new object();
        private static readonly Dictionary<IntPtr, Queue<string>> deviceSets = new Dictionary<IntPtr, Queue<string>>();
        private static int lastSet;

        internal class Node
        {
            public string Id;
            public Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public string this[string key]
            {
                get { string v; return Fields.TryGetValue(key, out v) ? v : string.Empty; }
                set { Fields[key] = value; }
            }

            // The hardware id: the instance id without its last part.
            public string HardwareId
            {
                get { int i = Id.LastIndexOf('\\'); return i > 0 ? Id.Substring(0, i) : Id; }
            }

            public bool IsPresent
            {
                get { return this["status"] != "phantom" && this["status"] != "ejected"; }
            }
        }

        internal static string TreePath
        {
            get { return Environment.GetEnvironmentVariable("ZALRELIN_DEVICE_TREE"); }
        }

        internal static List<Node> ReadTree()
        {
            List<Node> nodes = new List<Node>();
            string path = TreePath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return nodes;
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#"))
                    continue;
                string[] parts = line.Split('\t');
                Node node = new Node { Id = parts[0].Trim() };
                foreach (string part in parts.Skip(1))
                {
                    int eq = part.IndexOf('=');
                    if (eq > 0)
                        node[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
                }
                nodes.Add(node);
            }
            return nodes;
        }

        private static void WriteTree(List<Node> nodes)
        {
            // Written aside and moved over the tree, so that a reader never sees half a file.
            File.WriteAllLines(TreePath + ".new", nodes.Select(n =>
                string.Join("\t", new[] { n.Id }.Concat(n.Fields.Select(f => f.Key + "=" + f.Value)))));
            File.Replace(TreePath + ".new", TreePath, null);
        }

        private static Node Find(List<Node> nodes, string instanceId)
        {
            return nodes.FirstOrDefault(n => string.Equals(n.Id, instanceId, StringComparison.OrdinalIgnoreCase));
        }

        // A child is enumerated only while its parent is present and has its driver.
        private static IEnumerable<Node> Children(List<Node> nodes, Node parent)
        {
            if (parent == null || parent["status"] != "started")
                return Enumerable.Empty<Node>();
            return nodes.Where(n => string.Equals(n["parent"], parent.Id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Registers nothing, because this stub only checks the arguments, so no device-change
        /// message ever reaches the window, unlike RegisterDeviceNotification, which sends
        /// WM_DEVICECHANGE to it.
        /// </summary>
        public static bool RegisterDevicesNotify(HandleRef hRecipient, Guid[] interfaceGuids)
        {
            return hRecipient.Handle != IntPtr.Zero && interfaceGuids != null && interfaceGuids.Length > 0;
        }

        internal static IntPtr SetupDiGetClassDevs(string enumerator)
        {
            lock (treeLock)
            {
                IntPtr set = new IntPtr(++lastSet);
                deviceSets[set] = new Queue<string>(ReadTree()
                    .Where(n => n.Id.StartsWith(enumerator + "\\", StringComparison.OrdinalIgnoreCase))
                    .Select(n => n.Id));
                return set;
            }
        }

        internal static bool SetupDiEnumNext(IntPtr deviceInfoSet, out string instanceId)
        {
            lock (treeLock)
            {
                Queue<string> ids;
                instanceId = null;
                if (!deviceSets.TryGetValue(deviceInfoSet, out ids) || ids.Count == 0)
                    return false;
                instanceId = ids.Dequeue();
                return true;
            }
        }

        internal static bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet)
        {
            lock (treeLock)
                return deviceSets.Remove(deviceInfoSet);
        }

        /// <summary>A property of a node, empty when it has none, null when there is no such node.</summary>
        internal static string CM_Get_DevNode_Property(string instanceId, string key)
        {
            lock (treeLock)
            {
                Node node = Find(ReadTree(), instanceId);
                return node == null ? null : node[key];
            }
        }

        internal static string[] CM_Get_Child_Ids(string instanceId)
        {
            lock (treeLock)
            {
                List<Node> nodes = ReadTree();
                return Children(nodes, Find(nodes, instanceId)).Select(n => n.Id).ToArray();
            }
        }

        /// <summary>
        /// This stub never vetoes: any present node is marked ejected and true comes back, whereas
        /// Windows' CM_Request_Device_Eject can be vetoed by a driver or an application.
        /// </summary>
        internal static bool CM_Request_Device_Eject(string instanceId)
        {
            lock (treeLock)
            {
                List<Node> nodes = ReadTree();
                Node node = Find(nodes, instanceId);
                if (node == null || !node.IsPresent)
                    return false;
                node["status"] = "ejected";
                WriteTree(nodes);
                return true;
            }
        }

        /// <summary>Rescans a node and its children; with installDrivers, driverless ones take a
        /// matching driver from the driver store.</summary>
        internal static void CM_Reenumerate_DevNode(string instanceId, bool installDrivers)
        {
            if (!installDrivers)
                return;
            bool reboot;
            foreach (string id in new[] { instanceId }.Concat(CM_Get_Child_Ids(instanceId)))
                DiInstallDevice(IntPtr.Zero, id, out reboot);
        }

        /// <summary>
        /// hwndParent is ignored, and only a node without a driver is served, by the first INF in
        /// the store that names it, rather than by the best-ranked driver Windows would choose.
        /// </summary>
        internal static bool DiInstallDevice(IntPtr hwndParent, string instanceId, out bool needReboot)
        {
            needReboot = false;
            string store = StorePath;
            if (!Directory.Exists(store))
                return false;
            foreach (string inf in Directory.GetFiles(store, "*.inf"))
            {
                if (Install(inf, node => string.Equals(node.Id, instanceId, StringComparison.OrdinalIgnoreCase)
                    && node["status"] == "nodriver", out needReboot))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// installFlags is ignored: every present matching node takes this INF even when it already
        /// has a driver, which Windows does only with INSTALLFLAG_FORCE.
        /// </summary>
        public static bool UpdateDriverForPlugAndPlayDevices(IntPtr hwndParent, string hardwareId, string fullInfPath,
            InstallFlags installFlags, out bool bRebootRequired)
        {
            bRebootRequired = false;
            if (!File.Exists(fullInfPath) || !InfHardwareIds(fullInfPath).Contains(hardwareId, StringComparer.OrdinalIgnoreCase))
                return false;
            CopyToStore(fullInfPath);
            return Install(fullInfPath, node => string.Equals(node.HardwareId, hardwareId, StringComparison.OrdinalIgnoreCase)
                || node["compat"].Split(' ').Contains(hardwareId, StringComparer.OrdinalIgnoreCase), out bRebootRequired);
        }

        public static bool DiInstallDriver(IntPtr hwndParent, string infPath, int flags, out bool needReboot)
        {
            needReboot = false;
            if (!File.Exists(infPath))
                return false;
            CopyToStore(infPath);
            Install(infPath, node => node["status"] == "nodriver", out needReboot);
            return true;
        }

        /// <summary>
        /// The copy keeps the INF's own file name, not the oemNN.inf name Windows gives it;
        /// copyStyle is ignored, destinationInfFileNameComponent is never set, and a buffer that is
        /// too small still gives true with the buffer left empty, where Windows fails.
        /// </summary>
        public static bool SetupCopyOEMInf(string sourceInfFileName, string oemSourceMediaLocation,
            OEMSourceMediaType oemSourceMediaType, OemCopyStyle copyStyle, StringBuilder destinationInfFileName,
            int destinationInfFileNameSize, out int requiredSize, StringBuilder destinationInfFileNameComponent)
        {
            requiredSize = 0;
            if (!File.Exists(sourceInfFileName))
                return false;
            string dest = CopyToStore(sourceInfFileName);
            requiredSize = dest.Length + 1;
            if (destinationInfFileName != null && destinationInfFileNameSize > dest.Length)
                destinationInfFileName.Append(dest);
            return true;
        }

        private static string StorePath
        {
            get { return TreePath + ".store"; }
        }

        private static string CopyToStore(string infPath)
        {
            Directory.CreateDirectory(StorePath);
            string dest = Path.Combine(StorePath, Path.GetFileName(infPath));
            File.Copy(infPath, dest, true);
            return dest;
        }

        // The hardware and compatible ids an INF's model lines name.
        private static string[] InfHardwareIds(string infPath)
        {
            return Regex.Matches(File.ReadAllText(infPath), @"USB\\[A-Za-z0-9_&]+")
                .Cast<Match>().Select(m => m.Value).ToArray();
        }

        // Puts the INF's driver on every present node that matches and that the INF names.
        private static bool Install(string infPath, Func<Node, bool> match, out bool needReboot)
        {
            string[] ids = InfHardwareIds(infPath);
            needReboot = Regex.IsMatch(File.ReadAllText(infPath), @"^\s*Reboot\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            lock (treeLock)
            {
                List<Node> nodes = ReadTree();
                List<Node> targets = nodes.Where(n => n.IsPresent && match(n)
                    && (n["parent"].Length == 0 || Children(nodes, Find(nodes, n["parent"])).Contains(n))
                    && new[] { n.HardwareId }.Concat(n["compat"].Split(' ')).Intersect(ids, StringComparer.OrdinalIgnoreCase).Any())
                    .ToList();
                foreach (Node node in targets)
                {
                    node["status"] = "started";
                    node["driver"] = Path.GetFileName(infPath);
                }
                if (targets.Count > 0)
                    WriteTree(nodes);
                return targets.Count > 0;
            }
        }
    }
}
