/*
 * Reads and adds IPv4 routes through the IP Helper forward-table API. LoadRouteList follows a
 * size-query pattern: a first call with no buffer reports the needed byte count, a buffer of that
 * size is allocated, and a second call fills it. The row count and the packed rows are then read
 * one by one into RouteEntry values. AddRoute packs its addresses into a native row and tries to
 * create it. If that fails, it retries with other forward types and higher metrics, and reports
 * the last status, metric, type and number of API calls.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;

namespace BelvoVik.Tac.ClientServices.Core.Commands.Helpers
{
    internal class NetworkRouteHelper
    {
        #region Private fields

        [DllImport("iphlpapi.dll")]
        private static extern int CreateIpForwardEntry(IntPtr pRoute);

        [DllImport("iphlpapi.dll")]
        private static extern int GetIpForwardTable(IntPtr pIpForwardTable, ref int pdwSize, bool bOrder);

        /// <summary>
        /// Fields mirror the native row in order and size, so a row can be read with PtrToStructure
        /// and written with StructureToPtr.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_IPFORWARDROW
        {
            public UInt32 dwForwardDest;
            public UInt32 dwForwardMask;
            public Int32 dwForwardPolicy;
            public UInt32 dwForwardNextHop;
            public Int32 dwForwardIfIndex;
            public ForwardType dwForwardType;
            public ForwardProtocol dwForwardProto;
            public Int32 dwForwardAge;
            public Int32 dwForwardNextHopAS;
            public Int32 dwForwardMetric1;
            public Int32 dwForwardMetric2;
            public Int32 dwForwardMetric3;
            public Int32 dwForwardMetric4;
            public Int32 dwForwardMetric5;
        }

        private enum ForwardType : int
        {
            Other = 1,
            Invalid = 2,
            Direct = 3,
            Indirect = 4
        }

        private enum ForwardProtocol : int
        {
            Other = 1,
            Local = 2,
            NetMGMT = 3,
            ICMP = 4,
            EGP = 5,
            GGP = 6,
            Hello = 7,
            RIP = 8,
            IS_IS = 9,
            ES_IS = 10,
            CISCO = 11,
            BBN = 12,
            OSPF = 13,
            BGP = 14,
            NT_AUTOSTATIC = 10002,
            NT_STATIC = 10006,
            NT_STATIC_NON_DOD = 10007
        }
        // Used for retrieving the route table
        private struct IPForwardTable
        {
            public uint Size;
            /// <summary>
            /// SizeConst = 1 maps only the first row. LoadRouteList takes the count from Size and
            /// walks every row itself by pointer arithmetic.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public MIB_IPFORWARDROW[] Table;
        }
        #endregion

        #region Internal methods

        /// <summary>
        /// Managed form of one route, with addresses as IPAddress; only the first metric is kept.
        /// </summary>
        public struct RouteEntry
        {
            public Int32 Metric;
            public Int32 InterfaceIndex;
            public IPAddress Destination;
            public IPAddress DestinationMask;
            public IPAddress Gateway;
        }

        /// <summary>
        /// Outcome of AddRoute: the last API status, which is 0 on success, the metric and forward
        /// type of the last attempt, and the number of CreateIpForwardEntry calls made.
        /// </summary>
        public struct RouteAddResult
        {
            public Int32 ErrorCode;
            public int Metric;
            public int ForwardTypeValue;
            public int ApiCalls;
        }
        public static List<RouteEntry> LoadRouteList()
        {
            // Get the list
            // The GetIpForwardTable gets the size of the table to use not the 1024 max size 
            // described in the examples because I can have many entries in the table and you 
            // have to allocate space for the route table entries as well as the table
            IntPtr forwardTablePtr = IntPtr.Zero;
            int forwardTableSize = 0;

            // Size query: with a null buffer the call fails, but it writes the required byte count
            // into forwardTableSize; its return value is ignored.
            GetIpForwardTable(forwardTablePtr, ref forwardTableSize, true);

            forwardTablePtr = Marshal.AllocHGlobal(forwardTableSize);

            var routeList = new List<RouteEntry>();
            try
            {
                // If the fill call fails, an empty list is returned, and the buffer is still freed
                // in finally.
                if (GetIpForwardTable(forwardTablePtr, ref forwardTableSize, true) != 0)
                {
                    return routeList;
                }

                IPForwardTable forwardTable = (IPForwardTable)Marshal.PtrToStructure(forwardTablePtr, typeof(IPForwardTable));

                MIB_IPFORWARDROW[] table = new MIB_IPFORWARDROW[forwardTable.Size];
                // Rows start right after the 4-byte count, and each row is 14 × 4 = 56 bytes, so
                // row 2 is read at base + 4 + 2 × 56 = base + 116.
                IntPtr rowPtr = IntPtrHelper.Add(forwardTablePtr, Marshal.SizeOf(forwardTable.Size));
                for (int i = 0; i < forwardTable.Size; ++i)
                {
                    table[i] = (MIB_IPFORWARDROW)Marshal.PtrToStructure(rowPtr, typeof(MIB_IPFORWARDROW));
                    rowPtr = IntPtrHelper.Add(rowPtr, Marshal.SizeOf(typeof(MIB_IPFORWARDROW)));
                }

                for (int row = 0; row < table.Length; row++)
                {
                    try
                    {
                        var routeValue = new RouteEntry();

                        routeValue.Destination = new IPAddress((long)table[row].dwForwardDest);
                        routeValue.DestinationMask = new IPAddress((long)table[row].dwForwardMask);
                        routeValue.Gateway = new IPAddress((long)table[row].dwForwardNextHop);
                        routeValue.Metric = table[row].dwForwardMetric1;
                        routeValue.InterfaceIndex = table[row].dwForwardIfIndex;

                        routeList.Add(routeValue);
                    }
                    catch { }
                }
            }
            finally
            {
                if (forwardTablePtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(forwardTablePtr);
                }
            }

            return routeList;
        }

        public static RouteAddResult AddRoute(IPAddress ip, IPAddress mask, IPAddress gateway, int interfaceIndex, int metric)
        {
            // Add the route entry
            MIB_IPFORWARDROW routeInfo = new MIB_IPFORWARDROW();
            routeInfo.dwForwardDest = System.BitConverter.ToUInt32(ip.GetAddressBytes(), 0);
            routeInfo.dwForwardMask = System.BitConverter.ToUInt32(mask.GetAddressBytes(), 0);
            routeInfo.dwForwardNextHop = System.BitConverter.ToUInt32(gateway.GetAddressBytes(), 0);
            routeInfo.dwForwardProto = ForwardProtocol.NetMGMT;
            routeInfo.dwForwardType = ForwardType.Direct;
            routeInfo.dwForwardIfIndex = interfaceIndex;
            // A metric below 1, such as 0 or -5, is raised to 1. The unused metrics 2 to 5 are set
            // to -1.
            routeInfo.dwForwardMetric1 = metric < 1 ? 1 : metric;
            routeInfo.dwForwardMetric2 = -1;
            routeInfo.dwForwardMetric3 = -1;
            routeInfo.dwForwardMetric4 = -1;
            routeInfo.dwForwardMetric5 = -1;

            RouteAddResult result = new RouteAddResult();

            // One unmanaged row buffer is reused for every attempt and freed in finally.
            IntPtr pRoute = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MIB_IPFORWARDROW)));
            try
            {
                Marshal.StructureToPtr(routeInfo, pRoute, false);
                int returnValue = CreateIpForwardEntry(pRoute);

                result.ApiCalls++;

                // For each metric from the current value up to 2047, Indirect (4) and then Direct
                // (3) are tried, and the first success returns at once. For example, a requested
                // metric of 10 that fails everywhere makes 1 + 2 × 2038 = 4077 API calls.
                if (returnValue != 0)
                {
                    // try to change the metric
                    while (routeInfo.dwForwardMetric1 < 2048)
                    {
                        // try the direct and indirect forward types
                        for (int type = (int)ForwardType.Indirect; type > (int)ForwardType.Invalid; type--)
                        {
                            routeInfo.dwForwardType = (ForwardType)type;
                            Marshal.StructureToPtr(routeInfo, pRoute, false);
                            returnValue = CreateIpForwardEntry(pRoute);

                            result.ApiCalls++;

                            if (returnValue == 0)
                            {
                                result.ErrorCode = returnValue;
                                result.Metric = routeInfo.dwForwardMetric1;
                                result.ForwardTypeValue = (int)routeInfo.dwForwardType;

                                return result;
                            }
                        }
                        routeInfo.dwForwardMetric1++;
                    }
                }

                // Reached on a first-try success or when the retries run out. Once retries that
                // started below 2048 are exhausted, Metric is 2048, the type is Direct and
                // ErrorCode is the last failing status.
                result.Metric = routeInfo.dwForwardMetric1;
                result.ForwardTypeValue = (int)routeInfo.dwForwardType;
                result.ErrorCode = returnValue;

                return result;
            }
            finally
            {
                if (pRoute != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pRoute);
                }
            }
        }

        #endregion
    }
}
