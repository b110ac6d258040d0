/*
 * Turns strings into ProductType and TagName enum values by comparing each string with every
 * member's ToString name. Failures are logged and not thrown, and a fallback is returned instead:
 * ASSESS for the product type, or an empty collection for tags. ThreadInterruptedException is the
 * only exception raised again, as a new instance. GetTagNameList builds its lookup through
 * GetTagNameStrDic once per call, then calls CTR.ReduceCpuTime for each input string.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Utility
{
    public class EnumHelper
    {
        /// <summary>
        /// The comparison uses string ==, so it is ordinal and case-sensitive. An unmatched string
        /// sets errorMsg, is logged, and yields ASSESS, so callers must check errorMsg to tell a
        /// real ASSESS from the fallback.
        /// </summary>
        public static ProductType GetProductType(string productTypeStr, ref string errorMsg)
        {
            try
            {
                foreach (ProductType pdtType in Enum.GetValues(typeof(ProductType)))
                {
                    if (productTypeStr == pdtType.ToString())
                    {
                        return pdtType;
                    }
                }

                errorMsg = "Invalid product type. Product type = " + productTypeStr + ".";
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), "Invalid product type. Product type = " + productTypeStr + ". ASSESS is used by default.", "", true);
                return ProductType.ASSESS;
            }
            catch (Exception ex)
            {
                errorMsg = ex.GetType().Name + " = " + ex.Message;
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                // The interrupt is raised again so the interrupted thread still unwinds. Every
                // other exception falls through to the ASSESS return below.
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }

            return ProductType.ASSESS;
        }

        public static Dictionary<string, TagName> GetTagNameStrDic()
        {
            try
            {
                Dictionary<string, TagName> tagStrDic = new Dictionary<string, TagName>();
                foreach (TagName val in Enum.GetValues(typeof(TagName)))
                {
                    // The indexer is used instead of Add, so two members that share a name cannot
                    // raise a duplicate-key exception; the later one wins.
                    tagStrDic[val.ToString()] = val;
                }
                return tagStrDic;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }

            return new  Dictionary<string, TagName>();
        }

         public static List<TagName> GetTagNameList(string[] tagNameStrV, CpuTimeReduction CTR)
        {
            /* get a TagName enum list from a string list */
            try
            {
                Dictionary<string, TagName> tagStrDic = GetTagNameStrDic();
         
                List<TagName> tagNameL = new List<TagName>();
                foreach (string tagNameStr in tagNameStrV)
                {
                    CTR.ReduceCpuTime();
                    TagName tagName;
                    // Unknown names are logged and skipped, so the result can be shorter than
                    // tagNameStrV. Valid names keep their input order, and repeated valid names
                    // stay repeated.
                    if (tagStrDic.TryGetValue(tagNameStr, out tagName))
                    {
                        tagNameL.Add(tagName);
                    }
                    else
                    {
                        Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), 
                                            "The provided name does not exist. Name = " + tagNameStr + ".", "", true);
                    }
                }

                return tagNameL;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }

            // Reached only after a caught exception other than a thread interrupt, for example a
            // null tagNameStrV or CTR.
            return new List<TagName>();
        }
    }
}
