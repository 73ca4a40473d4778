/*
 * Tells whether a driver is found locally or remotely.
 */
namespace ZALRELIN.DeviceManagement
{
    public enum DriverLocation
    {
        Local,
        Remote
    }
}
