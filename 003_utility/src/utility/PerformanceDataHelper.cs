using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Utility
{
    /// <summary>
    /// Turns an English performance counter or category name into the name this system uses: English name
    /// to index through Perflib\009, index to name through Perflib\CurrentLanguage. A name missing from
    /// either table stays English.
    /// </summary>
    public static class PerformanceDataHelper
    {
        private static Dictionary<string, uint> englishNameIdDic;
        private static Dictionary<uint, string> localizedIdNameDic;
        private static readonly object loadLock = new object();

        public static string GetLocalizedName(string englishName, string englishCategoryName)
        {
            try
            {
                lock (loadLock)
                {
                    if (englishNameIdDic == null)
                    {
                        englishNameIdDic = RegistryHelper.GetEnglishPcNameIdDic(Parameters.CTR_NoSleep);
                        localizedIdNameDic = new Dictionary<uint, string>();
                        string[] counters = Registry.GetValue(
                            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Perflib\CurrentLanguage",
                            "Counter", null) as string[] ?? new string[0];
                        for (int i = 0; i + 1 < counters.Length; i += 2)
                        {
                            uint id;
                            if (uint.TryParse(counters[i], out id)) localizedIdNameDic[id] = counters[i + 1];
                        }
                    }
                }
                uint index;
                string localizedName;
                if (englishNameIdDic.TryGetValue(englishName, out index) && localizedIdNameDic.TryGetValue(index, out localizedName))
                {
                    return localizedName;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
            }
            return englishName;
        }
    }
}
