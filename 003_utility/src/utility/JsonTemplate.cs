/*
 * Reads and writes a one-key JSON file holding an account id, and builds JObjects that map TagName
 * names to true or false flags choosing which data kinds to collect. GetAccountId returns "" for
 * an empty file. For a missing, unparsable or keyless file it returns "" or Parameters.AccountId,
 * depending on its flag. Both selection builders start from a map of every TagName name. They then
 * switch flags on or off based on ProductType, the tag lists in Parameters and the trace settings.
 * GetSelectiveDcJsonByCmd hands the default and insights commands to GetDefaultSelectiveDcJson.
 */
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Utility
{
    public class JsonTemplate
    {
        /// <summary>
        /// Overwrites file with a single accountId key, written as the indented text of
        /// JObject.ToString. This method has no catch of its own.
        /// </summary>
        public static void MakeAccountIdJson(string file, string accountId)
        {
            JObject json = new JObject();
            json["accountId"] = accountId;
            MultipleFileAccess.WriteAllText(file, json.ToString());
        }

        public static string GetAccountId(string file, bool isReturnWithExistingOne = false)
        {
            try
            {
                if (FileHelper.FileExists(file))
                {
                    string fileContentsInJsonFormat = MultipleFileAccess.ReadAllText(file);
                    // An empty file yields "" even when isReturnWithExistingOne is set, unlike
                    // every other failure path in this method.
                    if (fileContentsInJsonFormat == "") return "";

                    JObject json = null;
                    // The inner try logs a parse failure with the file name, separately from I/O
                    // errors that reach the outer catch. Both paths honour
                    // isReturnWithExistingOne.
                    try
                    {
                        json = JObject.Parse(fileContentsInJsonFormat);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), 
                            "Incorrect json format. File = " + Path.GetFileName(file) +
                            ". " + Util.GetExceptionMsg(ex));
                        if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();

                        if (isReturnWithExistingOne) return Parameters.AccountId;
                        return "";
                    }

                    // The cast yields null when the key is absent or its value is JSON null, and
                    // both are handled as missing. A numeric value is converted to its text. An
                    // object or array value makes the cast throw, which lands in the outer catch.
                    string accountId = (string)json["accountId"];
                    if (accountId == null)
                    {
                        Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(),
                            "Json does not include accountId key. File = " + Path.GetFileName(file) + ".");

                        if (isReturnWithExistingOne) return Parameters.AccountId;
                        return "";
                    }

                    return accountId;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }

            // Reached for a missing file or after the outer catch.
            if (isReturnWithExistingOne) return Parameters.AccountId;
            return "";
        }

        /// <summary>
        /// For BACKUP, every tag starts true and eight named tags are then turned off. For other
        /// products, every tag starts false, then MEMORY_DATA and the application and basic tag
        /// lists from Parameters are turned on. A tag listed in Parameters that is not a TagName
        /// member would be added as an extra key.
        /// </summary>
        public static JObject GetDefaultSelectiveDcJson(CpuTimeReduction CTR)
        {
            try
            {
                JObject jsonTemplate = new JObject();

                foreach (TagName val in Enum.GetValues(typeof(TagName)))
                {
                    CTR.ReduceCpuTime();
                    if (Parameters.ProdType == ProductType.BACKUP)
                    {
                        jsonTemplate[val.ToString()] = true;
                    }
                    else
                    {
                        jsonTemplate[val.ToString()] = false;
                    }
                }
                if (Parameters.ProdType == ProductType.BACKUP)
                {
                    jsonTemplate[TagName.SCAN_CONNECTION_DATA.ToString()] = false;
                    jsonTemplate[TagName.SOCKET_BYTE_COUNT_DATA.ToString()] = false;
                    jsonTemplate[TagName.SOCKET_BYTE_COUNT_STATUS_DATA.ToString()] = false;
                    jsonTemplate[TagName.PROCESS_TRACE_DATA.ToString()] = false;
                    jsonTemplate[TagName.IIS_LOG_DATA.ToString()] = false;
                    jsonTemplate[TagName.ARP_TABLE_DATA.ToString()] = false;
                    jsonTemplate[TagName.DISKDRIVE_DATA.ToString()] = false;
                    jsonTemplate[TagName.SYSTEM_DATA.ToString()] = false;
                }
                else
                {
                    jsonTemplate[TagName.MEMORY_DATA.ToString()] = true;
                    foreach (TagName val in Parameters.ApplicationDataTagNameV)
                    {
                        jsonTemplate[val.ToString()] = true;
                    }
                    foreach (TagName val in Parameters.BasicDataTagNameV)
                    {
                        jsonTemplate[val.ToString()] = true;
                    }
                }

                // These overrides run last and apply to every product. With AlwaysTraceAll set to
                // "1", the two socket tags and PROCESS_TRACE_DATA return to true even for BACKUP,
                // which had just switched them off. Only the exact string "1" turns an override
                // on.
                if (Parameters.AlwaysTraceAll == "1")
                {
                    jsonTemplate[TagName.SOCKET_BYTE_COUNT_DATA.ToString()] = true;
                    jsonTemplate[TagName.SOCKET_BYTE_COUNT_STATUS_DATA.ToString()] = true;
                    jsonTemplate[TagName.PROCESS_TRACE_DATA.ToString()] = true;
                }

                // A narrower override: with AlwaysTraceAll "0" and AlwaysTraceSocket "1", only the
                // two socket tags become true.
                if (Parameters.AlwaysTraceSocket == "1")
                {
                    jsonTemplate[TagName.SOCKET_BYTE_COUNT_DATA.ToString()] = true;
                    jsonTemplate[TagName.SOCKET_BYTE_COUNT_STATUS_DATA.ToString()] = true;
                }

                return jsonTemplate;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }

            return new JObject();
        }

        /// <summary>
        /// Starts with every tag false, then turns on a fixed set for each group of commands.
        /// COLLECT_NO_DATA returns that all-false map. Any command not listed is logged and yields
        /// an empty JObject with no tag keys at all, which differs from the all-false map.
        /// </summary>
        public static JObject GetSelectiveDcJsonByCmd(AllCommand allCommand, CpuTimeReduction CTR)
        {
            try
            {
                JObject jsonTemplate = new JObject();
                foreach (TagName val in Enum.GetValues(typeof(TagName)))
                {
                    CTR.ReduceCpuTime();
                    jsonTemplate[val.ToString()] = false;
                }

                if (allCommand == AllCommand.COLLECT_MEMORY_DATA_ONLY
                    || allCommand == AllCommand.COLLECT_SYSTEM_INFO_GENERAL || allCommand == AllCommand.COLLECT_SYSTEM_INFO_CONSECUTIVELY)
                {
                    // Memory group: MEMORY_DATA plus the basic tags, with the application tags
                    // left false.
                    jsonTemplate[TagName.MEMORY_DATA.ToString()] = true;
                    foreach (TagName val in Parameters.BasicDataTagNameV)
                    {
                        jsonTemplate[val.ToString()] = true;
                    }

                    return jsonTemplate;
                }
                else if (allCommand == AllCommand.COLLECT_APP_DATA_ONLY
                    || allCommand == AllCommand.COLLECT_APPLICATION_INFO_GENERAL || allCommand == AllCommand.COLLECT_APPLICATION_INFO_CONSECUTIVELY)
                {
                    // Application group: the application and basic tags, with MEMORY_DATA left
                    // false.
                    foreach (TagName val in Parameters.ApplicationDataTagNameV)
                    {
                        jsonTemplate[val.ToString()] = true;
                    }
                    foreach (TagName val in Parameters.BasicDataTagNameV)
                    {
                        jsonTemplate[val.ToString()] = true;
                    }

                    return jsonTemplate;
                }
                else if (allCommand == AllCommand.COLLECT_MEMORY_AND_APP_DATA_ONLY)
                {
                    // Union of the memory group and the application group.
                    jsonTemplate[TagName.MEMORY_DATA.ToString()] = true;

                    foreach (TagName val in Parameters.ApplicationDataTagNameV)
                    {
                        jsonTemplate[val.ToString()] = true;
                    }
                    foreach (TagName val in Parameters.BasicDataTagNameV)
                    {
                        jsonTemplate[val.ToString()] = true;
                    }

                    return jsonTemplate;
                }
                else if (allCommand == AllCommand.COLLECT_NO_DATA)
                {
                    return jsonTemplate;
                }

                CTR.ReduceCpuTime();
                // These two commands discard the all-false map and use the product-dependent
                // defaults, including the trace overrides.
                if (allCommand == AllCommand.COLLECT_DEFAULT_DATA || allCommand == AllCommand.COLLECT_INSIGHTS_GENERAL)
                {
                    return GetDefaultSelectiveDcJson(CTR);
                }
                else
                {
                    Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), "Command is not supported. Command = " + allCommand.ToString() + ".");
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }

            // Reached after an unsupported command or a caught exception.
            return new JObject();
        }
    }
}
