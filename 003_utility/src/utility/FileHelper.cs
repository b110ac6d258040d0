/*
 * Wraps common file and directory operations and converts failures into neutral results such as
 * false, 0, null or an empty list. Existence, size and timestamp queries absorb errors silently;
 * the other operations log them. ThreadInterruptedException is the only exception that escapes,
 * raised again as a new instance. Several helpers build on FileExists, DirectoryExists,
 * CreateDirectory and DeleteFile. The longer loops call CTR.ReduceCpuTime once per file or folder
 * they visit. The operations cover copying and deleting files, totalling disk usage, copying
 * directory trees, reading the tail of a large file, and setting folder access rules.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Threading;

namespace Utility
{
    public class FileHelper
    {
        /// <summary>
        /// Any caught exception other than a thread interrupt yields false, without logging.
        /// </summary>
        public static bool FileExists(string file)
        {
            try
            {
                if (File.Exists(file)) return true;
            }
            catch (Exception ex)
            {
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }

            return false;
        }

        public static bool DirectoryExists(string directory)
        {
            try
            {
                if (Directory.Exists(directory)) return true;
            }
            catch (Exception ex)
            {
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }

            return false;
        }

        /// <summary>
        /// The true argument makes File.Copy overwrite an existing dst. A failure such as a missing
        /// src is logged and swallowed, so success can only be seen by checking dst.
        /// </summary>
        public static void CopyFile(string src, string dst)
        {
            try
            {
                File.Copy(src, dst, true);
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// Deleting an absent file is a quiet no-op. Delete errors, such as a locked file, are
        /// logged.
        /// </summary>
        public static void DeleteFile(string FullName)
        {
            try
            {
                if (FileExists(FullName))
                {
                    File.Delete(FullName);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// Deletes only the top-level files of folder that match searchPattern, for example
        /// "*.txt"; subfolders are not entered. CTR may be null here. A failure on one file is
        /// logged inside DeleteFile and the loop continues with the next file.
        /// </summary>
        public static void DeleteAllFiles(string folder, string searchPattern, CpuTimeReduction CTR)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(folder);
                FileInfo[] fiArr = di.GetFiles(searchPattern);
                foreach (FileInfo fi in fiArr)
                {
                    if (CTR != null) CTR.ReduceCpuTime();
                    DeleteFile(fi.FullName);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
        }

        public static bool CreateFile(string file)
        {
            try
            {
                // File.Create truncates an existing file to zero length. Disposing the handle at
                // once leaves the file closed for other writers.
                using (File.Create(file))
                {
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }

            return false;
        }

        public static bool CreateDirectory(string path)
        {
            try
            {
                // Directory.CreateDirectory also creates missing parents and does not fail when
                // the folder already exists, so true means the folder is present.
                Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(),
                    string.Format("Directory creation failed. Path = {0}.", path) + Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }

            return false;
        }

        /// <summary>
        /// Returns the length in bytes as a double. A result of 0 covers a missing file, a caught
        /// error and a genuinely empty file alike.
        /// </summary>
        public static double GetFileSize(string file)
        {
            try
            {
                FileInfo fi = new FileInfo(file);
                if (fi.Exists)
                {
                    return fi.Length;
                }
            }
            catch (Exception ex)
            {
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }

            return 0;
        }

        public static DateTime? GetLastWriteTimeUtc(string file)
        {
            try
            {
                // File.GetLastWriteTimeUtc returns a fixed placeholder time for a missing file
                // instead of throwing, so null means only that the call itself threw.
                return File.GetLastWriteTimeUtc(file);
            }
            catch (Exception ex)
            {
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }

            return null;
        }

        /// <summary>
        /// Sums file lengths in bytes. It first counts the files matching filePattern directly in
        /// folder. Unless searchOption is TopDirectoryOnly, it then counts each immediate
        /// subfolder, searched with searchOption. Example: a.log of 100 bytes, sub1\b.log of 50,
        /// sub1\x\c.log of 25 and sub2\d.log of 10, with excludingFolderL {"sub2"}, gives 175.
        /// Exclusion compares immediate subfolder names exactly, so a matching name deeper down is
        /// still counted. A missing folder, a null CTR or any error gives 0.
        /// </summary>
        public static double GetDiskSpace(string folder, string filePattern, CpuTimeReduction CTR, 
                List<string> excludingFolderL, 
                SearchOption searchOption = SearchOption.AllDirectories, bool checkBigFile = true)
        {
            try
            {
                long diskSpace = 0;
                DirectoryInfo di = new DirectoryInfo(folder);
                if (di.Exists == false) return 0;

                // TopDirectoryOnly is used here because subfolders are walked separately below,
                // where the exclusion list applies.
                FileInfo[] fiArr = di.GetFiles(filePattern, SearchOption.TopDirectoryOnly);
                foreach (FileInfo fi in fiArr)
                {
                    CTR.ReduceCpuTime();
                    if (fi.Exists)
                    {
                        diskSpace += fi.Length;

                        // Files over 10,000,000 bytes are logged when checkBigFile is true, but
                        // they are still added to the total.
                        if (fi.Length > 10000000 && checkBigFile)
                        {
                            Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), 
                                    string.Format("Big file is found. File = {0}. Size = {1} bytes.", 
                                    fi.FullName, fi.Length.ToString()));
                        }
                    }
                }

                if (searchOption == SearchOption.TopDirectoryOnly) return diskSpace;

                // Called without arguments, this lists only immediate subfolders; depth comes from
                // searchOption in the GetFiles call below.
                DirectoryInfo[] diArr = di.GetDirectories();
                foreach (DirectoryInfo subFolder in diArr)
                {
                    CTR.ReduceCpuTime();
                    if (excludingFolderL != null && excludingFolderL.Contains(subFolder.Name)) 
                        continue;
                           
                    FileInfo[] subFolderFiArr = subFolder.GetFiles(filePattern, searchOption);
                    foreach (FileInfo fi in subFolderFiArr)
                    {
                        CTR.ReduceCpuTime();
                        if (fi.Exists)
                        {
                            diskSpace += fi.Length;

                            if (fi.Length > 10000000 && checkBigFile)
                            {
                                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(),
                                    string.Format("Big file is found. File = {0}. Size = {1} bytes.",
                                    fi.FullName, fi.Length.ToString()));
                            }
                        }
                    }
                }

                return diskSpace;
 
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }

            return 0;
        }

        /// <summary>
        /// Copies the top-level files of srcFolder into dstFolder, overwriting files with the same
        /// name. With copySubFolders it also copies the whole tree below. It returns false when
        /// srcFolder is missing or any copy throws, and files copied before the failure stay in
        /// place. dstFolder is created before srcFolder is checked, so it may exist even when the
        /// result is false.
        /// </summary>
        public static bool CopyDirectory(string srcFolder, string dstFolder, 
                                        bool copySubFolders, CpuTimeReduction CTR)
        {
            try
            {
                if (DirectoryExists(dstFolder) == false)
                {
                    CreateDirectory(dstFolder);
                }
 
                DirectoryInfo di = new DirectoryInfo(srcFolder);
                if (di.Exists == false)
                {
                    Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), "Source folder does not exist.");
                    return false;
                }

                FileInfo[] fiArr = di.GetFiles();
                foreach (FileInfo fi in fiArr)
                {
                    CTR.ReduceCpuTime();
                    if (fi.Exists) fi.CopyTo(Path.Combine(dstFolder, fi.Name), true);
                }

                if (copySubFolders)
                {
                    Dictionary<string, bool> srcSubFolderD = new Dictionary<string, bool>();
                    // AllDirectories yields every descendant folder once. CreateDirectory creates
                    // missing parents, so the order in which folders are visited does not matter.
                    DirectoryInfo[] diArr = di.GetDirectories("*", SearchOption.AllDirectories);
                    foreach (DirectoryInfo subFolder in diArr)
                    {
                        CTR.ReduceCpuTime();
                        // The suffix keeps its leading separator. For example, srcFolder C:\a with
                        // subfolder C:\a\b\c gives \b\c, which with dstFolder D:\z becomes
                        // D:\z\b\c.
                        string subFolderSuffix = subFolder.FullName.Substring(di.FullName.Length);
                        string dstSubFolder = dstFolder + subFolderSuffix;

                        // srcSubFolderD records the destination folders created during this call.
                        // Destination folders that already exist are reused as they are, and their
                        // extra files are kept.
                        if (srcSubFolderD.ContainsKey(dstSubFolder) == false
                            && DirectoryExists(dstSubFolder) == false
                            )
                        {
                            CreateDirectory(dstSubFolder);
                            srcSubFolderD[dstSubFolder] = true;
                        }

                        FileInfo[] subFiArr = subFolder.GetFiles();

                        foreach (FileInfo fi in subFiArr)
                        {
                            CTR.ReduceCpuTime();
                            if (fi.Exists) fi.CopyTo(Path.Combine(dstSubFolder, fi.Name), true);
                        }
                    }
                }               
                
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }

            return false;
        }

        /// <summary>
        /// Returns the lines of roughly the last 1,000,000 bytes, or of the whole file when it is
        /// smaller. FileShare.ReadWrite lets the file open while another writer still holds it.
        /// Reading stops at end of file, or once the summed line lengths, plus
        /// Environment.NewLine.Length per line, reach offset. The count is in chars, so it matches
        /// bytes only for single-byte text using that line ending.
        /// </summary>
        public static List<string> GetLastFileChunk(FileInfo fi, CpuTimeReduction CTR)
        {
            try
            {
                /* https://stackoverflow.com/questions/20351290/ 
                   why-does-streamreader-seek-throw-an-io-exception-when-kind-is-nonzero/20351505#20351505 */
                using (FileStream fs = File.Open(fi.FullName, FileMode.Open,
                                                    FileAccess.Read, FileShare.ReadWrite))
                {
                    /* sorry, magic numbers follows */
                    long oneMB = 1000000;
                    long offset = fi.Length;
                    if (fi.Length > oneMB)
                    {
                        offset = oneMB;
                        // Example: a 3,500,000-byte file is read from byte 2,500,000 with a budget
                        // of 1,000,000. The first line read usually starts partway through a line,
                        // and it is kept in the result.
                        fs.Seek(fi.Length - oneMB, SeekOrigin.Begin);
                        /*
                            Note that StreamReader should be at 
                            the very beginning of a UTF8 character sequence 
                            (byte position 0 in the underlying stream).
                            Otherwise you may get string that contains 
                            '?' in it.

                            https://stackoverflow.com/questions/
                            4080881/
                            c-sharp-streamreader-and-wrong-start-of-stream
                        */
                    }
                    CTR.ReduceCpuTime();
                    List<string> lL = new List<string>();

                    int totalStrLengthSoFar = 0;
                    // Disposing the StreamReader also closes fs. The outer using then disposes fs
                    // again, which FileStream allows.
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        do
                        {
                            CTR.ReduceCpuTime();
                            string line = sr.ReadLine();
                            if (line == null) break;

                            lL.Add(line);
                            totalStrLengthSoFar += line.Length + Environment.NewLine.Length;

                        } while (totalStrLengthSoFar < offset);
                    }

                    Util.CheckMemory("In GetLastFileChunk()");
                    return lL;
                }

            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }

            return new List<string>(); ;
        }

        /// <summary>
        /// Sets accountName's rule on path with the given rights and allow or deny type.
        /// SetAccessRule replaces that account's existing rules of the same control type instead of
        /// adding another rule. The inherit flags, together with PropagationFlags.None, apply the
        /// rule to the folder, its subfolders and its files. accountPath is used only in the error
        /// log.
        /// </summary>
        public static void SetDirectorySecurity(string accountName, string accountPath,
                                            string path, FileSystemRights rights, AccessControlType controlType)
        {
            try
            {
                DirectorySecurity securityRule = Directory.GetAccessControl(path);

                securityRule.SetAccessRule(new FileSystemAccessRule(accountName,
                            rights, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                            PropagationFlags.None, controlType));

                Directory.SetAccessControl(path, securityRule);
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), 
                                "Account path = " + accountPath + ". " + Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
        }
    }
}
