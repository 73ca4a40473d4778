/*
 * Delegate type for callbacks that receive one DPB device-info object.
 */
namespace A
{
    public delegate void DeviceInfoEventHandler(DPB deviceInfo);
}
