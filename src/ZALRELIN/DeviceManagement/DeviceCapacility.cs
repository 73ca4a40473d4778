using System;

namespace ZALRELIN.DeviceManagement
{
    /// <summary>
    /// What a USB device node offers; UniversalDriver: an interface the general driver package can serve.
    /// </summary>
    [Flags]
    public enum DeviceCapacility
    {
        None = 0,
        UniversalDriver = 0x01,
    }
}
