/*
 * Reads the firmware's raw SMBIOS table through the Win32 GetSystemFirmwareTable call and returns
 * the system UUID from the first type 1 structure, formatted as a hyphenated hex string. The call
 * is made twice: once to learn the size and once to fill an unmanaged buffer. The method then
 * walks the structures in sequence, skipping each one's formatted area and its trailing string
 * set. It returns an empty string on every failure or unusable value, and frees the buffer in all
 * cases.
 */
namespace Utility
{
    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Threading;

    public class Smbios
    {
        private const string DllName = "kernel32.dll";

        #region Enums

        /// <summary>
        /// SMBIOS Provider signature
        /// </summary>
        public enum Provider
        {
            ACPI = 0x41435049,
            FIRM = 0x4649524D,
            RSMB = 0x52534D42
        }

        #endregion Enums

        #region Structures

        /// <summary>
        /// SMBIOS data
        /// http://msdn.microsoft.com/en-us/library/windows/desktop/ms724379(v=vs.85).aspx
        /// </summary>
        public struct RawSMBIOSData
        {
            public byte Used20CallingMethod;
            public byte SMBIOSMajorVersion;
            public byte SMBIOSMinorVersion;
            public byte DmiRevision;
            /// <summary>
            /// Number of bytes of structure-table data that follow this 8-byte prefix of four bytes
            /// and one Int32, so the walk's end pointer is the buffer start + 8 + Length.
            /// </summary>
            public int Length;
        }

        /// <summary>
        /// SMBIOS Structure header
        /// </summary>
        public struct SmbiosHeader
        {
            public byte Type;
            /// <summary>
            /// Size of the formatted area, header included; the structure's string set starts right
            /// after these bytes, which is how the walk finds the next structure.
            /// </summary>
            public byte Length;
            public short Handle;
        }

        /// <summary>
        /// Type 0 -- BIOS Information
        /// http://dmtf.org/sites/default/files/standards/documents/DSP0134_2.7.0.pdf
        /// </summary>
        public struct Type0_BiosInfo
        {
            public SmbiosHeader Header;
            public byte Vendor;
            public byte Version;
            public ushort StartingAddrSeg;
            public byte ReleaseDate;
            public byte ROMSize;
            public UInt64 Characteristics;
            /// <summary>
            /// Fixed at two bytes so the marshaled layout keeps the later fields at their table
            /// offsets.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] Extension;
            public byte MajorRelease;
            public byte MinorRelease;
            public byte ECFirmwareMajor;
            public byte ECFirmwareMinor;
        }

        /// <summary>
        /// Type 1 -- System Information
        /// http://dmtf.org/sites/default/files/standards/documents/DSP0134_2.7.0.pdf
        /// </summary>
        public struct Type1_SystemInfo
        {
            public SmbiosHeader Header;
            public byte Manufacturer;
            public byte ProductName;
            public byte Version;
            public byte SN;
            /// <summary>
            /// Sixteen raw bytes that follow the header and the four single-byte fields, so the
            /// UUID sits at offset 8 and only exists when the header Length is greater than 8.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] UUID;
            public byte WakeUpType;
            public byte SKUNumber;
            public byte Family;
        }

        #endregion Structures

        internal static class NativeMethods
        {
            [DllImport(DllName, SetLastError = true)]
            public static extern Int32 GetSystemFirmwareTable(
                Provider firmwareTableProviderSignature,
                Int32 firmwareTableID,
                IntPtr firmwareTableBuffer,
                Int32 bufferSize
            );
        }

