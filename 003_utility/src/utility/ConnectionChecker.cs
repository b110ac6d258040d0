/*
 * Static helpers that test network reachability and name resolution: TCP port probes with and
 * without a timeout, an ICMP ping, forward and reverse DNS lookups, a check that a domain resolves
 * to an expected IPv4 address, an edit of the Windows hosts file that pins that mapping, and an
 * HTTPS check that runs an external curl executable. AddDnsNameToHostsIfNeeded calls CheckDnsWorks
 * first. Only if that fails does it call UpdateHostsFile, which reads the hosts file and hands its
 * text to GetUpdatedHostFile to build replacement or appended text. Most methods catch exceptions
 * and report failure through the return value, but they rethrow a new ThreadInterruptedException
 * so a thread interrupt still reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Utility {
  public class ConnectionChecker {

    /// <summary>
    /// ScanPort the destination TCP Port directly.
    /// Method: Connect and then close
    /// </summary>
    /// <param name="host"></param>
    /// <param name="port"></param>
    /// <param name="message"></param>
    /// <returns></returns>
    public static bool ScanPort(string host, int port, ref string message) {
      Socket sock = null;
      // Cleared first so the caller sees "" on success and the exception text only on failure.
      message = "";
      try {
        sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        // Blocks until the TCP handshake succeeds or fails, with no timeout of its own. A
        // completed handshake is the whole test; no data is sent.
        sock.Connect(host, port);
        sock.Shutdown(SocketShutdown.Both);
        return true;
      } catch (Exception ex1) {
        Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex1), "", true);
        // The type check is exact, so only ThreadInterruptedException itself is rethrown, as a
        // fresh instance; every other exception becomes a false result.
        if (ex1.GetType() == typeof(ThreadInterruptedException)) {
          throw new System.Threading.ThreadInterruptedException();
        }
        message = ex1.Message;
      } finally {
        if (sock != null) {
          sock.Close();
        }
      }
      // Reached only after a caught exception.
      return false;
    }


    /// <summary>
    /// ScanPort a port on a particular system
    /// We wait at most the given timeout (in seconds) so we can break out
    /// </summary>
    /// <param name="host"></param>
    /// <param name="port"></param>
    /// <param name="timeout"></param>
    /// <returns></returns>
    public static bool ScanPort(string host, int port, int timeout, ref string message) {
      Socket socket = null;
      message = "";
      try {
        socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        // BeginConnect starts the handshake without blocking, so the wait below can be bounded.
        IAsyncResult result = socket.BeginConnect(host, port, null, null);
        // timeout is in seconds, for example 5 becomes 5000 ms. The wait's return value is not
        // used; the outcome is read from socket.Connected afterwards.
        result.AsyncWaitHandle.WaitOne(timeout * 1000, true);
        bool connected = false;
        if (socket.Connected) {
          connected = true;
          // EndConnect completes the asynchronous operation. Its exceptions, other than thread
          // interruption, are ignored because the connection already counts as made.
          try {
            socket.EndConnect(result);
          }
          catch (Exception e) {
            if(e.GetType() == typeof(ThreadInterruptedException)){
              throw new System.Threading.ThreadInterruptedException();
            }
          }          
        }
        // On a timeout this is false, and the finally block closes the socket while the attempt
        // may still be pending.
        return connected;
      } catch (Exception ex1) {
        Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex1), "", true);
        if (ex1.GetType() == typeof(ThreadInterruptedException)) {
          throw new System.Threading.ThreadInterruptedException();
        }
        message = ex1.Message;
      } finally {
        if (socket != null) {
          socket.Close();
        }
      }
      return false;
    }

    public static string GetHostFromURL(string url) {
      string[] dStrings = Regex.Split(url, "//");
      if (dStrings.Length == 1) {
        return Regex.Split(dStrings[0], "/")[0];
      }
      else {
        return Regex.Split(dStrings[1], "/")[0];
      }
    }


    /// <summary>
    /// Sends one ICMP echo with DontFragment set and a 20-byte ASCII payload. Any status other than
    /// Success, or any non-interrupt exception, gives false.
    /// </summary>
    public static bool Ping(string host) {
      Ping pingSender = null;
      try {
        pingSender = new Ping();

        PingOptions options = new PingOptions();
        options.DontFragment = true;
        string data = "This is a test ping.";
        byte[] buffer = Encoding.ASCII.GetBytes(data);
        // With only 30 ms allowed, a host whose round trip takes longer is reported as
        // unreachable.
        int timeout = 30; // 30 ms
        PingReply reply = pingSender.Send(host, timeout, buffer, options);
        if (reply.Status == IPStatus.Success) {
          return true;
        }
      }
      catch (Exception ex1) {
        Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), "Ping host = "+ host + ". " + Util.GetExceptionMsg(ex1), "", true);
        if (ex1.GetType() == typeof(ThreadInterruptedException)) {
          throw new System.Threading.ThreadInterruptedException();
        }
      }
      finally {
        if (pingSender != null) {
          pingSender.Dispose();
        }
      }
      return false;
    }

    /// <summary>
    /// Dns.GetHostEntry on an address string performs a reverse lookup. Failures return "" and are
    /// not logged.
    /// </summary>
    public static string GetReverseDnsName(string ip) {
      try {
        return Dns.GetHostEntry(ip).HostName;
      } catch (Exception ex1) {
        if (ex1.GetType() == typeof(ThreadInterruptedException)) {
          throw new System.Threading.ThreadInterruptedException();
        }
      }
      return "";
    }

    public static bool IsDnsName(string host) {
      try {
        foreach (char c in host) {
          Parameters.CTR.ReduceCpuTime();
          if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')) {
            return true;
          }
        }
      } catch (Exception ex1) {
        Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex1), "", true);
        if (ex1.GetType() == typeof(ThreadInterruptedException)) {
          throw new System.Threading.ThreadInterruptedException();
        }
      }
      return false;
    }

    public static IPAddress[] GetIpAddrFromDnsName(string dnsName) {
      try {
        // On failure this returns null, not an empty array, so callers must check for null.
        return Dns.GetHostAddresses(dnsName);
      } catch (Exception ex1) {
        Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), "DNS name = " + dnsName + ". " + Util.GetExceptionMsg(ex1), "", true);
        if (ex1.GetType() == typeof(ThreadInterruptedException)) {
          throw new System.Threading.ThreadInterruptedException();
        }
      }
      return null;
    }

    /// <summary>
    /// https://stackoverflow.com/questions/1929066/how-to-obtain-the-server-ip-address-from-a-url
    /// </summary>
    /// <param name="dnsName"></param>
    /// <returns></returns>
    public static List<string> GetIpList(string dnsName) {
      try {
        // Only IPv4 (InterNetwork) entries are kept, as strings. A failed lookup, or one with no
        // IPv4 result, gives an empty list and no log.
        IPAddress[] AddressList = Dns.GetHostEntry(dnsName).AddressList;
        if (AddressList != null) {
          List<string> retList = new List<string>();
          foreach (IPAddress address in AddressList) {
            if (address.AddressFamily == AddressFamily.InterNetwork) {
              retList.Add(address.ToString());
            }
          }
          return retList;
        }
      } catch (Exception ex1) {
        if (ex1.GetType() == typeof(ThreadInterruptedException)) {
          throw new System.Threading.ThreadInterruptedException();
        }
      }
      return new List<string>();
    }

    /// <summary>
    /// CheckDnsWorks is always called with full exception text and simple log messages enabled,
    /// whatever this method's isFullExceptionMsg is. When CheckDnsWorks returns true, including
    /// whenever AllowHostsFileUpdate is "0", the hosts file is not touched. If the update fails,
    /// the line to add by hand is logged in "ip name" form.
    /// </summary>
    public static bool AddDnsNameToHostsIfNeeded(string serverDomainName, string serverIp, bool isFullExceptionMsg = false) {
      try {
        if (CheckDnsWorks(serverDomainName, serverIp, true, true)) {
          Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), "DNS works. Skip updating hosts file.");
          return true;
        }
        Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), "DNS doesn't work.");
        if (UpdateHostsFile(serverDomainName, serverIp, Parameters.CTR)) {
          return true;
        }
        Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), "Updating hosts file failed. Please manually add the following line to the hosts file.");
        Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), serverIp + " " + serverDomainName);
        return false;
      } catch (Exception ex1) {
        Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), "DNS failed. Host = " + serverDomainName + ".");
        if (isFullExceptionMsg) {
          Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), Util.GetFullExceptionMsg(ex1));
        } else {
          Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex1));
        }
        if (ex1.GetType() == typeof(ThreadInterruptedException)) {
          throw new System.Threading.ThreadInterruptedException();
        }
      }
      return false;
    }

    public static bool CheckDnsWorks(string serverDomainName, string serverIp, bool isFullExceptionMsg = false, bool recordSimpleLogMsg = false) {
      try {
        List<IPAddress> AddressList = new List<IPAddress>();
        foreach (IPAddress address in System.Net.Dns.GetHostAddresses(serverDomainName)) {
          AddressList.Add(address);
        }
        if (Parameters.AllowHostsFileUpdate == "0") {
          if (recordSimpleLogMsg) {
            Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), "Hosts file update is not allowed. Skip checking the static IP address.");
          }
          return true;
        }
        // The comparison is string equality on IPAddress.ToString(), so serverIp must be written
        // in the same canonical form to match.
        if (AddressList.Count == 1 && AddressList[0].ToString() == serverIp) {
          return true;
        }
      } catch (Exception ex1) {
        Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), "DNS failed. Host = " + serverDomainName + ".");
        if (isFullExceptionMsg) {
          Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), Util.GetFullExceptionMsg(ex1));
        } else {
          Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex1));
        }
        if (ex1.GetType() == typeof(ThreadInterruptedException)) {
          throw new System.Threading.ThreadInterruptedException();
        }
      }
      if (Parameters.AllowHostsFileUpdate == "0") {
        Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), "DNS does not work. Please use ALLOW_HOSTS_FILE_UPDATE=1 command-line option to locally resolve the domain name (" + serverDomainName + ") using hosts file.");
        return true;
      }
      return false;
    }

    /// <summary>
    /// https://stackoverflow.com/questions/152016/c-sharp-modifying-the-hosts-file
    /// </summary>
    /// <param name="serverDomainName"></param>
    /// <param name="serverIp"></param>
    /// <returns></returns>
    public static bool UpdateHostsFile(string serverDomainName, string serverIp, CpuTimeReduction CTR) {
      try {
        // https://en.wikipedia.org/wiki/Hosts_(file)
        string path = System.Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\drivers\etc");
        // Resolves under %SystemRoot%, for example C:\Windows\System32\drivers\etc\hosts. A
        // missing file is created empty before it is read.
        path = System.IO.Path.Combine(path, "hosts");

        if (!FileHelper.FileExists(path)) {
          if (!FileHelper.CreateFile(path)) {
            Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), String.Format("The file, {0}, does not exist and was not able to be created.", path));
            return false;
          }
        }

        string hostsText = MultipleFileAccess.ReadAllText(path);
        // A "" result from a file whose size is above zero is treated as a failed read. This keeps
        // the file from being rebuilt, and overwritten, from empty text.
        if (hostsText == "" && FileHelper.GetFileSize(path) > 0) {
          Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), String.Format("The file, {0}, was not able to be read.", path));
          return false;
        }
        string newTextOrErrorMsg = "";
        bool isAppend = false;
        if (GetUpdatedHostFile(serverDomainName, serverIp, hostsText, ref newTextOrErrorMsg, ref isAppend, CTR)) {
          // Appending leaves the existing content as it is. A non-empty rebuilt text replaces the
          // whole file.
          if (isAppend) {
            MultipleFileAccess.AppendText(path, newTextOrErrorMsg);
          } else if (newTextOrErrorMsg != "") { // "": the mapping is already there
            MultipleFileAccess.WriteAllText(path, newTextOrErrorMsg);
          }
          // Returns true also when nothing was written because the mapping already existed.
          return true;
        }
      } catch (Exception ex1) {
        Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex1));
        if (ex1.GetType() == typeof(ThreadInterruptedException)) {
          throw new System.Threading.ThreadInterruptedException();
        }
      }

      return false;
    }

    /// <summary>
    /// Rebuilds the hosts text line by line, normalizing line endings to Environment.NewLine.
    /// Comment lines, lines with fewer than two fields, and lines whose address field starts with
    /// '#' are copied unchanged. Only the first host name on a line is compared, case-insensitively
    /// and trimmed. A matching line with serverIp returns true with "", meaning nothing to write. A
    /// matching line with another address is rewritten as "serverIp serverDomainName", and scanning
    /// continues so every duplicate is rewritten. Output is built with +=, so the caller must pass
    /// newTextOrErrorMsg as "".
    /// </summary>
    public static bool GetUpdatedHostFile(string serverDomainName, string serverIp, string text, ref string newTextOrErrorMsg, ref bool isAppend, CpuTimeReduction CTR) {

      try {
        isAppend = false;
        bool foundDnsName = false;
        using (System.IO.StreamReader sr = new System.IO.StreamReader(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(text)))) {
          string line = "";
          while ((line = sr.ReadLine()) != null) {
            CTR.ReduceCpuTime();
            // Only catches lines whose very first character is '#'. Indented comments are caught
            // by the address-field check further down.
            if (line.Length > 0 && line[0] == '#') {
              newTextOrErrorMsg += line + Environment.NewLine;
              continue;
            }
            String[] arr = Regex.Split(line, "[ \t]+");
            if (arr.Length <= 1) {
              newTextOrErrorMsg += line + Environment.NewLine;
              continue;
            }

            int ipIndex = 0;
            if (arr[0].Length == 0) {
              ipIndex = 1;

              if (arr.Length <= 2) {
                newTextOrErrorMsg += line + Environment.NewLine;
                continue;
              }
            }
            String ip = arr[ipIndex];
            String dnsName = arr[ipIndex + 1];
            if (ip.Length > 0 && ip[0] == '#') {
              newTextOrErrorMsg += line + Environment.NewLine;
              continue;
            }
            bool foundCurrentDnsName = false;
            if (dnsName.Trim().ToLower() == serverDomainName.Trim().ToLower()) {
              if (ip == serverIp) {
                newTextOrErrorMsg = "";
                return true;
              } else {
                // Replace the entry with the server IP.
                newTextOrErrorMsg += String.Format("{0} {1}", serverIp, serverDomainName) + Environment.NewLine; ;
                foundDnsName = true;
                foundCurrentDnsName = true;
                // No break. Look for possible more duplicate entries.
              }
            }
            if (!foundCurrentDnsName) {
              newTextOrErrorMsg += line + Environment.NewLine;
            }
          }
        }
        // With no matching line, all copied text is dropped and only the new mapping is returned
        // for appending. The leading newline puts it on its own line even if the file lacks a
        // trailing newline.
        if (!foundDnsName) {
          // Create the mapping
          isAppend = true;
          newTextOrErrorMsg = Environment.NewLine;
          newTextOrErrorMsg += String.Format("{0} {1}", serverIp, serverDomainName);
        }
        return true;
      } catch (Exception ex1) {
        // On failure the ref string carries the error message instead of hosts text.
        newTextOrErrorMsg = Util.GetExceptionMsg(ex1);
        Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex1));
        if (ex1.GetType() == typeof(ThreadInterruptedException)) {
          throw new System.Threading.ThreadInterruptedException();
        }
      }
      return false;
    }

    /// <summary>
    /// Runs curl -v against the server's test URL, up to three attempts. It succeeds only when curl
    /// exits with 0 and stdout contains the success phrase. Common options come as a SecureString
    /// and become plain text only in StartInfo.Arguments. The log line shows msg in their place.
    /// </summary>
    public static bool CheckHttpsConnection(string serverHost, string useProxy, string isServerCertificateSignedByCA) {
      try {
        if (useProxy == "1") {
          Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), "Checking an HTTPS connection to the server via HTTPS proxy.");
        } else {
          Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), "Checking an HTTPS connection to the server.");
        }
        String curlEXE = LocalStorage.GetCurlEXE();
        String testUrl = Parameters.GetTestURL(serverHost);
        // Quotes are stripped from the URL before it is wrapped in quotes, so it stays one
        // argument. A null URL becomes "".
        String arg = "-v \"" + (testUrl ?? "").Replace("\"", "") + "\"";


        String msg = "";
        System.Security.SecureString ss = Curl.GetCommonOptions(isServerCertificateSignedByCA, useProxy, ref msg);
        // Each attempt starts a fresh process. The loop ends early only on success; failed
        // attempts just log and retry.
        for (int attemptCount = 1; attemptCount <= 3; attemptCount++) {
          bool wasKilled = false;
          int exitCode = 0;
          string strP = "";
          string output = "";
          String stderr = "";
          using (System.Diagnostics.Process P = new System.Diagnostics.Process()) {
            P.StartInfo.FileName = curlEXE;
            P.StartInfo.Arguments = SecureStringHelper.GetStringFromSS(ss) + " " + arg;
            P.StartInfo.RedirectStandardOutput = true;
            P.StartInfo.RedirectStandardError = true;
            P.StartInfo.UseShellExecute = false;
            P.StartInfo.CreateNoWindow = true;

            // Uncomment for Windows 10 and 11.
            // Comment it out for Windows 7 and 8.
            P.StartInfo.Verb = "runas";
            Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), curlEXE + " " + msg + " " + arg + ".");
            P.Start();

            // Avoid showing curl arguments in Task Manager.
            P.StartInfo.Arguments = "";

            // Read both pipes while curl runs, so that a full pipe does not block it.
            var outputTask = P.StandardOutput.ReadToEndAsync();
            var stderrTask = P.StandardError.ReadToEndAsync();

            // Waits up to CurlWaitingTime. A process still running after that is killed and the
            // attempt is marked as timed out.
            P.WaitForExit((int)Parameters.CurlWaitingTime.TotalMilliseconds);
            if (!P.HasExited) {
              ProcessHelper.KillProcess(P, curlEXE);
              wasKilled = true;
            }
            // HasExited is checked again because the kill may not have taken effect. Reading
            // .Result before exit would block until curl closes its pipes.
            if (P.HasExited) {

              output = outputTask.Result;
              stderr = stderrTask.Result;

              // When proxy credentials are in use, the verbose stderr is scrubbed before logging.
              // Text after the scheme name in Proxy-Authorization and Proxy-Authenticate lines is
              // masked, for example "Proxy-Authorization: Basic abc" becomes "Proxy-Authorization:
              // Basic ***".
              if (useProxy == "1" && Parameters.UseProxyCredential == "1" && Parameters.ProxyAuthenticationMethod != "") {
                // The header is Proxy-Authorization instead of Authorization in https requests with proxy.
                // https://stackoverflow.com/questions/15387987/proxy-authentication-using-curl
                // curl -x proxyaddress:port --proxy-user user:password -L -U user:password -O http://example.com
                // should be
                // curl -x proxyaddress:port -k -H "Proxy-Authorization: Basic AAAAAA" -L -U user:password -O http://example.com
                string authenticationMethod = "";
                if (Parameters.ProxyAuthenticationMethod == "ntlm") {
                  authenticationMethod = "NTLM";
                } else if (Parameters.ProxyAuthenticationMethod == "basic") {
                  authenticationMethod = "Basic";
                } else if (Parameters.ProxyAuthenticationMethod == "negotiate") {
                  authenticationMethod = "Negotiate";
                }
                stderr = Regex.Replace(stderr, "Proxy-Authorization: " + authenticationMethod + " [^\n]+", @"Proxy-Authorization: " + authenticationMethod + " ***");
                stderr = Regex.Replace(stderr, "Proxy-Authenticate: " + authenticationMethod + " [^\n]+", @"Proxy-Authenticate: " + authenticationMethod + " ***");
              }
              String exeFileName = System.IO.Path.GetFileName(curlEXE);
              strP += exeFileName;
              if (wasKilled) {
                strP += " was killed.";
              } else {
                strP += " has exited.";
              }
              Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), strP + " Exit code = " + P.ExitCode.ToString() + ". Attempt count = " + attemptCount.ToString() + ".");
              Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), exeFileName + " output = " + output);
              Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), exeFileName + " stderr = " + Environment.NewLine + stderr);
            }
            // Read even when the process did not exit. In that case ExitCode throws, and the outer
            // catch ends all attempts with false.
            exitCode = P.ExitCode;
          }


          // The order matters: a killed process is judged by the timeout before its exit code,
          // then codes below -2, then any other nonzero code, and only a 0 exit has its body
          // checked.
          if (wasKilled) {
            strP = "Failed to establish an HTTPs connection to the URL " + testUrl + ".";
            if (useProxy == "1") {
              strP += " Proxy = " + Parameters.HttpsProxy + ":" + Parameters.ProxyPort + ".";
            }
            Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), strP);
            Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), "The running time of curl.exe was more than " + Parameters.CurlWaitingTime.TotalMinutes.ToString() + " min.");
          }
          else if (exitCode < -2) {
            strP = "Failed to establish an HTTPs connection to the URL " + testUrl + ".";
            if (useProxy == "1") {
              strP += " Proxy = " + Parameters.HttpsProxy + ":" + Parameters.ProxyPort + ".";
            }
            Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), strP);
            Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), "Unknown curl exit code, " + exitCode.ToString() + ", was generated. This can be caused by some missing DLL files on which the curl program depends.");
          }
          else if (exitCode != 0) {//curl option error
            strP = "Failed to establish an HTTPs connection to the URL " + testUrl + ".";
            if (useProxy == "1") {
              strP += " Proxy = " + Parameters.HttpsProxy + ":" + Parameters.ProxyPort + ".";
            }
            Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), strP);
            Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), "The curl exit code is " + exitCode.ToString() + ".");
          } else {
            string successMsg = "Server is up and running!";
            if (!output.Contains(successMsg)) { // server response != successMsg
              strP = "Failed to establish an HTTPs connection to the URL " + testUrl + ".";
              if (useProxy == "1") {
                strP += " Proxy = " + Parameters.HttpsProxy + ":" + Parameters.ProxyPort + ".";
              }
              Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), strP);
              Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), "The server response does not include '" + successMsg + "'.");
              if (output == "") {
                Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), "The server response is empty.");
              } else {
                // Only the first 50 characters of the response are logged.
                Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), "Server response: " + output.Substring(0, Math.Min(output.Length, 50)));
              }
            } else {
              Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), "Checking HTTPS connection is passed.");
              return true;
            }
          }
        }
      } catch (Exception ex1) {
        Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex1));
        if (ex1.GetType() == typeof(ThreadInterruptedException)) {
          throw new System.Threading.ThreadInterruptedException();
        }
      }
      // Reached after three failed attempts or a caught exception.
      return false;
    }
  }
}
