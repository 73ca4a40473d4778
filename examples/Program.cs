// Scans the USB devices of a device tree file, connects each phone found and prints it with its
// driver, then prints the devices no platform supports and reports them to the maker's server.
// Usage: mono Example.exe <device tree file>   (see the README for the stand-ins it needs)
using System;
using System.Threading;
using ZALRELIN.Device;
using ZALRELIN.DeviceManagement;

internal static class Program
{
    private static int Main(string[] args)
    {
        Environment.SetEnvironmentVariable("ZALRELIN_DEVICE_TREE", args[0]);

        DeviceManager.UnsupportDeviceInserted += device =>
        {
            IDeviceInfo info = device.DeviceInfo;
            bool reported = USBDriverManager.SendUnknownDeviceInfo(info, string.Empty, "seen by the example", true);
            Console.WriteLine("unsupported: {0} ({1} {2}), reported: {3}", info.Id, info.Manufacturer, info.Model, reported);
        };
        DeviceManager.ScanDevices(true);
        Thread.Sleep(1000);
        lock (DeviceManager.Devices.SyncRoot)
        {
        }

        foreach (IMobileDevice device in DeviceManager.Devices.ToArray())
        {
            IDeviceInfo info = device.DeviceInfo;
            bool connected = device.Connect();
            Console.WriteLine("device: {0} {1} ({2}), connected: {3}, IMEI: {4}",
                info.Manufacturer, info.Model, info.Id, connected, info.IMEI);
            IDeviceNodeInfo node = info.DeviceNode;
            USBDriverInfo driver = USBDriverManager.GetGeneralDriverInfo(info.Id, node.VID, node.PID,
                info.OSPlatform, DeviceConnectPrepareStatus.None);
            if (driver == null)
                Console.WriteLine("  driver: none in the database");
            else
                foreach (DriverSetupStep step in driver.SetupSteps)
                    Console.WriteLine("  driver {0}: step {1} {2}", driver.DriverId, step.Step, step.DriverFileName);
        }
        Thread.Sleep(1000);
        return 0;
    }
}
