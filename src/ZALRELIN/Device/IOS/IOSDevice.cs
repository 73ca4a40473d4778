namespace ZALRELIN.Device.IOS
{
    /// <summary>
    /// An Apple device on USB; its link is up while its node has the mobile device driver started.
    /// </summary>
    public class IOSDevice : MobileDeviceBase
    {
        public IOSDevice(DeviceBaseInfo info)
            : base(new DeviceInfo(info), DeviceConnectionMode.USB)
        {
        }

        protected override bool OpenLink(DeviceInfo info)
        {
            return IsLinkUp();
        }

        protected override void CloseLink()
        {
        }

        protected override bool IsLinkUp()
        {
            return DeviceInfo.DeviceNode != null && DeviceInfo.DeviceNode.Status == DeviceNodeStatus.DeviceStarted;
        }
    }
}
