/*
 * Reads system, hardware and installed-software facts from HKEY_LOCAL_MACHINE and a few framework
 * files, and can delete one registry subtree. Each method is static and self-contained: it opens
 * keys in using blocks, reads values, and returns a plain result. On a missing key, missing value
 * or exception, most methods return an empty value ("", 0, false or an empty collection). Every
 * method catches all exceptions and logs them; only a ThreadInterruptedException is rethrown to
 * the caller. Where the 32-bit and 64-bit registry views differ, the code either reads through the
 * Win32 P/Invoke path with the 64-bit view flag, or reads both the native and Wow6432Node paths
 * and merges or falls back. Long scans call CpuTimeReduction.ReduceCpuTime between steps to
 * throttle their work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;

namespace Utility
{
    public class RegistryHelper
    {
        /// <summary>
        /// Access mask passed to RegOpenKeyEx, OR-ed with KEY_WOW64_64KEY. That flag makes a 32-bit
        /// process open the 64-bit registry view rather than the redirected Wow6432Node copy.
        /// </summary>
        private const uint KEY_READ = 0x20019;
        private const uint KEY_WOW64_64KEY = 0x0100;
        /// <summary>
        /// Win32 registry calls return this code on success. GetReg64KeyValueInHKLM logs any other
        /// return code and turns it into an empty string.
        /// </summary>
        private const int ERROR_SUCCESS = 0;
        private const int ERROR_MORE_DATA = 234;

        /// <summary>
        /// Gets the registry value of Machine GUID.
        /// </summary>
        /// <returns>Normal: Machine GUID value,UUID is all F's etc.: Empty string, Error: Empty string</returns>
        public static string GetMachineGuid()
        {
            // Any exception from the registry reads is logged and swallowed, so control falls
            // through to the final return of "". Only a ThreadInterruptedException escapes.
            try
            {
                string subKey = @"SOFTWARE\Microsoft\Cryptography";

                // When this application is a 32-bit process on a 64-bit OS,
                // the key is redirected to Wow6432Node.
                // Use P/Invoke
                if (IntPtr.Size == 4 && Util.Is64BitOperatingSystem())
                {
                    // IntPtr.Size of 4 means a 32-bit process. On a 64-bit OS the managed Registry
                    // API would read the redirected copy, so the value is read natively with the
                    // 64-bit view flag.
                    string uuid64 = GetReg64KeyValueInHKLM(subKey, "MachineGuid").Trim();
                    // Placeholder GUIDs of all F's (in either case) or all zeros are rejected. A
                    // failed native read returns "", which matches neither check and is returned
                    // directly, giving the same empty result as the other error paths.
                    if (uuid64.ToUpper() != "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF" && uuid64 != "00000000-0000-0000-0000-000000000000") return uuid64;
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "UUID is all F's or all zeros.");
                }
                // Otherwise
                else
                {
                    // The managed path is used when the process bitness already matches the OS, so
                    // no redirection applies: a 64-bit process, or a 32-bit process on a 32-bit
                    // OS.
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
                    {
                        if (key == null)
                        {
                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                "Registry key is null.");
                            return "";
                        }

                        object resultObject;
                        resultObject = key.GetValue("MachineGuid");

                        if (resultObject == null)
                        {
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), 
                                "MachineGuid object is null.");
                            return "";
                        }
                        else
                        {
                            // The value is trimmed before the checks, so surrounding whitespace
                            // cannot hide a placeholder. The F's test upper-cases first, so a
                            // lowercase all-f GUID is also rejected.
                            string uuid = resultObject.ToString().Trim();
                            if (uuid.ToUpper() == "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")
                            {
                                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                    "UUID is all F's.");

                            }
                            else if (uuid == "00000000-0000-0000-0000-000000000000")
                            {
                                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                    "UUID is all zeros.");
                            }
                            else if (uuid == "")
                            {
                                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                    "UUID is empty.");
                            }
                            else
                            {
                                // Only a non-placeholder, non-empty GUID is returned. The three
                                // rejected cases just log a message and reach the final return of
                                // "".
                                return uuid;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), 
                    Util.GetExceptionMsg(ex));
                // The exact-type test rethrows a new ThreadInterruptedException so that an
                // interruption still stops the caller, while every other exception ends as a
                // logged empty result. The same pattern closes every method here.
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            return "";
        }

        /// <summary>
        /// Gets the registry value of 64 bit key in HKEY_LOCAL_MACHINE.
        /// </summary>
        /// <param name="subKey">Key</param>
        /// <param name="valueName">Value name</param>
        /// <returns>Normal: Value: Empty: Error</returns>
        public static string GetReg64KeyValueInHKLM(string subKey, string valueName)
        {
            // Both native resources start at zero. The finally block uses that to tell which of
            // them were actually acquired, and releases only those.
            UIntPtr hkey = UIntPtr.Zero;
            IntPtr pvalue = IntPtr.Zero;

            try
            {
                // HKEY_LOCAL_MACHINE = 0x80000002
                int res = NativeMethods.RegOpenKeyEx((UIntPtr)0x80000002, subKey, 0,
                    KEY_READ | KEY_WOW64_64KEY, out hkey);
                // RegOpenKeyEx returns its Win32 error code directly rather than through
                // GetLastError, so res itself is compared with ERROR_SUCCESS.
                if (res != ERROR_SUCCESS)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "1st Function failed. Error code = " + res.ToString() + ".");
                    return "";
                }

                uint lpType = 0;
                uint pcbData = 0;

                // The first query passes a null data pointer (pvalue is still zero), so the call
                // only writes the value's size in bytes into pcbData. The buffer is then allocated
                // to that size and the query is repeated.
                res = NativeMethods.RegQueryValueEx(hkey, valueName, IntPtr.Zero, out lpType,
                    pvalue, ref pcbData);
                if (res != ERROR_SUCCESS)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "2nd function failed with 1st call. Error code = " + res.ToString() + ".");
                    return "";
                }

                // Caps the buffer at 15000 bytes. For scale, a 36-character GUID string in UTF-16
                // takes 72 bytes, far below the limit.
                if (pcbData > 15000)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "Too big string. String size = " + pcbData.ToString() + ".");
                    return "";
                }
                // A zero size means the value holds no data. Returning here avoids allocating a
                // zero-byte buffer and reading from it.
                if (pcbData == 0)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "String size is zero.");
                    return "";
                }

                // From here pvalue is non-zero, so the finally block frees the buffer on every
                // later path, including the returns inside this try.
                pvalue = Marshal.AllocHGlobal((int)pcbData);
                // pcbData is passed by ref again: on input it is the buffer size, and on output it
                // is the number of bytes written.
                res = NativeMethods.RegQueryValueEx(hkey, valueName, IntPtr.Zero, out lpType,
                    pvalue, ref pcbData);
                if (res != ERROR_SUCCESS)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "2nd function failed with 2nd call. Error code = " + res.ToString() + ".");
                     return "";
                }

                // The buffer is decoded as UTF-16 text up to the first null character. lpType is
                // not consulted, so the value is always read as a string.
                string resultStr = Marshal.PtrToStringUni(pvalue).Trim();
                return resultStr;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            finally
            {
                // Runs after every return above, so the key handle and the unmanaged buffer are
                // released whichever step failed.
                if (hkey != UIntPtr.Zero)
                {
                    NativeMethods.RegCloseKey(hkey);
                }
                if (pvalue != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pvalue);

                }
            }

            // Reached only when the catch has swallowed an exception.
            return "";
        }


        /// <summary>
        /// Gets the system last shutdown time.
        /// </summary>
        /// <returns>Normal: timestamp string e.g. 20160101123200Z: Empty: Error</returns>
        public static string GetLastShutdownTime()
        {
            try
            {
                string keyName = @"SYSTEM\CurrentControlSet\Control\Windows";
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
                {
                    if (key == null)
                    {
                        // A missing key or value is not logged; the caller only sees "".
                        return "";
                    }

                    object o = key.GetValue("ShutdownTime");
                    if (o == null)
                    {
                        return "";
                    }

                    // The raw bytes are read as one 64-bit FILETIME tick count in machine byte
                    // order. FromFileTime converts it to local time, and it is converted back to
                    // UTC for the timestamp. A value that is not a byte array, or is shorter than
                    // eight bytes, throws, and the method returns "".
                    DateTime dateTime = DateTime.FromFileTime(BitConverter.ToInt64((byte[])o, 0));
                    return Util.GetTimestampStr(dateTime.ToUniversalTime(), false);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            return "";
        }

        /// <summary>
        /// Gets the English performance counter names under system registry and converts
        /// names to IDs.
        /// </summary>
        /// <param name="CTR">The object for reducing CPU TIME.</param>
        /// <returns>Normal: Dictionary, may be empty: Error</returns>
        public static Dictionary<string, uint> GetEnglishPcNameIdDic(CpuTimeReduction CTR)
        {
            try
            {
                // [HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Perflib\009]
                string[] counters = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Perflib\009",
                    "Counter", null) as string[];
                Dictionary<string, uint> D = new Dictionary<string, uint>();
                string warningMsg = "";

                // The Counter value is a flat list alternating id, name, id, name. isCounterName
                // is true while the current entry is the id half of a pair, so the scan starts on
                // an id.
                bool isCounterName = true;
                uint id = 0;
                // If the Counter value is missing or is not a multi-string, counters is null and
                // reading Length throws. The catch then returns an empty dictionary.
                int length = counters.Length;
                // A trailing empty string is dropped so it is not read as an id. Example:
                // {"2","System","4","Memory",""} gives length 4 and the pairs System→2 and
                // Memory→4.
                if (length > 0 && counters[length - 1] == "")
                {
                    length = length - 1;
                }
                for (int indx = 0; indx < length; indx++)
                {
                    // Called for every entry, so the throttle runs twice per id/name pair.
                    CTR.ReduceCpuTime();

                    if (isCounterName)
                    {
                        isCounterName = false;
                        // On a parse failure TryParse sets id to 0, so the name that follows is
                        // skipped by the id > 0 test. Only the last failure is kept in warningMsg
                        // and logged once after the loop.
                        if (!uint.TryParse(counters[indx], out id))
                        {
                            warningMsg = string.Format("Failed to parse id. id = {0}",
                                counters[indx]);
                        }
                        continue;
                    }
                    else
                    {
                        isCounterName = true;
                        // The first id seen for a name wins; a later pair with the same name is
                        // ignored. An odd trailing id with no name after it is simply dropped.
                        if ((id > 0) && (!D.ContainsKey(counters[indx])))
                        {
                            D[counters[indx]] = id;
                        }
                    }
                }

                if (warningMsg != "")
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), warningMsg);
                }
                return D;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            return new Dictionary<string, uint>();
        }


        /// <summary>
        /// Gets the information of the system.
        /// </summary>
        /// <param name="element">System information element.</param>
        /// <returns>Normal: Computer/OS information: Empty: Error</returns>
        public static string GetSystemInfo(SystemInfoElement element)
        {
            try
            {
                string subKey = "";
                string valueName = "";

                if (element == SystemInfoElement.systemManufacturer)
                {
                    subKey = @"HARDWARE\DESCRIPTION\System\BIOS";
                    valueName = "SystemManufacturer";
                }
                if (element == SystemInfoElement.systemModel)
                {
                    subKey = @"HARDWARE\DESCRIPTION\System\BIOS";
                    valueName = "SystemProductName";
                }
                if (element == SystemInfoElement.processorCaption)
                {
                    // Only the first processor's key, index 0, is read; the other processors' keys
                    // are not consulted.
                    subKey = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
                    valueName = "Identifier";
                }
                if (element == SystemInfoElement.processor)
                {
                    subKey = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
                    valueName = "ProcessorNameString";
                }

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
                {
                    if (key == null)
                    {
                        return "";
                    }

                    object o = key.GetValue(valueName);
                    // An existing value is returned through ToString, so a non-string type is
                    // converted rather than rejected. A missing value falls through to the final
                    // "".
                    if (o != null)
                    {
                        return o.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), 
                    Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            return "";
        }


        /// <summary>
        /// Gets full path of svchost user mode dll.
        /// </summary>
        /// <param name="serviceName">Name of the service</param>
        /// <returns>Normal: Full path: Empty: Error</returns>
        public static string GetSvchostDllPath(string serviceName)
        {
            try
            {
                // First source: the service's Parameters\ServiceDll value, with environment
                // variables such as %SystemRoot% expanded and whitespace trimmed.
                string subKey = string.Format(@"SYSTEM\CurrentControlSet\Services\{0}\Parameters"
                    , serviceName);

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
                {
                    if (key != null)
                    {
                        object o = key.GetValue("ServiceDll");
                        if (o != null)
                        {
                            string s = o.ToString();
                            s = System.Environment.ExpandEnvironmentVariables(s).Trim();
                            return s;
                        }
                    }
                }

                // Fallback when there is no Parameters key or ServiceDll value. The DisplayName
                // may be an indirect resource reference of the form @path.dll,-id, and the DLL
                // path is taken from it.
                subKey = string.Format(@"SYSTEM\CurrentControlSet\Services\{0}", 
                    serviceName);
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
                {
                    if (key != null)
                    {
                        object o = key.GetValue("DisplayName");
                        if (o != null)
                        {
                            string s = o.ToString();
                            // The greedy pattern captures everything between the first '@' and the
                            // last ".dll,". Example: "@%windir%\System32\x.dll,-100" gives group 1
                            // "%windir%\System32\x"; ".dll" is appended and %windir% is expanded.
                            Match m = Regex.Match(s, @"@(.*)\.dll,");
                            if (m.Success)
                            {
                                // %\System32\iisres.dll
                                s = m.Groups[1].Value + ".dll";
                                s = System.Environment.ExpandEnvironmentVariables(s).Trim();
                                return s;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            // Reached when neither source yields a path, or after a logged exception.
            return "";
        }

        /// <summary>
        /// Gets some versions of .Net from the registry.
        /// </summary>
        /// <param name="CTR">The object for reducing CPU TIME.</param>
        /// <returns>List of all versions</returns>
        public static List<string> GetDotNetVersion(CpuTimeReduction CTR)
        {
            try
            {
                // To ignore same versions
                SortedDictionary<string, int> D = new SortedDictionary<string, int>();

                // Each NDP subkey whose name starts with 'v' is a framework entry. Its Version and
                // Install values are read directly, or from its Full and Client subkeys when it
                // has no Version of its own.
                string subKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
                {
                    CTR.ReduceCpuTime();

                    if (key == null)
                    {
                        return new List<string>();
                    }

                    foreach (string k in key.GetSubKeyNames())
                    {
                        CTR.ReduceCpuTime();

                        // StartsWith is case-sensitive here, so only subkeys beginning with a
                        // lowercase 'v' are scanned.
                        if (k.StartsWith("v") == false)
                        {
                            continue;
                        }
                        using (RegistryKey ndp = key.OpenSubKey(k))
                        {
                            CTR.ReduceCpuTime();

                            if (ndp == null)
                            {
                                continue;
                            }
                            // GetValue with a default of "" turns a missing value into an empty
                            // string. That empty string marks an entry with no version of its own
                            // and sends it to the Full/Client branch.
                            string version = ndp.GetValue("Version", "").ToString();
                            if (version != "")
                            {
                                // Install is compared as text. A DWORD 1 renders as "1" and counts
                                // as installed; any other value, or a missing one, does not.
                                if (ndp.GetValue("Install", "").ToString() == "1")
                                {
                                    // Only the key matters. Storing the same version again just
                                    // overwrites it, so each version appears once however many
                                    // subkeys report it.
                                    D[version] = 0;
                                }
                            }
                            else
                            {
                                // Both Full and Client are checked, and each may add its own
                                // version, so one 'v' subkey can contribute two entries.
                                using (RegistryKey full = ndp.OpenSubKey("Full"))
                                {
                                    if (full != null)
                                    {
                                        version = full.GetValue("Version", "").ToString();
                                        if (version != "")
                                        {
                                            if (full.GetValue("Install", "").ToString() == "1")
                                            {
                                                D[version] = 0;
                                            }
                                        }
                                    }
                                }

                                CTR.ReduceCpuTime();

                                using (RegistryKey client = ndp.OpenSubKey("Client"))
                                {
                                    if (client != null)
                                    {
                                        version = client.GetValue("Version", "").ToString();
                                        if (version != "")
                                        {
                                            if (client.GetValue("Install", "").ToString() == "1")
                                            {
                                                D[version] = 0;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Get ignored same versions
                List<string> L = new List<string>();
                // Keys come out in the SortedDictionary's sorted string order, so the returned
                // list is sorted by text and has no duplicates.
                foreach (string key in D.Keys)
                {
                    CTR.ReduceCpuTime();
                    L.Add(key);
                }
                return L;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            return new List<string>();
        }

        /// <summary>
        /// Gets the registry value of .Net release 4.0 or later.
        /// For more information: see below.
        ///  https://msdn.microsoft.com/en-us/library/hh925568(v=vs.110).aspx
        ///  https://msdn.microsoft.com/en-us/library/8z6watww(v=vs.110).aspx
        /// </summary>
        /// <param name="CTR">The object for reducing CPU TIME.</param>
        /// <returns>Normal: The value of 'Release': Empty: Error</returns>
        public static string GetDotNetReleaseValue(CpuTimeReduction CTR)
        {
            try
            {
                string subKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
                {
                    CTR.ReduceCpuTime();

                    if (key != null)
                    {
                        // Release is returned as text through ToString, so a DWORD value comes
                        // back as its decimal digits.
                        object o = key.GetValue("Release");
                        if (o != null)
                        {
                            return o.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            return "";
        }

        /// <summary>
        /// Gets versions of .Net dlls.
        /// </summary>
        /// <param name="CTR">The object for reducing CPU TIME.</param>
        /// <returns>Normal: string with "|" and "~" contains version: Empty: Error</returns>
        public static string GetFileDotNetVersion(CpuTimeReduction CTR)
        {
            try
            {
                // Builds a four-slot string "v2x86~v2x64|v4x86~v4x64" from the ProductVersion of
                // mscorwks.dll and clr.dll in the 32-bit and 64-bit Framework folders. The
                // separators are always appended, so a missing file leaves its slot empty.
                // Example: with only the 32-bit clr.dll present at version X, the result is
                // "~|X~".
                string dotNetFilesVersion = "";
                // windir comes from the environment. If it is unset, Path.Combine throws on null
                // and the catch returns "".
                string windir = Environment.GetEnvironmentVariable("windir");

                string dll = Path.Combine(windir,
                    @"Microsoft.NET\Framework\v2.0.50727\mscorwks.dll");
                if (FileHelper.FileExists(dll))
                {
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(dll);
                    // ProductVersion can be null for a file without version resources; the
                    // following concatenation then treats it as empty.
                    dotNetFilesVersion = fvi.ProductVersion;
                }

                CTR.ReduceCpuTime();
                dotNetFilesVersion = dotNetFilesVersion + "~";
                dll = Path.Combine(windir,
                    @"Microsoft.NET\Framework64\v2.0.50727\mscorwks.dll");
                if (FileHelper.FileExists(dll))
                {
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(dll);
                    dotNetFilesVersion = dotNetFilesVersion + fvi.ProductVersion;
                }

                CTR.ReduceCpuTime();

                dotNetFilesVersion = dotNetFilesVersion + "|";
                dll = Path.Combine(windir, @"Microsoft.NET\Framework\v4.0.30319\clr.dll");
                if (FileHelper.FileExists(dll))
                {
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(dll);
                    dotNetFilesVersion = dotNetFilesVersion + fvi.ProductVersion;
                }

                CTR.ReduceCpuTime();

                dotNetFilesVersion = dotNetFilesVersion + "~";
                dll = Path.Combine(windir, @"Microsoft.NET\Framework64\v4.0.30319\clr.dll");
                if (FileHelper.FileExists(dll))
                {
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(dll);
                    dotNetFilesVersion = dotNetFilesVersion + fvi.ProductVersion;
                }

                return dotNetFilesVersion;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            return "";
        }

        /// <summary>
        /// Checks if the key exists
        /// </summary>
        /// <param name="targetKey">registry key</param>
        /// <returns>Normal: True, False: Error</returns>
        public static bool ExistKey(string targetKey)
        {
            try
            {
                // targetKey is relative to HKEY_LOCAL_MACHINE. A key that exists but cannot be
                // opened for reading throws a SecurityException, which is logged and reported as
                // false.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(targetKey))
                {
                    if (key != null)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            return false;
        }

        /// <summary>
        /// Gets IIS Major version.
        /// </summary>
        /// <returns>Normal: 0-10, Error: 0</returns>
        public static int GetIisMajorVersion()
        {
            try
            {
                string subKey = @"SOFTWARE\Microsoft\InetStp";
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
                {
                    if (key != null)
                    {
                        object MajorVersionObj;
                        MajorVersionObj = key.GetValue("MajorVersion");

                        if (MajorVersionObj != null)
                        {
                            int iisMajorVersion = 0;
                            // The value is parsed through its text form, so both a DWORD and a
                            // numeric string work. Anything unparsable or missing gives 0, the
                            // same as a missing InetStp key.
                            if (int.TryParse(MajorVersionObj.ToString(), out iisMajorVersion))
                            {
                                return iisMajorVersion;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            return 0;
        }

        /// <summary>
        /// Gets product name from registry.
        /// </summary>
        /// <returns>Normal: product name: Empty: Error</returns>
        public static string GetProductName()
        {
            try
            {
                // Parameters.ProductCode names the product's Uninstall subkey. The native path is
                // tried first and the Wow6432Node path second, and the first DisplayName found is
                // returned.
                string subKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" 
                    + Parameters.ProductCode;

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
                {
                    if (key != null)
                    {
                        object o = key.GetValue("DisplayName");
                        if (o != null)
                        {
                            string s = o.ToString();
                            return s;
                        }
                    }
                }

                subKey = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" 
                    + Parameters.ProductCode;
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
                {
                    if (key != null)
                    {
                        object o = key.GetValue("DisplayName");
                        if (o != null)
                        {
                            string s = o.ToString();
                            return s;
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            return "";
        }

        /// <summary>
        /// Gets installed programs from registry.
        /// </summary>
        /// <returns>Normal: List of Dictionary contains progam info: Error: Empty List</returns>
        public static Dictionary<int, Dictionary<string, string>> GetInstalledPrograms()
        {
            try
            {
                // Both Uninstall trees feed one SortedDictionary keyed by DisplayName plus
                // DisplayVersion, so a program registered in both views merges into a single
                // entry.
                SortedDictionary<string, ProgramInfo> D = 
                    new SortedDictionary<string, ProgramInfo>();
                GetPrograms(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", D);
                Util.CheckMemory("After GetPrograms() 1st one.");
                GetPrograms(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall", D);
                Util.CheckMemory("After GetPrograms() 2nd one.");

                Dictionary<int, Dictionary<string, string>> dicDic = 
                    new Dictionary<int, Dictionary<string, string>>();

                // Entries are numbered 0, 1, 2 and so on in sorted key order. Each becomes a
                // dictionary with fixed snake_case field names, and missing registry values appear
                // as empty strings.
                int id = 0;
                foreach (ProgramInfo info in D.Values)
                {
                    Parameters.CTR.ReduceCpuTime();

                    Dictionary<string, string> dic = new Dictionary<string, string>();
                    dic.Add("display_name", info.DisplayName);
                    dic.Add("display_version", info.DisplayVersion);
                    dic.Add("version_major", info.VersionMajor);
                    dic.Add("version_minor", info.VersionMinor);
                    dic.Add("install_date", info.InstallDate);
                    dic.Add("estimated_size", info.EstimatedSize);
                    dic.Add("install_location", info.InstallLocation);
                    dic.Add("publisher", info.Publisher);

                    dicDic.Add(id, dic);
                    id++;
                }
                return dicDic;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            return new Dictionary<int, Dictionary<string, string>>();
        }

        /// <summary>
        /// Gets programs installed from registry.
        /// </summary>
        /// <param name="baseKey">Registry key path</param>
        /// <param name="D">Out. result of programs</param>
        private static void GetPrograms(string baseKey, 
            SortedDictionary<string, ProgramInfo> D)
        {
            try
            {
                // D is shared across both calls and filled in place. An exception part-way through
                // leaves whatever was already added, and the caller continues with it.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(baseKey))
                {
                    if (key == null)
                    {
                        return;
                    }

                    foreach (string productCode in key.GetSubKeyNames())
                    {
                        Parameters.CTR.ReduceCpuTime();

                        using (RegistryKey productKey = key.OpenSubKey(productCode))
                        {
                            if (productKey == null)
                            {
                                continue;
                            }

                            object o = productKey.GetValue("DisplayName");
                            // Subkeys without a DisplayName are skipped entirely and never appear
                            // in the result.
                            if (o == null)
                            {
                                continue;
                            }

                            ProgramInfo info = new ProgramInfo();
                            info.DisplayName = o.ToString();
                            // Every other field defaults to "" when absent, so the comparisons
                            // below never see null.
                            info.DisplayVersion = 
                                productKey.GetValue("DisplayVersion", "").ToString();
                            info.VersionMajor = 
                                productKey.GetValue("VersionMajor", "").ToString();
                            info.VersionMinor = 
                                productKey.GetValue("VersionMinor", "").ToString();
                            info.InstallDate = productKey.GetValue("InstallDate", "").ToString();
                            info.EstimatedSize = 
                                productKey.GetValue("EstimatedSize", "").ToString();
                            info.InstallLocation = 
                                productKey.GetValue("InstallLocation", "").ToString();
                            info.Publisher = productKey.GetValue("Publisher", "").ToString();

                            Parameters.CTR.ReduceCpuTime();

                            // Subkeys with the same name and version share a key. The first one
                            // becomes the stored entry, and later ones only update that object in
                            // place.
                            string keyPdv = info.DisplayName + info.DisplayVersion;
                            ProgramInfo infoD;
                            if (!D.TryGetValue(keyPdv, out infoD))
                            {
                                // Caps new entries: adding is allowed while the count is 8000 or
                                // less, so the dictionary holds at most 8001 programs. Further new
                                // programs are dropped, but existing entries can still be updated.
                                if (D.Count <= 8000)
                                {
                                    D.Add(keyPdv, info);
                                }
                            }
                            else
                            {
                                // Set when any version or date field is raised, so that the size
                                // can follow the newer registration.
                                bool updateEstimatedSize = false;

                                if (info.DisplayVersion.CompareTo(infoD.DisplayVersion) > 0)
                                {
                                    infoD.DisplayVersion = info.DisplayVersion;
                                    updateEstimatedSize = true;
                                }

                                // String CompareTo decides which value is newer: a VersionMajor of
                                // "6" beats "5" and replaces it. An empty string sorts below any
                                // text, so "" never overwrites an existing value.
                                if (info.VersionMajor.CompareTo(infoD.VersionMajor) > 0)
                                {
                                    infoD.VersionMajor = info.VersionMajor;
                                    updateEstimatedSize = true;
                                }

                                if (info.VersionMinor.CompareTo(infoD.VersionMinor) > 0)
                                {
                                    infoD.VersionMinor = info.VersionMinor;
                                    updateEstimatedSize = true;
                                }

                                if (info.InstallDate.CompareTo(infoD.InstallDate) > 0)
                                {
                                    infoD.InstallDate = info.InstallDate;
                                    updateEstimatedSize = true;
                                }

                                Parameters.CTR.ReduceCpuTime();

                                // A missing size is filled from any duplicate. When a field was
                                // raised, that duplicate's non-empty size replaces the stored one,
                                // keeping size and version from the same registration.
                                if (info.EstimatedSize != "" && infoD.EstimatedSize == "")
                                {
                                    infoD.EstimatedSize = info.EstimatedSize;
                                }
                                if (updateEstimatedSize && info.EstimatedSize != "")
                                {
                                    // Update all versions together
                                    infoD.EstimatedSize = info.EstimatedSize;
                                }

                                // InstallLocation and Publisher are filled only while still empty,
                                // so the first non-empty value found is kept.
                                if (info.InstallLocation != "" && infoD.InstallLocation == "")
                                {
                                    infoD.InstallLocation = info.InstallLocation;
                                }

                                if (info.Publisher != "" && infoD.Publisher == "")
                                {
                                    infoD.Publisher = info.Publisher;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
        }

        /// <summary>
        /// Gets SQL Server instance names
        /// </summary>
        /// <returns>Normal: Dictionary of instance names: Empty: Error</returns>
        public static Dictionary<string, string> GetMsSqlInstanceAndClusterName()
        {
            try
            {
                // Maps each SQL Server instance name to its cluster name, or to "" when it is not
                // clustered. The native path is read first and the WOW6432Node path second; a
                // second write for the same instance name overwrites the first.
                Dictionary<string, string> D = new Dictionary<string, string>();

                GetSqlInstanceName(@"SOFTWARE\Microsoft\Microsoft SQL Server", D);
                GetSqlInstanceName(@"SOFTWARE\WOW6432Node\Microsoft\Microsoft SQL Server", D);
                return D;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Gets SQL Server instance names from registry.
        /// </summary>
        /// <param name="baseKey">Registry key path</param>
        /// <param name="D">Out. Element will be added.</param>
        private static void GetSqlInstanceName(string baseKey, 
            Dictionary<string, string> D)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(baseKey))
                {
                    if (key == null)
                    {
                        return;
                    }

                    // Subkeys here are named prefix.instance. A subkey counts as an installed
                    // instance only when its prefix contains MSSQL and it has a Setup\Edition
                    // value.
                    foreach (string instanceInfoName in key.GetSubKeyNames())
                    {
                        Parameters.CTR.ReduceCpuTime();

                        using (RegistryKey instanceInfoKey = key.OpenSubKey(instanceInfoName))
                        {
                            if (instanceInfoKey == null)
                            {
                                continue;
                            }

                            using (RegistryKey setupKey = instanceInfoKey.OpenSubKey("Setup"))
                            {
                                if (setupKey == null)
                                {
                                    continue;
                                }

                                // Edition must exist for the subkey to be counted; its content
                                // does not affect the result.
                                object o = setupKey.GetValue("Edition");
                                if (o == null)
                                {
                                    continue;
                                }

                                string skip = o.ToString();

                                string name = instanceInfoName;
                                int index = name.IndexOf('.');
                                // A name with no dot, or with nothing after the dot, has no
                                // instance part and is skipped.
                                if (index < 0 || index + 1 >= name.Length)
                                {
                                    continue;
                                }

                                // The prefix test is case-insensitive. Example:
                                // "MSSQL10_50.SQLEXPRESS" splits at the first dot into
                                // "MSSQL10_50", which contains MSSQL, and "SQLEXPRESS", which
                                // becomes the key.
                                if (name.Substring(0, index).ToUpper().Contains("MSSQL"))
                                {
                                    // MSSQL.MSSQLSERVER
                                    string instanceName = name.Substring(index + 1);
                                    // LOCALDB is excluded only by an exact, case-sensitive match.
                                    if (instanceName != "LOCALDB")
                                    {
                                        // The instance is recorded with an empty cluster name
                                        // first, so it stays listed even when no Cluster subkey
                                        // exists.
                                        D[instanceName] = "";

                                        using (RegistryKey clusterKey =
                                            instanceInfoKey.OpenSubKey("Cluster"))
                                        {
                                            if (clusterKey != null)
                                            {
                                                // A Cluster subkey without a ClusterName value also
                                                // yields "".
                                                D[instanceName] = clusterKey
                                                    .GetValue("ClusterName", "").ToString();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
        }

        /// <summary>
        /// Gets boot mode
        /// UEFI: EFI~{BCD_PATH}
        /// Legacy-BIOS: Legacy~
        /// </summary>
        /// <returns>Normal: boot mode and value: Error</returns>
        public static string GetBootMode()
        {
            try
            {

                 // hivelist maps loaded hive names to their backing file paths. The BCD hive's
                 // path is used to tell UEFI boot from legacy BIOS boot.
                 string subKey = @"SYSTEM\CurrentControlSet\Control\hivelist";

                 using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
                 {
                     if (key == null)
                     {
                         // A missing hivelist key or BCD entry is reported as legacy boot rather
                         // than as an error.
                         return "Legacy~";
                     }

                     object o = key.GetValue(@"\REGISTRY\MACHINE\BCD00000000");
                     if (o == null)
                     {
                         return "Legacy~";
                     }

                     string s = o.ToString();

                     // Contains is case-sensitive, so only an upper-case "EFI" in the path marks
                     // UEFI. The full path is appended after the '~' separator.
                     if (s.Contains("EFI"))
                     {
                         return "EFI~" + s;
                     }
                     // An empty path yields "Legacy~empty", which the caller can tell apart from a
                     // missing entry, which gives "Legacy~".
                     if (s == "")
                     {
                         // empty maybe means BIOS
                         return "Legacy~" + "empty";
                     }
                     else
                     {
                         return "Legacy~" + s;
                     }
                 }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            // Only an exception reaches here, so "" distinguishes a failure from both boot
            // results.
            return "";
        }

        /// <summary>
        /// Deletes registry key HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Azure Site 
        /// Recovery\Registration
        /// </summary>
        public static void DeleteAsrRegistration()
        {
            try
            {
                string asrKey = @"SOFTWARE\Microsoft\Azure Site Recovery";
                // Opened writable (second argument true) because deleting a subkey needs write
                // access. Without sufficient rights OpenSubKey throws, and the error is only
                // logged.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(asrKey, true))
                {
                    Parameters.CTR.ReduceCpuTime();

                    if (key != null)
                    {
                        // DeleteSubKeyTree removes Registration and everything under it. If
                        // Registration does not exist, this overload throws, and the catch logs
                        // the error without rethrowing.
                        key.DeleteSubKeyTree("Registration");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), 
                    Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
        }

        /// <summary>
        /// Gets uninstall information
        /// </summary>
        /// <param name="productName">Product name.</param>
        /// <param name="CTR">The object for reducing CPU TIME.</param>
        /// <param name="findAll">For uninstallation, false, for installation, true</param>
        /// <returns>Normal: List of ProductUninstallInfo: Empty</returns>
        public static List<ProductUninstallInfo> GetUninstallString(string productName, 
            CpuTimeReduction CTR, bool findAll = false)
        {
            try
            {
                List<ProductUninstallInfo> L = new List<ProductUninstallInfo>();

                // With findAll, matches from both Uninstall trees are collected, native first.
                // Otherwise the native tree is searched, and the Wow6432Node tree only when the
                // native search yields nothing.
                if (findAll)
                {
                    // These calls bind to the private overload, because its second parameter is a
                    // string.
                    L = GetUninstallString(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                        productName, CTR, findAll);

                    L.AddRange(GetUninstallString(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
                        productName, CTR, findAll));
                }
                else
                {
                    L = GetUninstallString(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                        productName, CTR);

                    if (L.Count > 0)
                    {
                        return L;
                    }

                    L = GetUninstallString(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
                        productName, CTR);
                }
                return L;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                    Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            return new List<ProductUninstallInfo>();
        }

        /// <summary>
        /// Gets registry info from registry.
        /// </summary>
        /// <param name="baseKey">Registry path</param>
        /// <param name="productName">Product name</param>
        /// <param name="CTR">The object for reducing CPU TIME.</param>
        /// <param name="findAll">For uninstallation, false, for installation, true</param>
        /// <returns></returns>
        private static List<ProductUninstallInfo> GetUninstallString(string baseKey, 
            string productName, CpuTimeReduction CTR, bool findAll = false)
        {
            try
            {
                List<ProductUninstallInfo> L = new List<ProductUninstallInfo>();

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(baseKey))
                {
                    if (key == null)
                    {
                        return L;
                    }

                    foreach (string name in key.GetSubKeyNames())
                    {
                        CTR.ReduceCpuTime();

                        using (RegistryKey nameKey = key.OpenSubKey(name))
                        {
                            if (nameKey == null)
                            {
                                continue;
                            }

                            object o = nameKey.GetValue("DisplayName");
                            if (o == null)
                            {
                                continue;
                            }

                            // DisplayName must equal productName exactly; the == comparison is
                            // ordinal and case-sensitive.
                            if (o.ToString() == productName)
                            {
                                ProductUninstallInfo info = new ProductUninstallInfo();
                                info.quietUninstallString =
                                    nameKey.GetValue("QuietUninstallString", "").ToString();
                                info.uninstallString =
                                    nameKey.GetValue("UninstallString", "").ToString();

                                // A match without an UninstallString is logged and not added.
                                // QuietUninstallString may still be "" on an entry that is added.
                                if (info.uninstallString == "")
                                {
                                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                        "Failed to find UninstallString. Product name = "
                                        + productName + ".");
                                }
                                else
                                {
                                    L.Add(info);
                                }

                                // Without findAll, the scan stops at the first matching subkey
                                // even if that entry was not added. L may then be empty, and the
                                // public overload goes on to the other tree.
                                if (!findAll)
                                {
                                    return L;
                                }
                            }
                        }
                    }
                }
                // With findAll, every matching subkey that has an UninstallString is returned, in
                // the order GetSubKeyNames lists them.
                return L;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            return new List<ProductUninstallInfo>();
        }

        /// <summary>
        /// P/Invoke declarations for advapi32's registry functions. CharSet.Unicode makes the
        /// runtime bind RegOpenKeyEx and RegQueryValueEx to their wide-character exports, so
        /// strings cross as UTF-16, and each function reports its result as the int return value.
        /// </summary>
        internal static class NativeMethods
        {
            [DllImport("advapi32", EntryPoint = "RegOpenKeyEx", CharSet = CharSet.Unicode,
                SetLastError = true)]
            public static extern int RegOpenKeyEx(UIntPtr hkey, string lpSubKey, uint ulOptions,
                uint samDesired, out UIntPtr phkResult);

            [DllImport("advapi32", EntryPoint = "RegQueryValueEx", CharSet = CharSet.Unicode,
                SetLastError = true)]
            public static extern int RegQueryValueEx(UIntPtr hkey, string lpValueName,
                IntPtr lpReserved, out uint lpType, IntPtr lpData, ref uint lpcbData);

            /// <summary>
            /// Every handle obtained from RegOpenKeyEx must be released with this call;
            /// GetReg64KeyValueInHKLM does so in its finally block.
            /// </summary>
            [DllImport("advapi32.dll", EntryPoint = "RegCloseKey", SetLastError = true)]
            public static extern int RegCloseKey(UIntPtr hKey);
        }
    }
}
