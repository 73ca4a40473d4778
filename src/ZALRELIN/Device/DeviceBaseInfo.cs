/*
 * Holds a device's model data, which is fixed after construction; only DisplayName can be set. Id
 * and SerialNumber are read through the USB node, and both are empty strings when there is no
 * node. AndroidDevice's address constructor creates exactly that case, passing a null node.
 */
namespace ZALRELIN.Device
{
    /// <summary>
    /// A device's USB node with the model data found for it in the driver database or the history.
    /// </summary>
    public class DeviceBaseInfo
    {
        private string displayName;

        /// <summary>
        /// The full constructor; the shorter ones fill in an empty Brand or an isUnknown of false.
        /// </summary>
        public DeviceBaseInfo(IDeviceNodeInfo usbInfo, string alias, string manufacturer, string brand, string model,
            MobilePlatformID osPlatform, string smallIcon, string largeIcon, bool isUnknown)
        {
            USBInfo = usbInfo;
            Alias = alias;
            Manufacturer = manufacturer;
            Brand = brand;
            Model = model;
            OSPlatform = osPlatform;
            SmallIcon = smallIcon;
            LargeIcon = largeIcon;
            IsUnknown = isUnknown;
        }

        /// <summary>
        /// Used for a device that was matched, so IsUnknown is false.
        /// </summary>
        public DeviceBaseInfo(IDeviceNodeInfo usbInfo, string alias, string manufacturer, string brand, string model,
            MobilePlatformID osPlatform, string smallIcon, string largeIcon)
            : this(usbInfo, alias, manufacturer, brand, model, osPlatform, smallIcon, largeIcon, false)
        {
        }

        /// <summary>
        /// Used when the data has no brand; Brand becomes an empty string.
        /// </summary>
        public DeviceBaseInfo(IDeviceNodeInfo usbInfo, string alias, string manufacturer, string model,
            MobilePlatformID osPlatform, string smallIcon, string largeIcon, bool isUnknown)
            : this(usbInfo, alias, manufacturer, string.Empty, model, osPlatform, smallIcon, largeIcon, isUnknown)
        {
        }

        public string Id
        {
            // A null node occurs for devices reached over Wi-Fi.
            get { return USBInfo == null ? string.Empty : USBInfo.Id; }
        }

        public IDeviceNodeInfo USBInfo { get; private set; }
        public string Alias { get; private set; }
        public string Manufacturer { get; private set; }
        public string Brand { get; private set; }
        public string Model { get; private set; }
        public MobilePlatformID OSPlatform { get; private set; }
        public string SmallIcon { get; private set; }
        public string LargeIcon { get; private set; }
        public bool IsUnknown { get; private set; }

        public string SerialNumber
        {
            get { return USBInfo == null ? string.Empty : USBInfo.SerialNumber; }
        }

        /// <summary>
        /// The alias when there is one, else manufacturer and model.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // The order is a name set explicitly, then Alias, then manufacturer and model.
                // Trim handles empty parts: manufacturer "" and model "X" give "X", and two nulls
                // give "".
                if (!string.IsNullOrEmpty(displayName))
                    return displayName;
                if (!string.IsNullOrEmpty(Alias))
                    return Alias;
                return (Manufacturer + " " + Model).Trim();
            }
            // Setting null or an empty string brings back the computed name.
            set { displayName = value; }
        }
    }
}
