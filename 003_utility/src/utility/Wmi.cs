/*
 * Reads hardware, operating system, storage, network, service, cluster, iSCSI and Hyper-V data
 * over WMI. Each public method takes a ManagementScope that names the target machine and returns a
 * dictionary, a list, a JArray or a string that packs fields with '~' between them and records
 * with '|' between them. The Hyper-V methods first call GetHyperV_Path to find which
 * virtualization namespace answers and build a scope on it. They then load a VmInfo table through
 * GetVmInfo (and GetVmOsInfo for MAC data), and later queries join on it by the first part of an
 * InstanceID. Partition keys built by GetPartitionToLogicalDisk are the lowercase strings that
 * GetDynamicOrBasicDisks and GetiScsiInitiatorInfo look up, so that map has to be built and passed
 * in first. Most loops call CTR.ReduceCpuTime between steps, property reads go through
 * TryToGetValueObject so a missing property becomes null, and most failures are logged and turned
 * into an empty result while ThreadInterruptedException is thrown again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Permissions;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

using Microsoft.VisualBasic.Devices;

using Newtonsoft.Json.Linq;

namespace Utility
{
    /// <summary>
    /// A static class with no fields, so every call builds its own scopes and queries from its
    /// arguments and from the shared Parameters settings (Parameters.CTR and FuncHangingOrNotDic).
    /// </summary>
    public class Wmi
    {
        /// <summary>
        /// Reports whether either Hyper-V namespace answers on the scope's server, judged only by
        /// whether GetHyperV_Path returns a non-empty path. It throttles with the shared
        /// Parameters.CTR, since it takes no throttle argument.
        /// </summary>
        public static bool CheckHyperV_Exist (ManagementScope scope)
        {
            try
            {
                string vmm_wmi_path = GetHyperV_Path (scope, Parameters.CTR);
                if (vmm_wmi_path == "")
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, but ThreadInterruptedException is thrown again
                // as a new instance, so an interrupted worker thread still stops instead of
                // carrying on with an empty result. Nearly every method below closes with this
                // same pattern.
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return true;
        }

        /// <summary>
        /// Builds one table of VM network adapters. The key is a running row number from 0 and the
        /// value holds vm_name, full_id, mac_address, uuid and os_name. Synthetic adapter rows come
        /// first and emulated adapter rows follow, so the keys stay contiguous across both kinds.
        /// The host argument is used only in log lines.
        /// </summary>
        public static Dictionary <int, Dictionary <string, string>> GetMacAddressMapping (ManagementScope scope, CpuTimeReduction CTR, string host = "")
        {
            try
            {
                string vmm_wmi_path = GetHyperV_Path (scope, CTR);
                if (vmm_wmi_path == "")
                {
                    return new Dictionary <int, Dictionary <string, string>> ();
                }

                // The Hyper-V scope reuses the caller's connection options, such as credentials
                // and timeouts, but points at the full namespace path that GetHyperV_Path proved
                // reachable, which already contains the server name.
                ManagementScope manScope1 = new ManagementScope (vmm_wmi_path, scope.Options);
                // vmInfoDic maps the lowercase settings InstanceID of each VM to its VmInfo. Both
                // adapter queries below join against it, so it must be filled before them.
                Dictionary <string, VmInfo> vmInfoDic = GetVmInfo (manScope1, CTR);

                // This must run before the adapter queries: GetVmOsInfo sets osName on the VmInfo
                // entries, and GetVmMacAddressInfo copies vmInfo.osName into each row's os_name.
                GetVmOsInfo (manScope1, vmInfoDic, CTR);

                // Synthetic and emulated adapters live in separate settings classes. Both are read
                // with the same VM table and the same row layout, so they can be merged below.
                Dictionary <int, Dictionary <string, string>> toReturn = GetVmMacAddressInfo (manScope1, "Msvm_SyntheticEthernetPortSettingData", vmInfoDic, CTR, host);
                Dictionary <int, Dictionary <string, string>> to_append = GetVmMacAddressInfo (manScope1, "Msvm_EmulatedEthernetPortSettingData", vmInfoDic, CTR, host);

                // GetVmMacAddressInfo numbers its rows 0..n-1 with no gaps, so Count is the next
                // free key. Example: 3 synthetic rows use keys 0 to 2, and 2 emulated rows are
                // added as 3 and 4. Add would throw on a clash, and the outer catch would then
                // return an empty table.
                int newRowIdx = toReturn.Count;
                foreach (KeyValuePair <int, Dictionary <string, string>> kvp in to_append)
                {
                    CTR.ReduceCpuTime ();
                    toReturn.Add (newRowIdx, kvp.Value);
                    newRowIdx++;
                }

                return toReturn;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), host, true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return new Dictionary <int, Dictionary <string, string>> ();
        }

        // Get hyper-v information from WMI
        public static Dictionary <int, Dictionary <string, string>> GetVhdMapping (ManagementScope scope, CpuTimeReduction CTR, string host = "")
        {
            try
            {
                // Returns one row per virtual disk file attached to a known VM. Each row holds
                // vm_name, full_id, vhd_file, optionally resource_sub_type, file_size and
                // max_internal_size, keyed from 0. The result is an empty dictionary when no
                // Hyper-V namespace answers.
                string vmm_wmi_path = GetHyperV_Path (scope, CTR);
                if (vmm_wmi_path == "")
                {
                    return new Dictionary <int, Dictionary <string, string>> ();
                }

                ManagementScope manScope1 = new ManagementScope (vmm_wmi_path, scope.Options);
                Dictionary <string, VmInfo> vmInfoDic = GetVmInfo (manScope1, CTR);

                Dictionary <int, Dictionary <string, string>> vhdDicDic = new Dictionary <int, Dictionary <string, string>> ();

                // The namespace path tells the two schemas apart. Under root\virtualization\v2 the
                // disk paths are in Msvm_StorageAllocationSettingData.HostResource; under
                // root\virtualization they are in Msvm_ResourceAllocationSettingData.Connection.
                // GetVhdFile repeats the same 'v2' test to choose how it reads file sizes.
                if (manScope1.Path.NamespacePath.Contains ("v2"))
                {
                    vhdDicDic = GetVhdFile (manScope1, "Msvm_StorageAllocationSettingData", "HostResource", vmInfoDic, CTR);
                }
                else
                {
                    vhdDicDic = GetVhdFile (manScope1, "Msvm_ResourceAllocationSettingData", "Connection", vmInfoDic, CTR);
                }

                // An empty result is logged against the host but still returned as is, so the
                // return value alone does not tell 'no VMs' apart from 'nothing readable'.
                if (vhdDicDic.Count == 0)
                {
                    Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), "Unable to find any VHD file.", host, true);
                }

                return vhdDicDic;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), host, true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return new Dictionary <int, Dictionary <string, string>> ();
        }

        public static Dictionary <int, Dictionary <string, string>> GetMountedStorageImage (ManagementScope scope, CpuTimeReduction CTR, string host = "")
        {
            try
            {
                // Lists Msvm_MountedStorageImage rows with pnp_device_path, vhd_file,
                // image_instance_id and vm_name, keyed from 0. Only the v2 namespace is queried;
                // on the root\virtualization namespace the result is an empty dictionary and
                // nothing is logged.
                string vmm_wmi_path = GetHyperV_Path (scope, CTR);
                if (vmm_wmi_path == "")
                {
                    return new Dictionary <int, Dictionary <string, string>> ();
                }

                ManagementScope manScope1 = new ManagementScope (vmm_wmi_path, scope.Options);
                Dictionary <string, VmInfo> vmInfoDic = GetVmInfo (manScope1, CTR);

                Dictionary <int, Dictionary <string, string>> storageImageDicDic = new Dictionary <int, Dictionary <string, string>> ();

                if (manScope1.Path.NamespacePath.Contains ("v2"))
                {
                    storageImageDicDic = GetStorageImage (manScope1, "Msvm_MountedStorageImage", vmInfoDic, CTR);
                }

                return storageImageDicDic;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), host, true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return new Dictionary <int, Dictionary <string, string>> ();
        }

        /// <summary>
        /// Packs one record per Msvm_VirtualSystemSettingData instance as 'name~generation~id',
        /// with records joined by '|'. Generation is 1 or 2 from VirtualSystemSubType and 0 for any
        /// other value; id is InstanceID with 'Microsoft:' removed and may be empty. Example: two
        /// VMs give 'vmA~2~ID1|vmB~1~ID2'.
        /// </summary>
        public static string GetVmGenerationInfo (ManagementScope scope, CpuTimeReduction CTR, string host = "")
        {
            try
            {
                string vmm_wmi_path = GetHyperV_Path (scope, CTR);
                if (vmm_wmi_path == "")
                {
                    return "";
                }

                ManagementScope manScope1 = new ManagementScope (vmm_wmi_path, scope.Options);

                string toReturn = "";
                bool first = true;
                // The query runs straight on the Hyper-V namespace. Unlike GetVmInfo, no lookup
                // table is built here; each instance is written straight into the string.
                ObjectQuery query1 = new ObjectQuery ("SELECT * FROM Msvm_VirtualSystemSettingData");
                using (ManagementObjectCollection queryCollection1 = new ManagementObjectSearcher (manScope1, query1).Get ())
                {
                    CTR.ReduceCpuTime ();
                    foreach (ManagementObject mObj in queryCollection1)
                    {
                        using (mObj)
                        {
                            CTR.ReduceCpuTime ();

                            object elementNameObj;
                            // Instances without ElementName or VirtualSystemSubType are skipped
                            // entirely and add no separator.
                            if ((elementNameObj = TryToGetValueObject (mObj, "ElementName")) == null)
                            {
                                continue;
                            }
                            string element_name = elementNameObj.ToString ().Trim ();

                            object virtualSystemSubTypeObj;
                            if ((virtualSystemSubTypeObj = TryToGetValueObject (mObj, "VirtualSystemSubType")) == null)
                            {
                                continue;
                            }
                            int vm_gen = 0;
                            string virtual_system_sub_type = virtualSystemSubTypeObj.ToString ().Trim ();
                            // Both sides are lowercased, so the sub type match ignores case; any
                            // sub type other than the two listed keeps vm_gen at 0.
                            if (virtual_system_sub_type.ToLower () == "Microsoft:Hyper-V:SubType:1".ToLower ())
                            {
                                vm_gen = 1;
                            }
                            else if (virtual_system_sub_type.ToLower () == "Microsoft:Hyper-V:SubType:2".ToLower ())
                            {
                                vm_gen = 2;
                            }

                            object instanceIDObj = TryToGetValueObject (mObj, "InstanceID");
                            string instance_id = "";
                            if (instanceIDObj != null)
                            {
                                // Replace removes every 'Microsoft:' occurrence, not only a
                                // leading one, and Trim is applied after it.
                                instance_id = instanceIDObj.ToString ().Replace ("Microsoft:", "").Trim ();
                            }

                            // The first flag puts '|' only between records, so the string has no
                            // leading or trailing separator. The same pattern is used in every
                            // packed-string method below.
                            if (first)
                            {
                                first = false;
                            }
                            else
                            {
                                toReturn += "|";
                            }

                            toReturn += element_name + "~" + vm_gen.ToString () + "~" + instance_id;
                        }
                    }
                }

                return toReturn;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), host, true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return "";
        }

        /// <summary>
        /// Maps each partition to the logical disk it carries by reading the
        /// Win32_LogicalDiskToPartition association. The key is the lowercase partition DeviceID
        /// and the value is the logical disk DeviceID as written in the object path, e.g. 'disk #0,
        /// partition #0' gives 'C:'. If one partition carries several logical disks, the later row
        /// overwrites the earlier one.
        /// </summary>
        public static Dictionary <string, string> GetPartitionToLogicalDisk (ManagementScope scope, CpuTimeReduction CTR, string host = "")
        {
            try
            {
                Dictionary <string, string> toReturn = new Dictionary <string, string> ();

                ObjectQuery query = new ObjectQuery ("SELECT * FROM Win32_LogicalDiskToPartition");
                using (ManagementObjectCollection queryCollection = new ManagementObjectSearcher (scope, query).Get ())
                {
                    foreach (ManagementObject mObj in queryCollection)
                    {
                        using (mObj)
                        {
                            CTR.ReduceCpuTime ();

                            object antecedent;
                            if ((antecedent = TryToGetValueObject (mObj, "Antecedent")) == null)
                            {
                                continue;
                            }
                            string antecedent_str = antecedent.ToString ().Trim ();

                            object dependent;
                            if ((dependent = TryToGetValueObject (mObj, "Dependent")) == null)
                            {
                                continue;
                            }
                            string dependent_str = dependent.ToString ().Trim ();

                            // Example:
                            //
                            // \\HOST\root\cimv2:Win32_DiskPartition.DeviceID="Disk #0, Partition #0"
                            // \\HOST\root\cimv2:Win32_LogicalDisk.DeviceID="C:"
                            //
                            int pos1 = antecedent_str.LastIndexOf ('=');
                            int pos2 = dependent_str.LastIndexOf ('=');
                            // The condition pos + 4 <= Length makes sure at least one character
                            // sits between the quotes after the last '='. Take DeviceID="C:": the
                            // text from '=' is 5 characters long, so Substring(pos + 2, Length -
                            // pos - 3) skips '=' and the opening quote and drops the closing
                            // quote, giving C:. A path with no '=' or with empty quotes is
                            // skipped.
                            if (0 <= pos1 && 0 <= pos2 && pos1 + 4 <= antecedent_str.Length && pos2 + 4 <= dependent_str.Length)
                            {
                                // The key is lowercased because GetDynamicOrBasicDisks looks up
                                // deviceId.ToLower() and GetiScsiInitiatorInfo builds 'disk #N,
                                // partition #M' in lowercase.
                                toReturn [antecedent_str.Substring (pos1 + 2, antecedent_str.Length - pos1 - 3).ToLower ()] = dependent_str.Substring (pos2 + 2, dependent_str.Length - pos2 - 3);
                            }
                        }
                    }
                }

                return toReturn;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), host, true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return new Dictionary <string, string> ();
        }

        /// <summary>
        /// Uses the same association parsing as GetPartitionToLogicalDisk, but on
        /// Win32_DiskDriveToDiskPartition and with the roles swapped. The partition (Dependent)
        /// becomes the lowercase key and the disk drive (Antecedent) becomes the value. The drive
        /// text is copied exactly as it sits between the quotes, so any backslash escaping in the
        /// object path stays in the value.
        /// </summary>
        public static Dictionary <string, string> GetPartitionToPhysicalDisk (ManagementScope scope, CpuTimeReduction CTR)
        {
            try
            {
                Dictionary <string, string> toReturn = new Dictionary <string, string> ();

                ObjectQuery query = new ObjectQuery ("SELECT * FROM Win32_DiskDriveToDiskPartition");
                using (ManagementObjectCollection queryCollection = new ManagementObjectSearcher (scope, query).Get ())
                {
                    CTR.ReduceCpuTime ();

                    foreach (ManagementObject mObj in queryCollection)
                    {
                        using (mObj)
                        {
                            CTR.ReduceCpuTime ();

                            object antecedent;
                            if ((antecedent = TryToGetValueObject (mObj, "Antecedent")) == null)
                            {
                                continue;
                            }
                            string antecedent_str = antecedent.ToString ().Trim ();

                            object dependent;
                            if ((dependent = TryToGetValueObject (mObj, "Dependent")) == null)
                            {
                                continue;
                            }
                            string dependent_str = dependent.ToString ().Trim ();

                            // Example:
                            //
                            // \\HOST\root\cimv2:Win32_DiskDrive.DeviceID="\\\\.\\PHYSICALDRIVE0"
                            // \\HOST\root\cimv2:Win32_DiskPartition.DeviceID="Disk #0, Partition #0"
                            //
                            int pos1 = antecedent_str.LastIndexOf ('=');
                            int pos2 = dependent_str.LastIndexOf ('=');
                            if (0 <= pos1 && 0 <= pos2 && pos1 + 4 <= antecedent_str.Length && pos2 + 4 <= dependent_str.Length)
                            {
                                // Several partitions of one drive each get their own key with the
                                // same drive value; an empty map comes back if the query fails.
                                toReturn [dependent_str.Substring (pos2 + 2, dependent_str.Length - pos2 - 3).ToLower ()] = antecedent_str.Substring (pos1 + 2, antecedent_str.Length - pos1 - 3);
                            }
                        }
                    }
                }

                return toReturn;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return new Dictionary <string, string> ();
        }

        /// <summary>
        /// Emits 'letters~partitionId~type' for each Win32_DiskPartition, with records joined by
        /// '|'. letters comes from partitionToLogicalDiskDic (built by GetPartitionToLogicalDisk)
        /// and is empty when no logical disk sits on the partition, giving e.g. '~Disk #1,
        /// Partition #0~basic'. type is 'dynamic' when the partition Type reads Logical Disk
        /// Manager in any case, otherwise 'basic'.
        /// </summary>
        public static string GetDynamicOrBasicDisks (ManagementScope scope, Dictionary <string, string> partitionToLogicalDiskDic, CpuTimeReduction CTR, string host = "")
        {
            try
            {
                string toReturn = "";

                bool first = true;
                ObjectQuery query = new ObjectQuery ("SELECT * FROM Win32_DiskPartition");
                using (ManagementObjectCollection queryCollection = new ManagementObjectSearcher (scope, query).Get ())
                {
                    CTR.ReduceCpuTime ();

                    foreach (ManagementObject mObj in queryCollection)
                    {
                        using (mObj)
                        {
                            CTR.ReduceCpuTime ();

                            object typeObj;
                            // Partitions without Type or DeviceID are skipped before the separator
                            // is written, so they leave no empty record behind.
                            if ((typeObj = TryToGetValueObject (mObj, "Type")) == null)
                            {
                                continue;
                            }
                            string type_str = typeObj.ToString ().Trim ();

                            object deviceIdObj;
                            if ((deviceIdObj = TryToGetValueObject (mObj, "DeviceID")) == null)
                            {
                                continue;
                            }
                            string deviceId = deviceIdObj.ToString ().Trim ();

                            if (first)
                            {
                                first = false;
                            }
                            else
                            {
                                toReturn += "|";
                            }

                            string disk_type = "basic";
                            if (type_str.ToLower () == "Logical Disk Manager".ToLower ())
                            {
                                disk_type = "dynamic";
                            }

                            string partition_letters;
                            // The lookup uses the lowercase device id to match the lowercase keys
                            // of the passed map, while the output keeps the original casing of the
                            // id.
                            if (partitionToLogicalDiskDic.TryGetValue (deviceId.ToLower (), out partition_letters))
                            {
                                toReturn += partition_letters + "~" + deviceId + "~" + disk_type;
                            }
                            else
                            {
                                toReturn += "~" + deviceId + "~" + disk_type;
                            }
                        }
                    }
                }

                return toReturn;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), host, true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return "";
        }

        //
        // MicrosoftVolumeEncryption 
        //
        public static string GetVolumeEncryptionInfo (ManagementScope scope, CpuTimeReduction CTR)
        {
            try
            {
                // Reads the root\CIMV2\Security\MicrosoftVolumeEncryption namespace on the same
                // server and packs 'driveLetter~ProtectionStatus~EncryptionMethod' per volume,
                // with records joined by '|'. Volumes whose DriveLetter is null are left out, and
                // a missing status or method gives an empty field. Errors in this method are not
                // logged; they only produce an empty string.
                ManagementScope manScope1 = new ManagementScope (string.Format (@"\\{0}\root\CIMV2\Security\MicrosoftVolumeEncryption", scope.Path.Server), scope.Options);

                string toReturn = "";

                bool first = true;
                ObjectQuery query1 = new ObjectQuery ("SELECT * FROM Win32_EncryptableVolume");
                using (ManagementObjectCollection queryCollection1 = new ManagementObjectSearcher (manScope1, query1).Get ())
                {
                    CTR.ReduceCpuTime ();

                    foreach (ManagementObject mObj in queryCollection1)
                    {
                        using (mObj)
                        {
                            CTR.ReduceCpuTime ();

                            object driveLetterObj;
                            if ((driveLetterObj = TryToGetValueObject (mObj, "DriveLetter")) == null)
                            {
                                continue;
                            }
                            string driveLetter = driveLetterObj.ToString ().Trim ();

                            string protectionStatus_str = "";
                            if ((driveLetterObj = TryToGetValueObject (mObj, "ProtectionStatus")) != null)
                            {
                                protectionStatus_str = driveLetterObj.ToString ().Trim ();
                            }

                            string encryptionMethod_str = "";
                            if ((driveLetterObj = TryToGetValueObject (mObj, "EncryptionMethod")) != null)
                            {
                                encryptionMethod_str = driveLetterObj.ToString ().Trim ();
                            }

                            if (first)
                            {
                                first = false;
                            }
                            else
                            {
                                toReturn += "|";
                            }
                            toReturn += driveLetter + "~" + protectionStatus_str + "~" + encryptionMethod_str;
                        }
                    }
                }

                return toReturn;
            }
            catch (Exception ex)
            {
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return "";
        }

        /// <summary>
        /// Packs eight Win32_Volume fields per volume in a fixed order:
        /// Name~DeviceId~FileSystem~Label~BootVolume~Compressed~Capacity~FreeSpace, with records
        /// joined by '|'. A missing value leaves its slot empty but the separator is still written,
        /// so field positions stay the same, e.g. an unlabelled volume gives '...~NTFS~~True~...'.
        /// </summary>
        public static string GetVolumeInfo (ManagementScope scope, CpuTimeReduction CTR)
        {
            try
            {
                string toReturn = "";

                bool first = true;
                ObjectQuery query = new ObjectQuery ("SELECT * FROM Win32_Volume");
                using (ManagementObjectCollection queryCollection = new ManagementObjectSearcher (scope, query).Get ())
                {
                    CTR.ReduceCpuTime ();

                    foreach (ManagementObject mObj in queryCollection)
                    {
                        using (mObj)
                        {
                            CTR.ReduceCpuTime ();

                            // Get volume info

                            string info_str = "";
                            object nameObj;
                            if ((nameObj = TryToGetValueObject (mObj, "Name")) != null)
                            {
                                info_str += nameObj.ToString ().Trim ();
                            }
                            info_str += "~";

                            if ((nameObj = TryToGetValueObject (mObj, "DeviceId")) != null)
                            {
                                info_str += nameObj.ToString ().Trim ();
                            }
                            info_str += "~";

                            if ((nameObj = TryToGetValueObject (mObj, "FileSystem")) != null)
                            {
                                info_str += nameObj.ToString ().Trim ();
                            }
                            info_str += "~";

                            if ((nameObj = TryToGetValueObject (mObj, "Label")) != null)
                            {
                                info_str += nameObj.ToString ().Trim ();
                            }
                            info_str += "~";

                            CTR.ReduceCpuTime ();

                            if ((nameObj = TryToGetValueObject (mObj, "BootVolume")) != null)
                            {
                                info_str += nameObj.ToString ().Trim ();
                            }
                            info_str += "~";

                            if ((nameObj = TryToGetValueObject (mObj, "Compressed")) != null)
                            {
                                info_str += nameObj.ToString ().Trim ();
                            }
                            info_str += "~";

                            if ((nameObj = TryToGetValueObject (mObj, "Capacity")) != null)
                            {
                                info_str += nameObj.ToString ().Trim ();
                            }
                            info_str += "~";

                            if ((nameObj = TryToGetValueObject (mObj, "FreeSpace")) != null)
                            {
                                info_str += nameObj.ToString ().Trim ();
                            }

                            if (first)
                            {
                                first = false;
                            }
                            else
                            {
                                toReturn += "|";
                            }

                            toReturn += info_str;
                        }
                    }
                }

                return toReturn;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return "";
        }

        //
        // Win8
        //
        public static void GetVhdFileInfo_v2 (ManagementScope manScope, string vhd_path, ref string FileSize, ref string MaxInternalSize, CpuTimeReduction CTR)
        {
            // Asks Msvm_ImageManagementService two questions about vhd_path.
            // GetVirtualHardDiskSettingData supplies MaxInternalSize and GetVirtualHardDiskState
            // supplies FileSize, each as an embedded XML document. The ref arguments are
            // overwritten only when a call returns 0 and the property node is found, so callers
            // otherwise keep the defaults they passed (GetVhdFile passes "0"). The service object
            // and the parameter objects are disposed in finally.
            ManagementObject imageManagementService = null;
            ManagementBaseObject inParams = null;
            ManagementBaseObject outParams = null;

            try
            {
                // GetServiceObject gives the last instance of the class. When there is none it
                // gives null, GetMethodParameters then throws, and the catch below logs the error.
                imageManagementService = GetServiceObject (manScope, "Msvm_ImageManagementService", CTR);

                inParams = imageManagementService.GetMethodParameters ("GetVirtualHardDiskSettingData");
                inParams ["Path"] = vhd_path;

                CTR.ReduceCpuTime ();
                outParams = imageManagementService.InvokeMethod ("GetVirtualHardDiskSettingData", inParams, null);
                CTR.ReduceCpuTime ();

                // ReturnValue is unboxed as uint. Any non-zero value skips the XML parsing and
                // leaves MaxInternalSize unchanged.
                if (outParams != null && (uint) outParams ["ReturnValue"] == 0)
                {
                    string setting_data = (string) outParams ["SettingData"];

                    XmlDocument doc1 = new XmlDocument ();
                    // Clearing XmlResolver stops LoadXml from fetching any external DTD or entity
                    // that the returned text might name.
                    doc1.XmlResolver = null;
                    doc1.LoadXml (setting_data);

                    CTR.ReduceCpuTime ();
                    // The XPath picks the text of the VALUE under the PROPERTY whose NAME
                    // attribute is MaxInternalSize. Only the first match is used, and a missing
                    // node leaves the argument unchanged.
                    string tmpStr = "//PROPERTY[@NAME = 'MaxInternalSize']/VALUE/child::text()";
                    XmlNode node1 = doc1.SelectSingleNode (tmpStr);
                    if (node1 != null)
                    {
                        MaxInternalSize = node1.Value;
                    }
                    CTR.ReduceCpuTime ();
                }

                // The first pair of parameter objects is disposed and set to null before the
                // second call, so the variables can be reused and finally does not dispose the
                // first pair a second time.
                inParams.Dispose ();
                inParams = null;
                outParams.Dispose ();
                outParams = null;

                inParams = imageManagementService.GetMethodParameters ("GetVirtualHardDiskState");
                inParams ["Path"] = vhd_path;

                CTR.ReduceCpuTime ();
                outParams = imageManagementService.InvokeMethod ("GetVirtualHardDiskState", inParams, null);
                CTR.ReduceCpuTime ();

                if (outParams != null && (uint) outParams ["ReturnValue"] == 0)
                {
                    string state_str = (string) outParams ["State"];

                    XmlDocument doc2 = new XmlDocument ();
                    doc2.XmlResolver = null;
                    doc2.LoadXml (state_str);

                    CTR.ReduceCpuTime ();
                    // The same XPath shape as above, now reading FileSize from the state document;
                    // a missing node leaves FileSize as the caller passed it.
                    string tmpStr = "//PROPERTY[@NAME = 'FileSize']/VALUE/child::text()";
                    XmlNode node2 = doc2.SelectSingleNode (tmpStr);
                    if (node2 != null)
                    {
                        FileSize = node2.Value;
                    }
                    CTR.ReduceCpuTime ();
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            finally
            {
                if (inParams != null)
                {
                    inParams.Dispose ();
                }
                if (outParams != null)
                {
                    outParams.Dispose ();
                }
                if (imageManagementService != null)
                {
                    imageManagementService.Dispose ();
                }
            }
        }

        //
        // Win7 and Win2008
        //
        private static void GetVhdFileInfo (ManagementScope manScope, string vhd_path, ref string FileSize, ref string MaxInternalSize, CpuTimeReduction CTR)
        {
            // Variant for the root\virtualization namespace. One GetVirtualHardDiskInfo call
            // returns a single XML document that holds both FileSize and MaxInternalSize. As in
            // the v2 variant, a ref argument is written only when the call returns 0 and the
            // matching PROPERTY node exists, and every WMI object is disposed in finally.
            ManagementObject imageManagementService = null;
            ManagementBaseObject inParams = null;
            ManagementBaseObject outParams = null;

            try
            {
                imageManagementService = GetServiceObject (manScope, "Msvm_ImageManagementService", CTR);

                inParams = imageManagementService.GetMethodParameters ("GetVirtualHardDiskInfo");
                inParams ["Path"] = vhd_path;

                CTR.ReduceCpuTime ();
                outParams = imageManagementService.InvokeMethod ("GetVirtualHardDiskInfo", inParams, null);
                CTR.ReduceCpuTime ();

                if (outParams != null && (uint) outParams ["ReturnValue"] == 0)
                {
                    string info = (string) outParams ["Info"];

                    XmlDocument doc1 = new XmlDocument ();
                    doc1.XmlResolver = null;
                    doc1.LoadXml (info);

                    CTR.ReduceCpuTime ();
                    string tmpStr = "//PROPERTY[@NAME = 'FileSize']/VALUE/child::text()";
                    XmlNode node1 = doc1.SelectSingleNode (tmpStr);
                    if (node1 != null)
                    {
                        FileSize = node1.Value;
                    }

                    tmpStr = "//PROPERTY[@NAME = 'MaxInternalSize']/VALUE/child::text()";
                    node1 = doc1.SelectSingleNode (tmpStr);
                    if (node1 != null)
                    {
                        MaxInternalSize = node1.Value;
                    }
                    CTR.ReduceCpuTime ();
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            finally
            {
                if (inParams != null)
                {
                    inParams.Dispose ();
                }
                if (outParams != null)
                {
                    outParams.Dispose ();
                }
                if (imageManagementService != null)
                {
                    imageManagementService.Dispose ();
                }
            }
        }

        /// <summary>
        /// Returns one instance of a WMI class on the given scope. It connects, enumerates all
        /// instances, keeps the last one and disposes each earlier one as it is replaced. The
        /// caller owns the returned object and must dispose it. No instance gives null; a failure
        /// gives an unbound new ManagementObject().
        /// </summary>
        public static ManagementObject GetServiceObject (ManagementScope scope, string serviceName, CpuTimeReduction CTR)
        {
            try
            {
                // Connect opens the scope before the class is bound, so a connection error is
                // raised here and handled by the catch below.
                scope.Connect ();
                ManagementPath managementPath = new ManagementPath (serviceName);
                using (ManagementClass classInstance = new ManagementClass (scope, managementPath, null))
                using (ManagementObjectCollection instanceCollection = classInstance.GetInstances ())
                {
                    CTR.ReduceCpuTime ();
                    ManagementObject mObj = null;
                    foreach (ManagementObject tmp_mObj in instanceCollection)
                    {
                        CTR.ReduceCpuTime ();
                        if (mObj != null) mObj.Dispose (); // not returned
                        mObj = tmp_mObj;
                    }
                    // The chosen object goes back to the caller; GetVhdFileInfo_v2 and
                    // GetVhdFileInfo dispose it in their finally blocks.
                    return mObj;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return new ManagementObject ();
        }

        //
        // Win8
        //
        public static Dictionary <int, Dictionary <string, string>> GetVhdFile (ManagementScope manScope, string tableName, string colName, Dictionary <string, VmInfo> vmInfoDic, CpuTimeReduction CTR)
        {
            try
            {
                // Scans every row of tableName and emits one row per non-empty disk path in the
                // colName array, keyed from 0 in scan order. A row is joined to a VM by the first
                // backslash-separated part of its InstanceID, lowercased and trimmed like the
                // vmInfoDic keys; rows with no match are dropped without logging. Each file costs
                // extra WMI method calls in GetVhdFileInfo_v2 or GetVhdFileInfo to fill file_size
                // and max_internal_size.
                Dictionary <int, Dictionary <string, string>> toReturn = new Dictionary <int, Dictionary <string, string>> ();
                int vmIdx = 0;

                // numOfExceptions starts at 1 and goes up only when a message is logged, so at
                // most five per-row failures reach the log. Later ones are skipped quietly, though
                // ThreadInterruptedException is still thrown.
                int numOfExceptions = 1;
                ObjectQuery query1 = new ObjectQuery ("SELECT * FROM " + tableName);
                using (ManagementObjectCollection queryCollection1 = new ManagementObjectSearcher (manScope, query1).Get ())
                {
                    CTR.ReduceCpuTime ();
                    foreach (ManagementObject mObj in queryCollection1)
                    {
                        using (mObj)
                        {
                            CTR.ReduceCpuTime ();

                            Dictionary <string, string> dic1 = new Dictionary <string, string> ();
                            try
                            {
                                object instanceIDObj;
                                if ((instanceIDObj = TryToGetValueObject (mObj, "InstanceID")) == null)
                                {
                                    continue;
                                }
                                string full_id = instanceIDObj.ToString ();

                                // Example: Microsoft:87BE4958-A6EC-4D2B-8F21-FFF99069EB84\e86b2f7f-1852-42ac-9bef-dc57e4ed27d8\P Drive

                                string[] items = Regex.Split (full_id, @"\\");
                                CTR.ReduceCpuTime ();

                                // items.Length should be 3:
                                // items[0] Microsoft:87BE4958-A6EC-4D2B-8F21-FFF99069EB84
                                // items[1] e86b2f7f-1852-42ac-9bef-dc57e4ed27d8
                                // items[2] P Drive

                                VmInfo vmInfo;
                                // Regex.Split always returns at least one element, so when the id
                                // has no backslash, items[0] is the whole id. Both sides of the
                                // lookup are lowercased and trimmed.
                                if (items.Length != 0 && vmInfoDic.TryGetValue (items [0].ToLower ().Trim (), out vmInfo))
                                {
                                    object connectionObj;
                                    if ((connectionObj = TryToGetValueObject (mObj, colName)) == null)
                                    {
                                        continue;
                                    }

                                    // The column holds a string array because one row can name
                                    // several paths. A value of any other type makes 'as' give
                                    // null; the foreach then throws, and the per-row catch logs
                                    // the error and skips the row.
                                    string [] fileStrs = connectionObj as string [];
                                    foreach (string file in fileStrs)
                                    {
                                        if (file.Length > 0 && file != "")
                                        {
                                            // A new dictionary for each file keeps the rows
                                            // independent even though they share vm_name and
                                            // full_id.
                                            dic1 = new Dictionary <string, string> (); // a row for each file
                                            dic1 ["vm_name"] = vmInfo.elementName;
                                            dic1 ["full_id"] = full_id;
                                            dic1 ["vhd_file"] = file;

                                            if ((connectionObj = TryToGetValueObject (mObj, "ResourceSubType")) != null)
                                            {
                                                dic1 ["resource_sub_type"] = connectionObj.ToString ();
                                            }

                                            CTR.ReduceCpuTime ();
                                            string tmpFileSize = "0";
                                            string tmpMaxInternalSize = "0";
                                            // The same 'v2' namespace test as in GetVhdMapping
                                            // chooses the image-service method set; both keep the
                                            // "0" defaults when their call fails.
                                            if (manScope.Path.NamespacePath.Contains ("v2"))
                                            {
                                                GetVhdFileInfo_v2 (manScope, file, ref tmpFileSize, ref tmpMaxInternalSize, CTR);
                                            }
                                            else
                                            {
                                                GetVhdFileInfo (manScope, file, ref tmpFileSize, ref tmpMaxInternalSize, CTR);
                                            }
                                            dic1 ["file_size"] = tmpFileSize;
                                            dic1 ["max_internal_size"] = tmpMaxInternalSize;

                                            toReturn.Add (vmIdx, dic1);
                                            vmIdx++;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                if (numOfExceptions <= 5)
                                {
                                    Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                                    numOfExceptions++;
                                }
                                if (ex.GetType () == typeof (ThreadInterruptedException))
                                {
                                    throw new ThreadInterruptedException ();
                                }
                            }
                        }
                    }
                }
                // Asks the runtime to reclaim the WMI and XML objects created during the scan
                // before the result is returned.
                GC.Collect ();
                return toReturn;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return new Dictionary <int, Dictionary <string, string>> ();
        }

        //
        // Win8
        //
        public static Dictionary <int, Dictionary <string, string>> GetStorageImage (ManagementScope manScope, string tableName, Dictionary <string, VmInfo> vmInfoDic, CpuTimeReduction CTR)
        {
            // Lists every instance of tableName that has a PnpDevicePath, keyed from 0 in scan
            // order. Unlike GetVhdFile, a row is kept even when no VM matches; it just lacks
            // vm_name. vhd_file comes from Name and image_instance_id from InstanceID, each only
            // when present. The VM match uses the first backslash-separated part of InstanceID
            // against vmInfoDic.
            try
            {
                Dictionary <int, Dictionary <string, string>> toReturn = new Dictionary <int, Dictionary <string, string>> ();
                int vmIdx = 0;

                int numOfExceptions = 1;
                ObjectQuery query1 = new ObjectQuery ("SELECT * FROM " + tableName);
                using (ManagementObjectCollection queryCollection1 = new ManagementObjectSearcher (manScope, query1).Get ())
                {
                    CTR.ReduceCpuTime ();
                    foreach (ManagementObject mObj in queryCollection1)
                    {
                        using (mObj)
                        {
                            CTR.ReduceCpuTime ();

                            Dictionary <string, string> dic1 = new Dictionary <string, string> ();
                            try
                            {
                                object pnpDevicePathObj;
                                // A row with no PnpDevicePath is skipped by continue from inside
                                // the inner try; the using block still disposes the object.
                                if ((pnpDevicePathObj = TryToGetValueObject (mObj, "PnpDevicePath")) == null)
                                {
                                    continue;
                                }

                                dic1 ["pnp_device_path"] = pnpDevicePathObj.ToString ();

                                if ((pnpDevicePathObj = TryToGetValueObject (mObj, "Name")) != null)
                                {
                                    dic1 ["vhd_file"] = pnpDevicePathObj.ToString ();
                                }
                                string image_instance_id = ""; // Example: Microsoft:2ADF81A7-E75C-470B-AC06-F57428EFBA94\7C880E7E-9981-4723-9C83-21D4FCA9600C\Microsoft:2ADF81A7-E75C-470B-AC06-F57428EFBA94\7C880E7E-9981-4723-9C83-21D4FCA9600C\93C4F8FD-B52D-42E0-BF72-1774F954BDCA\D\3

                                if ((pnpDevicePathObj = TryToGetValueObject (mObj, "InstanceID")) != null)
                                {
                                    image_instance_id = pnpDevicePathObj.ToString ();
                                }
                                // An empty or missing InstanceID adds no image_instance_id key and
                                // skips the VM lookup, but the row is still stored.
                                if (image_instance_id != "")
                                {
                                    dic1 ["image_instance_id"] = image_instance_id;
                                }

                                if (image_instance_id != "")
                                {
                                    string [] items = Regex.Split (image_instance_id, @"\\");
                                    CTR.ReduceCpuTime ();

                                    VmInfo vmInfo;
                                    if (items.Length != 0 && vmInfoDic.TryGetValue (items [0].ToLower ().Trim (), out vmInfo))
                                    {
                                        dic1 ["vm_name"] = vmInfo.elementName;
                                    }
                                }

                                toReturn [vmIdx] = dic1;
                                vmIdx++;
                            }
                            catch (Exception ex)
                            {
                                if (numOfExceptions <= 5)
                                {
                                    Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                                    numOfExceptions++;
                                }
                                if (ex.GetType () == typeof (ThreadInterruptedException))
                                {
                                    throw new ThreadInterruptedException ();
                                }
                            }
                        }
                    }
                }
                GC.Collect ();
                return toReturn;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return new Dictionary <int, Dictionary <string, string>> ();
        }

        //
        // For the HyperV part
        //
        public static Dictionary <string, VmInfo> GetVmInfo (ManagementScope manScope, CpuTimeReduction CTR)
        {
            // Builds the VM lookup table from Msvm_VirtualSystemSettingData. The key is InstanceID
            // lowercased and trimmed; the value holds elementName and, when present, a trimmed
            // biosGuid. Instances lacking ElementName or InstanceID are skipped, and a repeated
            // key keeps the last instance. GetVhdFile, GetStorageImage and GetVmMacAddressInfo
            // look up the first backslash-separated part of their own InstanceID, lowercased the
            // same way.
            try
            {
                Dictionary <string, VmInfo> toReturn = new Dictionary <string, VmInfo> ();
                ObjectQuery query1 = new ObjectQuery ("SELECT * FROM Msvm_VirtualSystemSettingData");
                using (ManagementObjectCollection queryCollection1 = new ManagementObjectSearcher (manScope, query1).Get ())
                {
                    CTR.ReduceCpuTime ();
                    foreach (ManagementObject mObj in queryCollection1)
                    {
                        using (mObj)
                        {
                            CTR.ReduceCpuTime ();

                            object elementNameObj;
                            if ((elementNameObj = TryToGetValueObject (mObj, "ElementName")) == null)
                            {
                                continue;
                            }

                            object instanceIDObj;
                            if ((instanceIDObj = TryToGetValueObject (mObj, "InstanceID")) == null)
                            {
                                continue;
                            }

                            object BIOSGUIDObj = TryToGetValueObject (mObj, "BIOSGUID");

                            VmInfo vmInfo = new VmInfo ();
                            vmInfo.elementName = elementNameObj.ToString ().Trim ();
                            if (BIOSGUIDObj != null)
                            {
                                vmInfo.biosGuid = BIOSGUIDObj.ToString ().Trim ();
                            }

                            // InstanceID is lowercased so that lookups from other classes, which
                            // lowercase their prefix too, match regardless of case.
                            toReturn [instanceIDObj.ToString ().ToLower ().Trim ()] = vmInfo;
                        }
                    }
                }
                return toReturn;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return new Dictionary <string, VmInfo> ();
        }

        /// <summary>
        /// Fills osName on the VmInfo entries by walking Msvm_ComputerSystem. Each system's Name
        /// gets the 'Microsoft:' prefix and is lowercased to form the same key GetVmInfo used, so a
        /// Name of 'abc-1' matches the key 'microsoft:abc-1'. The OS name is read for every system
        /// with a Name, and systems whose key is missing from the table are then ignored.
        /// </summary>
        public static void GetVmOsInfo (ManagementScope manScope, Dictionary <string, VmInfo> vmInfoDic, CpuTimeReduction CTR)
        {
            try
            {
                ObjectQuery query1 = new ObjectQuery ("SELECT * FROM Msvm_ComputerSystem");
                using (ManagementObjectCollection queryCollection1 = new ManagementObjectSearcher (manScope, query1).Get ())
                {
                    CTR.ReduceCpuTime ();
                    foreach (ManagementObject mObj in queryCollection1)
                    {
                        using (mObj)
                        {
                            CTR.ReduceCpuTime ();

                            // Name needs to exclude "Microsoft"
                            object msvmNameObj = TryToGetValueObject (mObj, "Name");
                            if (msvmNameObj == null)
                            {
                                continue;
                            }

                            string os_name = GetVmOsName (mObj, CTR);

                            // Msvm_ComputerSystem Name lacks the 'Microsoft:' prefix that the
                            // settings InstanceIDs start with, so the prefix is added before
                            // lowercasing to reach the same key.
                            string fullMsvmNameStr = "Microsoft:" + msvmNameObj.ToString ();
                            VmInfo vmInfo;
                            if (vmInfoDic.TryGetValue (fullMsvmNameStr.ToLower ().Trim (), out vmInfo))
                            {
                                vmInfo.osName = os_name;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
        }

        /// <summary>
        /// Reads the guest OS name through the first Msvm_KvpExchangeComponent related to the VM.
        /// Its GuestIntrinsicExchangeItems is an array of XML INSTANCE fragments. They are joined
        /// under a &lt;kvp&gt; root so LoadXml sees one well-formed document instead of many
        /// top-level elements. The result is the Data VALUE of the INSTANCE whose Name VALUE is
        /// OSName, or empty when there is no component, no items or no such entry.
        /// </summary>
        public static string GetVmOsName (ManagementObject mObj, CpuTimeReduction CTR)
        {
            try
            {
                ManagementObjectCollection kvpExchangeComponents = mObj.GetRelated ("Msvm_KvpExchangeComponent");
                if (kvpExchangeComponents.Count == 0)
                {
                    return "";
                }
                var enumerator1 = kvpExchangeComponents.GetEnumerator ();
                // Only the first related component is read; an empty enumeration gives null and
                // therefore an empty name.
                var component = enumerator1.MoveNext () ? (ManagementObject) enumerator1.Current : null;
                if (component == null)
                {
                    return "";
                }

                string[] guestIntrinisicExchangeItemsArray;
                // The property is cast straight to a string array; a missing property yields null
                // and an empty name.
                if ((guestIntrinisicExchangeItemsArray = (String[]) TryToGetValueObject (component, "GuestIntrinsicExchangeItems")) == null)
                {
                    return "";
                }

                StringBuilder sb = new StringBuilder ();
                sb.Append ("<kvp>");
                foreach (string item in guestIntrinisicExchangeItemsArray)
                {
                    CTR.ReduceCpuTime ();
                    sb.Append (item);
                }
                sb.Append ("</kvp>");

                XmlDocument doc1 = new XmlDocument ();
                doc1.XmlResolver = null;
                doc1.LoadXml (sb.ToString ());
                CTR.ReduceCpuTime ();

                string os_name = "";
                // Example:
                // <PROPERTY NAME="Name" TYPE="string">
                //   <VALUE>OSName</VALUE>
                // </PROPERTY>
                //
                // Iterate through each VALUE
                //
                foreach (XmlNode node in doc1.SelectNodes ("//INSTANCE/PROPERTY[@NAME='Name']/VALUE"))
                {
                    // The match on OSName is exact and case-sensitive. If the matching INSTANCE
                    // has no Data PROPERTY, SelectSingleNode returns null, InnerText throws, and
                    // the catch returns an empty name.
                    CTR.ReduceCpuTime ();
                    //
                    // Find VALUE == OSName, the corresponding Data is the OS name.
                    //
                    if (node.InnerText == "OSName")
                    {
                        // node.ParentNode is PROPERTY
                        // node.ParentNode.ParentNode is INSTANCE (since PROPERTY NAME=Name and PROPERTY NAME=Data are under INSTANCE)
                        os_name = node.ParentNode.ParentNode.SelectSingleNode ("PROPERTY[@NAME='Data']/VALUE").InnerText;
                        break;
                    }
                }
                return os_name;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return "";
        }

        /// <summary>
        /// Returns one row for each adapter settings instance in tableName that has a non-empty
        /// Address, an InstanceID and a VM match, keyed 0..n-1 with no gaps. The VM is found by the
        /// first backslash-separated part of InstanceID in vmInfoDic. Each row holds the VM's name
        /// and osName, the raw InstanceID, the Address as returned, and the BIOS GUID with braces
        /// trimmed from both ends, e.g. '{ABC-1}' becomes 'ABC-1'.
        /// </summary>
        public static Dictionary <int, Dictionary <string, string>> GetVmMacAddressInfo (ManagementScope manScope, string tableName, Dictionary <string, VmInfo> vmInfoDic, CpuTimeReduction CTR, string host)
        {
            try
            {
                Dictionary <int, Dictionary <string, string>> toReturn = new Dictionary <int, Dictionary <string, string>> ();
                int vmIdx = 0;

                int numOfExceptions = 1;
                ObjectQuery query1 = new ObjectQuery ("SELECT * FROM " + tableName);
                using (ManagementObjectCollection queryCollection1 = new ManagementObjectSearcher (manScope, query1).Get ())
                {
                    CTR.ReduceCpuTime ();
                    foreach (ManagementObject mObj in queryCollection1)
                    {
                        using (mObj)
                        {
                            CTR.ReduceCpuTime ();

                            Dictionary <string, string> dic1 = new Dictionary <string, string> ();
                            try
                            {
                                object addressObj;
                                if ((addressObj = TryToGetValueObject (mObj, "Address")) == null)
                                {
                                    continue;
                                }
                                string address = addressObj.ToString ();
                                // An adapter with an empty Address is skipped just like one with
                                // no Address, so it is neither logged nor counted.
                                if (string.IsNullOrEmpty (address))
                                {
                                    continue;
                                }

                                object instanceIDObj;
                                if ((instanceIDObj = TryToGetValueObject (mObj, "InstanceID")) == null)
                                {
                                    continue;
                                }

                                // Example: Microsoft:9755972E-92B2-4209-A702-20888576EE3A\C8FE8FF1-6FE9-4E3B-B162-7E3C01404E65\2\0\2\0\0 ...

                                string instance_id = instanceIDObj.ToString ();

                                CTR.ReduceCpuTime ();

                                bool found = false;
                                string[] items = Regex.Split (instance_id, @"\\");

                                VmInfo vmInfo;
                                if (items.Length != 0 && vmInfoDic.TryGetValue (items [0].ToLower ().Trim (), out vmInfo))
                                {
                                    dic1 ["vm_name"] = vmInfo.elementName;
                                    dic1 ["full_id"] = instance_id;
                                    dic1 ["mac_address"] = address;
                                    // Trim removes only leading and trailing '{' and '}'
                                    // characters; the GUID text in between is kept as stored in
                                    // VmInfo.
                                    dic1 ["uuid"] = vmInfo.biosGuid.Trim (new char [] { '{', '}' });
                                    dic1 ["os_name"] = vmInfo.osName;

                                    toReturn [vmIdx] = dic1;
                                    vmIdx++;
                                    found = true;
                                }

                                if (!found)
                                {
                                    // The log line names the MAC address and the full InstanceID
                                    // of the unmatched adapter; the adapter is still left out of
                                    // the result.
                                    Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), "Failed to find a vm name for MAC address " + address + ". InstanceID = " + instance_id, host, true);
                                }
                            }
                            catch (Exception ex)
                            {
                                if (numOfExceptions <= 5)
                                {
                                    Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                                    numOfExceptions++;
                                }
                                if (ex.GetType () == typeof (ThreadInterruptedException))
                                {
                                    throw new ThreadInterruptedException ();
                                }
                            }
                        }
                    }
                }

                // The 'no MAC address' message is written only for the synthetic adapter table; an
                // empty emulated table comes back without any log line.
                if (vmIdx == 0 && tableName == "Msvm_SyntheticEthernetPortSettingData")
                {
                    Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), "Unable to find any MAC address.", host, true);
                }
                return toReturn;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), host, true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return new Dictionary <int, Dictionary <string, string>> ();
        }

        /// <summary>
        /// Determine HyperV service is available or not.
        /// </summary>
        public static string GetHyperV_Path (ManagementScope scope, CpuTimeReduction CTR)
        {
            // Finds which Hyper-V namespace answers on the scope's server. It tries
            // root\virtualization\v2 first and root\virtualization second, and returns the first
            // full path that can be queried, or "" when neither works. Each probe runs a
            // one-column query and touches at most the first result, so success means the
            // namespace and class answer, not that any VM exists. Probe errors are dropped without
            // logging.
            try
            {
                //
                // Win8
                //
                try
                {
                    string vmm_wmi_path = string.Format (@"\\{0}\root\virtualization\v2", scope.Path.Server);
                    ManagementScope manScope1 = new ManagementScope (vmm_wmi_path, scope.Options);

                    ObjectQuery query1 = new ObjectQuery ("SELECT ElementName FROM Msvm_VirtualSystemSettingData");
                    using (ManagementObjectCollection queryCollection1 = new ManagementObjectSearcher (manScope1, query1).Get ())
                    {
                        CTR.ReduceCpuTime ();
                        // Any error from the searcher, whether raised by Get or by the first
                        // enumeration step, lands in this try; the loop breaks at once because
                        // only reachability matters.
                        foreach (ManagementObject mObj in queryCollection1)
                        {
                            using (mObj)
                            {
                                break;
                            }
                        }
                    }
                    CTR.ReduceCpuTime ();

                    return vmm_wmi_path;
                }
                catch (Exception ex)
                {
                    if (ex.GetType () == typeof (ThreadInterruptedException))
                    {
                        throw new ThreadInterruptedException ();
                    }
                }
                CTR.ReduceCpuTime ();

                //
                // Win7 and Win2008
                //
                try
                {
                    // This probe is reached only when the v2 probe threw something other than
                    // ThreadInterruptedException.
                    string vmm_wmi_path = string.Format (@"\\{0}\root\virtualization", scope.Path.Server);
                    ManagementScope manScope1 = new ManagementScope (vmm_wmi_path, scope.Options);

                    ObjectQuery query1 = new ObjectQuery ("SELECT ElementName FROM Msvm_VirtualSystemSettingData");
                    using (ManagementObjectCollection queryCollection1 = new ManagementObjectSearcher (manScope1, query1).Get ())
                    {
                        CTR.ReduceCpuTime ();
                        foreach (ManagementObject mObj in queryCollection1)
                        {
                            using (mObj)
                            {
                                break;
                            }
                        }
                    }
                    CTR.ReduceCpuTime ();

                    return vmm_wmi_path;
                }
                catch (Exception ex)
                {
                    if (ex.GetType () == typeof (ThreadInterruptedException))
                    {
                        throw new ThreadInterruptedException ();
                    }
                }
                CTR.ReduceCpuTime ();

            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return "";
        }

        /// <summary>
        /// Returns the machine's Win32_ComputerSystemProduct UUID with the hex characters of every
        /// dash-separated group reversed in pairs, or "" on failure. whyFailed is set when a value
        /// is missing or rejected. errorMsg is set only when an exception occurs, and then carries
        /// the exception types, their messages and the WMI server.
        /// </summary>
        public static string GetUuid (ManagementScope scope, ref string errorMsg, CpuTimeReduction CTR, ref string whyFailed, string host = "")
        {
            try
            {
                string toReturn = "";
                ObjectQuery query1 = new ObjectQuery ("SELECT UUID FROM Win32_ComputerSystemProduct");
                using (ManagementObjectCollection queryCollection1 = new ManagementObjectSearcher (scope, query1).Get ())
                {
                    foreach (ManagementObject mObj in queryCollection1)
                    {
                        using (mObj)
                        {
                            //
                            // The Boot().UUID returned by the agent is byte-swapped
                            //
                            object uuidObj;
                            if ((uuidObj = TryToGetValueObject (mObj, "UUID")) == null)
                            {
                                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), "Failed to get UUID value object.", "", true);
                                whyFailed = "UUID value object is null";
                                return "";
                            }
                            string uuid_str = uuidObj.ToString ();
                            // Each group is rebuilt from its last two characters backwards, so
                            // every group, the last two included, is swapped. Example:
                            // '12345678-ABCD-EF01-2345-6789ABCDEF01' becomes
                            // '78563412-CDAB-01EF-4523-01EFCDAB8967'. A dash is appended after
                            // every group except the last.
                            string[] items = uuid_str.Split (new Char [] { '-' });
                            int itemCount = 0;
                            foreach (var item in items)
                            {
                                CTR.ReduceCpuTime ();
                                string newItem = "";
                                for (int i = item.Length - 2; i >= 0; i -= 2)
                                {
                                    CTR.ReduceCpuTime ();
                                    newItem += item.Substring (i, 2);
                                }
                                toReturn += newItem;
                                ++itemCount;
                                if (itemCount != items.Length)
                                {
                                    toReturn += "-";
                                }
                            }
                            // Only the first product instance is used.
                            break;
                        }
                    }
                }

                // The all-F and all-zero forms read the same before and after pair reversal, so
                // checking the reversed text rejects exactly those raw values. The F check ignores
                // case; the zero check needs no case handling.
                if (toReturn.ToUpper () == "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")
                {
                    Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), "UUID is all F's.", "", true);
                    whyFailed = "UUID is all F's";
                    return "";
                }

                if (toReturn == "00000000-0000-0000-0000-000000000000")
                {
                    Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), "UUID is all zeros.", "", true);
                    whyFailed = "UUID is all zeros";
                    return "";
                }

                // An empty result also covers an empty product collection, where the loop never
                // ran.
                if (toReturn == "")
                {
                    Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), "UUID is empty.", "", true);
                    whyFailed = "UUID is empty";
                    return "";
                }

                return toReturn;
            }
            catch (Exception ex)
            {
                // The server name from the scope is appended so the log line and errorMsg say
                // which WMI host failed. TrimEnd('.') stops a doubled period before each '. '
                // join.
                string WMI_server_specs = "WMI host used = " + scope.Path.Server;
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex).TrimEnd (new Char [] { '.' }) + ". " + WMI_server_specs + ".", host, true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }

                // With a non-empty inner exception, errorMsg reads 'OuterType = outer text.
                // InnerType = inner text. WMI host used = server.'; otherwise only the outer pair
                // and the host appear. TrimEnd with an empty array first strips trailing
                // whitespace.
                if (ex.InnerException != null && ex.InnerException.Message != "")
                {
                    errorMsg = ex.GetType ().Name + " = " + ex.Message.TrimEnd (new Char [0]).TrimEnd (new Char [] { '.' }) + ". " + ex.InnerException.GetType ().Name + " = " + ex.InnerException.Message.TrimEnd (new Char [0]).TrimEnd (new Char [] { '.' }) + ". " + WMI_server_specs + ".";
                }
                else
                {
                    errorMsg = ex.GetType ().Name + " = " + ex.Message.TrimEnd (new Char [0]).TrimEnd (new Char [] { '.' }) + ". " + WMI_server_specs + ".";
                }
            }

            return "";
        }

        //
        // Get total physical memory
        //
        public static UInt64 GetTotalPhysicalMemory (bool isAgentData, ManagementScope scope)
        {
            //
            // Use WMI to get it
            //
            try
            {
                // Returns TotalPhysicalMemory, in bytes, from the first Win32_ComputerSystem
                // instance on the scope. If that throws or finds no instance and isAgentData is
                // true, it falls back to ComputerInfo, which reads the machine running this code
                // rather than the scope's server. Otherwise it returns 0. Errors from the WMI
                // attempt are not logged.
                ObjectQuery query1 = new ObjectQuery ("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
                using (ManagementObjectCollection queryCollection1 = new ManagementObjectSearcher (scope, query1).Get ())
                {
                    foreach (ManagementObject mObj in queryCollection1)
                    {
                        using (mObj)
                        {
                            // GetPropertyValue returns a boxed UInt64 for this property, which the
                            // cast unboxes directly.
                            return (UInt64) mObj.GetPropertyValue ("TotalPhysicalMemory");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }

            // Reached when the WMI query threw or returned no instance.
            if (isAgentData)
            {
                //
                // Fall back to the local computer information
                //
                try
                {
                    Microsoft.VisualBasic.Devices.ComputerInfo computerInfo = new ComputerInfo ();
                    return computerInfo.TotalPhysicalMemory;
                }
                catch (Exception ex)
                {
                    Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                    if (ex.GetType () == typeof (ThreadInterruptedException))
                    {
                        throw new ThreadInterruptedException ();
                    }
                }
            }

            return 0x0;
        }

        //
        // Get disk drive information
        //
        public static Dictionary <int, Dictionary <string, string>> GetDiskDrive (ManagementScope scope, CpuTimeReduction CTR)
        {
            // Returns one row per Win32_DiskDrive, keyed 0..n-1 in enumeration order, with index,
            // interface_type, manufacturer, model, serial_number and description. Every key is
            // always present and holds "" when its property is missing, so consumers need not test
            // for keys.
            try
            {
                Dictionary <int, Dictionary <string, string>> toReturn = new Dictionary <int, Dictionary <string, string>> ();
                int j = 0;
                ObjectQuery query1 = new ObjectQuery ("SELECT * FROM Win32_DiskDrive");
                using (ManagementObjectCollection queryCollection1 = new ManagementObjectSearcher (scope, query1).Get ())
                {
                    foreach (ManagementObject mObj in queryCollection1)
                    {
                        using (mObj)
                        {

                            CTR.ReduceCpuTime ();

                            Dictionary <string, string> dic1 = new Dictionary <string, string> ();
                            object IndexObj = TryToGetValueObject (mObj, "Index");
                            dic1 ["index"] = IndexObj == null ? "" : IndexObj.ToString ();

                            IndexObj = TryToGetValueObject (mObj, "InterfaceType");
                            dic1 ["interface_type"] = IndexObj == null ? "" : IndexObj.ToString ();

                            IndexObj = TryToGetValueObject (mObj, "Manufacturer");
                            dic1 ["manufacturer"] = IndexObj == null ? "" : IndexObj.ToString ();

                            CTR.ReduceCpuTime ();

                            IndexObj = TryToGetValueObject (mObj, "Model");
                            dic1 ["model"] = IndexObj == null ? "" : IndexObj.ToString ();

                            IndexObj = TryToGetValueObject (mObj, "SerialNumber");
                            dic1 ["serial_number"] = IndexObj == null ? "" : IndexObj.ToString ();

                            IndexObj = TryToGetValueObject (mObj, "Description");
                            dic1 ["description"] = IndexObj == null ? "" : IndexObj.ToString ();

                            toReturn.Add (j, dic1);
                            j++;
                        }
                    }
                }
                return toReturn;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return new Dictionary <int, Dictionary <string, string>> ();
        }

        //
        // Win32_Share
        //
        public static List<string> GetSharedFolderNames (ManagementScope scope, CpuTimeReduction CTR)
        {
            // Collects every Win32_Share Name in enumeration order; shares whose Name is null are
            // left out and duplicate names are kept.
            try
            {
                List<string> shared_folder_names = new List<string> ();
                ObjectQuery query1 = new ObjectQuery ("SELECT Name FROM Win32_Share");
                using (ManagementObjectCollection queryCollection1 = new ManagementObjectSearcher (scope, query1).Get ())
                {
                    foreach (ManagementObject mObj in queryCollection1)
                    {
                        using (mObj)
                        {
                            CTR.ReduceCpuTime ();

                            object nameObj;
                            if ((nameObj = TryToGetValueObject (mObj, "Name")) != null)
                            {
                                shared_folder_names.Add (nameObj.ToString ());
                            }
                        }
                    }
                }
                return shared_folder_names;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return new List<string> ();
        }

        /// <summary>
        /// This function determines the OS type of the server .
        /// </summary>
        ///
        [PermissionSet (SecurityAction.LinkDemand, Name = "FullTrust")]
        public static Dictionary <string, string> GetSystemInfo (bool isAgentData, ManagementScope scope, CpuTimeReduction CTR, string host = "")
        {
            // Fills a flat key/value map from five WMI classes read in order: Win32_Processor,
            // Win32_PhysicalMemory, Win32_OperatingSystem, Win32_ComputerSystemProduct and
            // Win32_ComputerSystem. Each class has its own try, so a failing class is logged under
            // its class name and the others still add their keys. Only the first instance of each
            // class is read. Missing properties get the literal "null" or "0" (or "0GHz" /
            // "0MHz"), but a class that returns no instance leaves its keys out of the map.
            try
            {
                Dictionary <string, string> toReturn = new Dictionary <string, string> ();

                // Wimgtmt query for Win32_Processor (0 errors/0 warnings) , XML Win32_Processor.xml
                try
                {
                    ObjectQuery query1 = new ObjectQuery ("SELECT * FROM Win32_Processor");
                    foreach (ManagementObject mObj in new ManagementObjectSearcher (scope, query1).Get ())
                    {
                        using (mObj)
                        {
                            CTR.ReduceCpuTime ();

                            object nameObj;
                            if ((nameObj = TryToGetValueObject (mObj, "Name")) == null)
                            {
                                toReturn ["processor"] = "null";
                                toReturn ["processor_clock_rate"] = "0GHz";
                            }
                            else
                            {
                                string name_str = nameObj.ToString ();
                                toReturn ["processor"] = name_str;
                                // The clock rate is the text after the single '@' in the processor
                                // name with all spaces removed, e.g. 'Some CPU @ 2.70GHz' gives
                                // '2.70GHz'. A name with no '@' or with more than one gives
                                // '0GHz'.
                                string[] tmpSplit1 = name_str.Split (new Char [] { '@' });
                                if (tmpSplit1.Length == 2)
                                {
                                    toReturn ["processor_clock_rate"] = tmpSplit1 [1].Replace (" ", "");
                                }
                                else
                                {
                                    toReturn ["processor_clock_rate"] = "0GHz";
                                }
                            }

                            nameObj = TryToGetValueObject (mObj, "Family");
                            toReturn ["processor_family"] = nameObj == null ? "0" : nameObj.ToString ();

                            nameObj = TryToGetValueObject (mObj, "NumberOfCores");
                            toReturn ["processor_number_of_cores"] = nameObj == null ? "0" : nameObj.ToString ();

                            CTR.ReduceCpuTime ();

                            nameObj = TryToGetValueObject (mObj, "NumberOfLogicalProcessors");
                            toReturn ["processor_number_of_logical_processors"] = nameObj == null ? "0" : nameObj.ToString ();

                            nameObj = TryToGetValueObject (mObj, "L2CacheSize");
                            toReturn ["l2_cache_size"] = nameObj == null ? "0" : nameObj.ToString ();

                            nameObj = TryToGetValueObject (mObj, "L3CacheSize");
                            toReturn ["l3_cache_size"] = nameObj == null ? "0" : nameObj.ToString ();

                            CTR.ReduceCpuTime ();

                            nameObj = TryToGetValueObject (mObj, "L2CacheSpeed");
                            toReturn ["l2_cache_speed"] = nameObj == null ? "0" : nameObj.ToString ();

                            nameObj = TryToGetValueObject (mObj, "L3CacheSpeed");
                            toReturn ["l3_cache_speed"] = nameObj == null ? "0" : nameObj.ToString ();

                            CTR.ReduceCpuTime ();

                            nameObj = TryToGetValueObject (mObj, "Caption");
                            toReturn ["processor_caption"] = nameObj == null ? "null" : nameObj.ToString ();

                            nameObj = TryToGetValueObject (mObj, "CurrentClockSpeed");
                            toReturn ["current_clock_speed"] = nameObj == null ? "0" : nameObj.ToString ();

                            // Only the first processor instance is read; number_of_chips further
                            // down comes from Win32_ComputerSystem instead.
                            break; // just need the first one
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), "Win32_Processor. " + Util.GetExceptionMsg (ex), host, true);
                    if (ex.GetType () == typeof (ThreadInterruptedException))
                    {
                        throw new ThreadInterruptedException ();
                    }
                }
                CTR.ReduceCpuTime ();

                // Wimgtmt query for Win32_PhysicalMemory (0 errors/0 warnings) , XML Win32_PhysicalMemory.xml
                try
                {
                    ObjectQuery query2 = new ObjectQuery ("SELECT * FROM Win32_PhysicalMemory");
                    foreach (ManagementObject mObj1 in new ManagementObjectSearcher (scope, query2).Get ())
                    {
                        using (mObj1)
                        {
                            CTR.ReduceCpuTime ();

                            object nameObj;
                            if ((nameObj = TryToGetValueObject (mObj1, "Speed")) == null)
                            {
                                toReturn ["memory_bus_clock_rate"] = "0MHz";
                            }
                            else
                            {
                                // Speed is taken from the first memory module only and suffixed
                                // with 'MHz', e.g. a Speed of 1600 becomes '1600MHz'.
                                toReturn ["memory_bus_clock_rate"] = nameObj.ToString () + "MHz";
                            }

                            break; // just need the first one
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), "Win32_PhysicalMemory. " + Util.GetExceptionMsg (ex), host, true);
                    if (ex.GetType () == typeof (ThreadInterruptedException))
                    {
                        throw new ThreadInterruptedException ();
                    }
                }
                CTR.ReduceCpuTime ();

                // Wimgtmt query for Win32_OperatingSystem (0 errors/0 warnings) , XML Win32_OperatingSystem.xml
                try
                {
                    ObjectQuery query3 = new ObjectQuery ("SELECT * FROM Win32_OperatingSystem");
                    foreach (ManagementObject mObj2 in new ManagementObjectSearcher (scope, query3).Get ())
                    {
                        using (mObj2)
                        {
                            CTR.ReduceCpuTime ();

                            object nameObj = TryToGetValueObject (mObj2, "Name");
                            object versionObj = TryToGetValueObject (mObj2, "Version");
                            if (nameObj == null || versionObj == null)
                            {
                                toReturn ["operating_system_version"] = "null";
                            }
                            else
                            {
                                // Win32_OperatingSystem Name holds several parts separated by '|'.
                                // Only the first part is kept and Version is appended after a
                                // space, e.g. 'OS caption|C:\Windows|...' with version '6.1.7600'
                                // gives 'OS caption 6.1.7600'. If either value is missing the key
                                // holds 'null'.
                                toReturn ["operating_system_version"] = nameObj.ToString ().Split (new Char [] { '|' }) [0] + " " + versionObj.ToString ();
                            }

                            toReturn ["os_version"] = versionObj == null ? "null" : versionObj.ToString ();

                            nameObj = TryToGetValueObject (mObj2, "Caption");
                            toReturn ["os_caption"] = nameObj == null ? "null" : nameObj.ToString ();

                            if (isAgentData)
                            {
                                // The shutdown time, and os_version_from_cmdline below, come from
                                // the machine running this code, so they are collected only when
                                // isAgentData is set. An empty shutdown time is stored as 'null'.
                                string operating_system_last_shutdown_time = RegistryHelper.GetLastShutdownTime ();
                                toReturn ["operating_system_last_shutdown_time"] = operating_system_last_shutdown_time == "" ? "null" : operating_system_last_shutdown_time;
                            }

                            CTR.ReduceCpuTime ();

                            // LastBootUpTime valid format: 20120503125459.500000-300
                            //
                            // Needs to convert to this format: 1336060499
                            // -300 is the timezone.
                            //
                            nameObj = TryToGetValueObject (mObj2, "LastBootUpTime");
                            if (nameObj != null)
                            {
                                // ManagementDateTimeConverter parses the DMTF text, including its
                                // minute offset, into a local DateTime, which is moved to UTC
                                // before Util.GetTimestampStr formats it. The key is absent when
                                // LastBootUpTime is missing.
                                toReturn ["operating_system_last_boot_up_time"] = Util.GetTimestampStr (ManagementDateTimeConverter.ToDateTime (nameObj.ToString ()).ToUniversalTime (), false);
                            }

                            nameObj = TryToGetValueObject (mObj2, "BuildNumber");
                            if (nameObj == null)
                            {
                                toReturn ["os_build_number"] = "null";
                            }
                            else
                            {
                                toReturn ["os_build_number"] = nameObj.ToString ();
                            }

                            nameObj = TryToGetValueObject (mObj2, "CSDVersion");
                            if (nameObj == null)
                            {
                                toReturn ["os_service_pack"] = "null";
                            }
                            else
                            {
                                toReturn ["os_service_pack"] = nameObj.ToString ();
                            }
                            break; // just need the first one
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), "Win32_OperatingSystem. " + Util.GetExceptionMsg (ex), host, true);
                    if (ex.GetType () == typeof (ThreadInterruptedException))
                    {
                        throw new ThreadInterruptedException ();
                    }
                }

                if (isAgentData)
                {
                    // GetOsVersionByCmdLine starts a local process, so this step is skipped for
                    // non-agent data; it stores the literal "null" when the command fails.
                    toReturn ["os_version_from_cmdline"] = GetOsVersionByCmdLine ();
                }

                CTR.ReduceCpuTime ();

                // Wimgtmt query for Win32_ComputerSystemProduct (0 errors/0 warnings) , XML Win32_ComputerSystemProduct.xml
                try
                {
                    ObjectQuery query4 = new ObjectQuery ("SELECT * FROM Win32_ComputerSystemProduct");
                    foreach (ManagementObject mObj3 in new ManagementObjectSearcher (scope, query4).Get ())
                    {
                        using (mObj3)
                        {
                            CTR.ReduceCpuTime ();

                            object nameObj;
                            if ((nameObj = TryToGetValueObject (mObj3, "Vendor")) == null)
                            {
                                toReturn ["system_vendor"] = "null";
                            }
                            else
                            {
                                toReturn ["system_vendor"] = nameObj.ToString ();
                            }
                            break; // just need the first one
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), "Win32_ComputerSystemProduct. " + Util.GetExceptionMsg (ex), host, true);
                    if (ex.GetType () == typeof (ThreadInterruptedException))
                    {
                        throw new ThreadInterruptedException ();
                    }
                }
                CTR.ReduceCpuTime ();

                // Wimgtmt query for Win32_ComputerSystem (0 errors/0 warnings) , XML Win32_ComputerSystem.xml
                try
                {
                    ObjectQuery query5 = new ObjectQuery ("SELECT * FROM Win32_ComputerSystem");
                    foreach (ManagementObject mObj4 in new ManagementObjectSearcher (scope, query5).Get ())
                    {
                        using (mObj4)
                        {
                            CTR.ReduceCpuTime ();

                            object nameObj;
                            if ((nameObj = TryToGetValueObject (mObj4, "Model")) == null)
                            {
                                toReturn ["system_model"] = "null";
                            }
                            else
                            {
                                toReturn ["system_model"] = nameObj.ToString ();
                            }

                            nameObj = TryToGetValueObject (mObj4, "NumberOfLogicalProcessors");
                            toReturn ["system_number_of_logical_processors"] = nameObj == null ? "0" : nameObj.ToString ();

                            nameObj = TryToGetValueObject (mObj4, "NumberOfProcessors");
                            // Win32_ComputerSystem NumberOfProcessors is stored as
                            // number_of_chips, next to the system-wide logical processor count.
                            toReturn ["number_of_chips"] = nameObj == null ? "0" : nameObj.ToString ();

                            CTR.ReduceCpuTime ();

                            nameObj = TryToGetValueObject (mObj4, "DNSHostName");
                            toReturn ["system_dns_host_name"] = nameObj == null ? "null" : nameObj.ToString ();

                            nameObj = TryToGetValueObject (mObj4, "Domain");
                            toReturn ["system_domain"] = nameObj == null ? "null" : nameObj.ToString ();

                            CTR.ReduceCpuTime ();

                            nameObj = TryToGetValueObject (mObj4, "DomainRole");
                            toReturn ["system_domain_role"] = nameObj == null ? "0" : nameObj.ToString ();

                            nameObj = TryToGetValueObject (mObj4, "Manufacturer");
                            toReturn ["system_manufacturer"] = nameObj == null ? "null" : nameObj.ToString ();

                            nameObj = TryToGetValueObject (mObj4, "Name");
                            toReturn ["system_name"] = nameObj == null ? "null" : nameObj.ToString ();

                            CTR.ReduceCpuTime ();

                            nameObj = TryToGetValueObject (mObj4, "Workgroup");
                            toReturn ["system_workgroup"] = nameObj == null ? "null" : nameObj.ToString ();

                            nameObj = TryToGetValueObject (mObj4, "PartOfDomain");
                            toReturn ["system_part_of_domain"] = nameObj == null ? "null" : nameObj.ToString ();

                            nameObj = TryToGetValueObject (mObj4, "SystemType");
                            toReturn ["system_system_type"] = nameObj == null ? "null" : nameObj.ToString ();
                            break; // just need the first one
                        }
                    }
                    CTR.ReduceCpuTime ();
                }
                catch (Exception ex)
                {
                    Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), "Win32_ComputerSystem. " + Util.GetExceptionMsg (ex), host, true);
                    if (ex.GetType () == typeof (ThreadInterruptedException))
                    {
                        throw new ThreadInterruptedException ();
                    }
                }
                GC.Collect ();

                return toReturn;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), host, true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return new Dictionary <string, string> ();
        }

        /// <summary>
        /// Builds a readable line 'OS name = ..., version = ..., build number = ..., service pack =
        /// ..., system type = ....' from the first Win32_OperatingSystem and Win32_ComputerSystem
        /// instances. A missing property leaves its label with nothing after '= '. If either class
        /// has no instance, its labels are left out entirely, so the text may start at 'system
        /// type' or end with ', '.
        /// </summary>
        public static string GetOsInfo (ManagementScope scope)
        {
            string toReturn = "";
            try
            {
                ObjectQuery query1 = new ObjectQuery ("SELECT * FROM Win32_OperatingSystem");
                foreach (ManagementObject mObj1 in new ManagementObjectSearcher (scope, query1).Get ())
                {
                    using (mObj1)
                    {
                        object OperatingSystemNameObj = TryToGetValueObject (mObj1, "Caption");
                        if (OperatingSystemNameObj == null)
                        {
                            toReturn += "OS name = ";
                        }
                        else
                        {
                            toReturn += "OS name = " + OperatingSystemNameObj.ToString ();
                        }
                        toReturn += ", ";

                        OperatingSystemNameObj = TryToGetValueObject (mObj1, "Version");
                        if (OperatingSystemNameObj == null)
                        {
                            toReturn += "version = ";
                        }
                        else
                        {
                            toReturn += "version = " + OperatingSystemNameObj.ToString ();
                        }
                        toReturn += ", ";

                        OperatingSystemNameObj = TryToGetValueObject (mObj1, "BuildNumber");
                        if (OperatingSystemNameObj == null)
                        {
                            toReturn += "build number = ";
                        }
                        else
                        {
                            toReturn += "build number = " + OperatingSystemNameObj.ToString ();
                        }
                        toReturn += ", ";

                        OperatingSystemNameObj = TryToGetValueObject (mObj1, "CSDVersion");
                        if (OperatingSystemNameObj == null)
                        {
                            toReturn += "service pack = ";
                        }
                        else
                        {
                            toReturn += "service pack = " + OperatingSystemNameObj.ToString ();
                        }
                        toReturn += ", ";

                        break; // just need the first one
                    }
                }

                ObjectQuery query2 = new ObjectQuery ("SELECT SystemType FROM Win32_ComputerSystem");
                foreach (ManagementObject mObj in new ManagementObjectSearcher (scope, query2).Get ())
                {
                    using (mObj)
                    {
                        object OperatingSystemTypeObj = TryToGetValueObject (mObj, "SystemType");
                        if (OperatingSystemTypeObj == null)
                        {
                            toReturn += "system type = ";
                        }
                        else
                        {
                            toReturn += "system type = " + OperatingSystemTypeObj.ToString ();
                        }
                        toReturn += ".";

                        break; // just need the first one
                    }
                }

                return toReturn;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return "";
        }

        /// <summary>
        /// Copies Caption into osName and Version into osVersion from the first
        /// Win32_OperatingSystem instance. A missing property, an empty result or an error leaves
        /// the matching argument exactly as the caller passed it.
        /// </summary>
        public static void GetOsNameVersion (ManagementScope scope, ref string osName, ref string osVersion)
        {
            try
            {
                ObjectQuery query1 = new ObjectQuery ("SELECT * FROM Win32_OperatingSystem");
                foreach (ManagementObject mObj1 in new ManagementObjectSearcher (scope, query1).Get ())
                {
                    using (mObj1)
                    {
                        object osNameObj = TryToGetValueObject (mObj1, "Caption");
                        if (osNameObj != null)
                        {
                            osName = osNameObj.ToString ();
                        }

                        osNameObj = TryToGetValueObject (mObj1, "Version");
                        if (osNameObj != null)
                        {
                            osVersion = osNameObj.ToString ();
                        }

                        break; // just need the first one
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
        }

        /// <summary>
        /// Returns the Caption of the first Win32_OperatingSystem instance, or "" when there is
        /// none or the query fails.
        /// </summary>
        public static string GetOsName (ManagementScope scope)
        {
            try
            {
                string toReturn = "";
                ObjectQuery query1 = new ObjectQuery ("SELECT Caption FROM Win32_OperatingSystem");
                foreach (ManagementObject mObj1 in new ManagementObjectSearcher (scope, query1).Get ())
                {
                    using (mObj1)
                    {
                        object osNameObj = TryToGetValueObject (mObj1, "Caption");
                        if (osNameObj != null)
                        {
                            toReturn = osNameObj.ToString ();
                        }
                        break;
                    }
                }

                return toReturn;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return "";
        }

        /// <summary>
        /// Splits Win32_OperatingSystem Version on '.' into integers, e.g. '6.1.7600' gives [6, 1,
        /// 7600], and puts the raw text in osVersionStr. Parsing stops at the first piece that is
        /// not an integer, so '6.1.x.2' gives [6, 1]. A missing version returns null, while a query
        /// failure returns an empty list, so callers must handle both.
        /// </summary>
        public static List <int> GetOsVersion (ManagementScope scope, ref string osVersionStr)
        {
            try
            {
                List <int> toReturn = new List <int> ();
                osVersionStr = "";

                ObjectQuery query1 = new ObjectQuery ("SELECT * FROM Win32_OperatingSystem");
                foreach (ManagementObject mObj1 in new ManagementObjectSearcher (scope, query1).Get ())
                {
                    using (mObj1)
                    {
                        object osVersionObj = TryToGetValueObject (mObj1, "Version");
                        if (osVersionObj != null)
                        {
                            osVersionStr = osVersionObj.ToString ();
                        }
                        break;
                    }
                }

                if (osVersionStr == "")
                {
                    return null;
                }

                foreach (string item in osVersionStr.Split (new Char [] { '.' }))
                {
                    // This loop throttles through the shared Parameters.CTR, since the method
                    // takes no throttle argument.
                    Parameters.CTR.ReduceCpuTime ();
                    int intValue;
                    if (!int.TryParse (item, out intValue))
                    {
                        break;
                    }
                    toReturn.Add (intValue); // e.g. 6 1 7600 0
                }

                return toReturn;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return new List <int> ();
        }

        /// <summary>
        /// Runs 'cmd.exe /C ver' on the machine executing this code and waits up to 60000 ms, one
        /// minute. It returns the trimmed standard output when the process exits with code 0. A
        /// process still running after the wait is killed through ProcessHelper.KillProcess. Every
        /// other outcome returns the literal string "null", the same marker GetSystemInfo uses for
        /// missing values.
        /// </summary>
        [PermissionSet (SecurityAction.LinkDemand, Name = "FullTrust")]
        public static string GetOsVersionByCmdLine ()
        {
            try
            {
                string fileName = "cmd.exe";
                string arguments = "/C ver";
                ProcessStartInfo procStartInfo = new ProcessStartInfo (fileName, arguments);
                // Redirecting standard output requires UseShellExecute to be false; CreateNoWindow
                // keeps a console window from appearing.
                procStartInfo.RedirectStandardOutput = true;
                procStartInfo.UseShellExecute = false;
                procStartInfo.CreateNoWindow = true;
                procStartInfo.Verb = "runas";

                using (Process proc = Process.Start (procStartInfo))
                {
                    proc.WaitForExit (60000);
                    if (proc.HasExited)
                    {
                        if (proc.ExitCode == 0)
                        {
                            return proc.StandardOutput.ReadToEnd ().Trim ();
                        }
                    }
                    else
                    {
                        ProcessHelper.KillProcess (proc, fileName);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return "null";
        }

        /// <summary>
        /// Reads one property and returns its value, or null when the read throws, for example when
        /// the class has no such property. A property that exists but holds no value also gives
        /// null, and callers treat both cases the same. Only ThreadInterruptedException gets out.
        /// </summary>
        public static Object TryToGetValueObject (ManagementObject mObj, string property)
        {
            try
            {
                return mObj.GetPropertyValue (property);
            }
            catch (Exception ex)
            {
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return null;
        }

        /// <summary>
        /// The same helper for ManagementBaseObject, used for embedded objects such as the entries
        /// of the iSCSI Devices array.
        /// </summary>
        public static Object TryToGetValueObject (ManagementBaseObject mObj, string property)
        {
            try
            {
                return mObj.GetPropertyValue (property);
            }
            catch (Exception ex)
            {
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return null;
        }

        /// <summary>
        /// Reading Count on a ManagementObjectCollection enumerates it, which surfaces any query
        /// failure. The error is only logged and nothing is thrown, not even
        /// ThreadInterruptedException.
        /// </summary>
        private static void CheckWmi (object serviceObjC)
        {
            try
            {
                int countNotUsed = ((ManagementObjectCollection) serviceObjC).Count;
            }
            catch (Exception e)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (e), "", true);
            }
        }

        /// <summary>
        /// Reads ReadCount, WriteCount and FlushCount for the first instance of table whose Name
        /// equals name, through WmiRunner with 30000 as its first argument, and parses each into
        /// the matching float field of counts. It returns true when the query ran and had a result,
        /// and false when there was no result or an error. When Parameters marks this function as
        /// possibly hanging, it returns true at once and counts is left untouched.
        /// </summary>
        public static bool GetCountsForVirtualStorageDevice (ManagementScope scope, string table, string name, ref VirtualStorageDeviceCounters counts)
        {
            try
            {
                if (Parameters.FuncHangingOrNotDic [(int) FunctionHanging.GetCountsForVirtualStorageDevice] == true)
                {
                    // Don't run this function because it may hang
                    return true;
                }

                // Backslashes are doubled before quotes are escaped; in the other order, the
                // backslash added for each quote would itself be doubled. Example: a\b'c becomes
                // a\\b\'c inside the WQL string literal, and a null name becomes an empty literal.
                string escaped_name = (name ?? "").Replace ("\\", "\\\\").Replace ("'", "\\'");

                // WmiRunner gets the scope, the query text and a queryType tag; a null result from
                // Run is treated like an empty one.
                WmiRunner query_runner = new WmiRunner ();
                query_runner.scope = scope;
                query_runner.query = string.Format ("SELECT ReadCount,WriteCount,FlushCount FROM {0} WHERE Name='{1}'", table, escaped_name);
                query_runner.queryType = QueryType.hypervStorageReadWriteCount;
                using (ManagementObjectCollection resultCollection = query_runner.Run (30000, false))
                {
                    if (resultCollection == null || resultCollection.Count == 0)
                    {
                        return false;
                    }
                    foreach (ManagementObject result in resultCollection)
                    {
                        using (result)
                        {
                            object instanceObj;
                            // float.TryParse sets the field to 0 when the text cannot be parsed,
                            // so a bad value is logged and also overwrites the field with 0. The
                            // same holds for the two counts below.
                            if ((instanceObj = TryToGetValueObject (result, "ReadCount")) != null)
                            {
                                string instanceObject_str = instanceObj.ToString ();
                                if (instanceObject_str == null)
                                {
                                    Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), "ReadCount is null", "", true);
                                }
                                else if (!float.TryParse (instanceObject_str, out counts.read_count))
                                {
                                    Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), "ReadCount cannot be parsed as float", "", true);
                                }
                            }
                            if ((instanceObj = TryToGetValueObject (result, "WriteCount")) != null)
                            {
                                string instanceObject_str = instanceObj.ToString ();
                                if (instanceObject_str == null)
                                {
                                    Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), "WriteCount is null", "", true);
                                }
                                else if (!float.TryParse (instanceObject_str, out counts.write_count))
                                {
                                    Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), "WriteCount cannot be parsed as float", "", true);
                                }
                            }
                            if ((instanceObj = TryToGetValueObject (result, "FlushCount")) != null)
                            {
                                string instanceObject_str = instanceObj.ToString ();
                                if (instanceObject_str == null)
                                {
                                    Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), "FlushCount is null", "", true);
                                }
                                else if (!float.TryParse (instanceObject_str, out counts.flush_count))
                                {
                                    Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), "FlushCount cannot be parsed as float", "", true);
                                }
                            }
                            // Only the first matching instance is read.
                            break;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return false;
        }

        /// <summary>
        /// Lists the services of the local machine (a default ManagementScope) as a JArray of
        /// objects with Name, DisplayName, ProcessId, PathName, ProcessPath, ProcessName and State.
        /// Missing strings become "" and a missing ProcessId becomes 0. At most 10000 services are
        /// returned. When Parameters marks the call as possibly hanging, an empty array comes back
        /// without any query.
        /// </summary>
        public static JArray GetServicesData (CpuTimeReduction CTR)
        {
            try
            {
                JArray toReturn = new JArray ();

                if (Parameters.FuncHangingOrNotDic [(int) FunctionHanging.GetServicesData] == true)
                {
                    // Don't run this function because it may hang
                    return toReturn;
                }

                WmiRunner query_runner = new WmiRunner ();
                query_runner.scope = new ManagementScope ();
                query_runner.query = "SELECT Name,DisplayName,ProcessId,PathName,State FROM Win32_Service";
                query_runner.queryType = QueryType.Win32_Service;
                using (ManagementObjectCollection resultCollection = query_runner.Run (30000, false))
                {
                    if (resultCollection == null)
                    {
                        return toReturn;
                    }
                    int val = 0;
                    foreach (ManagementObject mObj in resultCollection)
                    {
                        using (mObj)
                        {
                            CTR.ReduceCpuTime ();
                            // The check runs before a row is added, so rows 0 to 9999 are kept and
                            // the 10001st service stops the loop; the log line reports the full
                            // collection Count.
                            if (val >= 10000)
                            {
                                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), "Too many services. # of services = " + resultCollection.Count.ToString () + " > " + 10000.ToString () + ".", "", true);
                                break;
                            }

                            JObject jobj = new JObject ();
                            string name_str = "";
                            object instanceObj;
                            if ((instanceObj = TryToGetValueObject (mObj, "Name")) != null)
                            {
                                name_str = (string) instanceObj;
                            }
                            jobj ["Name"] = name_str;

                            string displayName_str = "";
                            if ((instanceObj = TryToGetValueObject (mObj, "DisplayName")) != null)
                            {
                                displayName_str = (string) instanceObj;
                            }
                            jobj ["DisplayName"] = displayName_str;

                            uint processId = 0;
                            if ((instanceObj = TryToGetValueObject (mObj, "ProcessId")) != null)
                            {
                                processId = (uint) instanceObj;
                            }
                            jobj ["ProcessId"] = processId;

                            CTR.ReduceCpuTime ();
                            string pathName_str = "";
                            if ((instanceObj = TryToGetValueObject (mObj, "PathName")) != null)
                            {
                                pathName_str = (string) instanceObj;
                            }
                            jobj ["PathName"] = pathName_str;

                            //
                            // Examples of PathName:
                            //
                            // "C:\Windows\system32\vds.exe"
                            // C:\Windows\system32\svchost.exe -k netsvcs
                            //
                            string processPath_str = GetPathFromServicePathName (pathName_str, CTR);
                            // ProcessPath is derived from PathName by GetPathFromServicePathName
                            // and ProcessName is its file part, e.g.
                            // 'C:\Windows\system32\svchost.exe -k netsvcs' gives 'svchost.exe'; an
                            // empty ProcessPath gives an empty ProcessName.
                            jobj ["ProcessPath"] = processPath_str;
                            jobj ["ProcessName"] = Path.GetFileName (processPath_str);

                            string serviceStatus_str = "";
                            if ((instanceObj = TryToGetValueObject (mObj, "State")) != null)
                            {
                                serviceStatus_str = (string) instanceObj;
                            }
                            jobj ["State"] = serviceStatus_str;

                            toReturn.Insert (val, jobj);
                            val++;
                        }
                    }
                }
                return toReturn;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return new JArray ();
        }

        /// <summary>
        /// Extracts the executable path from a service command line. A quoted line returns the text
        /// between the opening quote and the next quote. Otherwise the text up to and including the
        /// first '.exe' is returned, matched case-sensitively first and then ignoring case. Null,
        /// empty, an unclosed quote or no '.exe' gives "".
        /// </summary>
        public static string GetPathFromServicePathName (string pathName, CpuTimeReduction CTR)
        {
            try
            {
                if (string.IsNullOrEmpty (pathName))
                {
                    return "";
                }

                // A string of only whitespace trims to empty; indexing it below throws, and the
                // catch returns "".
                pathName = pathName.Trim ();

                //
                // The service path name may contain many parameters, like this:
                //
                // C:\Windows\system32\svchost.exe -k netsvcs
                //
                if (pathName [0] == '"' && 3 <= pathName.Length)
                {
                    // The search starts at index 1 and ignores a quote at index 1, so an empty
                    // pair of quotes at the start does not end the path. Example: '"C:\Program
                    // Files\x.exe" -k' returns 'C:\Program Files\x.exe'.
                    for (int i = 1; i < pathName.Length; ++i)
                    {
                        CTR.ReduceCpuTime ();

                        if (pathName [i] == '"' && i != 1)
                        {
                            //
                            // Excluding the starting "
                            //
                            return pathName.Substring (1, i - 1);
                        }
                    }
                }
                else
                {
                    int pos = pathName.IndexOf (".exe");
                    if (0 <= pos)
                    {
                        //
                        // Including ".exe"
                        //
                        return pathName.Substring (0, pos + 4);
                    }
                    else
                    {
                        CTR.ReduceCpuTime ();
                        // ToLower keeps the string length, so the position found in the lowercased
                        // copy is valid in the original, and the returned path keeps its original
                        // casing, e.g. 'C:\APP\RUN.EXE /s' gives 'C:\APP\RUN.EXE'.
                        pos = pathName.ToLower ().IndexOf (".exe");
                        if (0 <= pos)
                        {
                            //
                            // Including ".exe"
                            //
                            return pathName.Substring (0, pos + 4);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return "";
        }

        //
        // Wimgtmt query for Win32_NetworkAdapterConfiguration (0 errors/0 warnings) , XML Win32_NetworkAdapterConfiguration.xml
        //
        public static Dictionary <int, Dictionary <string, string>> GetNicInfo (ManagementScope scope, CpuTimeReduction CTR, string host = "")
        {
            // Returns one row per Win32_NetworkAdapterConfiguration that has a MACAddress, keyed
            // from 1 rather than 0. Each row holds name and description (both from Description),
            // mac without colons, ipv4, ipv6, ipv4_mask, dhcp_ipv4, gateway_ipv4, dns_ipv4,
            // dns_ipv6 and interface_index. Adapters without a MAC are skipped and use up no
            // index. The Description, DHCPServer and InterfaceIndex keys are absent when those
            // properties are missing, while the address keys are always present and may be "".
            try
            {
                Dictionary <int, Dictionary <string, string>> toReturn = new Dictionary <int, Dictionary <string, string>> ();
                int nicIdx = 1;

                ObjectQuery query1 = new ObjectQuery ("SELECT * FROM Win32_NetworkAdapterConfiguration");
                using (ManagementObjectCollection queryCollection1 = new ManagementObjectSearcher (scope, query1).Get ())
                {
                    CTR.ReduceCpuTime ();
                    foreach (ManagementObject mObj in queryCollection1)
                    {
                        using (mObj)
                        {
                            CTR.ReduceCpuTime ();

                            Dictionary <string, string> dic1 = new Dictionary <string, string> ();
                            object nicObj;
                            if ((nicObj = TryToGetValueObject (mObj, "Description")) != null)
                            {
                                dic1 ["name"] = nicObj.ToString ();
                                dic1 ["description"] = nicObj.ToString ();
                            }

                            if ((nicObj = TryToGetValueObject (mObj, "MACAddress")) == null)
                            {
                                continue;
                            }
                            dic1 ["mac"] = nicObj.ToString ().Replace (":", "");

                            string ipv4_str = "";
                            string ipv6_str = "";
                            if ((nicObj = TryToGetValueObject (mObj, "IPAddress")) != null)
                            {
                                foreach (string ip in nicObj as string [])
                                {
                                    CTR.ReduceCpuTime ();
                                    // When an adapter has several addresses, the last IPv6 (any
                                    // text containing ':') and the last non-multicast IPv4 are
                                    // kept; earlier ones are overwritten, so two IPv4 entries keep
                                    // only the second.
                                    if (ip.Contains (":"))
                                    {
                                        ipv6_str = ip;
                                    }
                                    else if (!Util.IsMulticastIp (ip))
                                    {
                                        ipv4_str = ip;
                                    }
                                }
                            }
                            dic1 ["ipv4"] = ipv4_str;
                            dic1 ["ipv6"] = ipv6_str;

                            ipv4_str = "";
                            ipv6_str = "";
                            if ((nicObj = TryToGetValueObject (mObj, "IPSubnet")) != null)
                            {
                                foreach (string subnet in nicObj as string [])
                                {
                                    CTR.ReduceCpuTime ();
                                    // IPSubnet mixes IPv4 masks with IPv6 prefix lengths. Entries
                                    // without '.' go to the IPv6 variable, which is never stored,
                                    // so only the last non-multicast dotted mask becomes
                                    // ipv4_mask.
                                    if (!subnet.Contains ("."))
                                    {
                                        ipv6_str = subnet;
                                    }
                                    else if (!Util.IsMulticastIp (subnet))
                                    {
                                        ipv4_str = subnet;
                                    }
                                }
                            }
                            dic1 ["ipv4_mask"] = ipv4_str;

                            if ((nicObj = TryToGetValueObject (mObj, "DHCPServer")) != null)
                            {
                                dic1 ["dhcp_ipv4"] = nicObj.ToString ();
                            }

                            CTR.ReduceCpuTime ();

                            ipv4_str = "";
                            ipv6_str = "";
                            if ((nicObj = TryToGetValueObject (mObj, "DefaultIPGateway")) != null)
                            {
                                foreach (string gateway in nicObj as string [])
                                {
                                    CTR.ReduceCpuTime ();
                                    // Gateways follow the same last-one-wins rule as addresses;
                                    // only the IPv4 gateway is stored.
                                    if (gateway.Contains (":"))
                                    {
                                        ipv6_str = gateway;
                                    }
                                    else if (!Util.IsMulticastIp (gateway))
                                    {
                                        ipv4_str = gateway;
                                    }
                                }
                            }
                            dic1 ["gateway_ipv4"] = ipv4_str;

                            ipv4_str = "";
                            ipv6_str = "";
                            if ((nicObj = TryToGetValueObject (mObj, "DNSServerSearchOrder")) != null)
                            {
                                foreach (string dns in nicObj as string [])
                                {
                                    CTR.ReduceCpuTime ();
                                    if (dns.Contains (":"))
                                    {
                                        // DNS servers, unlike the other lists, are all kept in
                                        // their original order, joined by commas per family, e.g.
                                        // two IPv4 servers give 'first,second'.
                                        ipv6_str = ipv6_str == "" ? dns : ipv6_str + "," + dns;
                                    }
                                    else if (!Util.IsMulticastIp (dns))
                                    {
                                        ipv4_str = ipv4_str == "" ? dns : ipv4_str + "," + dns;
                                    }
                                }
                            }
                            dic1.Add ("dns_ipv4", ipv4_str);
                            dic1.Add ("dns_ipv6", ipv6_str);

                            if ((nicObj = TryToGetValueObject (mObj, "InterfaceIndex")) != null)
                            {
                                dic1 ["interface_index"] = nicObj.ToString ();
                            }

                            toReturn [nicIdx] = dic1;
                            nicIdx++;
                        }
                    }
                }

                return toReturn;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), host, true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return new Dictionary <int, Dictionary <string, string>> ();
        }

        /// <summary>
        /// Maps each IPv4 address of every adapter to its MAC (colons removed, or "" when missing)
        /// and its subnet mask. Addresses containing ':' and multicast addresses are left out, and
        /// adapters without IPAddress are skipped. If two adapters report the same address, the
        /// later one overwrites the earlier entry.
        /// </summary>
        public static Dictionary <string, IpDicElement> GetIpDic (ManagementScope scope, CpuTimeReduction CTR, string host = "")
        {
            try
            {
                Dictionary <string, IpDicElement> toReturn = new Dictionary <string, IpDicElement> ();

                ObjectQuery query1 = new ObjectQuery ("SELECT * FROM Win32_NetworkAdapterConfiguration");
                foreach (ManagementObject mObj in new ManagementObjectSearcher (scope, query1).Get ())
                {
                    using (mObj)
                    {
                        CTR.ReduceCpuTime ();

                        string macStr = "";
                        object instanceObj;
                        if ((instanceObj = TryToGetValueObject (mObj, "MACAddress")) != null)
                        {
                            macStr = instanceObj.ToString ();
                            macStr = macStr.Replace (":", "");
                        }

                        object ipObj;
                        if ((ipObj = TryToGetValueObject (mObj, "IPAddress")) == null)
                        {
                            continue;
                        }

                        object subnetObj = TryToGetValueObject (mObj, "IPSubnet");

                        string [] ips = ipObj as string [];
                        string [] subnets = null;
                        if (subnetObj != null)
                        {
                            subnets = subnetObj as string [];
                        }

                        for (int i = 0; i < ips.Length; i++)
                        {
                            CTR.ReduceCpuTime ();

                            if (!ips [i].Contains (":") && !Util.IsMulticastIp (ips [i]))
                            {
                                string mask = "";
                                // IPAddress and IPSubnet are paired by position, so address i
                                // takes mask i. A shorter or missing subnet array, or an empty
                                // entry, leaves the mask as "".
                                if (subnets != null && subnets.Length > i && subnets [i] != "")
                                {
                                    mask = subnets [i];
                                }
                                IpDicElement t1 = new IpDicElement ();
                                t1.mac = macStr;
                                t1.mask = mask;

                                toReturn [ips [i]] = t1;
                            }
                        }
                    }
                }

                return toReturn;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), host, true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return new Dictionary <string, IpDicElement> ();
        }

        /// <summary>
        /// Reads MSCluster_Resource from the root\MSCluster namespace on the same server. Each
        /// resource is packed as 'name~ownerNode' followed by '~key=value' for every private
        /// property, with records joined by '|'. Example: resource R owned by N1 with private
        /// properties A=1 and B unset gives 'R~N1~A=1~B='. Resources without a Name are skipped,
        /// and a missing OwnerNode leaves an empty field.
        /// </summary>
        public static string GetClusterResource (ManagementScope scope, CpuTimeReduction CTR)
        {
            try
            {
                ManagementScope manScope1 = new ManagementScope (string.Format (@"\\{0}\root\MSCluster", scope.Path.Server), scope.Options);

                string toReturn = "";
                bool first = true;
                ObjectQuery query1 = new ObjectQuery ("SELECT * FROM MSCluster_Resource");
                using (ManagementObjectCollection queryCollection1 = new ManagementObjectSearcher (manScope1, query1).Get ())
                {
                    CTR.ReduceCpuTime ();

                    foreach (ManagementObject mObj in queryCollection1)
                    {
                        using (mObj)
                        {
                            CTR.ReduceCpuTime ();

                            object nameObj;
                            if ((nameObj = TryToGetValueObject (mObj, "Name")) == null)
                            {
                                continue;
                            }
                            string name_str = nameObj.ToString ().Trim ();

                            string ownerNode_str = "";
                            if ((nameObj = TryToGetValueObject (mObj, "OwnerNode")) != null)
                            {
                                ownerNode_str = nameObj.ToString ().Trim ();
                            }

                            if (first)
                            {
                                first = false;
                            }
                            else
                            {
                                toReturn += "|";
                            }

                            toReturn += name_str + "~" + ownerNode_str;

                            // PrivateProperties
                            if ((nameObj = TryToGetValueObject (mObj, "PrivateProperties")) != null)
                            {
                                // PrivateProperties is an embedded object whose own properties
                                // vary by resource, so they are copied by name in the order they
                                // come back. A null value gives an empty right-hand side through
                                // ?.ToString().
                                ManagementBaseObject privateProperties = (ManagementBaseObject) nameObj;
                                if (privateProperties != null && privateProperties.Properties != null)
                                {
                                    foreach (PropertyData item in privateProperties.Properties)
                                    {
                                        CTR.ReduceCpuTime ();
                                        toReturn += "~" + item.Name + "=" + item.Value?.ToString ();
                                    }
                                }
                            }
                        }
                    }
                }

                return toReturn;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return "";
        }

        /// <summary>
        /// Maps cluster groups named like 'SQL Server (...)' to their owner node. The key is the
        /// lowercase text between the fixed 12-character prefix and the last character. Example:
        /// 'SQL Server (INST1)' is 18 characters long, Substring(12, 5) gives 'INST1', and it is
        /// stored as 'inst1'. Names shorter than 13 characters and groups without OwnerNode are
        /// skipped.
        /// </summary>
        public static Dictionary <string, string> GetSqlServerOwnerNode (ManagementScope scope, CpuTimeReduction CTR)
        {
            try
            {
                ManagementScope manScope1 = new ManagementScope (string.Format (@"\\{0}\root\MSCluster", scope.Path.Server), scope.Options);
                Dictionary <string, string> toReturn = new Dictionary <string, string> ();

                // The LIKE filter runs on the WMI side, so only groups whose Name begins with 'SQL
                // Server' come back.
                ObjectQuery query1 = new ObjectQuery ("SELECT Name, OwnerNode FROM MSCluster_ResourceGroup WHERE Name LIKE 'SQL Server%'");
                using (ManagementObjectCollection queryCollection1 = new ManagementObjectSearcher (manScope1, query1).Get ())
                {
                    CTR.ReduceCpuTime ();

                    foreach (ManagementObject mObj in queryCollection1)
                    {
                        using (mObj)
                        {
                            CTR.ReduceCpuTime ();

                            object nameObj;
                            if ((nameObj = TryToGetValueObject (mObj, "Name")) == null)
                            {
                                continue;
                            }
                            string name_str = nameObj.ToString ().Trim ();

                            if ((nameObj = TryToGetValueObject (mObj, "OwnerNode")) == null)
                            {
                                continue;
                            }
                            string ownerNode_str = nameObj.ToString ().Trim ();

                            if (name_str.Length < 13)
                            {
                                continue;
                            }
                            toReturn [name_str.Substring (12, name_str.Length - 13).ToLower ()] = ownerNode_str;
                        }
                    }
                }

                return toReturn;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return new Dictionary <string, string> ();
        }

        /// <summary>
        /// Packs each iSCSI session from MSiSCSIInitiator_SessionClass in root\WMI as 'TargetName'
        /// followed by one '~dev~part~drive' triple per device, with sessions joined by '|'. drive
        /// comes from partitionToLogicalDiskDic through the key 'disk #dev, partition #part', the
        /// same lowercase form GetPartitionToLogicalDisk produces. Example: target T with device 1
        /// partition 1 holding E: and device 2 partition 1 unmounted gives 'T~1~1~E:~2~1~'.
        /// </summary>
        public static string GetiScsiInitiatorInfo (ManagementScope scope, Dictionary <string, string> partitionToLogicalDiskDic, CpuTimeReduction CTR)
        {
            try
            {
                ManagementScope manScope1 = new ManagementScope (string.Format (@"\\{0}\root\WMI", scope.Path.Server), scope.Options);

                string toReturn = "";
                bool first = true;
                ObjectQuery query1 = new ObjectQuery ("SELECT * FROM MSiSCSIInitiator_SessionClass");
                using (ManagementObjectCollection queryCollection1 = new ManagementObjectSearcher (manScope1, query1).Get ())
                {
                    CTR.ReduceCpuTime ();

                    foreach (ManagementObject mObj in queryCollection1)
                    {
                        using (mObj)
                        {
                            CTR.ReduceCpuTime ();

                            object nameObj;
                            if ((nameObj = TryToGetValueObject (mObj, "TargetName")) == null)
                            {
                                continue;
                            }
                            string targetName_str = nameObj.ToString ().Trim ();

                            // Wimgtmt query for MSiSCSIInitiator_SessionClass (0 errors/0 warnings) , XML MSiSCSIInitiator_SessionClass.xml
                            string deviceNumberPartitionNumberPairs_str = "";
                            if ((nameObj = TryToGetValueObject (mObj, "Devices")) != null)
                            {
                                bool firstDevice = true;
                                // Devices is an array of embedded objects, so each entry is read
                                // through the ManagementBaseObject overload of
                                // TryToGetValueObject. nameObj is reused for each device's fields
                                // after the array has been taken from it.
                                foreach (ManagementBaseObject device in (ManagementBaseObject []) nameObj)
                                {
                                    string deviceNumber_str = "";
                                    string partitionNumber_str = "";
                                    string logical_disk_str = "";

                                    CTR.ReduceCpuTime ();

                                    // Refer to:
                                    // http://msdn.microsoft.com/en-us/library/windows/desktop/dn281985(v=vs.85).aspx
                                    if ((nameObj = TryToGetValueObject (device, "DeviceNumber")) != null)
                                    {
                                        deviceNumber_str = nameObj.ToString ();
                                    }

                                    if ((nameObj = TryToGetValueObject (device, "PartitionNumber")) != null)
                                    {
                                        partitionNumber_str = nameObj.ToString ();
                                    }

                                    string key_name = String.Format ("disk #{0}, partition #{1}", deviceNumber_str, partitionNumber_str);
                                    // A missing device or partition number leaves its part of the
                                    // key blank, e.g. 'disk #, partition #0'; a key not in the map
                                    // leaves the drive field empty.
                                    if (!partitionToLogicalDiskDic.TryGetValue (key_name, out logical_disk_str))
                                    {
                                        logical_disk_str = "";
                                    }

                                    if (firstDevice)
                                    {
                                        firstDevice = false;
                                    }
                                    else
                                    {
                                        deviceNumberPartitionNumberPairs_str += "~";
                                    }
                                    deviceNumberPartitionNumberPairs_str += deviceNumber_str + "~" + partitionNumber_str + "~" + logical_disk_str;

                                }
                            }

                            if (first)
                            {
                                first = false;
                            }
                            else
                            {
                                toReturn += "|";
                            }

                            // A session with no Devices still ends in '~', e.g. 'T~'.
                            toReturn += targetName_str + "~" + deviceNumberPartitionNumberPairs_str;
                        }
                    }
                }

                return toReturn;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return "";
        }

        /// <summary>
        /// Returns 'SerialNumber~Version' from the first Win32_BIOS instance, each part trimmed and
        /// empty when missing. With no instance at all the result is "" with no separator.
        /// </summary>
        public static string GetBiosInfo (ManagementScope scope, CpuTimeReduction CTR)
        {
            try
            {
                string toReturn = "";

                // Wimgtmt query for Win32_BIOS (0 errors/0 warnings) , XML Win32_BIOS.xml
                ObjectQuery query1 = new ObjectQuery ("SELECT * FROM Win32_BIOS");
                using (ManagementObjectCollection queryCollection1 = new ManagementObjectSearcher (scope, query1).Get ())
                {
                    CTR.ReduceCpuTime ();
                    foreach (ManagementObject mObj in queryCollection1)
                    {
                        using (mObj)
                        {
                            CTR.ReduceCpuTime ();

                            object nameObj;
                            if ((nameObj = TryToGetValueObject (mObj, "SerialNumber")) != null)
                            {
                                toReturn += nameObj.ToString ().Trim ();
                            }
                            toReturn += "~";

                            if ((nameObj = TryToGetValueObject (mObj, "Version")) != null)
                            {
                                toReturn += nameObj.ToString ().Trim ();
                            }
                            break;
                        }
                    }
                }

                return toReturn;
            }
            catch (Exception ex)
            {
                Logger.WriteLine (System.Reflection.MethodBase.GetCurrentMethod (), Util.GetExceptionMsg (ex), "", true);
                if (ex.GetType () == typeof (ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException ();
                }
            }
            return "";
        }
    }
}
