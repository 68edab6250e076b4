/*
 * Declares two Windows API imports. SetThreadExecutionState takes System, Display and Continuous
 * flags. NetGetJoinInformation reports through NetJoinStatus whether the machine is in a workgroup
 * or a domain.
 */
using System;
using System.Runtime.InteropServices;

namespace NcStudioSvc
{
    /// <summary>
    /// The declared order gives the values 0 to 3, and these must match the native join status
    /// codes.
    /// </summary>
    public enum NetJoinStatus
    {
        NetSetupUnknownStatus,
        NetSetupUnjoined,
        NetSetupWorkgroupName,
        NetSetupDomainName
    }

    internal static class NativeMethods
    {
        [Flags]
        public enum ExecutionFlag : uint
        {
            System = 0x1,
            Display = 0x2,
            Continuous = 0x80000000
        }

        [DllImport("kernel32.dll")]
        public static extern ExecutionFlag SetThreadExecutionState(ExecutionFlag flags);

        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetGetJoinInformation(string server, out IntPtr name, out NetJoinStatus status);
    }
}
