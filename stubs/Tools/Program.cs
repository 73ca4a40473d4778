// The stand-in programs in one executable: "adb ..." stands in for Android Debug Bridge,
// "driverinstaller ..." for the driver-installer helper program, "server ..." for the maker's server.
// The shell scripts beside ../bin (adb, driverinstaller, server) start it with the first word set.
using System;
using System.Linq;

namespace StandIns
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string[] rest = args.Skip(1).ToArray();
            switch (args.Length > 0 ? args[0] : string.Empty)
            {
                case "adb":
                    return Adb.Run(rest);
                case "driverinstaller":
                    return DriverInstallerHelper.Run(rest);
                case "server":
                    return MakerServer.Run(rest);
            }
            Console.Error.WriteLine("usage: StandIns.exe adb|driverinstaller|server ...");
            return 2;
        }
    }
}
