/*
 * Describes a node of the device tree; DeviceNodeInfo implements it, taking VID and PID from the
 * instance id and class codes from its compatible ids.
 */
namespace ZALRELIN.Device
{
    /// <summary>
    /// A USB device node of the system's device tree.
    /// </summary>
    public interface IDeviceNodeInfo
    {
        string Id { get; }
        int VID { get; }
        int PID { get; }
        /// <summary>
        /// ChangeId writes the previous PID here only when the PID changes.
        /// </summary>
        int OldPID { get; set; }
        int ClassId { get; }
        int SubClassId { get; }
        int ProtocolId { get; }
        string SerialNumber { get; }
        string Description { get; }
        string BusDescription { get; }
        string WpdName { get; }
        DeviceNodeStatus Status { get; }

        bool IsSame(string deviceId);
        void ChangeId(string deviceId, int pid);
        bool Eject();
    }
}
