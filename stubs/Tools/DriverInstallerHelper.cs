// Stand-in for the driver-installer helper program that DriverInstallerPath names. It takes
//   inf [/preinstall] <window> "<inf>" <hardware ids...>
//   msi "<package>" "<args>" "<window>"
// applies an INF to the NativeMethods stand-in's device tree, or runs an MSI package, and exits
// 0 installed, 1 installed and needs a reboot, -2 wrong parameter, -3 no such device, -4 failed.
using System.Diagnostics;
using System.IO;
using System.Linq;
using ZALRELIN.Device;

namespace StandIns
{
    internal static class DriverInstallerHelper
    {
        public static int Run(string[] args)
        {
            if (args.Length >= 3 && args[0] == "msi")
            {
                using (Process p = Process.Start(new ProcessStartInfo(args[1], args[2]) { UseShellExecute = false }))
                {
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            if (args.Length < 3 || args[0] != "inf")
                return -2;
            bool preinstall = args[1] == "/preinstall";
            string[] rest = args.Skip(preinstall ? 3 : 2).ToArray();
            if (rest.Length == 0 || !File.Exists(rest[0]))
                return -2;
            if (preinstall)
                return DeviceHelper.PreInstallInfDriver(System.IntPtr.Zero, rest[0]) ? 0 : -4;
            bool reboot;
            if (!DeviceHelper.InstallInfDriver(System.IntPtr.Zero, rest[0], rest.Skip(1).ToArray(), out reboot))
                return -3;
            return reboot ? 1 : 0;
        }
    }
}
