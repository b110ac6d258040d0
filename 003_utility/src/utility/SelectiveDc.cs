using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Utility
{
    /// <summary>
    /// Which tags the agent collects: Info\SelectiveDataCollection.json, {"TAG_NAME": true|false, ...}, written
    /// by the watchdog (SetDc) and read by the agent (Load). A tag the file lacks takes its default value.
    /// </summary>
    public static class SelectiveDc
    {
        private static readonly object dcLock = new object();
        private static Dictionary<TagName, bool> enabledDic = new Dictionary<TagName, bool>();
        /// <summary>Tags whose value changed at a Load and that GetStatus has not reported yet.</summary>
        private static HashSet<TagName> changedTags = new HashSet<TagName>();

        /// <summary>Reads the file; initial: the first load, which also writes the defaults when there is no file.</summary>
        public static void Load(bool initial, CpuTimeReduction CTR)
        {
            try
            {
                string file = LocalStorage.GetSelectiveDataCollectionFile();
                JObject json = Read(file);
                if (json == null)
                {
                    json = JsonTemplate.GetDefaultSelectiveDcJson(CTR);
                    if (initial) MultipleFileAccess.WriteAllText(file, json.ToString());
                }
                JObject defaults = JsonTemplate.GetDefaultSelectiveDcJson(CTR);
                lock (dcLock)
                {
                    foreach (TagName tag in Enum.GetValues(typeof(TagName)))
                    {
                        CTR.ReduceCpuTime();
                        JToken value = json[tag.ToString()] ?? defaults[tag.ToString()];
                        bool enabled = value != null && value.Type == JTokenType.Boolean && (bool)value;
                        bool previous;
                        if (!initial && enabledDic.TryGetValue(tag, out previous) && previous != enabled)
                        {
                            changedTags.Add(tag);
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Selective DC changed. " + tag + " = " + enabled + ".", "", true);
                        }
                        enabledDic[tag] = enabled;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
        }

        /// <summary>Returns whether the tag is collected; changed: its value changed since the last GetStatus of it.</summary>
        public static bool GetStatus(TagName tagName, out bool changed, out bool enabled)
        {
            lock (dcLock)
            {
                changed = changedTags.Remove(tagName);
                enabledDic.TryGetValue(tagName, out enabled);
                return enabled;
            }
        }

        /// <summary>Sets the tags to enable in the file; the other tags keep their values.</summary>
        public static void SetDc(List<TagName> tagNames, bool enable, CpuTimeReduction CTR)
        {
            try
            {
                lock (dcLock)
                {
                    string file = LocalStorage.GetSelectiveDataCollectionFile();
                    JObject json = Read(file) ?? JsonTemplate.GetDefaultSelectiveDcJson(CTR);
                    foreach (TagName tag in tagNames)
                    {
                        CTR.ReduceCpuTime();
                        json[tag.ToString()] = enable;
                    }
                    MultipleFileAccess.WriteAllText(file, json.ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
        }

        /// <summary>The file's JSON, or null when it is missing, empty or not JSON.</summary>
        private static JObject Read(string file)
        {
            try
            {
                string text = FileHelper.FileExists(file) ? MultipleFileAccess.ReadAllText(file) : "";
                return text.Trim() == "" ? null : JObject.Parse(text);
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "File = " + file + ". " + Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
            return null;
        }
    }
}
