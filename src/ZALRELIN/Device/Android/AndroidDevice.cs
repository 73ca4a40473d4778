/*
 * Reaches an Android phone by running adb. OpenLink connects a Wi-Fi device, then requires adb to
 * list it in the "device" state, then reads its IMEI and Android version into the info. CloseLink
 * disconnects only Wi-Fi devices. USB devices are addressed by their PSN, while Wi-Fi ones use the
 * address with port 5555.
 */
using System.Text.RegularExpressions;

namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// An Android phone reached through adb, over USB by its serial number or over Wi-Fi by its address.
    /// </summary>
    public class AndroidDevice : MobileDeviceBase
    {
        private const string AdbPort = "5555";
        private readonly string address;

        public AndroidDevice(DeviceBaseInfo info)
            : base(new DeviceInfo(info), DeviceConnectionMode.USB)
        {
        }

        public AndroidDevice(DeviceBaseInfo info, string ipAddress, string imei)
            : base(new DeviceInfo(info) { Id = ipAddress, IMEI = imei }, DeviceConnectionMode.WiFi)
        {
            address = ipAddress;
        }

        public AndroidDevice(string ipAddress, string manufacturer, string model, string imei, MobilePlatformID platform)
            : this(new DeviceBaseInfo(null, string.Empty, manufacturer, string.Empty, model, platform, string.Empty, string.Empty, true),
                ipAddress, imei)
        {
        }

        private string Serial
        {
            // A Wi-Fi address A becomes the serial "A:5555", the same form used for connect and
            // disconnect.
            get { return address != null ? address + ":" + AdbPort : DeviceInfo.PSN; }
        }

        protected override bool OpenLink(DeviceInfo info)
        {
            // Only a Wi-Fi device needs an explicit connect; a USB device is already visible to
            // adb.
            if (address != null && AdbHelper.Run("connect", Serial) == null)
                return false;
            if (!IsLinkUp())
                return false;
            // A missing or unmatched IMEI line leaves the IMEI as it was and does not fail the
            // open.
            Match imei = Regex.Match(AdbHelper.Run("-s", Serial, "shell", "dumpsys", "iphonesubinfo") ?? string.Empty, @"Device ID\s*=\s*(\w+)");
            if (imei.Success)
                info.IMEI = imei.Groups[1].Value;
            // If adb fails, the version becomes an empty string rather than null.
            info.OSVersion = (AdbHelper.Run("-s", Serial, "shell", "getprop", "ro.build.version.release") ?? string.Empty).Trim();
            return true;
        }

        protected override void CloseLink()
        {
            if (address != null)
                AdbHelper.Run("disconnect", Serial);
        }

        protected override bool IsLinkUp()
        {
            return AdbHelper.GetState(Serial) == "device";
        }
    }
}
