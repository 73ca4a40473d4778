// Stand-in for Android Debug Bridge: answers the adb commands the library asks (devices, get-state,
// connect, disconnect, kill-server, and the shell queries for the IMEI and Android version) from the
// device tree file of the NativeMethods stand-in. A node with an adb=<state> field is a phone adb
// sees: under its USB serial number while its node is present, and as <wifi>:5555 when it has a
// wifi=<address> field.
using System;
using System.Collections.Generic;
using System.Linq;
using ZALRELIN.Device;

namespace StandIns
{
    internal static class Adb
    {
        private static IEnumerable<KeyValuePair<string, NativeMethods.Node>> Phones()
        {
            foreach (NativeMethods.Node node in NativeMethods.ReadTree().Where(n => n["adb"].Length > 0))
            {
                if (node.Id.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase) && node.IsPresent)
                    yield return new KeyValuePair<string, NativeMethods.Node>(DeviceHelper.GetSerialNumber(node.Id), node);
                if (node["wifi"].Length > 0)
                    yield return new KeyValuePair<string, NativeMethods.Node>(node["wifi"] + ":5555", node);
            }
        }

        public static int Run(string[] args)
        {
            string serial = null;
            if (args.Length >= 2 && args[0] == "-s")
            {
                serial = args[1];
                args = args.Skip(2).ToArray();
            }
            string command = string.Join(" ", args);
            NativeMethods.Node phone = Phones().Where(p => string.Equals(p.Key, serial, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Value).FirstOrDefault();

            if (command == "kill-server")
                return 0;
            if (command == "devices")
            {
                Console.WriteLine("List of devices attached");
                foreach (var p in Phones())
                    Console.WriteLine(p.Key + "\t" + p.Value["adb"]);
                return 0;
            }
            if (args.Length == 2 && (args[0] == "connect" || args[0] == "disconnect"))
            {
                string host = args[1].Split(':')[0];
                bool known = Phones().Any(p => p.Value["wifi"] == host);
                Console.WriteLine(known ? args[0] + "ed to " + args[1] : "unable to connect to " + args[1]);
                return known ? 0 : 1;
            }
            if (phone == null)
            {
                Console.Error.WriteLine("error: device '" + serial + "' not found");
                return 1;
            }
            switch (command)
            {
                case "get-state":
                    Console.WriteLine(phone["adb"]);
                    return 0;
                case "shell dumpsys iphonesubinfo":
                    Console.WriteLine("Phone Subscriber Info:");
                    Console.WriteLine("  Device ID = " + phone["imei"]);
                    return 0;
                case "shell getprop ro.build.version.release":
                    Console.WriteLine(phone["android"]);
                    return 0;
            }
            Console.Error.WriteLine("adb stand-in: unknown command: " + command);
            return 1;
        }
    }
}
