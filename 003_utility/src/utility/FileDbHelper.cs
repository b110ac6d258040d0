/*
 * Appends collected data as single XML elements to per-tag text files, and writes gzip-compressed
 * copies of strings to disk. Record builds an element named after the tag, carrying timestamp
 * attributes plus one attribute per dictionary entry. It appends that element to a scratch-folder
 * file, and also to the temp folder when backup is enabled. WipeScratchFile empties the unkeyed
 * scratch file, and CompressToFile compresses into a temporary file before moving it over the
 * target. Errors are logged and swallowed; only thread interrupts are raised again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Text;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Threading;

namespace Utility
{
    public class FileDbHelper
    {
        public static void Record(string systemKey, Dictionary<string, string> infoD, string tagName, 
                                    DateTime currTime, DateTime? prevTime, CpuTimeReduction CTR)
        {
            try
            {
                // An empty dictionary writes nothing, not even a timestamp-only row. A null infoD
                // throws here and is logged by the catch below.
                if (infoD.Count <= 0) return;

                string txtFileName = "";
                string fullPath = "";

                // With no systemKey the file is TAG.txt in the scratch folder. Otherwise it is
                // KEY-TAG.txt in the host scratch folder, for example systemKey "srv1" with
                // tagName "MEMORY_DATA" gives srv1-MEMORY_DATA.txt.
                if (systemKey == "")
                {
                    txtFileName = tagName + ".txt";
                    fullPath = Path.Combine(LocalStorage.GetScratchFolder(), txtFileName);
                }
                else
                {
                    txtFileName = systemKey + "-" + tagName + ".txt";
                    fullPath = Path.Combine(LocalStorage.GetHostScratchFolder(), txtFileName);
                }
 
                // The document only acts as a factory for attributes, so each value is XML-escaped
                // by OuterXml; a value a"b becomes a="a&quot;b".
                XmlDocument doc = new XmlDocument() { XmlResolver = null };
                StringBuilder sbRow = new StringBuilder();
                if (prevTime == null)
                {
                    sbRow.Append(string.Format("<{0} timestamp=\"{1}\" ", 
                                         tagName, Util.GetTimestampStr(currTime, false)));
                }
                else
                {
                    sbRow.Append(string.Format("<{0} timestamp=\"{1}\" previous_timestamp=\"{2}\" ",
                                            tagName, Util.GetTimestampStr(currTime, false), 
                                            Util.GetTimestampStr(prevTime.Value, false)));
                }

                foreach (KeyValuePair<string, string> var in infoD)
                {
                    CTR.ReduceCpuTime();
                    XmlAttribute attri = doc.CreateAttribute(var.Key);
                    // Removes C0 control characters except tab, line feed and carriage return. It
                    // also removes DEL, the C1 range except U+0085, and the U+FDD0 to U+FDDF
                    // noncharacters.
                    attri.InnerText = Regex.Replace(var.Value, "[\\x00-\\x08\\x0B-\\x0C\\x0E-\\x1F\\x7F-\\x84\\x86-\\x9F\\uFDD0-\\uFDDF]", "");        
                    sbRow.Append(string.Format("{0} ", attri.OuterXml));
                }
                
                // Closes the element with an explicit end tag, giving for example <MEMORY_DATA
                // timestamp="..." a="1" ></MEMORY_DATA>.
                sbRow.Append(string.Format("></{0}>", tagName));
                MultipleFileAccess.AppendText(fullPath, sbRow.ToString());

                CTR.ReduceCpuTime();
                // The backup row is written to the temp folder under the same file name, whichever
                // scratch folder received the primary copy.
                if (Parameters.BackupScratchData)
                {
                    MultipleFileAccess.AppendText(Path.Combine(LocalStorage.GetTempFolder(), txtFileName), sbRow.ToString());
                }
                CTR.ReduceCpuTime();
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
        }

        public static void WipeScratchFile(string TagName, CpuTimeReduction CTR)
        {
            try
            {
                // Targets only the unkeyed TAG.txt file that Record writes when systemKey is
                // empty. Host-keyed files are not touched.
                string fullName = Path.Combine(LocalStorage.GetScratchFolder(), TagName + ".txt");
                if (FileHelper.FileExists(fullName))
                {
                    // The file is truncated to empty, not deleted, so it still exists for later
                    // appends.
                    MultipleFileAccess.WriteAllText(fullName, string.Empty);
                }
                CTR.ReduceCpuTime();
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// Returns the full path of the written gzip file. It returns "" when s is empty or any
        /// step throws. The text is UTF-8 encoded before compression.
        /// </summary>
        public static string CompressToFile(string s, string fileName, string basePath, 
                                            CpuTimeReduction CTR)
        {
            try
            {
                if (s == "") return "";

                byte[] uncompressedB = Encoding.UTF8.GetBytes(s);
                CTR.ReduceCpuTime();

                /* compression */
                string doneTempFile = string.Format("{0}_not_done", fileName);
                // fileName is rebound to the full target path, which is also the value returned.
                fileName = Path.Combine(basePath, fileName);
                doneTempFile = Path.Combine(basePath, doneTempFile);
                
                // Disposing the GZipStream also closes the FileStream from File.Create, which
                // flushes the gzip trailer before the file is moved.
                using (GZipStream Compress =
                           new GZipStream(File.Create(doneTempFile), CompressionMode.Compress))
                {
                    Compress.Write(uncompressedB, 0, uncompressedB.Length);                 
                }
                CTR.ReduceCpuTime();
                Util.CheckMemory("After CompressToFile()");
                /* compression */

                /* move to a compressed file */
                if (FileHelper.FileExists(fileName))
                {
                    File.Delete(fileName);
                }
                // Compression writes only to the _not_done file, so fileName is replaced only
                // after a complete archive exists. If compression throws, the previous fileName is
                // left as it was.
                File.Move(doneTempFile, fileName);
                /* Move to a compressed file */

                return fileName;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }

            return "";
        }
    }
}
