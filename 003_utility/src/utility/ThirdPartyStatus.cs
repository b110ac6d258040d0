using System;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Utility
{
    /// <summary>
    /// One status in Info\ThirdPartyStatus.json (or ThirdPartyStatus_uuid.json for a host of the agentless
    /// DC): {"product": {"key": "status", ...}, ...}. The watchdog sends the file in Status.xml.
    /// </summary>
    public class ThirdPartyStatus
    {
        private static readonly object fileLock = new object();
        private readonly string product;
        private readonly string key;
        private readonly string file;

        public ThirdPartyStatus(string product, string key, string uuid = "")
        {
            this.product = product;
            this.key = key;
            this.file = LocalStorage.GetThirdPartyStatusFile(uuid);
        }

        public void SetStatus(string status)
        {
            Update(json => json[key] = status);
        }

        public void RemoveProperty(string name)
        {
            Update(json => json.Remove(name));
        }

        public string GetStatus()
        {
            lock (fileLock)
            {
                JObject json = Read()[product] as JObject;
                return json != null && json[key] != null ? json[key].ToString() : "";
            }
        }

        private void Update(Action<JObject> change)
        {
            try
            {
                lock (fileLock)
                {
                    JObject all = Read();
                    JObject json = all[product] as JObject;
                    if (json == null) all[product] = json = new JObject();
                    change(json);
                    MultipleFileAccess.WriteAllText(file, all.ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
        }

        private JObject Read()
        {
            try
            {
                string text = FileHelper.FileExists(file) ? MultipleFileAccess.ReadAllText(file) : "";
                return text.Trim() == "" ? new JObject() : JObject.Parse(text);
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "File = " + file + ". " + Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
            return new JObject();
        }
    }
}
