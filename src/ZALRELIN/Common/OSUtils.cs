/*
 * Answers questions about the running Windows system from Environment and the current Windows
 * identity. These cover version thresholds, membership of the Administrators role, and which
 * bitness the process matches.
 */
using System;
using System.Security.Principal;

namespace ZALRELIN.Common
{
    public enum OSBits
    {
        Unknown = 0,
        X86 = 32,
        X64 = 64,
    }

    public static class OSUtils
    {
        public static bool IsVistaOrUp
        {
            // Any major version of 6 or higher passes.
            get { return Environment.OSVersion.Version.Major >= 6; }
        }

        public static bool IsWindowsXPOrUp
        {
            // Version comparison checks major and then minor, so 5.1 and later pass while 5.0
            // fails.
            get { return Environment.OSVersion.Version >= new Version(5, 1); }
        }

        public static bool IsAdminUser
        {
            get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        }

        /// <summary>The system's major version, as the driver database's pcosversion holds it.</summary>
        public static int OSVersion
        {
            get { return Environment.OSVersion.Version.Major; }
        }

        /// <summary>Unknown for a 32-bit process on a 64-bit system.</summary>
        public static OSBits OSBits
        {
            get
            {
                if (!Environment.Is64BitOperatingSystem)
                    return OSBits.X86;
                // A 32-bit system always gives X86; on a 64-bit system, only a 64-bit process
                // gives X64.
                return Environment.Is64BitProcess ? OSBits.X64 : OSBits.Unknown;
            }
        }
    }
}
