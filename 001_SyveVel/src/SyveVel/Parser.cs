using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Utility;

namespace SyveVel
{
    /// <summary>
    /// Reads what the programs the agent runs print: netsh / ipconfig lines (GetToken), and the output of
    /// Script's texts as sqlcmd.exe -S conn -Q "..." and powershell.exe -Command "..." print it.
    /// </summary>
    public static class Parser
    {
        //  sqlcmd's default layout (no -h, -s, -W): a header line, a line of dashes (one group per column, as wide
        //  as the column, one space between), rows padded to those widths (text left, numbers right), a blank line,
        //  then "(n rows affected)" unless NOCOUNT is on. Errors come on standard output too: "Msg n, Level n,
        //  State n, Server s, Line n" and the message on the next line, "HResult 0x.., Level n, State n" (older
        //  clients, connection) likewise, or "Sqlcmd: Error: ..." (connection, login).
        private static readonly Regex dashLineRegex     = new Regex(@"^-+( -+)*$");
        private static readonly Regex rowsAffectedRegex = new Regex(@"^\((\d+) rows? affected\)$");
        private static readonly Regex msgRegex          = new Regex(@"^(Msg \d+|HResult 0x[0-9A-Fa-f]+), Level (\d+), State (\d+)");

        //  the columns of Script.msSqlDbIo and Script.getMsSqlFeatures.
        private const string dbIoDbName         = "database_name";
        private const string dbIoNumReads       = "num_of_reads";
        private const string dbIoNumWrites      = "num_of_writes";
        private const string dbIoReadBytes      = "num_of_bytes_read";
        private const string dbIoWriteBytes     = "num_of_bytes_written";
        private const string featuresDbName     = "dbName";
        private const string featuresName       = "featureName";
        private const string featuresKey        = "persistedSkuFeatures";

        /// <summary>The words of a line, split at spaces and tabs (none for an empty or null line).</summary>
        public static List<string> GetToken(string line)
        //----------------------------------------------
        {
            List<string> tokens = new List<string> ();
            try
            {
                if (line == null) { return tokens; }
                foreach (string token in line.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    tokens.Add(token);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
            }
            return tokens;
        }

        /// <summary>
        /// The output of Script.msSqlDbIo: per database (key: its name) the cumulative reads, writes and bytes read and
        /// written, stamped with time (when the query ran). errorMessage: why the output is not a full answer (sqlcmd's
        /// error, missing columns, fewer rows than it counted), "" when it is; the result is then empty.
        /// </summary>
        public static Dictionary<string, MsSqlDbIoValues> ParseMsSqlDbIo(string output, DateTime time, CpuTimeReduction CTR, ref string errorMessage)
        //------------------------------------------------------------------------------------------------------------------------------------------
        {
            try
            {
                errorMessage                            = "";
                List<string>                      header;
                List<List<string>>                rows  = ParseSqlcmdResult(output, CTR, out header, ref errorMessage);
                if (errorMessage != "") { return new Dictionary<string, MsSqlDbIoValues> (); }

                int     nameIdx     = header.IndexOf(dbIoDbName);
                int     readsIdx    = header.IndexOf(dbIoNumReads);
                int     writesIdx   = header.IndexOf(dbIoNumWrites);
                int     rBytesIdx   = header.IndexOf(dbIoReadBytes);
                int     wBytesIdx   = header.IndexOf(dbIoWriteBytes);
                if (nameIdx < 0 || readsIdx < 0 || writesIdx < 0 || rBytesIdx < 0 || wBytesIdx < 0)
                {
                    errorMessage    = "The output does not have the columns " + dbIoDbName + ", " + dbIoNumReads + ", " + dbIoNumWrites + ", " + dbIoReadBytes + " and " + dbIoWriteBytes
                                    + ". Columns = " + string.Join(", ", header);
                    return new Dictionary<string, MsSqlDbIoValues> ();
                }

                Dictionary<string, MsSqlDbIoValues>  result  = new Dictionary<string, MsSqlDbIoValues> ();
                foreach (List<string> row in rows)
                {
                    CTR.ReduceCpuTime();
                    string  dbName  = row[nameIdx];
                    if (dbName == "" || dbName == "NULL") { continue; }
                    MsSqlDbIoValues v   = new MsSqlDbIoValues();
                    if (TryParseNumber(row[readsIdx], out v.numReads) == false || TryParseNumber(row[writesIdx], out v.numWrites) == false ||
                        TryParseNumber(row[rBytesIdx], out v.readBytes) == false || TryParseNumber(row[wBytesIdx], out v.writeBytes) == false)
                    {
                        errorMessage    = "A row has a value that is not a number. Database = " + dbName + ", values = " + string.Join(", ", row);
                        return new Dictionary<string, MsSqlDbIoValues> ();
                    }
                    v.time              = time;
                    result[dbName]      = v;
                }
                return result;
            }
            catch (Exception ex)
            {
                errorMessage    = "Failed to parse the output. " + Util.GetExceptionMsg(ex).TrimEnd('.', ' ');
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
            }
            return new Dictionary<string, MsSqlDbIoValues> ();
        }

        /// <summary>
        /// The output of Script.getMsSqlFeatures as {"persistedSkuFeatures": [{"dbName": .., "featureName": ..}, ..]}
        /// (an empty array when no database uses such a feature), merged by the caller into the instance's other_info.
        /// errorMessage: why the output is not a full answer, "" when it is; the result is then empty.
        /// uuid: the host the output came from, for the log ("" for this host).
        /// </summary>
        public static JObject ParseMsSqlFeatures(string output, CpuTimeReduction CTR, ref string errorMessage, string uuid)
        //-------------------------------------------------------------------------------------------------------------
        {
            try
            {
                errorMessage                            = "";
                List<string>                      header;
                List<List<string>>                rows  = ParseSqlcmdResult(output, CTR, out header, ref errorMessage);
                if (errorMessage != "") { return new JObject(); }

                int     nameIdx     = header.IndexOf(featuresDbName);
                int     featureIdx  = header.IndexOf(featuresName);
                if (nameIdx < 0 || featureIdx < 0)
                {
                    errorMessage    = "The output does not have the columns " + featuresDbName + " and " + featuresName + ". Columns = " + string.Join(", ", header);
                    return new JObject();
                }
                JArray  features    = new JArray();
                foreach (List<string> row in rows)
                {
                    CTR.ReduceCpuTime();
                    JObject feature         = new JObject();
                    feature[featuresDbName] = row[nameIdx];
                    feature[featuresName]   = row[featureIdx];
                    features.Add(feature);
                }
                JObject result          = new JObject();
                result[featuresKey]     = features;
                return result;
            }
            catch (Exception ex)
            {
                errorMessage    = "Failed to parse the output. " + Util.GetExceptionMsg(ex).TrimEnd('.', ' ');
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex) + (uuid != "" ? " UUID = " + uuid + "." : ""), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
            }
            return new JObject();
        }

