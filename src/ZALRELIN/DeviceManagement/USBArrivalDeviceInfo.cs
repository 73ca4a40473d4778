/*
 * Holds one USB arrival or removal: ids, path, VID, PID, serial.
 */
namespace ZALRELIN.DeviceManagement
{
    struct USBArrivalDeviceInfo
    {
        public string deviceid;
        public string devicePath;
        public int vid;
        public int pid;
        public string sn;
        public bool arrival;
    }
}
