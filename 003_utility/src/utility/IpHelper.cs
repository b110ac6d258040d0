/*
 * Wraps the native IP helper library to read the system's ARP table, its TCP and UDP connection
 * tables and the module that owns a TCP or UDP entry, and turns the results into managed values.
 * Every table read follows the same two-call pattern: a first call with no buffer reports the byte
 * size needed, the size is checked against a cap, an unmanaged buffer is allocated, and a second
 * call fills it. GetTcpTable and GetUdpTable hand that raw buffer to their caller, who then owns
 * it and must release it with Marshal.FreeHGlobal; GetListeningEndPoints does this in its finally
 * block. The methods log failures and return an empty result rather than throwing, except for
 * ThreadInterruptedException, which is raised again.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.Permissions;
using System.Threading;

namespace Utility
{
    /// <summary>
    /// All members are static and hold no mutable state, so the methods can be called
    /// independently; the structs below mirror native layouts and must keep their field order and
    /// sizes for PtrToStructure to read them correctly.
    /// </summary>
    public static class IpHelper
    {
        private const string DllName = "iphlpapi.dll";
        /// <summary>
        /// Header of the buffer the owner-module calls fill in: two pointers to strings that lie in
        /// the same buffer, so they can only be read while that buffer is still allocated.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TCPIP_OWNER_MODULE_BASIC_INFO
        {
            internal IntPtr pModuleName;
            internal IntPtr pModulePath;
        }
        public enum TCPIP_OWNER_MODULE_INFO_CLASS
        {
            TCPIP_OWNER_MODULE_INFO_BASIC
        }
        /// <summary>
        /// Length, in ulong elements, of the owning-module block at the end of the owner-module TCP
        /// and UDP rows, used as the SizeConst of OwningModuleInfo.
        /// </summary>
        private const int TCPIP_OWNING_MODULE_SIZE = 16;
        public enum TCP_TABLE_CLASS
        {
            TCP_TABLE_BASIC_LISTENER,
            TCP_TABLE_BASIC_CONNECTIONS,
            TCP_TABLE_BASIC_ALL,
            TCP_TABLE_OWNER_PID_LISTENER,
            TCP_TABLE_OWNER_PID_CONNECTIONS,
            TCP_TABLE_OWNER_PID_ALL,
            TCP_TABLE_OWNER_MODULE_LISTENER,
            TCP_TABLE_OWNER_MODULE_CONNECTIONS,
            TCP_TABLE_OWNER_MODULE_ALL
        }
        public enum UDP_TABLE_CLASS
        {
            UDP_TABLE_BASIC,
            UDP_TABLE_OWNER_PID,
            UDP_TABLE_OWNER_MODULE
        }
        /// <summary>
        /// One UDP row in owner-module layout: the local address, the port as four raw bytes, the
        /// owning process id, a creation timestamp, flags and the fixed owning-module block.
        /// </summary>
        public struct UdpRow
        {
            public uint localAddr;
            public byte localPort1;
            public byte localPort2;
            public byte localPort3;
            public byte localPort4;
            public uint owningPid;
            public long liCreateTimestamp;
            public int dwFlags;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = TCPIP_OWNING_MODULE_SIZE)]
            public ulong[] OwningModuleInfo;
        }
        /// <summary>
        /// Table header followed by its first row, so that subtracting the row size from the table
        /// size gives the header size, including any padding.
        /// </summary>
        public struct UdpTable
        {
            public uint numRows;
            public UdpRow row;
        }
        /// <summary>
        /// P/Invoke signatures; each table call takes a null or allocated buffer plus a ref length
        /// that the native side updates to the size it needs.
        /// </summary>
        internal static class NativeMethods
        {
            [DllImport(DllName, SetLastError = true)]
            public static extern uint GetExtendedTcpTable(IntPtr table, ref int tableLength, bool sort, Int32 ipVersion, TCP_TABLE_CLASS tableClass, int reserved);
            [DllImport(DllName, SetLastError = true)]
            public static extern uint GetExtendedUdpTable(IntPtr table, ref int tableLength, bool sort, Int32 ipVersion, UDP_TABLE_CLASS tableClass, int reserved);
            [DllImport(DllName, SetLastError = true)]
            public static extern uint GetOwnerModuleFromTcpEntry(IntPtr tcpRowPtr, TCPIP_OWNER_MODULE_INFO_CLASS Class, IntPtr Buffer, ref int dwSize);
            [DllImport(DllName, SetLastError = true)]
            public static extern uint GetOwnerModuleFromUdpEntry(IntPtr udpRowPtr, TCPIP_OWNER_MODULE_INFO_CLASS Class, IntPtr Buffer, ref int dwSize);
            [DllImport(DllName, SetLastError = true)]
            public static extern int GetIpNetTable(IntPtr pIpNetTable, ref int pdwSize, bool bOrder);
        }
        /// <summary>
        /// Status the first, bufferless call must return for the size probe to count as successful;
        /// any other code ends the method early.
        /// </summary>
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        /// <summary>
        /// ARP row with the physical address split into eight single-byte fields, so sequential
        /// layout reproduces a fixed 8-byte array without a marshaled array.
        /// </summary>
        private struct MIB_IPNETROW {
            [MarshalAs(UnmanagedType.U4)]
            public int dwIndex;
            [MarshalAs(UnmanagedType.U4)]
            public int dwPhysAddrLen;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac0;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac1;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac2;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac3;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac4;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac5;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac6;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac7;
            [MarshalAs(UnmanagedType.U4)]
            public int dwAddr;
            [MarshalAs(UnmanagedType.U4)]
            public int dwType;
        }
        /// <summary>
        /// The row field exists only so the header size can be derived as SizeOf(table) -
        /// SizeOf(row); later rows are read by pointer offset, not through this field.
        /// </summary>
        public struct MIB_IPNETTABLE {
            public uint numRows;
            MIB_IPNETROW row;
        }

        /// <summary>
        /// Caps the ARP entries GetArpTable appends: the loop breaks once the index reaches this
        /// value, so at most 1001 entries are emitted.
        /// </summary>
        private const int MaxNumListeningPort = 1000;
        /// <summary>
        /// Largest owner-module buffer GetModuleName will allocate; GetListeningEndPoints declares
        /// its own local of the same name, which hides this one there.
        /// </summary>
        private const int MaxSize = 5000000;
        /// <summary>
        /// Byte cap on the ARP buffer; a reported size at or above it makes GetArpTable return an
        /// empty dictionary without allocating.
        /// </summary>
        private const int MaxIpMacTableSize = 2000000;
        /// <summary>
        /// Row-count cap applied after the row count has already been checked against the buffer
        /// size, in both GetArpTable and GetListeningEndPoints.
        /// </summary>
        private const uint MaxRows = 1000000u;
        /// <summary>
        /// Returns a dictionary whose "data" key joins entries with "^", each formatted as
        /// index|address|MAC|type; for example, index 7, MAC bytes 0A 0B 0C 0D 0E 0F and type 3
        /// give "7|" + address + "|0A0B0C0D0E0F|3". Any failure yields an empty dictionary, and the
        /// buffer is freed in finally on every path.
        /// </summary>
        public static Dictionary<string, string> GetArpTable(CpuTimeReduction CTR)
        {
            IntPtr table = IntPtr.Zero;
            try
            {
                var ret = new Dictionary<string, string>();
                int tableSize = 0;
                // Size probe: with a null buffer the call fills tableSize with the bytes required
                // and should report ERROR_INSUFFICIENT_BUFFER.
                int result = NativeMethods.GetIpNetTable(IntPtr.Zero, ref tableSize, false);
                if (result != ERROR_INSUFFICIENT_BUFFER)
                {
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Function failed with 1st call. Error code = " + result.ToString() + ".");
                    return ret;
                }
                // The size is checked against the cap before allocating so that an oversized
                // report never reaches AllocHGlobal.
                if (tableSize >= MaxIpMacTableSize)
                {
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Too big table size. Size = " + tableSize.ToString() + "bytes.");
                    return ret;
                }
                if (tableSize == 0)
                {
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Table size is zero.");
                    return ret;
                }
                // Allocated only after all checks pass; from here on, the finally block is
                // responsible for freeing it.
                table = Marshal.AllocHGlobal(tableSize);
                CTR.ReduceCpuTime();
                result = NativeMethods.GetIpNetTable(table, ref tableSize, false);
                if (result != 0)
                {
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Function failed with 2nd call. Error code = " + result.ToString() + ".");
                    return ret;
                }
                // Reading the table struct copies numRows together with the first row; only
                // numRows is used.
                MIB_IPNETTABLE arpTable = (MIB_IPNETTABLE)Marshal.PtrToStructure(table, typeof(MIB_IPNETTABLE));
                // Header size, derived as table size minus one row. With a 24-byte row and a
                // 28-byte table this gives 4, the numRows field.
                int rowStructSize = Marshal.SizeOf(typeof(MIB_IPNETTABLE)) - Marshal.SizeOf(typeof(MIB_IPNETROW));
                // uint times int is computed as long in C#, so a huge numRows cannot wrap around
                // and slip past this bound on the rows the buffer actually holds.
                if (rowStructSize + arpTable.numRows * Marshal.SizeOf(typeof(MIB_IPNETROW)) > tableSize)
                {
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Incorrect number of rows = " + arpTable.numRows.ToString() + ", table size = " + tableSize.ToString() + ".");
                    return ret;
                }
                if (arpTable.numRows > MaxRows)
                {
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), String.Format("Too many rows. # of rows = {0}.", arpTable.numRows));
                    return ret;
                }
                // Points at row 0; row k then starts k * SizeOf(MIB_IPNETROW) bytes further on.
                IntPtr stackpointer = table + rowStructSize;
                // Rows are visited in the order of the indices this array holds, and the loop runs
                // over its length, not over numRows.
                int[] permutation = Util.GetPermutation((int)(arpTable.numRows), CTR);

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < permutation.Length; i++)
                {
                    CTR.ReduceCpuTime();
                    // Each row is read at its own offset within the buffer, which is why the
                    // header and row-count checks above must come first.
                    var row = (MIB_IPNETROW)Marshal.PtrToStructure(stackpointer + permutation[i] * Marshal.SizeOf(typeof(MIB_IPNETROW)), typeof(MIB_IPNETROW));
                    // BitConverter gives the int's bytes in machine order, which matches the
                    // address bytes as laid out in the row on little-endian hosts; each of the six
                    // MAC bytes is formatted as two uppercase hex digits.
                    string s = string.Format("{0}|{1}|{2}{3}{4}{5}{6}{7}|{8}",
                        row.dwIndex,
                        new IPAddress(BitConverter.GetBytes(row.dwAddr)),
                        row.mac0.ToString("X2"), row.mac1.ToString("X2"), row.mac2.ToString("X2"), row.mac3.ToString("X2"), row.mac4.ToString("X2"), row.mac5.ToString("X2"),
                        row.dwType
                    );
                    // The separator is placed before every entry except the first, so the joined
                    // string has no leading or trailing "^".
                    if (i != 0)
                    {
                        sb.Append("^");
                    }

                    sb.Append(s);
                    // The check comes after the append, so the entry at index MaxNumListeningPort
                    // is still included before the loop stops.
                    if (i >= MaxNumListeningPort)
                    {
                        break;
                    }
                }

                // Set only on the success path; every early return leaves the dictionary without a
                // "data" key.
                ret["data"] = sb.ToString();
                return ret;
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(e));
                // The exact type is compared, so subclasses are not re-raised; a fresh exception
                // is thrown, and the finally block still frees the buffer.
                if (e.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            finally
            {
                if (table != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(table);
                }
            }

            // Reached only when a non-interrupt exception was caught and logged.
            return new Dictionary<string, string>();
        }
        /// <summary>
        /// Returns an unmanaged buffer holding the requested TCP table class and sets tableSize to
        /// its byte length; the caller must free the result with Marshal.FreeHGlobal. Returns
        /// IntPtr.Zero on failure, after freeing anything it allocated.
        /// </summary>
        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        public static IntPtr GetTcpTable(int MaxTcpTableSize, ref int tableSize, TCP_TABLE_CLASS tableClass = TCP_TABLE_CLASS.TCP_TABLE_OWNER_MODULE_ALL)
        {
            IntPtr tcpTablePtr = IntPtr.Zero;
            try
            {
                // Reset before the probe so the native call sees a zero-length buffer and reports
                // the full size it needs.
                tableSize = 0;
                uint result = NativeMethods.GetExtendedTcpTable(tcpTablePtr, ref tableSize, false, 2, tableClass, 0);
                if (result != ERROR_INSUFFICIENT_BUFFER)
                {
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Function failed with 1st call. Error code = " + result.ToString() + ".");
                    return IntPtr.Zero;
                }
                // The cap is passed in by the caller; a size equal to it is also rejected.
                if (tableSize >= MaxTcpTableSize)
                {
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Too big table size. Size = " + tableSize.ToString() + "bytes.");
                    return IntPtr.Zero;
                }
                if (tableSize == 0)
                {
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Table size is zero.");
                    return IntPtr.Zero;
                }
                tcpTablePtr = Marshal.AllocHGlobal(tableSize);
                // The table can change between the two calls; if it grew, this call fails and the
                // method returns IntPtr.Zero rather than retrying.
                result = NativeMethods.GetExtendedTcpTable(tcpTablePtr, ref tableSize, false, 2, tableClass, 0);
                if (result != 0)
                {
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Function failed with 2nd call. Error code = " + result.ToString() + ".");
                    if (tcpTablePtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(tcpTablePtr);
                    }
                    return IntPtr.Zero;
                }
                // No finally block frees this pointer, since ownership passes to the caller on
                // success.
                return tcpTablePtr; // Return result
            }
            catch (Exception e)
            {
                // Freed here because, on the exception path, the pointer is not returned to
                // anyone.
                if (tcpTablePtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(tcpTablePtr);
                }
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            return IntPtr.Zero;
        }
        /// <summary>
        /// Same contract as GetTcpTable, but always requests the owner-module UDP table class, so
        /// rows follow the UdpRow layout.
        /// </summary>
        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        public static IntPtr GetUdpTable(int MaxTableSize, ref int tableSize)
        {
            IntPtr udpTablePtr = IntPtr.Zero;
            try
            {
                tableSize = 0;
                uint result = NativeMethods.GetExtendedUdpTable(udpTablePtr, ref tableSize, false, 2, UDP_TABLE_CLASS.UDP_TABLE_OWNER_MODULE, 0);
                if (result != ERROR_INSUFFICIENT_BUFFER)
                {
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Function failed with 1st call. Error code = " + result.ToString() + ".");
                    return IntPtr.Zero;
                }
                if (tableSize >= MaxTableSize)
                {
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Too big table size. Size = " + tableSize.ToString() + "bytes.");
                    return IntPtr.Zero;
                }
                if (tableSize == 0)
                {
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Table size is zero.");
                    return IntPtr.Zero;
                }
                udpTablePtr = Marshal.AllocHGlobal(tableSize);
                result = NativeMethods.GetExtendedUdpTable(udpTablePtr, ref tableSize, false, 2, UDP_TABLE_CLASS.UDP_TABLE_OWNER_MODULE, 0);
                if (result != 0)
                {
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Function failed with 2nd call. Error code = " + result.ToString() + ".");
                    if (udpTablePtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(udpTablePtr);
                    }
                    return IntPtr.Zero;
                }
                return udpTablePtr; // Return result
            }
            catch (Exception e)
            {
                if (udpTablePtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(udpTablePtr);
                }
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            return IntPtr.Zero;
        }
        /// <summary>
        /// Looks up the owning module of one TCP or UDP row and returns its name, writing its path
        /// into modulePath; on any failure it returns "" and leaves modulePath unchanged. rowPtr
        /// must point at a row of the owner-module table class that the native lookup accepts.
        /// </summary>
        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        public static string GetModuleName(ref string modulePath, bool isTcp, IntPtr rowPtr)
        {
            IntPtr ptr = IntPtr.Zero;

            try
            {
                int dwSize = 0;
                uint result = 0;
                // isTcp selects the native function for both calls, so the probe and the fill must
                // use the same branch.
                if (isTcp)
                {
                    result = NativeMethods.GetOwnerModuleFromTcpEntry(rowPtr, TCPIP_OWNER_MODULE_INFO_CLASS.TCPIP_OWNER_MODULE_INFO_BASIC, IntPtr.Zero, ref dwSize);
                }
                else
                {
                    result = NativeMethods.GetOwnerModuleFromUdpEntry(rowPtr, TCPIP_OWNER_MODULE_INFO_CLASS.TCPIP_OWNER_MODULE_INFO_BASIC, IntPtr.Zero, ref dwSize);
                }
                if (result != ERROR_INSUFFICIENT_BUFFER)
                {
                    return "";
                }
                // A zero size would allocate nothing usable, and sizes above MaxSize are refused
                // before allocation.
                if (dwSize > MaxSize || dwSize == 0)
                {
                    return "";
                }
                ptr = Marshal.AllocHGlobal(dwSize);
                if (isTcp)
                {
                    result = NativeMethods.GetOwnerModuleFromTcpEntry(rowPtr, TCPIP_OWNER_MODULE_INFO_CLASS.TCPIP_OWNER_MODULE_INFO_BASIC, ptr, ref dwSize);
                }
                else
                {
                    result = NativeMethods.GetOwnerModuleFromUdpEntry(rowPtr, TCPIP_OWNER_MODULE_INFO_CLASS.TCPIP_OWNER_MODULE_INFO_BASIC, ptr, ref dwSize);
                }
                if (result != 0)
                {
                    return "";
                }
                // Ensures the returned bytes cover both pointers before they are read.
                if (Marshal.SizeOf(typeof(TCPIP_OWNER_MODULE_BASIC_INFO)) > dwSize)
                {
                    return "";
                }
                TCPIP_OWNER_MODULE_BASIC_INFO modInfo = (TCPIP_OWNER_MODULE_BASIC_INFO)Marshal.PtrToStructure(ptr, typeof(TCPIP_OWNER_MODULE_BASIC_INFO));
                // PtrToStringAuto copies each string into managed memory, which must happen before
                // finally frees ptr, since both pointers point into that buffer.
                modulePath = Marshal.PtrToStringAuto(modInfo.pModulePath);
                return Marshal.PtrToStringAuto(modInfo.pModuleName);
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptr);
                }
            }
            return "";
        }
        /// <summary>
        /// One TCP row in owner-module layout: state, local and remote addresses, each port as four
        /// raw bytes, owning process id, creation timestamp and the fixed owning-module block.
        /// </summary>
        public struct TcpRow
        {
            public TcpState state;
            public uint localAddr;
            public byte localPort1;
            public byte localPort2;
            public byte localPort3;
            public byte localPort4;
            public uint remoteAddr;
            public byte remotePort1;
            public byte remotePort2;
            public byte remotePort3;
            public byte remotePort4;
            public uint owningPid;
            public long liCreateTimestamp;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = TCPIP_OWNING_MODULE_SIZE)]
            public ulong[] OwningModuleInfo;
        }
        /// <summary>
        /// Header plus first row, used the same way as UdpTable to derive the header size.
        /// </summary>
        public struct TcpTable
        {
            public uint numRows;
            public TcpRow row;
        }
        /// <summary>
        /// Row layout of the owner-PID TCP table: six 4-byte fields, giving 24 bytes in total.
        /// </summary>
        public struct MIB_TCPROW_OWNER_PID
        {
            public TcpState state;
            public uint localAddr; // dwLocalAddr（DWORD）
            public byte localPort1; // First byte of port number of dwLocalPort (DWORD)
            public byte localPort2; // 2nd byte of port number of dwLocalPort (DWORD)
            public byte localPort3; // 3rd byte of port number of dwLocalPort (DWORD)
            public byte localPort4; // 4th byte of port number of dwLocalPort (DWORD)
            public uint remoteAddr; // dwRemoteAddr (DWORD)
            public byte remotePort1; // First byte of port number of dwRemotePort (DWORD)
            public byte remotePort2; // 2nd byte of port number of dwRemotePort (DWORD)
            public byte remotePort3; // 3rd byte of port number of dwRemotePort (DWORD)
            public byte remotePort4; // 4th byte of port number of dwRemotePort (DWORD)
            public uint owningPid; // dwOwningPid (DWORD)
        }
        /// <summary>
        /// 4-byte numRows followed by one 24-byte row gives 28 bytes, so the derived header size is
        /// 4.
        /// </summary>
        public struct MIB_TCPTABLE_OWNER_PID
        {
            public uint numRows;
            public MIB_TCPROW_OWNER_PID row;
        }
        /// <summary>
        /// Groups listening TCP endpoints by owning process id, then by local port, reading an
        /// owner-PID listener table obtained from GetTcpTable. The same port under one PID keeps
        /// only the last row read. Returns an empty dictionary on failure, and frees the table in
        /// finally whether parsing succeeds or not.
        /// </summary>
        public static Dictionary<int, Dictionary<int, IPEndPoint>> GetListeningEndPoints(CpuTimeReduction CTR)
        {
            IntPtr tcpTablePtr = IntPtr.Zero;
            try
            {
                // Local byte cap passed to GetTcpTable; it hides the class constant of the same
                // name inside this method.
                int MaxSize = 30000000;

                int tableSize = 0;
                // The class requested here must match the MIB_TCPROW_OWNER_PID layout used to
                // parse the rows below.
                tcpTablePtr = GetTcpTable(MaxSize, ref tableSize, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_LISTENER);
                if (tcpTablePtr == IntPtr.Zero)
                {
                    return new Dictionary<int, Dictionary<int, IPEndPoint>>();
                }
                MIB_TCPTABLE_OWNER_PID table = (MIB_TCPTABLE_OWNER_PID)Marshal.PtrToStructure(tcpTablePtr, typeof(MIB_TCPTABLE_OWNER_PID));
                int rowStructSize = Marshal.SizeOf(typeof(MIB_TCPTABLE_OWNER_PID)) - Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));
                // Same bound as in GetArpTable; tableSize is the length GetTcpTable reported for
                // this buffer.
                if (rowStructSize + table.numRows * Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID)) > tableSize)
                {
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Incorrect number of rows = " + table.numRows.ToString() + ", table size = " + tableSize.ToString());
                    return new Dictionary<int, Dictionary<int, IPEndPoint>>();
                }
                if (table.numRows > MaxRows)
                {
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), String.Format("Too many rows. # of rows = {0}.", table.numRows));
                    return new Dictionary<int, Dictionary<int, IPEndPoint>>();
                }
                // Start of row 0; row i is read at i * 24 bytes past this point.
                IntPtr stackpointer = tcpTablePtr + rowStructSize;
                Dictionary<int, Dictionary<int, IPEndPoint>> ret = new Dictionary<int, Dictionary<int, IPEndPoint>>();
                for (int i = 0; i < table.numRows; i++)
                {
                    CTR.ReduceCpuTime();
                    MIB_TCPROW_OWNER_PID tcpRow = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(stackpointer + i * Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID)), typeof(MIB_TCPROW_OWNER_PID));
                    // The port's first two bytes are network order (high byte first), and
                    // localPort3 and localPort4 go into bits 16 to 31. For example, bytes 1F 90 00
                    // 00 give 0x1F90, which is 8080.
                    var port = (tcpRow.localPort1 << 8 * 1) | (tcpRow.localPort2 << 8 * 0) | (tcpRow.localPort3 << 8 * 3) | (tcpRow.localPort4 << 8 * 2);
                    Dictionary<int, IPEndPoint> dic;
                    // Reuses the inner dictionary for a PID that was already seen; otherwise
                    // creates one and stores it under that PID.
                    if (ret.TryGetValue((int)tcpRow.owningPid, out dic))
                    {
                        dic[port] = new System.Net.IPEndPoint(tcpRow.localAddr, port);
                    }
                    else
                    {
                        dic = new Dictionary<int, IPEndPoint>();
                        dic[port] = new System.Net.IPEndPoint(tcpRow.localAddr, port);
                        ret[(int)tcpRow.owningPid] = dic;
                    }
                }
                return ret;
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            finally
            {
                // The table came from GetTcpTable, so this method owns it and frees it on every
                // exit path.
                if (tcpTablePtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(tcpTablePtr);
                }
            }
            return new Dictionary<int, Dictionary<int, IPEndPoint>>();
        }
    }
}
