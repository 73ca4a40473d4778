/*
 * Runs DriverInstaller.Install against a two-node device tree, a started phone and its driverless
 * interface, which the constructor writes next to an adb.inf whose model line names the interface.
 * Installer wraps the steps in a USBDriverInfo and always installs the first one. Step fills the
 * DriverSetupStep flags. Script writes executable shell scripts that save their arguments in a
 * sibling .args file, so .msi and .exe steps are judged by the arguments they got and the exit
 * code they return. Each check reads the tree file back to see which node ended up with which
 * driver and status.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using ZALRELIN.Device;

namespace ZALRELIN.DeviceManagement.Tests
{
    /// <summary>DriverInstaller.Install for .inf, .msi and .exe steps.</summary>
    public class DriverInstallerTests : TestEnvironment
    {
        private const string PhoneId = "USB\\VID_18D1&PID_4EE1\\A1";
        private const string AdbLine = "USB\\VID_18D1&PID_4EE1&MI_01\\A101";
        private readonly string package;

        public DriverInstallerTests()
        {
            package = Path.Combine(Folder, "package");
            Directory.CreateDirectory(package);
            Tree(PhoneId + "|status=started|compat=USB\\COMPOSITE",
                AdbLine + "|parent=" + PhoneId + "|status=nodriver|compat=USB\\Class_ff&SubClass_42&Prot_01");
            // The model line carries the interface's MI_01 id, not the phone's, so an inf step
            // given the phone's id must find and bind the child node.
            File.WriteAllText(Path.Combine(package, "adb.inf"), "[Models]\r\n%Adb% = Install, USB\\VID_18D1&PID_4EE1&MI_01\r\n");
        }

        private DriverInstaller Installer(int vid, MobilePlatformID platform, params DriverSetupStep[] steps)
        {
            // The driver file path comes from steps[0], so at least one step must be passed. With
            // none, the indexing throws IndexOutOfRangeException.
            var info = new USBDriverInfo(1, vid, 0x4EE1, Path.Combine(package, steps[0].DriverFileName), DriverLocation.Local, 0, 0, steps);
            return new DriverInstaller(info, steps[0], IntPtr.Zero, platform);
        }

        private static DriverSetupStep Step(string file, bool notNeed = false, bool preinstall = false, bool bus = false, string args = "")
        {
            // notNeed, preinstall and bus fill the sixth to eighth constructor arguments. The
            // fifth is false in every step built here.
            return new DriverSetupStep(1, 1, file, args, false, notNeed, preinstall, bus);
        }

        private string Script(string name, string body)
        {
            string path = Path.Combine(package, name);
            // The script writes all its arguments to path.args, overwriting the previous run, and
            // then runs body. Calling Script again with the same name replaces the file.
            File.WriteAllText(path, "#!/bin/sh\nprintf '%s\\n' \"$*\" > \"" + path + ".args\"\n" + body + "\n");
            // WriteAllText leaves the file non-executable. Waiting for chmod makes sure the bit is
            // set before Install tries to run the script.
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        [Fact]
        public void AnInfStepPutsTheDriverOnTheDevicesDriverlessInterface()
        {
            DriverInstaller installer = Installer(0x18D1, MobilePlatformID.Android, Step("adb.inf"));

            Assert.True(installer.Install(PhoneId));

            Assert.Contains("status=started", File.ReadAllLines(TreePath)[1]);
            Assert.Contains("driver=adb.inf", File.ReadAllLines(TreePath)[1]);
            Assert.False(installer.NeedReboot);
            // A step whose .inf file does not exist makes Install return false.
            Assert.False(Installer(0x18D1, MobilePlatformID.Android, Step("missing.inf")).Install(PhoneId));
        }

        [Fact]
        public void InfStepsSkipAnInstalledDeviceWhenNotNeededPreinstallToTheStoreAndReportReboots()
        {
            // With notNeed set, Install reports success but leaves the interface driverless.
            Assert.True(Installer(0x18D1, MobilePlatformID.Android, Step("adb.inf", notNeed: true)).Install(PhoneId));
            Assert.Contains("status=nodriver", File.ReadAllLines(TreePath)[1]);

            // With preinstall set, the inf is copied into the driver store next to the tree file,
            // and no node is bound to it.
            Assert.True(Installer(0x18D1, MobilePlatformID.Android, Step("adb.inf", preinstall: true)).Install(PhoneId));
            Assert.Contains("status=nodriver", File.ReadAllLines(TreePath)[1]);
            Assert.True(File.Exists(TreePath + ".store/adb.inf"));

            // An appended Reboot line in the Install section is what later makes NeedReboot true.
            File.AppendAllText(Path.Combine(package, "adb.inf"), "[Install]\r\nReboot\r\n");
            DriverInstaller second = Installer(0x18D1, MobilePlatformID.Android, Step("other.inf"), Step("adb.inf"));
            // Installer always picks steps[0], so a second installer is built over the same info
            // to run adb.inf as the second step. The info's file path still comes from other.inf.
            DriverInstaller installer = new DriverInstaller(second.DriverInfo, second.DriverInfo.SetupSteps[1], IntPtr.Zero, MobilePlatformID.Android);
            Assert.True(installer.Install(PhoneId));
            Assert.True(installer.NeedReboot);
            Assert.Contains("driver=adb.inf", File.ReadAllLines(TreePath)[1]);
        }

        [Fact]
        public void ABusDriverStartsTheCompositeDeviceAndItsInterfacesAppear()
        {
            Tree(PhoneId + "|status=nodriver|compat=USB\\COMPOSITE",
                AdbLine + "|parent=" + PhoneId + "|status=nodriver|compat=USB\\Class_ff&SubClass_42&Prot_01");
            File.WriteAllText(Path.Combine(package, "bus.inf"), "[Models]\r\n%Bus% = Install, USB\\VID_18D1&PID_4EE1\r\n");
            // While the composite parent has no driver, it reports no children.
            Assert.Empty(DeviceHelper.GetChildrenIds(PhoneId, true, false));

            Stopwatch watch = Stopwatch.StartNew();
            Assert.True(Installer(0x18D1, MobilePlatformID.Android, Step("bus.inf", bus: true), Step("adb.inf")).Install(PhoneId));

            // Install must return within ten seconds, including the wait for the interfaces to
            // show up.
            Assert.True(watch.ElapsedMilliseconds < 10000);
            Assert.Contains("driver=bus.inf", File.ReadAllLines(TreePath)[0]);
            // The id is the part of AdbLine before the first '|'. It must be the parent's only
            // child once the bus driver is installed.
            Assert.Equal(new[] { AdbLine.Split('|')[0] }, DeviceHelper.GetChildrenIds(PhoneId, true, true));
        }

        [Fact]
        public void AnMsiStepGetsItsQuietSwitchesOnceAndTheLastStepRescans()
        {
            string msi = Script("setup.msi", "exit 0");
            DriverSetupStep step = Step("setup.msi", args: "/QN");
            // Preinstalling adb.inf puts it in the store, so a later rescan has a driver to bind
            // to the interface.
            Installer(0x18D1, MobilePlatformID.Android, Step("adb.inf", preinstall: true)).Install(PhoneId);

            Assert.True(Installer(0x18D1, MobilePlatformID.Android, step).Install(PhoneId));
            // The step's own /QN comes first. /passive /norestart are appended to it exactly once.
            Assert.Equal("/QN /passive /norestart", File.ReadAllText(msi + ".args").Trim());
            // A step that is not the last leaves the interface driverless.
            Assert.Contains("status=nodriver", File.ReadAllLines(TreePath)[1]);

            // Once IsLastStep is set, Install rescans. The preinstalled adb.inf is then bound even
            // though the script exits 3 and Install returns false.
            step.IsLastStep = true;
            Script("setup.msi", "exit 3");
            Assert.False(Installer(0x18D1, MobilePlatformID.Android, step).Install(PhoneId));
            Assert.Contains("driver=adb.inf", File.ReadAllLines(TreePath)[1]);
        }

        [Fact]
        public void AnExeStepGetsTheAndroidArgumentsAndItsExitCodeDecides()
        {
            // $0 is the script's own path, so each run exits with the number stored in
            // setup.exe.code.
            string exe = Script("setup.exe", "exit $(cat \"$0.code\")");
            bool Run(int vid, int code)
            {
                File.WriteAllText(exe + ".code", code.ToString());
                // {0} takes the device id, {1} the package folder and {2} the window handle, which
                // is IntPtr.Zero and prints as 0.
                return Installer(vid, MobilePlatformID.Android, Step("setup.exe", args: "-id \"{0}\" -path \"{1}\" -wnd {2}")).Install(PhoneId);
            }

            Assert.True(Run(0x18D1, 0));
            // The shell strips the quotes the format string added, so the saved arguments have
            // none.
            Assert.Equal("-id " + PhoneId + " -path " + package + " -wnd 0", File.ReadAllText(exe + ".args").Trim());
            // Exit code 1 counts as success with vendor id 0x18D1 but not with 8888. Exit code 2
            // fails for both.
            Assert.True(Run(0x18D1, 1));
            Assert.False(Run(8888, 1));
            Assert.False(Run(0x18D1, 2));

            File.WriteAllText(exe + ".code", "0");
            // For an iOS installer the arguments are passed as written, without formatting.
            Assert.True(Installer(0x18D1, MobilePlatformID.iOS, Step("setup.exe", args: "{0}")).Install(PhoneId));
            Assert.Equal("{0}", File.ReadAllText(exe + ".args").Trim());
        }
    }
}