        /// <summary>
        /// The output of Script.sqlInfoFromPsModule: the JSON array of one object per instance (a single object is
        /// taken as an array of one). Lines before the JSON (warnings) are skipped. Empty when there is no JSON;
        /// why is logged. uuid: the host the output came from, for the log ("" for this host).
        /// </summary>
        public static JArray ParseMsSqlInfoFromPsModule(string output, string uuid)
        //-------------------------------------------------------------------------
        {
            string  forLog  = uuid != "" ? " UUID = " + uuid + "." : "";
            try
            {
                if (output == null || output.Trim() == "")
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "The output of the SQL info script is empty." + forLog, "", true);
                    return new JArray();
                }

            //  the JSON starts at the first line that starts with [ or {.
            //  ----------------------------------------------------------
                string[]    lines   = output.Replace("\r\n", "\n").Split('\n');
                int         start   = -1;
                for (int i = 0; i < lines.Length; i++)
                {
                    string  t   = lines[i].TrimStart();
                    if (t.StartsWith("[") || t.StartsWith("{")) { start = i; break; }
                }
                if (start < 0)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "The output of the SQL info script has no JSON." + forLog + Environment.NewLine + "Output: " + Environment.NewLine + output, "", true);
                    return new JArray();
                }
                string      json    = string.Join("\n", lines, start, lines.Length - start);
                JToken      token;
                try
                {
                    token   = JToken.Parse(json);
                }
                catch (Newtonsoft.Json.JsonReaderException)
                {
                //  a console may have broken a long line: join the lines again.
                    token   = JToken.Parse(string.Join("", lines, start, lines.Length - start));
                }

                JArray      result  = new JArray();
                if (token.Type == JTokenType.Object) { result.Add(token); }
                else if (token.Type == JTokenType.Array)
                {
                    foreach (JToken item in (JArray)token)
                    {
                        if (item.Type == JTokenType.Object) { result.Add(item); }
                    }
                }
                if (result.Count == 0) { Logger.WriteLine(MethodBase.GetCurrentMethod(), "The output of the SQL info script has no instance." + forLog + Environment.NewLine + "Output: " + Environment.NewLine + output, "", true); }
                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex) + forLog + Environment.NewLine + "Output: " + Environment.NewLine + output, "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
            }
            return new JArray();
        }

        /// <summary>
        /// Reads the result set that sqlcmd printed in its default layout: the column names (header) and the rows,
        /// each value trimmed ("NULL" stays "NULL"). errorMessage (without a final period): sqlcmd's error messages,
        /// no result set, or a row count that differs from sqlcmd's "(n rows affected)"; "" when all is well.
        /// </summary>
        private static List<List<string>> ParseSqlcmdResult(string output, CpuTimeReduction CTR, out List<string> header, ref string errorMessage)
        //---------------------------------------------------------------------------------------------------------------------------------
        {
            header                          = new List<string> ();
            List<List<string>>  rows        = new List<List<string>> ();
            errorMessage                    = "";
            if (output == null || output.Trim() == "")
            {
                errorMessage    = "The output is empty";
                return rows;
            }

            string[]            lines       = output.Replace("\r\n", "\n").Split('\n');
            StringBuilder       errors      = new StringBuilder();
            List<int>           starts      = null;     // start of each column, from the line of dashes
            List<int>           widths      = null;
            int                 rowsAffected = -1;
            bool                inRows      = false;
            bool                found       = false;
            for (int i = 0; i < lines.Length; i++)
            {
                CTR.ReduceCpuTime();
                string  line    = lines[i];
                string  trimmed = line.Trim();

            //  errors.
            //  -------
                if (trimmed.StartsWith("Sqlcmd: Error:"))
                {
                    errors.Append(trimmed.TrimEnd('.')).Append(". ");
                    inRows  = false;
                    continue;
                }
                Match   m   = msgRegex.Match(trimmed);
                if (m.Success)
                {
                //  the message is on the next line.
                    string  text    = trimmed;
                    if (i + 1 < lines.Length && lines[i + 1].Trim() != "" && msgRegex.IsMatch(lines[i + 1].Trim()) == false && lines[i + 1].Trim().StartsWith("Sqlcmd:") == false)
                    {
                        i++;
                        text    = text + " " + lines[i].Trim();
                    }
                    if (int.Parse(m.Groups[2].Value) > 10) { errors.Append(text.TrimEnd('.')).Append(". "); }
                    inRows  = false;
                    continue;
                }

            //  the end of the rows.
            //  --------------------
                Match   ra  = rowsAffectedRegex.Match(trimmed);
                if (ra.Success)
                {
                    if (found == true && rowsAffected < 0) { rowsAffected = int.Parse(ra.Groups[1].Value); }
                    inRows  = false;
                    continue;
                }
                if (trimmed == "") { inRows = false; continue; }

            //  the header: the line above the dashes. Only the first result set is read.
            //  --------------------------------------------------------------------------
                if (found == false && i > 0 && dashLineRegex.IsMatch(line.TrimEnd()))
                {
                    starts  = new List<int> ();
                    widths  = new List<int> ();
                    foreach (Match g in Regex.Matches(line, "-+"))
                    {
                        starts.Add(g.Index);
                        widths.Add(g.Length);
                    }
                    string  headerLine  = lines[i - 1];
                    for (int c = 0; c < starts.Count; c++)
                    {
                        header.Add(Cut(headerLine, starts, widths, c));
                    }
                    found   = true;
                    inRows  = true;
                    continue;
                }
                if (inRows == true)
                {
                    List<string>    row = new List<string> ();
                    for (int c = 0; c < starts.Count; c++)
                    {
                        row.Add(Cut(line, starts, widths, c));
                    }
                    rows.Add(row);
                }
            }

            if (errors.Length > 0)
            {
                errorMessage    = "sqlcmd reported an error: " + errors.ToString().Trim().TrimEnd('.');
                return new List<List<string>> ();
            }
            if (found == false)
            {
                errorMessage    = "The output has no result set";
                return new List<List<string>> ();
            }
            if (rowsAffected >= 0 && rowsAffected != rows.Count)
            {
                errorMessage    = "sqlcmd counted " + rowsAffected.ToString() + " rows but " + rows.Count.ToString() + " were read";
                return new List<List<string>> ();
            }
            return rows;
        }

        //  the value of column c in line: from its start to the next column's start (the last column: to the end).
        private static string Cut(string line, List<int> starts, List<int> widths, int c)
        //------------------------------------------------------------------------------
        {
            int     start   = starts[c];
            if (start >= line.Length) { return ""; }
            int     end     = c + 1 < starts.Count ? Math.Min(starts[c + 1] - 1, line.Length) : line.Length;
            if (end <= start) { return ""; }
            return line.Substring(start, end - start).Trim();
        }

        private static bool TryParseNumber(string s, out double value)
        //-------------------------------------------------------------
        {
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
