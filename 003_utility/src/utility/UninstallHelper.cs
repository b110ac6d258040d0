using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace Utility
{
    public static class UninstallHelper
    {
        private static readonly TimeSpan WaitingTime = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Uninstalls the product named in the Uninstall keys through `cmd /C`: an MSI product with
        /// msiexec /x {code} /qn, logged to logFile; another with its quiet (or plain) uninstall string.
        /// isRegistryCheck: the product must be gone from the Uninstall keys afterwards.
        /// Returns "" on success (or when the product is not installed), otherwise why it failed.
        /// </summary>
        public static string UninstallProduct(string productName, string logFile, bool isRegistryCheck)
        {
            try
            {
                List<ProductUninstallInfo> infoL = RegistryHelper.GetUninstallString(productName, Parameters.CTR);
                if (infoL.Count == 0)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "The product is not installed. Product name = " + productName + ".", "", true);
                    return "";
                }
                ProductUninstallInfo info = infoL[0];
                Match msi = Regex.Match(info.uninstallString, @"msiexec(\.exe)?\s+/[IX]\s*(\{[^}]+\})", RegexOptions.IgnoreCase);
                string command = msi.Success
                    ? string.Format("msiexec /x {0} /qn /norestart /l*vx \"{1}\"", msi.Groups[2].Value, logFile)
                    : (info.quietUninstallString != "" ? info.quietUninstallString : info.uninstallString);

                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Uninstalling " + productName + ". Command = " + command + ".", "", true);
                string output = new ProcessHelper().StartProcess("cmd.exe", "/C " + command, out string error, out bool finished,
                    out int exitCode, out string errorOutput, WaitingTime, Parameters.SleepTime_AsynchronousReadType1, false);
                if (error != "") return "Failed to uninstall " + productName + ". " + error;
                if (!finished) return "Failed to uninstall " + productName + ". The running time was more than " + WaitingTime.TotalMinutes + " min.";
                if (exitCode != 0 && exitCode != 3010)
                {
                    return "Failed to uninstall " + productName + ". Exit code = " + exitCode + ". " + output + errorOutput;
                }
                if (isRegistryCheck && RegistryHelper.GetUninstallString(productName, Parameters.CTR).Count > 0)
                {
                    return "Failed to uninstall " + productName + ". It is still in the registry.";
                }
                return "";
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
                return "Failed to uninstall " + productName + ". " + Util.GetExceptionMsg(ex);
            }
        }
    }
}
