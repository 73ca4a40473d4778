using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ZALRELIN.DeviceManagement;

namespace ZALRELIN.Device
{
    /// <summary>
    /// One USB device node: ids parsed from its instance id, class codes from its compatible ids, the
    /// rest read from the device tree when asked.
    /// </summary>
    public class DeviceNodeInfo : IDeviceNodeInfo
    {
        private static readonly Regex classIds = new Regex(@"^USB\\Class_([0-9A-F]{2})(?:&SubClass_([0-9A-F]{2}))?(?:&Prot_([0-9A-F]{2}))?$", RegexOptions.IgnoreCase);

        private string id;
        private int vid;
        private int pid;
        private string busDescription;

        public DeviceNodeInfo(string id)
            : this(id, null)
        {
        }

        public DeviceNodeInfo(string id, string busDescription)
        {
            this.id = id;
            this.busDescription = busDescription;
            vid = ParseHex(DeviceHelper.GetVid(id));
            pid = ParseHex(DeviceHelper.GetPid(id));
        }

        private static int ParseHex(string text)
        {
            int value;
            int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
            return value;
        }

        public string Id { get { return id; } }
        public int VID { get { return vid; } }
        public int PID { get { return pid; } }
        public int OldPID { get; set; }

        public int ClassId { get { return ClassCode(1); } }
        public int SubClassId { get { return ClassCode(2); } }
        public int ProtocolId { get { return ClassCode(3); } }

        private int ClassCode(int group)
        {
            foreach (string compat in DeviceHelper.GetCompatibleIds(id))
            {
                Match m = classIds.Match(compat);
                if (m.Success)
                    return ParseHex(m.Groups[group].Value);
            }
            return 0;
        }

        public string SerialNumber
        {
            get { return DeviceHelper.GetSerialNumber(id); }
        }

        public string Description
        {
            get { return NativeMethods.CM_Get_DevNode_Property(id, "desc") ?? string.Empty; }
        }

        public string BusDescription
        {
            get { return busDescription ?? DeviceHelper.GetDeviceBusReportDesc(id); }
        }

        public string WpdName
        {
            get { return NativeMethods.CM_Get_DevNode_Property(id, "wpd") ?? string.Empty; }
        }

        public DeviceNodeStatus Status
        {
            get { return DeviceHelper.GetDeviceNodeStatus(id); }
        }

        /// <summary>
        /// UniversalDriver when the device or one of its interfaces is of the vendor-specific class
        /// (ff), which the general driver package serves.
        /// </summary>
        public DeviceCapacility Capacility
        {
            get
            {
                bool vendorClass = new[] { id }.Concat(DeviceHelper.GetChildrenIds(id, true, false))
                    .Any(node => new DeviceNodeInfo(node).ClassId == 0xFF);
                return vendorClass ? DeviceCapacility.UniversalDriver : DeviceCapacility.None;
            }
        }

        /// <summary>
        /// The same device under another id: the same vendor and serial number, whatever the PID.
        /// </summary>
        public bool IsSame(string deviceId)
        {
            string serial = SerialNumber;
            return serial.Length > 0
                && ParseHex(DeviceHelper.GetVid(deviceId)) == vid
                && string.Equals(DeviceHelper.GetSerialNumber(deviceId), serial, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Moves this node to the device's new id; a changed PID is kept in OldPID.
        /// </summary>
        public void ChangeId(string deviceId, int pid)
        {
            if (pid != this.pid)
                OldPID = this.pid;
            this.id = deviceId;
            this.pid = pid;
            this.busDescription = null;
        }

        public bool Eject()
        {
            return NativeMethods.CM_Request_Device_Eject(id);
        }
    }
}
