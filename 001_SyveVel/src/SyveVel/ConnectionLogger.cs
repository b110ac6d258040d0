using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Utility;

namespace SyveVel
{
    // Record the TCP connections (CONNECTION_DATA) and the UDP endpoints (UDP_ENDPOINT_DATA) with their owning
    // process and module, one row per entry, every AgentConnectionLogInterval.
    class ConnectionLogger : ThreadBase
    {
        private const int MaxTableSize = 30000000;
        private CpuTimeReduction CTR = Parameters.CTR;

        public ConnectionLogger()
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
                lastExeTime = UtcNow - Parameters.AgentConnectionLogInterval;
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

                    if ((lastExeTime + Parameters.AgentConnectionLogInterval) <= UtcNow)
                    {
                        // Key = module path, value = its version info, for this round.
                        Dictionary<string, VersionInfo> versionInfoDic = new Dictionary<string, VersionInfo>();

                        if (SelectiveDc.GetStatus(TagName.CONNECTION_DATA, out bool changed, out bool enabled))
                        {
                            RecordTcpTable(UtcNow, lastExeTime, versionInfoDic);
                        }
                        if (SelectiveDc.GetStatus(TagName.UDP_ENDPOINT_DATA, out changed, out enabled))
                        {
                            RecordUdpTable(UtcNow, lastExeTime, versionInfoDic);
                        }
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

        private void RecordTcpTable(DateTime currTime, DateTime prevTime, Dictionary<string, VersionInfo> versionInfoDic)
        {
            IntPtr table = IntPtr.Zero;
            try
            {
                int tableSize = 0;
                table = IpHelper.GetTcpTable(MaxTableSize, ref tableSize, IpHelper.TCP_TABLE_CLASS.TCP_TABLE_OWNER_MODULE_ALL);
                if (table == IntPtr.Zero)
                {
                    return;
                }

                int rowSize = Marshal.SizeOf(typeof(IpHelper.TcpRow));
                int rowOffset = Marshal.SizeOf(typeof(IpHelper.TcpTable)) - rowSize;
                long numRows = (uint)Marshal.ReadInt32(table);
                if (rowOffset + numRows * rowSize > tableSize)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Incorrect number of rows = " + numRows.ToString() + ", table size = " + tableSize.ToString() + ".", "", true);
                    return;
                }

                for (int i = 0; i < numRows && !stopFlag; i++)
                {
                    CTR.ReduceCpuTime();
                    IntPtr rowPtr = table + rowOffset + i * rowSize;
                    IpHelper.TcpRow row = (IpHelper.TcpRow)Marshal.PtrToStructure(rowPtr, typeof(IpHelper.TcpRow));

                    Dictionary<string, string> dic = new Dictionary<string, string>();
                    dic["state"] = row.state.ToString();
                    dic["local_ip"] = new IPAddress(row.localAddr).ToString();
                    dic["local_port"] = ((row.localPort1 << 8) | row.localPort2).ToString();
                    dic["remote_ip"] = new IPAddress(row.remoteAddr).ToString();
                    dic["remote_port"] = ((row.remotePort1 << 8) | row.remotePort2).ToString();
                    dic["pid"] = row.owningPid.ToString();
                    AddModule(dic, true, rowPtr, versionInfoDic);

                    FileDbHelper.Record("", dic, TagName.CONNECTION_DATA.ToString(), currTime, prevTime, CTR);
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
            finally
            {
                if (table != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(table);
                }
            }
        }

        private void RecordUdpTable(DateTime currTime, DateTime prevTime, Dictionary<string, VersionInfo> versionInfoDic)
        {
            IntPtr table = IntPtr.Zero;
            try
            {
                int tableSize = 0;
                table = IpHelper.GetUdpTable(MaxTableSize, ref tableSize);
                if (table == IntPtr.Zero)
                {
                    return;
                }

                int rowSize = Marshal.SizeOf(typeof(IpHelper.UdpRow));
                int rowOffset = Marshal.SizeOf(typeof(IpHelper.UdpTable)) - rowSize;
                long numRows = (uint)Marshal.ReadInt32(table);
                if (rowOffset + numRows * rowSize > tableSize)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Incorrect number of rows = " + numRows.ToString() + ", table size = " + tableSize.ToString() + ".", "", true);
                    return;
                }

                for (int i = 0; i < numRows && !stopFlag; i++)
                {
                    CTR.ReduceCpuTime();
                    IntPtr rowPtr = table + rowOffset + i * rowSize;
                    IpHelper.UdpRow row = (IpHelper.UdpRow)Marshal.PtrToStructure(rowPtr, typeof(IpHelper.UdpRow));

                    Dictionary<string, string> dic = new Dictionary<string, string>();
                    dic["local_ip"] = new IPAddress(row.localAddr).ToString();
                    dic["local_port"] = ((row.localPort1 << 8) | row.localPort2).ToString();
                    dic["pid"] = row.owningPid.ToString();
                    AddModule(dic, false, rowPtr, versionInfoDic);

                    FileDbHelper.Record("", dic, TagName.UDP_ENDPOINT_DATA.ToString(), currTime, prevTime, CTR);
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
            finally
            {
                if (table != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(table);
                }
            }
        }

        // The owning module of a table row and the version info of its file.
        private void AddModule(Dictionary<string, string> dic, bool isTcp, IntPtr rowPtr, Dictionary<string, VersionInfo> versionInfoDic)
        {
            string modulePath = "";
            dic["module_name"] = IpHelper.GetModuleName(ref modulePath, isTcp, rowPtr) ?? "";
            modulePath = modulePath ?? "";
            dic["module_path"] = modulePath;

            VersionInfo info;
            if (!versionInfoDic.TryGetValue(modulePath, out info))
            {
                info = new VersionInfo();
                if (FileHelper.FileExists(modulePath))
                {
                    GetVersionInfo(modulePath, ref info);
                }
                versionInfoDic[modulePath] = info;
            }
            dic["file_description"] = info.FileDescription;
            dic["product_name"] = info.ProductName;
            dic["company_name"] = info.CompanyName;
        }

        internal static void GetVersionInfo(string path, ref VersionInfo info)
        {
            try
            {
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(path);
                info.FileDescription = fileVersionInfo.FileDescription ?? "";
                info.ProductName = fileVersionInfo.ProductName ?? "";
                info.CompanyName = fileVersionInfo.CompanyName ?? "";
            }
            catch (Exception x)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "File = " + path + ". " + Util.GetExceptionMsg(x), "", true);

                if (x.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
        }
    }
}
