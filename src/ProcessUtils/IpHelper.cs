/*
 * Declares the native call and the struct layouts needed to read Windows' TCP table with owning
 * process ids, as GetExtendedTcpTable returns it.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace SebWindowsClient.ProcessUtils
{
    /// <summary>The iphlpapi.dll binding that reads Windows' TCP connection table.</summary>
    public static class IpHelper
    {
        public enum TcpTableType
        {
            BasicListener,
            BasicConnections,
            BasicAll,
            OwnerPidListener,
            OwnerPidConnections,
            /// <summary>
            /// The explicit 5 matches TCP_TABLE_OWNER_PID_ALL. The members before it take 0 to 4
            /// and those after it take 6 to 8, as in the native enum.
            /// </summary>
            OwnerPidAll = 5,
            OwnerModuleListener,
            OwnerModuleConnections,
            OwnerModuleAll
        }

        /// <summary>
        /// Only the first row is declared here. Further rows follow it in the same buffer, with
        /// length giving their total count.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TcpTable
        {
            public uint length;
            public TcpRow row;
        }

        /// <summary>MIB_TCPROW_OWNER_PID.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TcpRow
        {
            public TcpState state;
            public uint localAddr;
            /// <summary>
            /// The port is in network byte order in the first two bytes: port = localPort1 × 256 +
            /// localPort2, so port 443 arrives as 1 and 187.
            /// </summary>
            public byte localPort1;
            public byte localPort2;
            public byte localPort3;
            public byte localPort4;
            public uint remoteAddr;
            public byte remotePort1;
            public byte remotePort2;
            public byte remotePort3;
            public byte remotePort4;
            public int owningPid;
        }

        /// <summary>Returns the Win32 error code, 0 for success.</summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        public static extern uint GetExtendedTcpTable(IntPtr tcpTable, ref int tcpTableLength, bool sort, int ipVersion, TcpTableType tableType, int reserved);
    }
}