        /// <summary>
        /// CTR.ReduceCpuTime is called once per structure and once per byte scanned in string sets,
        /// so long tables call it many times.
        /// </summary>
        public static string GetUuid(CpuTimeReduction CTR)
        {
            IntPtr buffer = IntPtr.Zero;

            try
            {
                // A zero buffer and size ask only for the required size, which becomes the
                // allocation size.
                Int32 size = NativeMethods.GetSystemFirmwareTable(
                    Provider.RSMB,
                    0,
                    IntPtr.Zero,
                    0
                );

                if (size <= 0)
                {
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Failed to get smbios data. Case 1.", "", true);
                    return "";
                }

                buffer = Marshal.AllocHGlobal(size);

                Int32 ret = NativeMethods.GetSystemFirmwareTable(
                    Provider.RSMB,
                    0,
                    buffer,
                    size
                );

                // A return of 0 means failure, and a value above size means the buffer was too
                // small for the data.
                if ((ret == 0) || (ret > size))
                {
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Failed to get smbios data. Case 2.", "", true);
                    return "";
                }

                RawSMBIOSData raw = (RawSMBIOSData)Marshal.PtrToStructure(buffer, typeof(RawSMBIOSData));

                // Skips the RawSMBIOSData prefix; end marks one past the last table byte.
                IntPtr start = buffer + 8;
                IntPtr end = start + raw.Length;

                IntPtr sentinel = IntPtr.Zero;

                while (true)
                {
                    CTR.ReduceCpuTime();

                    SmbiosHeader header = (SmbiosHeader)Marshal.PtrToStructure(start, typeof(SmbiosHeader));

                    if (header.Type == 1)
                    {
                        Type1_SystemInfo sysInfo = (Type1_SystemInfo)Marshal.PtrToStructure(start, typeof(Type1_SystemInfo));

                        // A Length of 8 or less leaves no room for the UUID, so the search stops
                        // instead of trying later structures.
                        if (sysInfo.Header.Length <= 8)
                        {
                            break;
                        }
                        else
                        {
                            byte[] tmp = sysInfo.UUID;

                            // Bytes 0 to 7 are printed in stored order, then 9 and 8, then 15 down
                            // to 10; for example, stored bytes 08 and 09 appear as "0908" in the
                            // fourth group.
                            string uuid = string.Format(
                                "{0:X2}{1:X2}{2:X2}{3:X2}-{4:X2}{5:X2}-{6:X2}{7:X2}-{8:X2}{9:X2}-{10:X2}{11:X2}{12:X2}{13:X2}{14:X2}{15:X2}",
                                tmp[0], tmp[1], tmp[2], tmp[3],
                                tmp[4], tmp[5], tmp[6], tmp[7],
                                tmp[9], tmp[8], tmp[15], tmp[14],
                                tmp[13], tmp[12], tmp[11], tmp[10]
                            );

                            // All-F and all-zero values are treated as having no UUID and give an
                            // empty result.
                            if (uuid.ToUpper() == "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")
                            {
                                Logger.WriteLine(MethodInfo.GetCurrentMethod(), "UUID is all F's.", "", true);
                                return "";
                            }
                            else if (uuid == "00000000-0000-0000-0000-000000000000")
                            {
                                Logger.WriteLine(MethodInfo.GetCurrentMethod(), "UUID is all zeros.", "", true);
                                return "";
                            }
                            else if (uuid == "")
                            {
                                Logger.WriteLine(MethodInfo.GetCurrentMethod(), "UUID is empty.", "", true);
                                return "";
                            }
                            else
                            {
                                return uuid;
                            }
                        }
                    }

                    // Moves to the string set, which ends with two consecutive zero bytes; a
                    // structure with no strings has just those two zeros.
                    sentinel = (IntPtr)(start + header.Length);

                    while (true)
                    {
                        CTR.ReduceCpuTime();

                        // Stops on the double zero or when fewer than two bytes remain. With a
                        // Length of 27 and strings "A\0B\0\0", the scan stops at offset 30, and
                        // the next structure starts at 32.
                        if (((long)sentinel >= (long)end) || ((long)sentinel + 1 >= (long)end) || ((Marshal.ReadByte(sentinel) == 0) && (Marshal.ReadByte(sentinel + 1) == 0)))
                        {
                            break;
                        }

                        sentinel = sentinel + 1;
                    }

                    // Steps over the two terminating zeros to the next structure's header.
                    sentinel = sentinel + 2;

                    if ((long)sentinel >= (long)end)
                    {
                        break;
                    }

                    start = sentinel;
                }

                // Reached when the walk runs off the end of the table without finding a usable
                // type 1 structure.
                return "";
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);

                // A thread interrupt is logged and then rethrown as a new exception so the caller
                // still sees it; any other exception gives an empty string.
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }

                return "";
            }
            finally
            {
                // The buffer stays zero if the size query failed, so only a real allocation is
                // freed, on every return and exception path.
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }
    }
}
