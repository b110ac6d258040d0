using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using Utility;

namespace SyveVel
{
    // Keep the collection state of each tag in Info\ThirdPartyStatus.json under "collectionStatus", which the watchdog
    // sends in Status.xml, every AgentDataCollectionStatusInterval: "enabled" or "disabled" as selected, and whether
    // its SCRATCH file has rows that are not compiled yet, e.g. {"collectionStatus": {"PROCESSOR_DATA": "enabled, has rows", ...}}.
    class DataCollectionStatus : ThreadBase
    {
        private CpuTimeReduction CTR = Parameters.CTR;

        public DataCollectionStatus()
            : base(MethodBase.GetCurrentMethod().DeclaringType.Name)
        {
            // Do nothing.
        }

        protected override void Run()
        {
            DateTime UtcNow = new DateTime();
            DateTime lastExeTime = new DateTime();
            DateTime lastTime4CheckMonitorThread = new DateTime();
            try
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is started.", "", true);
                Thread.Sleep(Parameters.InitialDelay);

                UtcNow = DateTime.UtcNow;
                lastExeTime = UtcNow - Parameters.AgentDataCollectionStatusInterval;
                lastTime4CheckMonitorThread = UtcNow;
            }
            catch (Exception x)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(x), "", true);
            }

            while (!stopFlag)
            {
                try
                {
                    UtcNow = DateTime.UtcNow;
                    if ((lastTime4CheckMonitorThread + Parameters.CheckMonitorThreadInteral) <= UtcNow)
                    {
                        if (!SyveVelService.IsMonitorThreadRunning())
                        {
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "MonitorA thread is stopped.", "", true);
                            break;
                        }
                        lastTime4CheckMonitorThread = UtcNow;
                    }

                    if ((lastExeTime + Parameters.AgentDataCollectionStatusInterval) <= UtcNow)
                    {
                        UpdateStatus();
                        lastExeTime = UtcNow;
                    }

                    Thread.Sleep(Parameters.DefaultSleepTime);
                }
                catch (Exception x)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(x), "", true);
                }
            }

            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is stopped.", "", true);
        }

        private void UpdateStatus()
        {
            try
            {
                // The selection is read from its file as SelectiveDc.Load reads it: SelectiveDc.GetStatus would take
                // the "changed" flags that the collecting threads wait for.
                JObject defaults = JsonTemplate.GetDefaultSelectiveDcJson(CTR);
                JObject json = defaults;
                string file = LocalStorage.GetSelectiveDataCollectionFile();
                string text = FileHelper.FileExists(file) ? MultipleFileAccess.ReadAllText(file) : "";
                if (text.Trim() != "")
                {
                    json = JObject.Parse(text);
                }

                foreach (TagName tag in Enum.GetValues(typeof(TagName)))
                {
                    CTR.ReduceCpuTime();
                    JToken value = json[tag.ToString()] ?? defaults[tag.ToString()];
                    bool enabled = value != null && value.Type == JTokenType.Boolean && (bool)value;
                    FileInfo scratchFile = new FileInfo(Path.Combine(LocalStorage.GetScratchFolder(), tag.ToString() + ".txt"));

                    string status = (enabled ? "enabled" : "disabled") + (scratchFile.Exists && scratchFile.Length > 0 ? ", has rows" : ", no rows");
                    if (tag == TagName.HYPERV_VIRTUAL_STORAGE_DEVICE_DATA && enabled && !SyveVelService.IsPcVirtualStorageDeviceThreadRunning())
                    {
                        status += ", thread stopped";
                    }

                    ThirdPartyStatus thirdPartyStatus = new ThirdPartyStatus(JsonKey.collectionStatus.ToString(), tag.ToString());
                    if (thirdPartyStatus.GetStatus() != status)
                    {
                        thirdPartyStatus.SetStatus(status);
                    }
                }
            }
            catch (Exception x)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(x), "", true);

                if (x.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
        }
    }
}
