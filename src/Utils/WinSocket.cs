/*
 * Maps a local TCP port to the owning process by reading the IPv4 TCP table with owning process
 * identifiers from iphlpapi.dll. The table is fetched in two calls, one to learn its size and one
 * to fill an unmanaged buffer, and then walked row by row as marshalled MIB_TCPROW_OWNER_PID
 * structs.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;

namespace BelvoVik.Tac.ClientServices.Core.Utils
{
    /// <summary>
    /// Finds the process that owns a local TCP endpoint.
    /// </summary>
    internal static class WinSocket
    {
        private const int AF_INET = 2;
        private const int TCP_TABLE_OWNER_PID_ALL = 5;

        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCPROW_OWNER_PID
        {
            public uint dwState;
            public uint dwLocalAddr;
            public uint dwLocalPort;
            public uint dwRemoteAddr;
            public uint dwRemotePort;
            public uint dwOwningPid;
        }

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, uint reserved);

        /// <summary>
        /// Returns the identifier of the process whose TCP connection uses the given local port, or 0 when none does.
        /// </summary>
        public static int MapLocalPortToProcessId(int port)
        {
            int size = 0;
            // With a null buffer, this call only writes the needed byte count into size.
            GetExtendedTcpTable(IntPtr.Zero, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);

            IntPtr table = Marshal.AllocHGlobal(size);

            try
            {
                if (GetExtendedTcpTable(table, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0) != 0)
                {
                    return 0;
                }

                // The table begins with a 32-bit row count, and the rows follow from offset 4,
                // each rowSize bytes long.
                int count = Marshal.ReadInt32(table);
                int rowSize = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));
                IntPtr rowPointer = new IntPtr(table.ToInt64() + 4);

                for (int i = 0; i < count; i++)
                {
                    // For example, local port 8080 (0x1F90) is stored as the bytes 1F 90. Read on
                    // a little-endian machine, the low 16 bits are 0x901F, and swapping them gives
                    // back 0x1F90. Ports above 32767 turn negative on both sides alike.
                    var row = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(rowPointer, typeof(MIB_TCPROW_OWNER_PID));

                    // The port is in network byte order in the low 16 bits.
                    if (IPAddress.NetworkToHostOrder((short)row.dwLocalPort) == (short)port)
                    {
                        // Rows are checked in table order, so the first matching row decides the
                        // result.
                        return (int)row.dwOwningPid;
                    }

                    rowPointer = new IntPtr(rowPointer.ToInt64() + rowSize);
                }

                return 0;
            }
            finally
            {
                Marshal.FreeHGlobal(table);
            }
        }
    }
}
