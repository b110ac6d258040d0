/*
 * Reads the watchdog's command response from the server as XML and carries out each command it
 * names. PerformCommandIfAny is the entry point. It clears the per-response state and calls
 * GetCommand to fill commandL, oneTimeCommandL, commandOption and allOptions. It then runs
 * RunCommand on the continuous list, and on the one-time list only when the server's seq equals
 * oneTimeCommandNextSeq. Continuous toggle commands are kept in Parameters.CmdEnabled and in
 * per-command files, and any enabled toggle missing from the latest continuous list is switched
 * off at the end of RunCommand. Each method logs and swallows its own exceptions, except
 * ThreadInterruptedException, which it raises again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Xml;
using System.Management;
using Newtonsoft.Json.Linq;
using Utility;

namespace DorvoZa
{
    /// <summary>
    /// Keeps the parsed state of one server response together with long-lived helper objects. The
    /// lists and options are rebuilt on every PerformCommandIfAny call, but oneTimeCommandNextSeq
    /// carries over between calls. The same Command instance must therefore be reused across
    /// polling cycles, or the one-time sequence starts again from zero.
    /// </summary>
    class Command
    {
        /// <summary>
        /// Continuous commands from the value attribute of commandList, trimmed, with empty entries
        /// dropped and duplicates collapsed. RunCommand treats each entry as a command that should
        /// stay in effect for as long as the server keeps sending it.
        /// </summary>
        private List<string> commandL = new List<string>();
        /// <summary>
        /// One-time commands from oneTimeCommandList, built the same way as commandL. They run only
        /// when the response's seq matches the expected next sequence number, so a repeated
        /// response cannot run them twice.
        /// </summary>
        private List<string> oneTimeCommandL = new List<string>();
        /// <summary>
        /// Trimmed text of the required commandOption element. SwitchProduct parses it as JSON. The
        /// asr and dma helpers receive it as their option string, and those commands refuse to run
        /// when it is empty.
        /// </summary>
        private string commandOption = "";
        /// <summary>
        /// Optional per-response settings, keyed by element name. Only
        /// "cloudEndureInstallationOptions" is ever stored here. The dictionary is cleared for each
        /// response, so the key is present only if the current response carried that element.
        /// </summary>
        private Dictionary<string, string> allOptions = new Dictionary<string, string>();
        /// <summary>
        /// Raw, untrimmed value attribute of oneTimeCommandList, kept only so log lines can show
        /// exactly what the server sent.
        /// </summary>
        public string oneTimeCommandReceived = "";
        /// <summary>
        /// Sequence number parsed from the seq attribute, or -1 when the attribute is not an
        /// integer. Since oneTimeCommandNextSeq starts at zero and only goes up, -1 never matches,
        /// and the one-time list is skipped for that response.
        /// </summary>
        public int oneTimeCommandSeq = -1;
        /// <summary>
        /// Sequence number the next one-time list must carry to be run. It starts at the int
        /// default of zero and is raised by one each time a one-time list is accepted. For example,
        /// with the counter at 3, a response with seq 3 runs and the counter becomes 4; if the
        /// server then resends seq 3, that list is ignored.
        /// </summary>
        public int oneTimeCommandNextSeq;
        /// <summary>
        /// Helper objects that live as long as this Command. Where a command needs extra settings,
        /// RunCommand assigns the helper's option field just before the call, so each call sees the
        /// value from the current response.
        /// </summary>
        public CloudEndure cloudEndure = new CloudEndure();
        public ASR asr = new ASR();
        public DMA dma = new DMA();
        public RiverMeadow riverMeadow = new RiverMeadow();


        /// <summary>
        /// Processes one server response end to end: reset, parse, run the continuous list, then
        /// run the one-time list if its sequence matches. The continuous list always runs first, so
        /// its switch-off pass acts before any one-time toggle of the same response is applied.
        /// </summary>
        public void PerformCommandIfAny(string responseXml, CpuTimeReduction CTR)
        {
            try
            {
                // The previous response's lists and options are cleared before parsing, so a
                // response that fails part way leaves no stale commands behind. oneTimeCommandSeq
                // is not reset here; GetCommand sets it again only when it reaches the seq
                // attribute.
                commandL.Clear();
                oneTimeCommandL.Clear();
                oneTimeCommandReceived = "";
                allOptions.Clear();
                commandOption = "";

                // GetCommand returns false when any required element or attribute is missing or
                // the XML does not parse. In that case neither list runs, so a malformed response
                // neither starts new commands nor switches off enabled ones.
                if (GetCommand(responseXml, CTR) == false)
                {
                    return;
                }

                Util.CheckMemory("After GetCommand()");

                // 1.  commandList
                RunCommand(CmdType.continuousCmd, commandL, CTR);

                Util.CheckMemory("After RunCommand(1)");

                // 2. oneTimeCommandList with sequence check
                if (oneTimeCommandL.Count > 0)
                {
                    // Extra trace of the one-time values, written only when Parameters.IsDebugMsi
                    // is true. The mismatch case below is logged whatever that setting is.
                    if (Parameters.IsDebugMsi == true)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            String.Format("One-time command = {0}, nextSeq = {1}, seq = {2}",
                            oneTimeCommandReceived, oneTimeCommandNextSeq, oneTimeCommandSeq),
                            "", true);
                    }
                    // Exact equality is required: a seq that is lower (already run) or higher
                    // (skipped ahead) is rejected in the same way. A server that jumps ahead is
                    // never accepted until it sends the number this counter expects.
                    if (oneTimeCommandNextSeq == oneTimeCommandSeq)
                    {
                        // The counter is raised before the list runs. If a one-time command throws
                        // part way through, the same seq is still treated as consumed and is not
                        // retried.
                        oneTimeCommandNextSeq = oneTimeCommandNextSeq + 1;
                        // The oneTimeCmd type makes RunCommand skip its switch-off pass, so
                        // commands absent from a one-time list are left as they are.
                        RunCommand(CmdType.oneTimeCmd, oneTimeCommandL, CTR);

                        Util.CheckMemory("After RunCommand(2)");
                    }
                    else
                    {
                        // The counter is left unchanged on a mismatch, so the server can still
                        // send the expected number later.
                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            String.Format("One-time command, {0}, was ignored due to seq mismatching. nextSeq = {1}, seq = {2}",
                            oneTimeCommandReceived, oneTimeCommandNextSeq, oneTimeCommandSeq),
                            "", true);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);

                // Only ThreadInterruptedException leaves this method. A new instance is thrown so
                // the calling thread's loop still sees the interrupt; every other failure is only
                // logged.
                if (e.GetType() == typeof(System.Threading.ThreadInterruptedException))
                {
                    throw new System.Threading.ThreadInterruptedException();
                }
            }
        }

        private bool GetCommand(string xml, CpuTimeReduction CTR)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // The resolver is cleared before LoadXml so that it is already in effect while the
                // document is parsed.
                doc.XmlResolver = null;

                // To protect from XXE attacks
                try
                {
                    doc.LoadXml(xml);
                }
                catch (Exception e)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);
                    // The whole server response is written to the log, so the text that failed to
                    // parse can be inspected afterwards.
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Incorrect xml format. " +
                        "Server response = " + xml, "", true);

                    if (e.GetType() == typeof(System.Threading.ThreadInterruptedException))
                    {
                        throw new System.Threading.ThreadInterruptedException();
                    }

                    // A parse failure returns false straight away, and PerformCommandIfAny then
                    // runs nothing for this response.
                    return false;
                }

                CTR.ReduceCpuTime();

                // Absolute XPath lookups are used, so the root element must be named exactly
                // syveVelResponse; a differently named root fails here.
                XmlNode rootNode = doc.SelectSingleNode("/syveVelResponse");
                if (rootNode == null)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "XML does not include /syveVelResponse tag.",
                        "", true);
                    return false;
                }

                CTR.ReduceCpuTime();

                // commandList is required even when the server has no continuous commands. Its
                // value may be empty, which yields an empty list.
                XmlNode listNode = doc.SelectSingleNode("/syveVelResponse/commandList");
                if (listNode == null)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "XML does not include /syveVelResponse/commandList tag.",
                        "", true);
                    return false;
                }

                // The value attribute must exist, but it may be an empty string. Splitting an
                // empty string gives a single empty entry, which the blank check below discards.
                XmlAttribute valueAttr = listNode.Attributes["value"];
                if (valueAttr == null)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "XML does not include value attribute in /syveVelResponse/commandList tag.",
                        "", true);
                    return false;
                }

                Dictionary<string, int> tmpD = new Dictionary<string, int>();
                // Splits on commas only and trims each part. For example, "RUN, STOP ,RUN,,"
                // splits into "RUN", " STOP ", "RUN", "" and "". After trimming, the blanks are
                // dropped and the second RUN collapses into the first, leaving RUN and STOP.
                // Spaces inside a name are kept.
                foreach (string s in Regex.Split(valueAttr.InnerText.Trim(), "[,]"))
                {
                    CTR.ReduceCpuTime();

                    string ss = s.Trim();

                    // Remove duplicate commands
                    if (ss != "")
                    {
                        // Dictionary keys act as a set: assigning the same key again overwrites it
                        // instead of adding a second entry, which removes duplicate commands.
                        tmpD[ss] = 0;
                    }
                }

                foreach (string s in tmpD.Keys)
                {
                    CTR.ReduceCpuTime();

                    if (commandL.Contains(s) == false)
                    {
                        commandL.Add(s);
                    }
                }

                // oneTimeCommandList is required as well. Without it the method returns false even
                // though commandL is already filled, so the continuous commands of this response
                // do not run either.
                XmlNode oneTimeCommandListNode = doc.SelectSingleNode("/syveVelResponse/oneTimeCommandList");
                if (oneTimeCommandListNode == null)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "XML does not include /syveVelResponse/oneTimeCommandList tag.",
                        "", true);
                    return false;
                }

                valueAttr = oneTimeCommandListNode.Attributes["value"];
                if (valueAttr == null)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "XML does not include value attribute in /syveVelResponse/oneTimeCommandList tag.",
                        "", true);
                    return false;
                }
                // The raw attribute text is stored before trimming and splitting, because it is
                // only used for log messages.
                oneTimeCommandReceived = valueAttr.InnerText;

                // The dictionary is reused, so it is cleared first; otherwise continuous commands
                // would leak into the one-time list.
                tmpD.Clear();
                foreach (string s in Regex.Split(valueAttr.InnerText.Trim(), "[,]"))
                {
                    CTR.ReduceCpuTime();

                    string ss = s.Trim();

                    // Remove duplicate commands
                    if (ss != "")
                    {
                        tmpD[ss] = 0;
                    }
                }

                foreach (string s in tmpD.Keys)
                {
                    CTR.ReduceCpuTime();

                    if (oneTimeCommandL.Contains(s) == false)
                    {
                        oneTimeCommandL.Add(s);
                    }
                }

                CTR.ReduceCpuTime();

                // A missing seq attribute fails the whole response, but a seq that is present and
                // not numeric does not (see below).
                XmlAttribute seqAttr = oneTimeCommandListNode.Attributes["seq"];
                if (seqAttr == null)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "XML does not include seq attribute in /syveVelResponse/oneTimeCommandList tag.",
                        "", true);
                    return false;
                }

                int value;
                // Surrounding spaces are trimmed before parsing, so " 7 " gives 7. "7a" fails to
                // parse and sets -1: the continuous list still runs, but the one-time list is
                // rejected by the sequence check.
                if (int.TryParse(seqAttr.InnerText.Trim(), out value))
                {
                    oneTimeCommandSeq = value;
                }
                else
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "seq attribute in /syveVelResponse/oneTimeCommandList tag is not a number. " +
                        "seq = " + seqAttr.InnerText,
                        "", true);
                    oneTimeCommandSeq = -1;
                }


                // Optional element. Because allOptions is cleared for every response,
                // INSTALL_CLOUDENDURE_AGENT works only when this element arrives in the same
                // response.
                XmlNode cloudEndureInstallationOptionsNode = doc.SelectSingleNode("/syveVelResponse/cloudEndureInstallationOptions");
                if (cloudEndureInstallationOptionsNode != null)
                {
                    allOptions["cloudEndureInstallationOptions"] = cloudEndureInstallationOptionsNode.InnerText.Trim();
                }

                // commandOption is required even when no command in the response uses it. An empty
                // element is accepted and stored as "", which commands that need options reject
                // with a log line.
                XmlNode commandOptionNode = doc.SelectSingleNode("/syveVelResponse/commandOption");
                if (commandOptionNode == null)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            "XML does not include /syveVelResponse/commandOption tag.",
                            "", true);
                    return false;
                }

                // Stored trimmed, so an element containing only whitespace counts as missing for
                // the commands that check for "".
                this.commandOption = commandOptionNode.InnerText.Trim();

                return true;
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);

                if (e.GetType() == typeof(System.Threading.ThreadInterruptedException))
                {
                    throw new System.Threading.ThreadInterruptedException();
                }
            }

            // Reached only after the outer catch has logged an exception other than
            // ThreadInterruptedException.
            return false;
        }

        /// <summary>
        /// Starts the SyveVel service when it is not running, unless MonitorW.AgentStopCount has
        /// reached five or MonitorW.SleepMonitoring is set. logCommandMsg is false when
        /// SwitchProduct calls it, which suppresses the line that reports a received RUN command.
        /// </summary>
        private static void RunAgent(bool logCommandMsg = true)
        {
            try
            {
                bool originalVal;

                // The old StopMonitoringAgent value is saved so it can be restored if the start
                // fails. The flag is cleared before the checks, so in the two blocked branches
                // below it stays false.
                originalVal = MonitorW.StopMonitoringAgent;
                MonitorW.StopMonitoringAgent = false;

                // Both limits must allow a start. When both block it, only the stop-count message
                // is logged, because that branch is tested first.
                if (MonitorW.AgentStopCount < 5
                    && MonitorW.SleepMonitoring == false)
                {
                    ServiceControllerStatus status = ServiceHelper.GetServiceStatus("SyveVel", "");

                    // Any state other than Running, such as Stopped or Paused, leads to a start
                    // attempt. An already running service is left as it is, with nothing logged.
                    if (status != ServiceControllerStatus.Running)
                    {
                        // Running agent here
                        if (logCommandMsg == true)
                        {
                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                "The watchdog received " + AllCommand.RUN.ToString() +
                                " command when the agent status is " + status.ToString() + ".", "", true);
                        }

                        // The caller label passed to StartService is built from reflection and
                        // comes out as "Command.RunAgent()".
                        if (ServiceHelper.StartService("SyveVel", MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name + "()"))
                        {
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "The watchdog started the agent.", "", true);
                        }
                        else
                        {
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "The watchdog failed to start the agent.", "", true);

                            // On a failed start the monitoring flag goes back to what it was
                            // before this call, so a start that did not happen does not change how
                            // the agent is monitored.
                            MonitorW.StopMonitoringAgent = originalVal;
                        }

                        // Do not take any action after running agent.
                        // "Before" status will be treated as "after" status at next cycle and anyway this function will not be called unless the agent status becomes "Pause".
                    }
                }
                else if (MonitorW.AgentStopCount >= 5)
                {
                    // Start refused because the recorded stop count is five or more.
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "The watchdog cannot start the agent. The agent is unstable.", "", true);
                }
                else if (MonitorW.SleepMonitoring == true)
                {
                    // Start refused because MonitorW.SleepMonitoring is set.
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "The watchdog cannot start the agent. The agent should be stopped for a while due to excessive resource usage.",
                        "", true);
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);
                if (e.GetType() == typeof(System.Threading.ThreadInterruptedException))
                {
                    throw new System.Threading.ThreadInterruptedException();
                }
            }
        }

        /// <summary>
        /// Stops the SyveVel service and then makes sure no process of that name or of the
        /// initial-task executable is left running. It can block for a long time: up to 7 s grace,
        /// 5 s after killing, 12 s before the initial-task check and another 5 s after that kill,
        /// about 29 s in total plus the service calls.
        /// </summary>
        public static void StopAgent(bool logCommandMsg = true)
        {
            try
            {
                bool isStopped = false;        // To immediately send status even when latest status is AGENT_STOPPED
                bool originalVal;

                // StopMonitoringAgent is set to true before the service is touched. It is put back
                // to its old value only if the forced kill below fails.
                originalVal = MonitorW.StopMonitoringAgent;
                MonitorW.StopMonitoringAgent = true;

                ServiceControllerStatus status = ServiceHelper.GetServiceStatus("SyveVel", "");
                // An already stopped service skips the stop call, but the process checks still
                // run. This catches a process that remains after its service reports Stopped.
                if (status != ServiceControllerStatus.Stopped)
                {
                    // Stopping agent here
                    if (logCommandMsg == true)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            "The watchdog got " + AllCommand.STOP.ToString() +
                            " command when the agent status is " + status.ToString() + ".",
                            "", true);
                    }

                    // A clean service stop alone is enough to mark the agent as stopped, even if
                    // the process needs the forced kill below.
                    if (ServiceHelper.StopService("SyveVel", ""))
                    {
                        isStopped = true;
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "The watchdog stopped the agent normally.", "", true);
                    }
                    else
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "The watchdog failed to stop the agent normally.", "", true);
                    }
                }

                // The process is looked up by the same name as the service.
                string processName = "SyveVel";

                // If any process is still present, the method waits 7 s for it to exit by itself
                // before checking again.
                Process[] ps = Process.GetProcessesByName(processName);
                if (ps.Length > 0)
                {
                    Thread.Sleep(7 * 1000);
                }

                // Process list taken again after the grace period; only processes still alive now
                // are killed.
                ps = Process.GetProcessesByName(processName);
                if (ps.Length > 0)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "The watchdog kills the process " + processName + ".exe forcibly.", "", true);

                    // Every matching process is killed, since the name lookup can return more than
                    // one.
                    foreach (Process p in ps)
                    {
                        ProcessHelper.KillProcess(p, processName);
                    }

                    // Logging waits for 5 sec to be made surely. However worker thread normally ends within 1 sec, it needs to check stop command.
                    Thread.Sleep(5 * 1000);

                    ps = Process.GetProcessesByName(processName);
                    // The kill counts as successful only when no process of that name remains
                    // after the 5 s wait.
                    if (ps.Length == 0)
                    {
                        isStopped = true;
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "The watchdog successfuly killed the process " + processName + ".exe.", "", true);
                    }
                    else
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "The watchdog failed to kill the process " + processName + ".exe.", "", true);

                        // The monitoring flag is restored only when the forced kill fails, which
                        // lets monitoring carry on for a process that is still alive.
                        MonitorW.StopMonitoringAgent = originalVal;
                    }
                }

                // The initial-task check applies only when Parameters.IsAgentlessDC is false. The
                // 12 s wait happens whenever that holds, even if nothing was running.
                if (Parameters.IsAgentlessDC == false)
                {
                    // Waits 12 s before looking for the initial-task process.
                    Thread.Sleep(12 * 1000);

                    // Kill initial task exe if it is alive
                    processName = Path.GetFileNameWithoutExtension(LocalStorage.GetSyveVel35File());
                    // The process name is the initial-task file name without its extension, as
                    // returned by LocalStorage.GetSyveVel35File.
                    ps = Process.GetProcessesByName(processName);
                    if (ps.Length > 0)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "The watchdog kills the process " + processName + ".exe forcibly.", "", true);

                        foreach (Process p in ps)
                        {
                            ProcessHelper.KillProcess(p, processName);
                        }

                        // Waits 5 s after the kill before checking whether the initial-task
                        // process has gone.
                        Thread.Sleep(5 * 1000);

                        ps = Process.GetProcessesByName(processName);
                        if (ps.Length > 0)
                        {
                            // A surviving initial-task process is only logged; it has no effect on
                            // isStopped or on the monitoring flag.
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "The watchdog failed to kill the process " + processName + ".exe forcibly.", "", true);
                        }
                    }
                }

                // If STOP arrives while the service is already stopped and no process is left,
                // isStopped stays false and the flag is not set.
                if (isStopped == true)
                {
                    StatusReporter.sendStatusReportConsecutively = true;
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);

                if (e.GetType() == typeof(System.Threading.ThreadInterruptedException))
                {
                    throw new System.Threading.ThreadInterruptedException();
                }
            }
        }

        /// <summary>
        /// Dispatches each command string in order, by exact comparison with AllCommand names or by
        /// a fixed prefix. Toggle commands mark themselves in commandReceived and act only when
        /// they switch from off to on. For continuous lists, the pass after the loop switches off
        /// any enabled toggle that was not marked. One-shot commands act every time they appear.
        /// </summary>
        private void RunCommand(CmdType cmdType, List<string> commands, CpuTimeReduction CTR)
        {
            try
            {
                // One flag per AllCommand member, indexed by the member's integer value. This
                // relies on the enum values running from zero without gaps, because Enum.GetNames
                // supplies only the count.
                bool[] commandReceived = new bool[Enum.GetNames(typeof(AllCommand)).Length];

                foreach (string s in commands)
                {
                    CTR.ReduceCpuTime();

                    // NO_CMD only logs and marks nothing. A continuous list made of NO_CMD alone
                    // therefore lets the pass after the loop switch off every toggle that is
                    // currently enabled, including STOP.
                    if (s == AllCommand.NO_CMD.ToString())
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            "The watchdog received " + s + " command.", "", true);
                    }
                    else if (s == AllCommand.STOP.ToString())
                    {
                        // STOP is marked even when it is already enabled, which stops the pass
                        // after the loop from cancelling it. StopAgent is called every cycle that
                        // STOP stays in the list, so each such cycle pays at least the 12 s wait
                        // when the setup is not agentless.
                        commandReceived[(int)AllCommand.STOP] = true;

                        if (Parameters.CmdEnabled[(int)AllCommand.STOP] == false)
                        {
                            // The enabled state is written to the command file as "1" before the
                            // in-memory flag changes.
                            MultipleFileAccess.WriteAllText(LocalStorage.GetCmdFile(AllCommand.STOP.ToString()), "1");
                            Parameters.CmdEnabled[(int)AllCommand.STOP] = true;
                        }

                        StopAgent(true);
                    }
                    else
                    {
                        CTR.ReduceCpuTime();

                        // RUN clears an active STOP (file set to "0") and then calls RunAgent,
                        // which still honours the stop-count and sleep limits. RUN marks nothing
                        // itself; if STOP and RUN both appear, each acts in the order of commandL.
                        if (s == AllCommand.RUN.ToString())
                        {
                            if (Parameters.CmdEnabled[(int)AllCommand.STOP] == true)
                            {
                                MultipleFileAccess.WriteAllText(LocalStorage.GetCmdFile(AllCommand.STOP.ToString()), "0");
                                Parameters.CmdEnabled[(int)AllCommand.STOP] = false;
                            }

                            RunAgent(true);
                        }
                        else if (s == AllCommand.RUN_ANYWAY.ToString())
                        {
                            // Like RUN, this first clears an active STOP.
                            if (Parameters.CmdEnabled[(int)AllCommand.STOP] == true)
                            {
                                MultipleFileAccess.WriteAllText(LocalStorage.GetCmdFile(AllCommand.STOP.ToString()), "0");
                                Parameters.CmdEnabled[(int)AllCommand.STOP] = false;
                            }

                            // Unlike RunAgent, this sets StopMonitoringAgent to true and skips the
                            // stop-count and sleep checks, so the service is started even when RUN
                            // would refuse. The flag is not restored if the start fails.
                            MonitorW.StopMonitoringAgent = true;

                            // Only the SyveVel service status is checked; an already running
                            // service is left alone with nothing logged.
                            ServiceControllerStatus status = ServiceHelper.GetServiceStatus("SyveVel", "");
                            if (status != ServiceControllerStatus.Running)
                            {
                                // Running agent here
                                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                    "The watchdog received " + s +
                                    " command when the agent status is " + status.ToString() + ".", "", true);

                                // Same start call as in RunAgent, but the caller label here
                                // resolves to "Command.RunCommand()".
                                if (ServiceHelper.StartService("SyveVel", MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name + "()"))
                                {
                                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "The watchdog started the agent.", "", true);
                                }
                                else
                                {
                                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "The watchdog failed to start the agent.", "", true);
                                }

                                // Do not take any action after running agent.
                                // "Before" status will be treated as "after" status at next cycle and anyway this function will not be called unless the agent status becomes "Pause".
                            }
                        }
                        else
                        {
                            CTR.ReduceCpuTime();

                            // The main replication service is stopped only if it is not already
                            // stopped. The companion services below are stopped every time, and
                            // their results are ignored.
                            if (s == AllCommand.STOP_CLOUDENDURE_AGENT.ToString())
                            {
                                ServiceControllerStatus ecStatus = ServiceHelper.GetServiceStatus("AwsReplicationService", "windows_service_wrapper");

                                if (ecStatus != ServiceControllerStatus.Stopped)
                                {
                                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                        "The watchdog received " + s + " command when CloudEndure status is " + ecStatus.ToString() + ".", "", true);

                                    if (ServiceHelper.StopService("AwsReplicationService", "windows_service_wrapper") == true)
                                    {
                                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "The watchdog stopped the CloudEndure agent.", "", true);
                                    }
                                    else
                                    {
                                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "The watchdog failed to stop the CloudEndure agent.", "", true);
                                    }
                                }

                                // Stop every time
                                ServiceHelper.StopService("AwsReplicationPostConvertService", "windows_service_wrapper");
                                // Results of these stop calls are not checked, so a companion
                                // service that fails to stop leaves no log line here.
                                ServiceHelper.StopService("AwsReplicationVolumeUpdaterService", "windows_service_wrapper");
                                ServiceHelper.StopService("AwsReplicationDriverLogger", "windows_service_wrapper");
                                ServiceHelper.StopService("AwsReplicationLogger", "windows_service_wrapper");
                            }
                            else if (s == AllCommand.RUN_CLOUDENDURE_AGENT.ToString())
                            {
                                // The main service is started only if it is not already running.
                                // Unlike the stop branch, the start calls pass just the service
                                // name.
                                ServiceControllerStatus ecStatus = ServiceHelper.GetServiceStatus("AwsReplicationService", "windows_service_wrapper");

                                if (ecStatus != ServiceControllerStatus.Running)
                                {
                                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                        "The watchdog received " + s + " command when CloudEndure status is " + ecStatus.ToString() + ".", "", true);

                                    // Starting the main service is the only step of this branch
                                    // whose success or failure is logged.
                                    if (ServiceHelper.StartService("AwsReplicationService") == true)
                                    {
                                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "The watchdog started the CloudEndure agent.", "", true);
                                    }
                                    else
                                    {
                                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "The watchdog failed to start the CloudEndure agent.", "", true);
                                    }
                                }

                                // The four companion services are started on every
                                // RUN_CLOUDENDURE_AGENT command, whatever the main service's
                                // state, and their results are ignored.
                                ServiceHelper.StartService("AwsReplicationPostConvertService");
                                ServiceHelper.StartService("AwsReplicationVolumeUpdaterService");
                                ServiceHelper.StartService("AwsReplicationDriverLogger");
                                ServiceHelper.StartService("AwsReplicationLogger");
                            }
                            else
                            {
                                CTR.ReduceCpuTime();

                                // One-shot command: nothing is marked in commandReceived, so it
                                // runs again on every cycle it stays in a list.
                                if (s == AllCommand.UNINSTALL_CLOUDENDURE_AGENT.ToString())
                                {
                                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                        "The watchdog received " + s + " command.", "", true);

                                    cloudEndure.Uninstall();
                                }
                                else if (s.StartsWith(AllCommand.SET_WATCHDOG_STATUS_SEND_INTERVAL.ToString() + "="))
                                {
                                    // The command is marked as received even if its number does
                                    // not parse. A malformed value therefore keeps the current
                                    // interval and does not trigger the reset to the default in
                                    // the pass after the loop.
                                    commandReceived[(int)AllCommand.SET_WATCHDOG_STATUS_SEND_INTERVAL] = true;

                                    // WatchdogStatusSendInterval value is stored in file
                                    int intValue;
                                    // 34 is the length of the prefix
                                    // "SET_WATCHDOG_STATUS_SEND_INTERVAL=", so the substring is
                                    // the number after the equals sign. For example,
                                    // "SET_WATCHDOG_STATUS_SEND_INTERVAL=15" gives "15", a
                                    // TimeSpan of 15 minutes. A prefix with nothing after it fails
                                    // the length check and is ignored.
                                    if (s.Length > 34 &&
                                        Int32.TryParse(s.Substring(34), out intValue))
                                    {
                                        TimeSpan tmp = new TimeSpan(0, intValue, 0);

                                        // The file is written and the change logged only when the
                                        // interval actually changes, so a repeated command does no
                                        // I/O.
                                        if (StatusReporter.WatchdogStatusSendInterval != tmp)
                                        {
                                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                "The watchdog set WatchdogStatusSendInterval to " + tmp.TotalMinutes.ToString() + " min.", "", true);

                                            // Persisted as whole minutes in text, for example
                                            // "15".
                                            MultipleFileAccess.WriteAllText(LocalStorage.GetCmdFile(AllCommand.SET_WATCHDOG_STATUS_SEND_INTERVAL.ToString()), tmp.TotalMinutes.ToString());

                                            StatusReporter.WatchdogStatusSendInterval = tmp;
                                        }
                                    }
                                }
                                else
                                {
                                    CTR.ReduceCpuTime();

                                    // Toggle that acts only when it is switched on. While it stays
                                    // in the continuous list nothing is repeated. When it
                                    // disappears, the pass after the loop calls SetDc with false
                                    // for the same tag.
                                    if (s == AllCommand.SCAN_CONNECTION.ToString())
                                    {
                                        commandReceived[(int)AllCommand.SCAN_CONNECTION] = true;

                                        if (Parameters.CmdEnabled[(int)AllCommand.SCAN_CONNECTION] == false)
                                        {
                                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                "The watchdog received " + s + " command.", "", true);

                                            // Enables SCAN_CONNECTION_DATA through SelectiveDc;
                                            // the matching disable call is in the switch-off pass.
                                            SelectiveDc.SetDc(new List<TagName> { TagName.SCAN_CONNECTION_DATA }, true, CTR);

                                            Parameters.CmdEnabled[(int)AllCommand.SCAN_CONNECTION] = true;
                                        }
                                    }
                                    else if (s == AllCommand.UPLOAD_LOG_GENERAL.ToString())
                                    {
                                        // Toggle kept in a command file: "1" is written when it is
                                        // switched on, and the switch-off pass writes "0".
                                        commandReceived[(int)AllCommand.UPLOAD_LOG_GENERAL] = true;

                                        if (Parameters.CmdEnabled[(int)AllCommand.UPLOAD_LOG_GENERAL] == false)
                                        {
                                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "The watchdog received " + s + " command.", "", true);

                                            MultipleFileAccess.WriteAllText(LocalStorage.GetCmdFile(AllCommand.UPLOAD_LOG_GENERAL.ToString()), "1");

                                            Parameters.CmdEnabled[(int)AllCommand.UPLOAD_LOG_GENERAL] = true;
                                        }
                                    }
                                    else if (s == AllCommand.UPLOAD_LOG_CONSECUTIVELY.ToString())
                                    {
                                        // Same file-backed toggle as UPLOAD_LOG_GENERAL, with its
                                        // own command file.
                                        commandReceived[(int)AllCommand.UPLOAD_LOG_CONSECUTIVELY] = true;

                                        if (Parameters.CmdEnabled[(int)AllCommand.UPLOAD_LOG_CONSECUTIVELY] == false)
                                        {
                                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                "The watchdog received " + s + " command.", "", true);

                                            MultipleFileAccess.WriteAllText(LocalStorage.GetCmdFile(AllCommand.UPLOAD_LOG_CONSECUTIVELY.ToString()), "1");

                                            Parameters.CmdEnabled[(int)AllCommand.UPLOAD_LOG_CONSECUTIVELY] = true;
                                        }
                                    }
                                    else
                                    {
                                        CTR.ReduceCpuTime();

                                        // One-shot: compresses the backup log into the data folder
                                        // under a prefix of "log-backup_" followed by the current
                                        // UTC time in Unix milliseconds. A debug build also writes
                                        // a copy to the temp folder. An empty log produces no
                                        // file.
                                        if (s == AllCommand.GET_LOG.ToString())
                                        {
                                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                "The watchdog received " + s + " command.", "", true);

                                            string watchdogLog = MultipleFileAccess.ReadAllText(LocalStorage.GetBackupLogFile());

                                            if (watchdogLog != "")
                                            {
                                                string fileNamePrefix = String.Format("{0}_{1}",
                                                    "log-backup",
                                                    Util.GetUnixMilliSec(DateTime.UtcNow));

                                                FileDbHelper.CompressToFile(
                                                    watchdogLog,
                                                    fileNamePrefix,
                                                    LocalStorage.GetDataFolder(),
                                                    CTR);

                                                if (Parameters.IsDebugMsi == true)
                                                {
                                                    FileDbHelper.CompressToFile(
                                                        watchdogLog,
                                                        fileNamePrefix,
                                                        LocalStorage.GetTempFolder(),
                                                        CTR);
                                                }

                                                // The reference is dropped before GC.Collect, so the
                                                // forced collection can reclaim the log text before
                                                // the next command runs.
                                                watchdogLog = null;
                                                GC.Collect();
                                            }
                                        }
                                        else if (s == AllCommand.GET_LINUX_LOG.ToString())
                                        {
                                            // Same as GET_LOG, but reads the Linux backup log file
                                            // and uses the same "log-backup" prefix.
                                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                "The watchdog received " + s + " command.", "", true);

                                            string watchdogLog = MultipleFileAccess.ReadAllText(LocalStorage.GetLinuxBackupLogFile());

                                            if (watchdogLog != "")
                                            {
                                                string fileNamePrefix = String.Format("{0}_{1}",
                                                    "log-backup",
                                                    Util.GetUnixMilliSec(DateTime.UtcNow));

                                                FileDbHelper.CompressToFile(
                                                    watchdogLog,
                                                    fileNamePrefix,
                                                    LocalStorage.GetDataFolder(),
                                                    CTR);

                                                if (Parameters.IsDebugMsi == true)
                                                {
                                                    FileDbHelper.CompressToFile(
                                                        watchdogLog,
                                                        fileNamePrefix,
                                                        LocalStorage.GetTempFolder(),
                                                        CTR);
                                                }

                                                watchdogLog = null;
                                                GC.Collect();
                                            }
                                        }
                                        else if (s == AllCommand.GET_HOST_INFO.ToString())
                                        {
                                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                "The watchdog received " + s + " command.", "", true);

                                            // One-shot upload of the host-info file, with password
                                            // attributes removed before compressing. For example,
                                            // <h user="a" password="x" host="b"/> becomes <h
                                            // user="a" host="b"/>, because the pattern also takes
                                            // the spaces after the closing quote.
                                            string hostInfoStr = MultipleFileAccess.ReadAllText(LocalStorage.GetHostInfoFile());

                                            if (hostInfoStr == "")
                                            {
                                                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                    "Host info file is empty.", "", true);
                                            }
                                            else
                                            {
                                                // Remove password from files
                                                hostInfoStr = Regex.Replace(hostInfoStr, "password=\"[^\"]*\"[ ]*", "");

                                                // Host-info output reuses the "log-backup" prefix;
                                                // only the content differs from GET_LOG.
                                                string fileNamePrefix = String.Format("{0}_{1}",
                                                    "log-backup",
                                                    Util.GetUnixMilliSec(DateTime.UtcNow));

                                                FileDbHelper.CompressToFile(
                                                    hostInfoStr,
                                                    fileNamePrefix,
                                                    LocalStorage.GetDataFolder(),
                                                    CTR);

                                                if (Parameters.IsDebugMsi == true)
                                                {
                                                    FileDbHelper.CompressToFile(
                                                        hostInfoStr,
                                                        fileNamePrefix,
                                                        LocalStorage.GetTempFolder(),
                                                        CTR);
                                                }

                                                hostInfoStr = null;
                                                GC.Collect();
                                            }
                                        }
                                        else
                                        {
                                            CTR.ReduceCpuTime();

                                            if (s == AllCommand.GET_HOST_INFO_BACKUP.ToString())
                                            {
                                                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                    "The watchdog received " + s + " command.", "", true);

                                                // Same as GET_HOST_INFO, but reads the backup copy
                                                // of the host-info file.
                                                string hostInfoStr = MultipleFileAccess.ReadAllText(LocalStorage.GetHostInfoBackupFile());

                                                if (hostInfoStr == "")
                                                {
                                                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                        "Host info backup file is empty.", "", true);
                                                }
                                                else
                                                {
                                                    // Remove password from files
                                                    hostInfoStr = Regex.Replace(hostInfoStr, "password=\"[^\"]*\"[ ]*", "");

                                                    string fileNamePrefix = String.Format("{0}_{1}",
                                                        "log-backup",
                                                        Util.GetUnixMilliSec(DateTime.UtcNow));

                                                    FileDbHelper.CompressToFile(
                                                        hostInfoStr,
                                                        fileNamePrefix,
                                                        LocalStorage.GetDataFolder(),
                                                        CTR);

                                                    if (Parameters.IsDebugMsi == true)
                                                    {
                                                        FileDbHelper.CompressToFile(
                                                            hostInfoStr,
                                                            fileNamePrefix,
                                                            LocalStorage.GetTempFolder(),
                                                            CTR);
                                                    }

                                                    hostInfoStr = null;
                                                    GC.Collect();
                                                }
                                            }
                                            else if (s == AllCommand.RECOVER_HOST_INFO.ToString())
                                            {
                                                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                    "The watchdog received " + s + " command.", "", true);

                                                // A new T_HostInfoXml is created for each command,
                                                // and RecoverTable is called on it.
                                                T_HostInfoXml tableHostInfo = new T_HostInfoXml();
                                                tableHostInfo.RecoverTable();
                                            }
                                            else
                                            {
                                                CTR.ReduceCpuTime();

                                                if (s == AllCommand.GET_MSI_LOG.ToString())
                                                {
                                                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                        "The watchdog received " + s + " command.", "", true);

                                                    // Uploads the file that the msiexec calls in
                                                    // InstallNewMSI and Uninstall write their verbose
                                                    // log to. This is how the outcome of an upgrade or
                                                    // uninstall, which those methods cannot see, reaches
                                                    // the server. The prefix is "log-msi".
                                                    string msiLog = MultipleFileAccess.ReadAllText(LocalStorage.GetMsiLogFile());

                                                    if (msiLog != "")
                                                    {
                                                        string fileNamePrefix = String.Format("{0}_{1}",
                                                            "log-msi",
                                                            Util.GetUnixMilliSec(DateTime.UtcNow));

                                                        FileDbHelper.CompressToFile(
                                                            msiLog,
                                                            fileNamePrefix,
                                                            LocalStorage.GetDataFolder(),
                                                            CTR);

                                                        if (Parameters.IsDebugMsi == true)
                                                        {
                                                            FileDbHelper.CompressToFile(
                                                                msiLog,
                                                                fileNamePrefix,
                                                                LocalStorage.GetTempFolder(),
                                                                CTR);
                                                        }

                                                        msiLog = null;
                                                        GC.Collect();
                                                    }
                                                }
                                                else if (s == AllCommand.GENERATE_NEW_UUID.ToString())
                                                {
                                                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                        "The watchdog received " + s + " command.", "", true);

                                                    // Guid.ToString gives the 36-character hyphenated
                                                    // form. Only the UUID file is written; no in-memory
                                                    // value in this class changes.
                                                    string newUUID = Guid.NewGuid().ToString();

                                                    MultipleFileAccess.WriteAllText(LocalStorage.GetSoftwareUuidFile(), newUUID);

                                                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                        "New UUID is " + newUUID + ".", "", true);
                                                }
                                                else if(s == AllCommand.REGISTER.ToString())
                                                {
                                                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                        "The watchdog received " + s + " command.", "", true);

                                                    // Runs registration through a new InitialTask,
                                                    // passing Parameters.CTR instead of the CTR given to
                                                    // RunCommand.
                                                    InitialTask initialTask = new InitialTask();
                                                    initialTask.RegisterAgent((int)Parameters.InitialTask.REGISTER, Parameters.CTR);
                                                }
                                                else if (s == AllCommand.GET_CLOUDENDURE_AGENT_LOG.ToString())
                                                {
                                                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                        "The watchdog received " + s + " command.", "", true);

                                                    // Same upload pattern as GET_LOG, for the agent
                                                    // binary log file, with the prefix
                                                    // "log-cloudendure-bin".
                                                    string cloudEndureBinLog = MultipleFileAccess.ReadAllText(LocalStorage.GetCloudEndureBinFile());

                                                    if (cloudEndureBinLog != "")
                                                    {
                                                        string fileNamePrefix = String.Format("{0}_{1}",
                                                            "log-cloudendure-bin",
                                                            Util.GetUnixMilliSec(DateTime.UtcNow));

                                                        FileDbHelper.CompressToFile(
                                                            cloudEndureBinLog,
                                                            fileNamePrefix,
                                                            LocalStorage.GetDataFolder(),
                                                            CTR);

                                                        if (Parameters.IsDebugMsi == true)
                                                        {
                                                            FileDbHelper.CompressToFile(
                                                                cloudEndureBinLog,
                                                                fileNamePrefix,
                                                                LocalStorage.GetTempFolder(),
                                                                CTR);
                                                        }

                                                        cloudEndureBinLog = null;
                                                        GC.Collect();
                                                    }
                                                }
                                                else
                                                {
                                                    CTR.ReduceCpuTime();

                                                    // Needs the cloudEndureInstallationOptions element
                                                    // from the same response. Without it only a log line
                                                    // is written and nothing is installed.
                                                    if (s == AllCommand.INSTALL_CLOUDENDURE_AGENT.ToString())
                                                    {
                                                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                            "The watchdog received " + s + " command.", "", true);

                                                        String str;

                                                        // The option string is copied into the helper's
                                                        // option field just before Install, so Install runs
                                                        // with this response's value.
                                                        if (!allOptions.TryGetValue("cloudEndureInstallationOptions", out str))
                                                        {
                                                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                "cloudEndureInstallationOptions is missing.", "", true);
                                                        }
                                                        else
                                                        {
                                                            cloudEndure.option = str;
                                                            cloudEndure.Install();
                                                        }
                                                    }
                                                    else if (s == AllCommand.INSTALL_ASR_CONFIGURATION_SERVER.ToString())
                                                    {
                                                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                            "The watchdog received " + s + " command.", "", true);

                                                        // Commands that take commandOption refuse an empty
                                                        // value, which covers both an empty element and one
                                                        // containing only whitespace, since the text was
                                                        // trimmed.
                                                        if (commandOption == "")
                                                        {
                                                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                "commandOption is missing.", "", true);
                                                        }
                                                        else
                                                        {
                                                            asr.option = commandOption;
                                                            asr.InstallConfigurationServer();
                                                        }
                                                    }
                                                    else if (s == AllCommand.INSTALL_ASR_AGENT.ToString())
                                                    {
                                                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                            "The watchdog received " + s + " command.", "", true);

                                                        if (commandOption == "")
                                                        {
                                                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                "commandOption is missing.", "", true);
                                                        }
                                                        else
                                                        {
                                                            asr.option = commandOption;
                                                            asr.InstallAgent();
                                                        }
                                                    }
                                                    else if (s == AllCommand.UNINSTALL_ASR_CONFIGURATION_SERVER.ToString())
                                                    {
                                                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                            "The watchdog received " + s + " command.", "", true);

                                                        // One-shot uninstall through the asr helper; no
                                                        // options are needed.
                                                        asr.UninstallConfigurationServer();
                                                    }
                                                    else
                                                    {
                                                        CTR.ReduceCpuTime();

                                                        if (s == AllCommand.UNINSTALL_ASR_AGENT.ToString())
                                                        {
                                                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                "The watchdog received " + s + " command.", "", true);

                                                            // One-shot agent uninstall through the asr helper.
                                                            asr.UninstallAgent();
                                                        }
                                                        else if(s == AllCommand.GET_ASR_CONFIGURATION_SERVER_PASSPHRASE.ToString())
                                                        {
                                                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                "The watchdog received " + s + " command.", "", true);

                                                            // One-shot; the asr helper does the work and nothing
                                                            // is done here with its result.
                                                            asr.GetAsrConfigServerPassphrase();
                                                        }
                                                        else if (s == "RUN_ASR_SERVICE_cxprocessserver" ||
                                                          s == "RUN_ASR_SERVICE_svagents" ||
                                                          s == "RUN_ASR_SERVICE_obengine" ||
                                                          s == "RUN_ASR_SERVICE_dra" ||
                                                          s == "RUN_ASR_SERVICE_tmansvc" ||
                                                          s == "RUN_ASR_SERVICE_InMage Scout Application Service")
                                                        {
                                                            // Only these six exact service names are accepted.
                                                            // Any other RUN_ASR_SERVICE_ suffix falls through to
                                                            // the unknown-command log at the end of the chain.
                                                            CTR.ReduceCpuTime();

                                                            // The service name is whatever follows the prefix;
                                                            // for example, "RUN_ASR_SERVICE_dra" starts the
                                                            // service "dra". A name containing spaces survives
                                                            // because the list is split on commas and trimmed
                                                            // only at its ends.
                                                            string serviceName = s.Substring("RUN_ASR_SERVICE_".Length);
                                                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                "The watchdog received RUN_ASR_SERVICE_" + serviceName + " command.",
                                                                "", true);

                                                            ServiceHelper.StartService(serviceName);
                                                        }
                                                        else
                                                        {
                                                            CTR.ReduceCpuTime();

                                                            if (s == "STOP_ASR_SERVICE_cxprocessserver" ||
                                                              s == "STOP_ASR_SERVICE_svagents" ||
                                                              s == "STOP_ASR_SERVICE_obengine" ||
                                                              s == "STOP_ASR_SERVICE_dra" ||
                                                              s == "STOP_ASR_SERVICE_tmansvc" ||
                                                              s == "STOP_ASR_SERVICE_InMage Scout Application Service")
                                                            {
                                                                CTR.ReduceCpuTime();

                                                                // Mirror of the RUN_ASR_SERVICE_ branch with the
                                                                // same six names. The stop result is ignored.
                                                                string serviceName = s.Substring("STOP_ASR_SERVICE_".Length);
                                                                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                    "The watchdog received STOP_ASR_SERVICE_" + serviceName + " command.",
                                                                    "", true);

                                                                ServiceHelper.StopService(serviceName, "");
                                                            }
                                                            else
                                                            {
                                                                CTR.ReduceCpuTime();

                                                                // Only the one command named by this enum member is
                                                                // allowed. The part after "RUN_ASR_CMD_" is passed
                                                                // to asr.RunCmd, here "cdpcli".
                                                                if(s == AllCommand.RUN_ASR_CMD_cdpcli.ToString())
                                                                {
                                                                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                        "The watchdog received " + s + " command.", "", true);

                                                                    string command = s.Substring("RUN_ASR_CMD_".Length);

                                                                    asr.RunCmd(command);
                                                                }
                                                                else if (s == AllCommand.INSTALL_RIVERMEADOW_AGENT.ToString())
                                                                {
                                                                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                        "The watchdog received " + s + " command.", "", true);

                                                                    riverMeadow.AgentInstall();
                                                                }
                                                                else if (s == AllCommand.UNINSTALL_RIVERMEADOW_AGENT.ToString())
                                                                {
                                                                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                        "The watchdog received " + s + " command.", "", true);

                                                                    riverMeadow.AgentUninstall();
                                                                }
                                                                else if (s == AllCommand.INSTALL_DMA.ToString())
                                                                {
                                                                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                        "The watchdog received " + s + " command.", "", true);

                                                                    // One-shot install through the dma helper, with no
                                                                    // option string.
                                                                    dma.Install();
                                                                }
                                                                else if (s == AllCommand.UNINSTALL_DMA.ToString())
                                                                {
                                                                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                        "The watchdog received " + s + " command.", "", true);

                                                                    dma.Uninstall();
                                                                }
                                                                else if (s == AllCommand.RUN_DMA_ASSESSMENT.ToString())
                                                                {
                                                                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                        "The watchdog received " + s + " command.", "", true);

                                                                    // The assessment needs commandOption, copied into
                                                                    // dma.option just before RunAssessment.
                                                                    if (commandOption == "")
                                                                    {
                                                                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                            "commandOption is missing.", "", true);
                                                                    }
                                                                    else
                                                                    {
                                                                        dma.option = commandOption;
                                                                        dma.RunAssessment();
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    CTR.ReduceCpuTime();

                                                                    // These four collection toggles each overwrite the
                                                                    // same selective data collection file with the JSON
                                                                    // template for their own command when switched on.
                                                                    // If two of them are switched on in one list, the
                                                                    // file holds whichever was processed last. Switching
                                                                    // them off later only clears the flag and leaves the
                                                                    // file as written.
                                                                    if (s == AllCommand.COLLECT_SYSTEM_INFO_GENERAL.ToString())
                                                                    {
                                                                        commandReceived[(int)AllCommand.COLLECT_SYSTEM_INFO_GENERAL] = true;

                                                                        if (Parameters.CmdEnabled[(int)AllCommand.COLLECT_SYSTEM_INFO_GENERAL] == false)
                                                                        {
                                                                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                                "The watchdog received " + s + " command.", "", true);

                                                                            MultipleFileAccess.WriteAllText(LocalStorage.GetSelectiveDataCollectionFile(), JsonTemplate.GetSelectiveDcJsonByCmd(AllCommand.COLLECT_SYSTEM_INFO_GENERAL, CTR).ToString());

                                                                            Parameters.CmdEnabled[(int)AllCommand.COLLECT_SYSTEM_INFO_GENERAL] = true;
                                                                        }
                                                                    }
                                                                    else if (s == AllCommand.COLLECT_SYSTEM_INFO_CONSECUTIVELY.ToString())
                                                                    {
                                                                        // Same pattern as COLLECT_SYSTEM_INFO_GENERAL, with
                                                                        // the template for this command.
                                                                        commandReceived[(int)AllCommand.COLLECT_SYSTEM_INFO_CONSECUTIVELY] = true;

                                                                        if (Parameters.CmdEnabled[(int)AllCommand.COLLECT_SYSTEM_INFO_CONSECUTIVELY] == false)
                                                                        {
                                                                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                                "The watchdog received " + s + " command.", "", true);

                                                                            MultipleFileAccess.WriteAllText(LocalStorage.GetSelectiveDataCollectionFile(), JsonTemplate.GetSelectiveDcJsonByCmd(AllCommand.COLLECT_SYSTEM_INFO_CONSECUTIVELY, CTR).ToString());

                                                                            Parameters.CmdEnabled[(int)AllCommand.COLLECT_SYSTEM_INFO_CONSECUTIVELY] = true;
                                                                        }
                                                                    }
                                                                    else if (s == AllCommand.COLLECT_APPLICATION_INFO_GENERAL.ToString())
                                                                    {
                                                                        // Same pattern, with the template for the general
                                                                        // application-info command.
                                                                        commandReceived[(int)AllCommand.COLLECT_APPLICATION_INFO_GENERAL] = true;

                                                                        if (Parameters.CmdEnabled[(int)AllCommand.COLLECT_APPLICATION_INFO_GENERAL] == false)
                                                                        {
                                                                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                                "The watchdog received " + s + " command.", "", true);

                                                                            MultipleFileAccess.WriteAllText(LocalStorage.GetSelectiveDataCollectionFile(), JsonTemplate.GetSelectiveDcJsonByCmd(AllCommand.COLLECT_APPLICATION_INFO_GENERAL, CTR).ToString());

                                                                            Parameters.CmdEnabled[(int)AllCommand.COLLECT_APPLICATION_INFO_GENERAL] = true;
                                                                        }
                                                                    }

                                                                    else if (s == AllCommand.COLLECT_APPLICATION_INFO_CONSECUTIVELY.ToString())
                                                                    {
                                                                        // Same pattern, with the template for the
                                                                        // consecutive application-info command.
                                                                        commandReceived[(int)AllCommand.COLLECT_APPLICATION_INFO_CONSECUTIVELY] = true;

                                                                        if (Parameters.CmdEnabled[(int)AllCommand.COLLECT_APPLICATION_INFO_CONSECUTIVELY] == false)
                                                                        {
                                                                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                                "The watchdog received " + s + " command.", "", true);

                                                                            MultipleFileAccess.WriteAllText(LocalStorage.GetSelectiveDataCollectionFile(), JsonTemplate.GetSelectiveDcJsonByCmd(AllCommand.COLLECT_APPLICATION_INFO_CONSECUTIVELY, CTR).ToString());

                                                                            Parameters.CmdEnabled[(int)AllCommand.COLLECT_APPLICATION_INFO_CONSECUTIVELY] = true;
                                                                        }
                                                                    }

                                                                    else if (s == AllCommand.COLLECT_INSIGHTS_GENERAL.ToString())
                                                                    {
                                                                        // Same pattern, with the template for the insights
                                                                        // command.
                                                                        commandReceived[(int)AllCommand.COLLECT_INSIGHTS_GENERAL] = true;

                                                                        if (Parameters.CmdEnabled[(int)AllCommand.COLLECT_INSIGHTS_GENERAL] == false)
                                                                        {
                                                                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                                "The watchdog received " + s + " command.", "", true);

                                                                            MultipleFileAccess.WriteAllText(LocalStorage.GetSelectiveDataCollectionFile(), JsonTemplate.GetSelectiveDcJsonByCmd(AllCommand.COLLECT_INSIGHTS_GENERAL, CTR).ToString());

                                                                            Parameters.CmdEnabled[(int)AllCommand.COLLECT_INSIGHTS_GENERAL] = true;
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        CTR.ReduceCpuTime();

                                                                        // Tags follow "COLLECT=" and are separated by "|".
                                                                        // For example, "COLLECT=PROCESS_DATA|HOTFIX" yields
                                                                        // two names for EnumHelper.GetTagNameList.
                                                                        // "DO_NOT_COLLECT=..." does not start with
                                                                        // "COLLECT=", so the two prefixes never clash.
                                                                        // Nothing is marked in commandReceived, so the
                                                                        // switch-off pass never undoes this.
                                                                        if (s.StartsWith(AllCommand.COLLECT.ToString() + "="))
                                                                        {
                                                                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                                "The watchdog received " + s + " command.", "", true);

                                                                            // A bare "COLLECT=" has no tags; continue moves
                                                                            // straight on to the next command in the list.
                                                                            if (s.Length <= (AllCommand.COLLECT.ToString() + "=").Length)
                                                                            {
                                                                                continue;
                                                                            }
                                                                            string tag = s.Substring((AllCommand.COLLECT.ToString() + "=").Length);

                                                                            // Names are mapped through
                                                                            // EnumHelper.GetTagNameList. An empty result is
                                                                            // logged and skipped instead of calling SetDc with
                                                                            // no tags.
                                                                            List<TagName> tagL = EnumHelper.GetTagNameList(tag.Split(new char[] { '|' }), CTR);

                                                                            if (tagL.Count == 0)
                                                                            {
                                                                                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                                    "There is no valid name for data collection.", "", true);
                                                                                continue;
                                                                            }

                                                                            SelectiveDc.SetDc(tagL, true, CTR);
                                                                        }
                                                                        else if (s.StartsWith(AllCommand.DO_NOT_COLLECT.ToString() + "="))
                                                                        {
                                                                            // Mirror of COLLECT=, calling SetDc with false for
                                                                            // the listed tags. It is also not marked, so it is
                                                                            // re-applied on every cycle it stays in a list.
                                                                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                                "The watchdog received " + s + " command.", "", true);

                                                                            if (s.Length <= (AllCommand.DO_NOT_COLLECT.ToString() + "=").Length)
                                                                            {
                                                                                continue;
                                                                            }
                                                                            string tag = s.Substring((AllCommand.DO_NOT_COLLECT.ToString() + "=").Length);

                                                                            List<TagName> tagL = EnumHelper.GetTagNameList(tag.Split(new char[] { '|' }), CTR);

                                                                            if (tagL.Count == 0)
                                                                            {
                                                                                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                                    "There is no valid name for data collection.", "", true);
                                                                                continue;
                                                                            }

                                                                            SelectiveDc.SetDc(tagL, false, CTR);
                                                                        }
                                                                        else if (s == AllCommand.DO_NOT_COLLECT_APP_DATA.ToString())
                                                                        {
                                                                            // Toggle with inverted effect: switching it on
                                                                            // disables the application data tags in
                                                                            // Parameters.ApplicationDataTagNameV, and the
                                                                            // switch-off pass enables them again.
                                                                            commandReceived[(int)AllCommand.DO_NOT_COLLECT_APP_DATA] = true;

                                                                            // Allow applicatin-only
                                                                            if (Parameters.CmdEnabled[(int)AllCommand.DO_NOT_COLLECT_APP_DATA] == false)
                                                                            {
                                                                                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                                    "The watchdog received " + s + " command.", "", true);

                                                                                SelectiveDc.SetDc(Parameters.ApplicationDataTagNameV, false, CTR);

                                                                                Parameters.CmdEnabled[(int)AllCommand.DO_NOT_COLLECT_APP_DATA] = true;
                                                                            }
                                                                        }
                                                                        else if (s == AllCommand.COLLECT_SOFTWARE.ToString())
                                                                        {
                                                                            // Switching on enables two tags at once,
                                                                            // INSTALLED_PROGRAMS_DATA and HOTFIX; the switch-off
                                                                            // pass disables the same two.
                                                                            commandReceived[(int)AllCommand.COLLECT_SOFTWARE] = true;

                                                                            if (Parameters.CmdEnabled[(int)AllCommand.COLLECT_SOFTWARE] == false)
                                                                            {
                                                                                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                                    "The watchdog received " + s + " command.", "", true);

                                                                                SelectiveDc.SetDc(new List<TagName> { TagName.INSTALLED_PROGRAMS_DATA, TagName.HOTFIX }, true, CTR);

                                                                                Parameters.CmdEnabled[(int)AllCommand.COLLECT_SOFTWARE] = true;
                                                                            }
                                                                        }
                                                                        else if (s == AllCommand.COLLECT_PROCESS.ToString())
                                                                        {
                                                                            // Toggle for PROCESS_DATA, handled with the same on
                                                                            // and off pattern as SCAN_CONNECTION.
                                                                            commandReceived[(int)AllCommand.COLLECT_PROCESS] = true;

                                                                            if (Parameters.CmdEnabled[(int)AllCommand.COLLECT_PROCESS] == false)
                                                                            {
                                                                                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                                    "The watchdog received " + s + " command.", "", true);

                                                                                SelectiveDc.SetDc(new List<TagName> { TagName.PROCESS_DATA }, true, CTR);

                                                                                Parameters.CmdEnabled[(int)AllCommand.COLLECT_PROCESS] = true;
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            CTR.ReduceCpuTime();

                                                                            // The command string itself is used as the JSON key,
                                                                            // so commandOption must look like
                                                                            // {"SWITCH_PRODUCT":{"productType":...,"serverIp":...,"serverDomainName":...}}.
                                                                            if (s == AllCommand.SWITCH_PRODUCT.ToString())
                                                                            {
                                                                                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                                    "The watchdog received " + s + " command.", "", true);

                                                                                if (commandOption == "")
                                                                                {
                                                                                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                                        "commandOption is missing.", "", true);
                                                                                }
                                                                                else
                                                                                {
                                                                                    SwitchProduct(s, commandOption, CTR);
                                                                                }
                                                                            }
                                                                            else if (s == AllCommand.RESTART_WATCHDOG.ToString())
                                                                            {
                                                                                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                                    "The watchdog received " + s + " command.", "", true);

                                                                                // One-shot; see RestartWatchdog for how the restart
                                                                                // is launched.
                                                                                RestartWatchdog();
                                                                            }
                                                                            else if (s.Length >= (AllCommand.UPGRADE.ToString() + "=").Length &&
                                                                                s.Substring(0, (AllCommand.UPGRADE.ToString() + "=").Length) == AllCommand.UPGRADE.ToString() + "=")
                                                                            {
                                                                                // This prefix test comes before the exact UPGRADE
                                                                                // test. A bare "UPGRADE" is 7 characters, shorter
                                                                                // than "UPGRADE=", so it fails the length check here
                                                                                // and reaches the next branch.
                                                                                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                                    "The watchdog received " + s + " command.", "", true);

                                                                                string downloadFile = "";
                                                                                // Concatenating the enum with "=" uses its name, so
                                                                                // this is the same 8-character prefix; for example,
                                                                                // "UPGRADE=setup.msi" gives "setup.msi".
                                                                                if (s.Length > (AllCommand.UPGRADE + "=").Length)
                                                                                {
                                                                                    downloadFile = s.Substring((AllCommand.UPGRADE + "=").Length);
                                                                                }

                                                                                // "UPGRADE=" with nothing after it is logged and
                                                                                // skipped, instead of falling back to the default
                                                                                // installer name that plain UPGRADE uses.
                                                                                if (downloadFile == "")
                                                                                {
                                                                                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                                        "The download file name is empty.", "", true);
                                                                                    continue;
                                                                                }

                                                                                Upgrade(CTR, downloadFile);
                                                                            }
                                                                            else if (s == AllCommand.UPGRADE.ToString())
                                                                            {
                                                                                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                                    "The watchdog received " + s + " command.", "", true);

                                                                                // With no file name, Upgrade chooses the default
                                                                                // installer according to Parameters.IsAgentlessDC.
                                                                                Upgrade(CTR);
                                                                            }
                                                                            else if (s == AllCommand.UNINSTALL.ToString())
                                                                            {
                                                                                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                                    "The watchdog received " + s + " command.", "", true);

                                                                                // One-shot; Uninstall picks msiexec or wmic
                                                                                // depending on CheckProductCode.
                                                                                Uninstall(CTR);
                                                                            }
                                                                            else
                                                                            {
                                                                                // Any string that matches no branch ends here,
                                                                                // including RUN_ASR_SERVICE_ or STOP_ASR_SERVICE_
                                                                                // names outside the allowed six.
                                                                                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                                                                    "The watchdog received unknown command, " + s + ".", "", true);
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Switch-off pass, for continuous lists only. A toggle that arrives only in a
                // one-time list is switched on and then switched off again by the next response's
                // continuous pass, unless the continuous list also contains it. A one-time STOP
                // therefore lasts only until the next response.
                if (cmdType == CmdType.continuousCmd)
                {
                    CTR.ReduceCpuTime();

                    // Turn off the command if it's not in the list.
                    if (commandReceived[(int)AllCommand.STOP] == false &&
                        Parameters.CmdEnabled[(int)AllCommand.STOP] == true)
                    {
                        // When STOP leaves the continuous list, its file is reset to "0" and
                        // RunAgent tries to restart the service, still subject to the stop-count
                        // and sleep limits.
                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            "The watchdog stops " + AllCommand.STOP.ToString() +
                            " command.", "", true);

                        MultipleFileAccess.WriteAllText(LocalStorage.GetCmdFile(AllCommand.STOP.ToString()), "0");

                        Parameters.CmdEnabled[(int)AllCommand.STOP] = false;

                        RunAgent(true);
                    }


                    // Without the command, the interval goes back to
                    // Parameters.WatchdogStatusSendInterval. The file is written only when the
                    // current value differs, so an unchanged default causes no I/O.
                    if (commandReceived[(int)AllCommand.SET_WATCHDOG_STATUS_SEND_INTERVAL] == false &&
                        StatusReporter.WatchdogStatusSendInterval != Parameters.WatchdogStatusSendInterval)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), 
                            "The watchdog set WatchdogStatusSendInterval to " + Parameters.WatchdogStatusSendInterval.TotalMinutes.ToString() + " min.", "", true);

                        MultipleFileAccess.WriteAllText(LocalStorage.GetCmdFile(AllCommand.SET_WATCHDOG_STATUS_SEND_INTERVAL.ToString()), Parameters.WatchdogStatusSendInterval.TotalMinutes.ToString());

                        StatusReporter.WatchdogStatusSendInterval = Parameters.WatchdogStatusSendInterval;
                    }

                    // File-backed toggles are switched off by writing "0" to their command file
                    // and clearing the in-memory flag.
                    if (commandReceived[(int)AllCommand.UPLOAD_LOG_GENERAL] == false &&
                        Parameters.CmdEnabled[(int)AllCommand.UPLOAD_LOG_GENERAL] == true)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "The watchdog stops " + AllCommand.UPLOAD_LOG_GENERAL.ToString() + " command.", "", true);

                        MultipleFileAccess.WriteAllText(LocalStorage.GetCmdFile(AllCommand.UPLOAD_LOG_GENERAL.ToString()), "0");

                        Parameters.CmdEnabled[(int)AllCommand.UPLOAD_LOG_GENERAL] = false;
                    }

                    if (commandReceived[(int)AllCommand.UPLOAD_LOG_CONSECUTIVELY] == false &&
                        Parameters.CmdEnabled[(int)AllCommand.UPLOAD_LOG_CONSECUTIVELY] == true)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "The watchdog stops " + AllCommand.UPLOAD_LOG_CONSECUTIVELY.ToString() + " command.", "", true);

                        MultipleFileAccess.WriteAllText(LocalStorage.GetCmdFile(AllCommand.UPLOAD_LOG_CONSECUTIVELY.ToString()), "0");

                        Parameters.CmdEnabled[(int)AllCommand.UPLOAD_LOG_CONSECUTIVELY] = false;
                    }

                    // Tag toggles are switched off with the same tag lists they enabled, passing
                    // false.
                    if (commandReceived[(int)AllCommand.SCAN_CONNECTION] == false &&
                        Parameters.CmdEnabled[(int)AllCommand.SCAN_CONNECTION] == true)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            "The watchdog stops SCAN_CONNECTION command.", "", true);

                        SelectiveDc.SetDc(new List<TagName> { TagName.SCAN_CONNECTION_DATA }, false, CTR);

                        Parameters.CmdEnabled[(int)AllCommand.SCAN_CONNECTION] = false;
                    }

                    // Disables both tags that COLLECT_SOFTWARE enabled.
                    if (commandReceived[(int)AllCommand.COLLECT_SOFTWARE] == false &&
                        Parameters.CmdEnabled[(int)AllCommand.COLLECT_SOFTWARE] == true)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            "The watchdog stops " + AllCommand.COLLECT_SOFTWARE.ToString() + " command.", "", true);

                        SelectiveDc.SetDc(new List<TagName> { TagName.INSTALLED_PROGRAMS_DATA, TagName.HOTFIX }, false, CTR);

                        Parameters.CmdEnabled[(int)AllCommand.COLLECT_SOFTWARE] = false;
                    }

                    if (commandReceived[(int)AllCommand.COLLECT_PROCESS] == false &&
                        Parameters.CmdEnabled[(int)AllCommand.COLLECT_PROCESS] == true)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            "The watchdog stops " + AllCommand.COLLECT_PROCESS.ToString() + " command.", "", true);

                        SelectiveDc.SetDc(new List<TagName> { TagName.PROCESS_DATA }, false, CTR);

                        Parameters.CmdEnabled[(int)AllCommand.COLLECT_PROCESS] = false;
                    }

                    // For the four template-based collection toggles, switching off clears only
                    // the flag. The selective data collection file keeps the JSON last written to
                    // it.
                    if (commandReceived[(int)AllCommand.COLLECT_SYSTEM_INFO_GENERAL] == false &&
                        Parameters.CmdEnabled[(int)AllCommand.COLLECT_SYSTEM_INFO_GENERAL] == true)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            "The watchdog stops " + AllCommand.COLLECT_SYSTEM_INFO_GENERAL.ToString() + " command.", "", true);

                        Parameters.CmdEnabled[(int)AllCommand.COLLECT_SYSTEM_INFO_GENERAL] = false;
                    }

                    if (commandReceived[(int)AllCommand.COLLECT_SYSTEM_INFO_CONSECUTIVELY] == false &&
                        Parameters.CmdEnabled[(int)AllCommand.COLLECT_SYSTEM_INFO_CONSECUTIVELY] == true)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            "The watchdog stops " + AllCommand.COLLECT_SYSTEM_INFO_CONSECUTIVELY.ToString() + " command.", "", true);

                        Parameters.CmdEnabled[(int)AllCommand.COLLECT_SYSTEM_INFO_CONSECUTIVELY] = false;
                    }

                    if (commandReceived[(int)AllCommand.COLLECT_APPLICATION_INFO_GENERAL] == false &&
                        Parameters.CmdEnabled[(int)AllCommand.COLLECT_APPLICATION_INFO_GENERAL] == true)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), 
                            "The watchdog stops " + AllCommand.COLLECT_APPLICATION_INFO_GENERAL.ToString() + " command.", "", true);

                        Parameters.CmdEnabled[(int)AllCommand.COLLECT_APPLICATION_INFO_GENERAL] = false;
                    }

                    if (commandReceived[(int)AllCommand.COLLECT_APPLICATION_INFO_CONSECUTIVELY] == false &&
                        Parameters.CmdEnabled[(int)AllCommand.COLLECT_APPLICATION_INFO_CONSECUTIVELY] == true)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            "The watchdog stops " + AllCommand.COLLECT_APPLICATION_INFO_CONSECUTIVELY.ToString() + " command.", "", true);

                        Parameters.CmdEnabled[(int)AllCommand.COLLECT_APPLICATION_INFO_CONSECUTIVELY] = false;
                    }

                    if (commandReceived[(int)AllCommand.COLLECT_INSIGHTS_GENERAL] == false &&
                        Parameters.CmdEnabled[(int)AllCommand.COLLECT_INSIGHTS_GENERAL] == true)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            "The watchdog stops " + AllCommand.COLLECT_INSIGHTS_GENERAL.ToString() + " command.", "", true);

                        Parameters.CmdEnabled[(int)AllCommand.COLLECT_INSIGHTS_GENERAL] = false;
                    }

                    // DO_NOT_COLLECT_APP_DATA is undone by enabling the application data tags
                    // again, the reverse of what switching it on did.
                    if (commandReceived[(int)AllCommand.DO_NOT_COLLECT_APP_DATA] == false &&
                        Parameters.CmdEnabled[(int)AllCommand.DO_NOT_COLLECT_APP_DATA] == true)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            "The watchdog stops " + AllCommand.DO_NOT_COLLECT_APP_DATA.ToString() + " command.", "", true);

                        SelectiveDc.SetDc(Parameters.ApplicationDataTagNameV, true, CTR);

                        Parameters.CmdEnabled[(int)AllCommand.DO_NOT_COLLECT_APP_DATA] = false;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);

                if (e.GetType() == typeof(System.Threading.ThreadInterruptedException))
                {
                    throw new System.Threading.ThreadInterruptedException();
                }
            }
        }

        /// <summary>
        /// Launches the restart script through cmd.exe, passing "DorvoZa" as its argument. Because
        /// "start" hands the script to a new process, cmd usually exits at once. The exit code and
        /// the timeout therefore cover only the launch, not the restart itself.
        /// </summary>
        private void RestartWatchdog()
        {
            try
            {
                // The script path comes from LocalStorage and is quoted in the argument string, so
                // a path with spaces stays one argument.
                string restartServiceFile = LocalStorage.GetRestartServiceFile();

                string fileName = "cmd.exe";
                using (Process p = new Process())
                {
                    p.StartInfo.FileName = fileName;
                    // The empty quoted string after "start" is the window title, so cmd does not
                    // mistake the quoted script path for a title.
                    p.StartInfo.Arguments = "/C start \"\" " + "\"" + restartServiceFile + "\" " + "DorvoZa";
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.Verb = "runas";
                    p.Start();

                    // Clear arguments to avoid the security issue
                    p.StartInfo.Arguments = "";

                    // Waits at most Parameters.CurlWaitingTime; if cmd is still alive after that,
                    // it is killed below.
                    p.WaitForExit((int)Parameters.CurlWaitingTime.TotalMilliseconds);
                    if (p.HasExited)
                    {
                        if (p.ExitCode != 0)
                        {
                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                "Failure to restart the watchdog service. " +
                                "Cmd exit code = " + p.ExitCode.ToString() + ".",
                                "", true);
                        }
                    }
                    else
                    {
                        // Timeout path: the launcher process is killed and the elapsed limit is
                        // logged in minutes.
                        ProcessHelper.KillProcess(p, fileName);

                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            "The running time of cmd.exe was more than " + Parameters.CurlWaitingTime.TotalMinutes.ToString() + " min.", "", true);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);

                if (e.GetType() == typeof(System.Threading.ThreadInterruptedException))
                {
                    throw new System.Threading.ThreadInterruptedException();
                }
            }
        }

        /// <summary>
        /// Downloads an installer and installs it only after two certificate checks pass. An empty
        /// downloadFile selects the default installer name. Parameters.NoUpgrade equal to "1"
        /// disables upgrades entirely.
        /// </summary>
        private void Upgrade(CpuTimeReduction CTR, string downloadFile = "")
        {
            try
            {
                ///////////////// NO_UPGRADE /////////////////
                if (Parameters.NoUpgrade == "1")
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "Skip upgrading. Installation option, NO_UPGRADE, is 1.", "", true);
                    return;
                }

                // The default installer name depends on Parameters.IsAgentlessDC.
                if (downloadFile == "")
                {
                    if (Parameters.IsAgentlessDC == true)
                    {
                        downloadFile = LocalStorage.SyveVellessDcInstallerFileName;
                    }
                    else
                    {
                        downloadFile = LocalStorage.SyveVelInstallerFileName;
                    }
                }

                // The file is always saved to the same local path from GetLatestUpgradeFile. When
                // the download fails, nothing more happens and nothing is logged here.
                bool ret = Curl.DownloadFile(Parameters.DownloadURL, downloadFile,
                    Parameters.SystemKey, Parameters.AccountId, LocalStorage.GetLatestUpgradeFile(), Parameters.CurlWaitingTime_FileDownload);
                CTR.ReduceCpuTime();
                if (ret == true)
                {
                    // Verify the organization name
                    if (CertificateHelper.VerifyOrganization(LocalStorage.GetLatestUpgradeFile()) == false)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            "Organization verification failed.", "", true);
                        return;
                    }

                    // WinVerifyTrust returns zero when the signature is trusted; any other value
                    // is logged in uppercase hex after "0x", and nothing is installed.
                    uint error = CertificateHelper.WinVerifyTrust(LocalStorage.GetLatestUpgradeFile());
                    if (error == 0)
                    {
                        // Reached only when the download succeeded, the organization check passed
                        // and the trust check returned zero.
                        InstallNewMSI();
                    }
                    else
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            String.Format("Trust provider failed to verify that the subject in the certificate is trusted. Return code = 0x{0:X}.", error), "", true);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);

                if (e.GetType() == typeof(System.Threading.ThreadInterruptedException))
                {
                    throw new System.Threading.ThreadInterruptedException();
                }
            }
        }

        /// <summary>
        /// Runs msiexec through "cmd /C start" with the downloaded package, properties from
        /// Curl.GetAllProperty, no user interface (/qn), no reboot (/norestart) and a verbose log
        /// to the MSI log file. Because start detaches msiexec, the exit code checked here is
        /// cmd's; the real result appears only in that log, which GET_MSI_LOG uploads.
        /// </summary>
        private void InstallNewMSI()
        {
            try
            {
                string fileName = "cmd.exe";
                using (Process p = new Process())
                {
                    p.StartInfo.FileName = fileName;
                    // The property string is taken out of a SecureString only to build this
                    // argument, and Arguments is cleared again straight after Start.
                    p.StartInfo.Arguments = String.Format(
                        "/C start msiexec /i \"{0}\" {1} /qn /norestart /l*vx \"{2}\"",
                        LocalStorage.GetLatestUpgradeFile(), SecureStringHelper.GetStringFromSS(Curl.GetAllProperty()), LocalStorage.GetMsiLogFile());
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.Verb = "runas";
                    p.Start();

                    // Clear arguments to avoid the security issue
                    p.StartInfo.Arguments = "";

                    // Same timeout and kill handling as RestartWatchdog.
                    p.WaitForExit((int)Parameters.CurlWaitingTime.TotalMilliseconds);
                    if (p.HasExited)
                    {
                        if (p.ExitCode != 0)
                        {
                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                "Failure to install the new MSI. " +
                                "Cmd exit code = " + p.ExitCode.ToString() + ".",
                                "", true);
                        }
                    }
                    else
                    {
                        ProcessHelper.KillProcess(p, fileName);

                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            "The running time of cmd.exe was more than " + Parameters.CurlWaitingTime.TotalMinutes.ToString() + " min.", "", true);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);

                if (e.GetType() == typeof(System.Threading.ThreadInterruptedException))
                {
                    throw new System.Threading.ThreadInterruptedException();
                }
            }
        }

        /// <summary>
        /// Uninstalls by product code with msiexec /x when CheckProductCode confirms the code
        /// belongs to this product. Otherwise it falls back to wmic, selecting the product by
        /// Parameters.ProductName. Both are launched through "cmd /C start", so only the launch is
        /// timed and checked.
        /// </summary>
        private void Uninstall(CpuTimeReduction CTR)
        {
            try
            {
                if (CheckProductCode() == true)
                {
                    CTR.ReduceCpuTime();

                    string fileName = "cmd.exe";
                    // The product code is placed in the argument string as is. Only the log path
                    // is quoted.
                    string arguments = "/C start msiexec /x " + Parameters.ProductCode + " /qn /l*vx " + "\"" + LocalStorage.GetMsiLogFile() + "\"";
                    ProcessStartInfo processStartInfo = new ProcessStartInfo(fileName, arguments);
                    processStartInfo.UseShellExecute = false;
                    processStartInfo.CreateNoWindow = true;
                    processStartInfo.Verb = "runas";

                    using (Process process = Process.Start(processStartInfo))
                    {
                        process.WaitForExit((int)Parameters.CurlWaitingTime.TotalMilliseconds);
                        if (process.HasExited)
                        {
                            if (process.ExitCode != 0)
                            {
                                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                    "Failure to uninstall this software via msiexec. " +
                                    "Cmd exit code = " + process.ExitCode.ToString() + ".",
                                    "", true);
                            }
                        }
                        else
                        {
                            ProcessHelper.KillProcess(process, fileName);

                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                "The running time of cmd.exe was more than " + Parameters.CurlWaitingTime.TotalMinutes + " min.", "", true);
                        }
                    }
                }
                else
                {
                    CTR.ReduceCpuTime();

                    string fileName = "cmd.exe";
                    // The fallback matches the installed product by its exact name inside quotes.
                    string arguments = String.Format("/C start wmic product where name=\"{0}\" call uninstall",
                        Parameters.ProductName);
                    ProcessStartInfo processStartInfo = new ProcessStartInfo(fileName, arguments);
                    processStartInfo.UseShellExecute = false;
                    processStartInfo.CreateNoWindow = true;
                    processStartInfo.Verb = "runas";

                    using (Process process = Process.Start(processStartInfo))
                    {
                        process.WaitForExit((int)Parameters.CurlWaitingTime.TotalMilliseconds);
                        if (process.HasExited)
                        {
                            if (process.ExitCode != 0)
                            {
                                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                    "Failure to uninstall this software via wmic. " +
                                    "Cmd exit code = " + process.ExitCode.ToString() + ".",
                                    "", true);
                            }
                        }
                        else
                        {
                            ProcessHelper.KillProcess(process, fileName);

                            Logger.WriteLine(MethodBase.GetCurrentMethod(),
                                "The running time of cmd.exe was more than " + Parameters.CurlWaitingTime.TotalMinutes + " min.", "", true);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);

                if (e.GetType() == typeof(System.Threading.ThreadInterruptedException))
                {
                    throw new System.Threading.ThreadInterruptedException();
                }
            }
        }

        /// <summary>
        /// Moves this agent to another product type and/or server. It validates the JSON option,
        /// checks that the server can be reached directly on port 443 or through the proxy, and
        /// prepares the HTTPS connection. It then registers to obtain a new system key, and only
        /// after that stops the agent, deletes old data, persists the new settings and restarts the
        /// agent. Any failure before a new key is obtained returns without changing the stored
        /// product, server or key.
        /// </summary>
        private void SwitchProduct(string command, string commandOption, CpuTimeReduction CTR)
        {
            try
            {
                //===== Check the parameters =====//
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Switching product...", "", true);

                /// Get the product type, server IP, and server domain name ///
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Checking the command option.", "", true);

                JObject jo = null;
                try
                {
                    // commandOption must be valid JSON; a parse failure is logged and the switch
                    // is abandoned.
                    jo = JObject.Parse(commandOption);
                }
                catch (Exception e)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            "Failed to parse the command option. " + Util.GetExceptionMsg(e), "", true);
                    return;
                }

                CTR.ReduceCpuTime();

                // A missing key gives null. A value that is not an object makes the cast throw,
                // and the outer catch logs it.
                JObject joCmd = (JObject)jo[command];
                if (joCmd == null)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            "The command option does not include " + command + " key.", "", true);
                    return;
                }


                // Casting a missing JSON key to string gives null, which is treated as absent.
                // Each of the three fields is required.
                string productType = (string)joCmd["productType"];
                if (productType == null)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            "The command option does not include productType key in " + command + " key.", "", true);
                    return;
                }

                string serverIp = (string)joCmd["serverIp"];
                if (serverIp == null)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            "The command option does not include serverIp key in " + command + " key.", "", true);
                    return;
                }

                string serverDomainName = (string)joCmd["serverDomainName"];
                if (serverDomainName == null)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            "The command option does not include serverDomainName key in " + command + " key.", "", true);
                    return;
                }

                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                    "Command options. productType = " + productType + ", serverIp = " + serverIp +
                    ", serverDomainName = " + serverDomainName + ".", "", true);

                CTR.ReduceCpuTime();

                /// Get the product type ///
                string errorMsg = "";
                // EnumHelper.GetProductType reports failure through errorMsg, not through its
                // return value, so only a non-empty message stops the switch.
                ProductType tmpProdType = EnumHelper.GetProductType(productType, ref errorMsg);
                if (errorMsg != "")
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "Failed to determine product type. productType = " + productType + ".", "", true);
                    return;
                }

                /// Check Server IP Format ///
                string errMsg = Util.CheckIpFormat(serverIp);
                // Long validation messages are cut to 1024 characters; for example, a
                // 3000-character message logs only its first 1024 characters.
                if (errMsg != "")
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "serverIp value has an incorrect value. Detail: " + errMsg.Substring(0, Math.Min(errMsg.Length, 1024)), "", true);
                    return;
                }

                /// Check if new values are different from existing ones ///
                bool isSameProdType = (Parameters.ProdType == tmpProdType);
                // The three comparisons are saved because they decide later which values are
                // passed to UpdatePropertyFile and which Parameters are overwritten.
                bool isSameServerIp = (Parameters.ServerIp == serverIp);
                bool isSameServerDomain = (Parameters.ServerDomainName == serverDomainName);
                // A switch to identical settings is a no-op, so no re-registration, data deletion
                // or agent restart happens.
                if (isSameProdType && isSameServerIp && isSameServerDomain)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "Product type, server IP, and server domain name are the same as existing ones in this agent.", "", true);
                    return;
                }

                /// Check Ip - direct or indirect ///
                bool isDirect = false;

                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                    "Checking a TCP connection to the server " + serverIp + ":443.", "", true);
                string errMsg3 = "";
                // A direct TCP connect to the server on port 443 decides between the direct and
                // proxy paths.
                if (ConnectionChecker.ScanPort(serverIp, 443, ref errMsg3) == true)
                {
                    isDirect = true;
                }
                else
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "Failed to establish a TCP connection to the server " + serverIp + ":443.", "", true);

                    // The proxy path is tried only when Parameters.UseProxy is "1"; otherwise the
                    // failed direct check ends the switch.
                    if (Parameters.UseProxy != "1")
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            "There is no proxy option.", "", true);
                        return;
                    }

                    // The proxy host is taken from the HTTPS proxy URL, while the port comes from
                    // a separate setting that must parse as an integer.
                    string proxyIp = ConnectionChecker.GetHostFromURL(Parameters.HttpsProxy);
                    int proxyPort = 0;
                    if (Int32.TryParse(Parameters.ProxyPort, out proxyPort) == false)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            "Proxy port is not a number.", "", true);
                        return;
                    }
                                        
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "Checking a TCP connection to the proxy server " + proxyIp + ":" + proxyPort + ".", "", true);

                    // Only a TCP connect to the proxy is tested here; reaching the target server
                    // through the proxy is left to the HTTPS check below.
                    if (ConnectionChecker.ScanPort(proxyIp, proxyPort, ref errMsg3) == false)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(),
                            "Failed to establish a TCP connection to the proxy server " + proxyIp + ":" + proxyPort + ".", "", true);

                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "Both direct and indirect TCP connections failed.", "", true);
                        return;
                    }

                    // Ip - indirect
                }

                CTR.ReduceCpuTime();

                /////// Update new setting ///////
                if (isDirect == true)
                {
                    // Both paths first make sure the domain name resolves to the new IP through
                    // the hosts file, then test HTTPS.
                    if (ConnectionChecker.AddDnsNameToHostsIfNeeded(serverDomainName, serverIp, false) == false)
                        return;

                    CTR.ReduceCpuTime();

                    // The two paths differ only in the second argument: "0" on the direct path and
                    // "1" after the proxy check.
                    if (ConnectionChecker.CheckHttpsConnection(serverDomainName, "0", Parameters.IsServerCertificateSignedByCA) == false)
                        return;
                }
                else
                {
                    if (ConnectionChecker.AddDnsNameToHostsIfNeeded(serverDomainName, serverIp, false) == false)
                        return;

                    CTR.ReduceCpuTime();

                    if (ConnectionChecker.CheckHttpsConnection(serverDomainName, "1", Parameters.IsServerCertificateSignedByCA) == false)
                        return;
                }

                CTR.ReduceCpuTime();

                // Re-register //
                RegisterInfo ri = new RegisterInfo();
                // Fills the public IP, private IP and MAC of ri by reference, from the machine's
                // address list.
                Util.GetSmallestPublicPrivateIP(Util.GetIpDic(CTR), ref ri.publicIp, ref ri.privateIp, ref ri.publicMac, CTR);
                ri.hostName = Util.GetHostName();

                CTR.ReduceCpuTime();

                Parameters.GenerateNewUuid = "0";
                ri.uuid = Util.GetUuid(CTR);

                ri.platform = OsType.Windows.ToString().ToUpper();

                // dataType follows Parameters.IsAgentlessDC, so it matches the agentless or agent
                // build in use.
                ri.dataType = (Parameters.IsAgentlessDC == true) ? (int)DataType.agentlessDC : (int)DataType.agent;

                CTR.ReduceCpuTime();

                Logger.WriteLine(null, "Here is host info.", "", true);
                Logger.WriteLine(null, "Version      = " + Parameters.Version, "", true);
                Logger.WriteLine(null, "Product type = " + tmpProdType.ToString(), "", true);
                Logger.WriteLine(null, "Current runtime .NET version = " + System.Environment.Version?.ToString(), "", true);
                Logger.WriteLine(null, "Customer key = " + Parameters.CustomerKey, "", true);
                Logger.WriteLine(null, "Platform     = " + ri.platform, "", true);
                Logger.WriteLine(null, "UUID         = " + ri.uuid, "", true);
                Logger.WriteLine(null, "Host name    = " + ri.hostName, "", true);
                Logger.WriteLine(null, "Public IP    = " + ri.publicIp, "", true);
                Logger.WriteLine(null, "Private IP   = " + ri.privateIp, "", true);
                Logger.WriteLine(null, "MAC address  = " + ri.publicMac, "", true);
                Logger.WriteLine(null, "Data type    = " + ri.dataType.ToString(), "", true);

                //// Get cloud info from server ////
                CloudInfo ci = new CloudInfo();
                // Cloud details are queried for the new product type. The vendor, instance ID and
                // account ID are copied into ri before the error check, but nothing has been
                // persisted yet, so returning here leaves the settings unchanged.
                ci.GetCloudInfo(tmpProdType, CTR);
                ri.customerType = ci.vendor;
                ri.instanceId = ci.cloudInstanceId;
                ri.accountId = ci.accountId;
                if (ci.errorMsg != "")
                {
                    return;
                }
                Logger.WriteLine(null, "Here is Cloud info.", "", true);
                Logger.WriteLine(null, "Service provider = " + ri.customerType, "", true);
                Logger.WriteLine(null, "Instance ID      = " + ri.instanceId, "", true);
                Logger.WriteLine(null, "Account ID       = " + ri.accountId, "", true);

                // Called only after ri is complete, cloud fields included, and before
                // RegisterAgent.
                XmlTemplate.MakeRegisterXml(true, ri);

                CTR.ReduceCpuTime();

                /// Try to register to a new server ///
                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                    "Registering this Garnerix Agent to the server.", "", true);

                bool isNewRegistration = false;

                // New system key
                string newSK = Curl.RegisterAgent("", Parameters.GetRegisterURL(serverDomainName), (int)Parameters.InitialTask.REGISTER, "Garnerix Agent", ref isNewRegistration, CTR);
                // An empty key means registration failed. Nothing has been persisted at this
                // point, though the hosts file may already have been changed above.
                if (newSK == "")
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "Failed to register. System key is empty.", "", true);
                    return;
                }

                // This only logs; the stored key is replaced later, after the agent has been
                // stopped and old data deleted.
                if (Parameters.SystemKey != newSK)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "System key is changed.", "", true);
                }

                if (ri.accountId != "" && Parameters.AccountId != ri.accountId)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "Account ID is changed. Old = " + Parameters.AccountId + ". New = " + ri.accountId + ".", "", true);
                }

                if (Parameters.PublicIP != ri.publicIp)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "Public IP is changed. Old = " + Parameters.PublicIP + ". New = " + ri.publicIp + ".", "", true);
                }

                // Logs are sent to the new server's upload URL with the new key and the new
                // account ID before the agent is stopped.
                DataTransfer.SendLogImmediately(
                    Parameters.GetUploadURL(serverDomainName), newSK,
                    ri.accountId, CTR, 2, Parameters.CurlWaitingTime_OFF);

                CTR.ReduceCpuTime();

                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                    "Stop the agent now so that no more data is created.", "", true);

                // Stopping first keeps the agent from writing new data files between the deletion
                // and the restart; this call can block for tens of seconds.
                StopAgent(logCommandMsg: false);

                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                    "Delete data files with the previous product type.", "", true);

                // Only files matching "data*" in the data folder are removed.
                FileHelper.DeleteAllFiles(LocalStorage.GetDataFolder(), "data*", CTR);

                // Unchanged values are passed as empty strings. The fourth argument is "0" only
                // when the direct path worked while a proxy is configured, and "" otherwise.
                XmlTemplate.UpdatePropertyFile(
                    isSameProdType ? "" : tmpProdType.ToString(),
                    isSameServerIp ? "" : serverIp,
                    isSameServerDomain ? "" : serverDomainName,
                    (isDirect == true && Parameters.UseProxy == "1") ? "0" : "",
                    "", "");

                // Parameters are updated only after the property file, so the in-memory values
                // never run ahead of what is written there.
                if (isSameProdType == false)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "ProdType is changed from " + Parameters.ProdType.ToString() + " to " + tmpProdType.ToString() + ".", "", true);

                    Parameters.ProdType = tmpProdType;
                }

                if (isSameServerIp == false)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "ServerIp is changed from " + Parameters.ServerIp + " to " + serverIp + ".", "", true);

                    Parameters.ServerIp = serverIp;
                }

                if (isSameServerDomain == false)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "ServerDomainName is changed from " + Parameters.ServerDomainName + " to " + serverDomainName + ".", "", true);

                    Parameters.ServerDomainName = serverDomainName;
                }

                CTR.ReduceCpuTime();

                if (Parameters.SystemKey != newSK)
                {
                    // The old key is saved to the previous-key file before the new key file is
                    // written. The in-memory key changes last, after both files.
                    XmlTemplate.MakeSystemKeyXML(LocalStorage.GetPreviousSystemKeyFile(), Parameters.SystemKey);
                    XmlTemplate.MakeSystemKeyXML(LocalStorage.GetSystemKeyFile(), newSK);

                    Parameters.SystemKey = newSK;
                }

                // An empty account ID from the cloud query never overwrites the stored one.
                if (ri.accountId != "" && Parameters.AccountId != ri.accountId)
                {
                    JsonTemplate.MakeAccountIdJson(LocalStorage.GetAccountIdFile(), ri.accountId);

                    Parameters.AccountId = ri.accountId;
                }

                // The public IP is updated in memory only; no file is written for it here.
                if (Parameters.PublicIP != ri.publicIp)
                {
                    Parameters.PublicIP = ri.publicIp;
                }

                // Set default data collection
                MultipleFileAccess.WriteAllText(LocalStorage.GetSelectiveDataCollectionFile(), JsonTemplate.GetDefaultSelectiveDcJson(CTR).ToString());

                // By this point the selective data collection file has been reset to the default
                // template, so the restarted agent collects the default data set.
                // Parameters.CmdEnabled is left as it is.
                Logger.WriteLine(MethodBase.GetCurrentMethod(),
                    "Run the agent now so that early fresh data is collected.", "", true);

                // RunAgent still applies the stop-count and sleep limits, so the agent may remain
                // stopped after a switch that otherwise succeeded.
                RunAgent(logCommandMsg: false);

                // Logged whether or not RunAgent actually started the service, since RunAgent
                // returns nothing.
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Switching product is successful.", "", true);
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);

                if (e.GetType() == typeof(System.Threading.ThreadInterruptedException))
                {
                    throw new System.Threading.ThreadInterruptedException();
                }
            }
        }

        /// <summary>
        /// True only when Parameters.ProductCode is set and the product name read from the registry
        /// equals Parameters.ProductName. Any other result, including an exception, sends Uninstall
        /// to the wmic fallback.
        /// </summary>
        bool CheckProductCode()
        {
            try
            {
                // An empty product code cannot be passed to msiexec /x, so it fails the check at
                // once.
                if (Parameters.ProductCode == "")
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "Product code is empty.", "", true);

                    return false;
                }

                // A null or empty name from the registry counts as not found.
                string productName = RegistryHelper.GetProductName();
                if (String.IsNullOrEmpty(productName))
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        "Failed to find Product name.", "", true);

                    return false;
                }

                // A name that differs from Parameters.ProductName is logged with the name found,
                // and the check fails.
                if (productName != Parameters.ProductName)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(),
                        String.Format("Product code does not match product name ({0}).", productName), "", true);

                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);

                if (e.GetType() == typeof(System.Threading.ThreadInterruptedException))
                {
                    throw new System.Threading.ThreadInterruptedException();
                }
            }

            return false;
        }
    }
}
