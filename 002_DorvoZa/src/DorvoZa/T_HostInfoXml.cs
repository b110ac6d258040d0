using System;
using System.Reflection;
using System.Threading;
using System.Xml;
using Utility;

namespace DorvoZa
{
    /// <summary>HostInfo.xml, the table of the hosts that the agentless DC manages.</summary>
    class T_HostInfoXml
    {
        /// <summary>Puts the table back from HostInfoBackup.xml when the backup is a well-formed table.</summary>
        public void RecoverTable()
        {
            try
            {
                string backup = MultipleFileAccess.ReadAllText(LocalStorage.GetHostInfoBackupFile());
                if (backup == "")
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Host info backup file is empty.", "", true);
                    return;
                }
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(backup);
                MultipleFileAccess.WriteAllText(LocalStorage.GetHostInfoFile(), backup);
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Host info file is recovered from its backup.", "", true);
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
        }
    }
}
