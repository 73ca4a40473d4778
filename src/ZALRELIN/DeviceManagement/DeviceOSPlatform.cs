/*
 * Lists the operating system families a device can be classified as.
 */
namespace ZALRELIN.DeviceManagement
{
    enum DeviceOSPlatform
    {
        Unknown,
        Android,
        iOS,
        Symbian,
        Windows,
        BlackBerry,
        MTK,
    }
}
