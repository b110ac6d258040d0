/*
 * Runs an external curl executable to exchange data with a server: registering the agent,
 * reporting status, reporting operation ON/OFF, uploading and downloading files, and fetching a
 * connection list or metadata. Most request methods build form fields from Parameters and
 * LocalStorage paths and put the TLS and proxy options from GetCommonOptions in front of them.
 * Each then starts curl hidden with redirected output, waits up to a timeout, kills it if it is
 * still running, and judges the result by exit code and standard output. Many methods retry with
 * pauses between attempts. Every public method logs and swallows exceptions except
 * ThreadInterruptedException, which is rethrown so the caller sees the interruption. ReportStatus
 * and GetListOfConnections are instance methods that gather output through event handlers into the
 * two per-instance buffers; the other methods read the output after exit.
 */
using System;
using System.Management;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.ServiceProcess;
using System.IO;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Xml;
using System.Text;
using System.Security;

namespace Utility
{
	public class Curl
	{
		/// <summary>
		/// Buffer and on/off flag for ReportStatus's asynchronous output. Calls to ReportStatus on
		/// one instance share this buffer, so they must not overlap.
		/// </summary>
		AsynchronousRead statusResponseAsynR = new AsynchronousRead();
		/// <summary>
		/// Buffer and flag for GetListOfConnections' asynchronous output, kept apart from the
		/// status buffer so the two methods do not mix their lines.
		/// </summary>
		AsynchronousRead listOfConnectionAsynR = new AsynchronousRead();

		// Return a system key String
		public static string RegisterAgent(string uuid, string url, int maxAttempt, string who, ref bool isNewRegistration, CpuTimeReduction CTR)
		{
			// Stays "" unless a valid key arrives. An empty key parsed from the response also
			// leaves it "", so the final return "" covers every failure path.
			string systemKey = "";
			try
			{
				string curlExePath = LocalStorage.GetCurlEXE();
				// An empty uuid selects the default register file; otherwise the file for that
				// uuid is used.
				string registerFile = (uuid == "") ? LocalStorage.GetRegisterFile() : LocalStorage.GetRegisterFile(uuid);
				// Multipart upload of the register file to the given URL. Unlike the other
				// requests, it sends no customer or system key fields.
				string curlOption = String.Format("-F file=@\"{0}\" {1}",
					registerFile,
					url
				);
				string curlCmdLog = "";
				// cmdLog receives a masked copy of the common options for logging. The real
				// options, which may include the proxy password, stay in the SecureString.
				SecureString seCurlOption = GetCommonOptions(Parameters.IsServerCertificateSignedByCA, Parameters.UseProxy, ref curlCmdLog);
				string curlExe = System.IO.Path.GetFileName(curlExePath);
				Logger.WriteLine(MethodBase.GetCurrentMethod(), string.Format("{0} {1} {2}.", curlExe, curlCmdLog, curlOption), uuid, true);

				// Called between the heavier steps here and in the loop to ease CPU use. What it
				// does internally is not shown.
				CTR.ReduceCpuTime();
				// Each attempt runs a fresh curl process. The loop ends early only by returning a
				// non-empty system key. If maxAttempt is 0 or less, the loop never runs and "" is
				// returned.
				for (int attemptCount = 1; attemptCount <= maxAttempt; attemptCount++)
				{
					bool killed = false;
					int exitCode = 0;
					string standardOutput = "";
					string processName = "";
					using (Process proc = new Process())
					{
						proc.StartInfo.FileName = curlExePath;
						// The options are turned back into a plain string only to build the
						// command line. They are cleared from StartInfo right after Start.
						proc.StartInfo.Arguments = SecureStringHelper.GetStringFromSS(seCurlOption) + " " + curlOption;
						proc.StartInfo.RedirectStandardOutput = true;
						proc.StartInfo.RedirectStandardError = true;
						proc.StartInfo.UseShellExecute = false;
						proc.StartInfo.CreateNoWindow = true;
						proc.StartInfo.Verb = "runas";
						proc.Start();
						// Delete arguments to prevent information leakage.
						proc.StartInfo.Arguments = "";

						// The timeout is converted to milliseconds. For example, a 10-minute
						// CurlWaitingTime becomes 600000.
						proc.WaitForExit((int)Parameters.CurlWaitingTime.TotalMilliseconds);
						if (!proc.HasExited)
						{
							ProcessHelper.KillProcess(proc, curlExePath);
							killed = true;
						}
						// Checked again because the kill may not have ended the process. Output is
						// read and logged only once it has exited.
						if (proc.HasExited)
						{
							standardOutput = proc.StandardOutput.ReadToEnd();
							processName = curlExe;
							if (killed)
							{
								processName = processName + " was killed.";
							}
							else
							{
								processName = processName + " has exited.";
							}
							Logger.WriteLine(MethodBase.GetCurrentMethod(), processName + " Exit code = " + proc.ExitCode + ". Attempt count = " + attemptCount + ".", uuid, true);

							// カールの出力
							Logger.WriteLine(MethodBase.GetCurrentMethod(), curlExe + " output = " + standardOutput, uuid, true);

							// Standard error is read only for failures or timeouts, so successful
							// runs log just stdout.
							if ((proc.ExitCode != 0) || killed)
							{
								// カールの標準エラー
								Logger.WriteLine(MethodBase.GetCurrentMethod(), curlExe + " stderr = " + Environment.NewLine + proc.StandardError.ReadToEnd(), uuid, true);
							}
						}
						// If the process is still running after the kill attempt, ExitCode throws.
						// The outer catch then ends all remaining attempts.
						exitCode = proc.ExitCode;
					}
					CTR.ReduceCpuTime();

					// Checked in order: timeout, non-zero exit code, empty output, then XML
					// parsing. Only the last branch can produce a key.
					if (killed)
					{
						Logger.WriteLine(MethodBase.GetCurrentMethod(), "The running time of curl.exe was more than " + Parameters.CurlWaitingTime.TotalMinutes + " min. Attempt count = " + attemptCount + ".", uuid, true);
					}
					else if (exitCode != 0)
					{
						Logger.WriteLine(MethodBase.GetCurrentMethod(), "Failed to register. Curl exit code = " + exitCode + ". Attempt count = " + attemptCount + ".", uuid, true);
					}
					else if (standardOutput == "")
					{
						Logger.WriteLine(MethodBase.GetCurrentMethod(), "The server responded with empty string. Attempt count = " + attemptCount + ".", uuid, true);
					}
					else
					{
						XmlDocument xmlDoc = new XmlDocument();
						// With no resolver, LoadXml does not fetch external DTDs or entities named
						// in the server response.
						xmlDoc.XmlResolver = null;
						bool okXml = true;
						try
						{
							xmlDoc.LoadXml(standardOutput);
						}
						catch (Exception loEx)
						{
							okXml = false;
							if (loEx.GetType() == typeof(System.Threading.ThreadInterruptedException))
							{
								throw new System.Threading.ThreadInterruptedException();
							}
						}
						bool incorrectXmlFormat = false;
						if (okXml == false)
						{
							incorrectXmlFormat = true;
						}
						else
						{
							// The expected response looks like
							// <syveVelResponse><registerAgentResponse
							// key="OK"><systemKey>abc</systemKey></registerAgentResponse></syveVelResponse>.
							// Any missing node or attribute counts as incorrect format.
							XmlNode rnode = xmlDoc.SelectSingleNode("/syveVelResponse/registerAgentResponse");
							CTR.ReduceCpuTime();
							if (rnode == null)
							{
								incorrectXmlFormat = true;
							}
							else
							{
								XmlAttribute attributeNode = rnode.Attributes["key"];
								if (attributeNode == null)
								{
									incorrectXmlFormat = true;
								}
								else
								{
									string val = attributeNode.InnerText;
									// Both OK and ALREADY REGISTERED carry a usable key. Any other
									// value is logged as a customer key validation failure and
									// retried.
									if ((val == "OK") || (val == "ALREADY REGISTERED"))
									{
										XmlNode systemKeyNode = rnode.SelectSingleNode("systemKey");
										if (systemKeyNode == null)
										{
											incorrectXmlFormat = true;
										}
										else
										{
											// Surrounding whitespace is trimmed, so a key of only
											// spaces counts as empty. That case is logged and
											// retried.
											systemKey = systemKeyNode.InnerText.Trim();
											if (systemKey == "")
											{
												Logger.WriteLine(MethodBase.GetCurrentMethod(), "The server responded with empty system key. Attempt count = " + attemptCount + ".", uuid, true);
											}
											else
											{
												// isNewRegistration is set to true only on OK. It is
												// never reset to false, so the caller must
												// initialise it.
												if (val == "OK")
												{
													isNewRegistration = true;
												}
												return systemKey;
											}
										}
									}
									else
									{
										Logger.WriteLine(MethodBase.GetCurrentMethod(), "The server failed to validate your customer key. Attempt count = " + attemptCount + ".", uuid, true);
										Logger.WriteLine(MethodBase.GetCurrentMethod(), "Server response: " + val, uuid, true);
									}
								}
							}
						}
						// All malformed cases share this log, which includes the raw response for
						// diagnosis.
						if (incorrectXmlFormat)
						{
							Logger.WriteLine(MethodBase.GetCurrentMethod(), "The server responded with incorrect XML format.", uuid, true);
							Logger.WriteLine(MethodBase.GetCurrentMethod(), "Server response: " + standardOutput, uuid, true);
						}
					}

					// The 300000 ms pause (5 minutes) is taken only between attempts, never after
					// the last one.
					if (attemptCount != maxAttempt)
					{
						Thread.Sleep(300000);
					}
				}
			}
			catch (Exception loe)
			{
				Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(loe), uuid, true);
				// Any other exception ends all remaining attempts and falls through to return "".
				if (loe.GetType() == typeof(System.Threading.ThreadInterruptedException))
				{
					throw new System.Threading.ThreadInterruptedException();
				}
			}

			return "";
		}

		// Return XML String
		public string ReportStatus(string uuid, string systemKey, string accountId, string ip)
		{
			try
			{
				// The customer key is required for this request. Without it, no curl process is
				// started.
				if (Parameters.CustomerKey == "")
				{
					Logger.WriteLine(MethodBase.GetCurrentMethod(), "Customer key is empty. Please reinstall Garnerix Agent.", "", true);
					return "";
				}

				string curlExePath = LocalStorage.GetCurlEXE();
				// As in RegisterAgent, an empty uuid selects the default status file.
				string statusFile = (uuid == "") ? LocalStorage.GetStatusFile() : LocalStorage.GetStatusFile(uuid);
				// Form fields go to StatusURL, and the file is attached with @. accountId and the
				// file path are quoted; the other values are inserted as they are.
				string curlOption = String.Format("-F custkey={0} -F syskey={1} -F accountId=\"{2}\" -F ip={3} -F file=@\"{4}\" {5}",
					Parameters.CustomerKey,
					systemKey,
					accountId,
					ip,
					statusFile,
					Parameters.StatusURL
				);
				string curlCmd = "";
				SecureString seCurlOption = GetCommonOptions(Parameters.IsServerCertificateSignedByCA, Parameters.UseProxy, ref curlCmd);

				// The loop structure supports retries, but with this value a single attempt is
				// made.
				Int32 maxAttemptCount = 1;
				for (int attemptCount = 1; attemptCount <= maxAttemptCount; attemptCount++)
				{
					using (Process proc = new Process())
					{
						proc.StartInfo.FileName = curlExePath;
						proc.StartInfo.Arguments = SecureStringHelper.GetStringFromSS(seCurlOption) + " " + curlOption;
						proc.StartInfo.RedirectStandardOutput = true;
						proc.StartInfo.UseShellExecute = false;
						proc.StartInfo.CreateNoWindow = true;
						proc.StartInfo.Verb = "runas";
						// A new builder for each attempt, so text from an earlier run is not
						// carried over.
						statusResponseAsynR.output = new StringBuilder();
						// The handler is subscribed before Start and BeginOutputReadLine is called
						// after Start. Reading cannot begin before the process exists.
						proc.OutputDataReceived += new DataReceivedEventHandler(AsynchronousReadLine_statusResponse);
						statusResponseAsynR.enabled = true;
						proc.Start();
						// Delete arguments to prevent information leakage.
						proc.StartInfo.Arguments = "";
						proc.BeginOutputReadLine();

						proc.WaitForExit((int)Parameters.CurlWaitingTime.TotalMilliseconds);
						bool killed = false;
						if (!proc.HasExited)
						{
							ProcessHelper.KillProcess(proc, curlExePath);
							killed = true;
						}
						// After exit, some OutputDataReceived events may still be pending. The
						// pause gives them time to append before the flag shuts the buffer.
						Thread.Sleep(Parameters.SleepTime_AsynchronousReadType1);
						statusResponseAsynR.enabled = false;
						// Unsubscribing with a new delegate works because delegates with the same
						// target and method compare equal.
						proc.OutputDataReceived -= new DataReceivedEventHandler(AsynchronousReadLine_statusResponse);

						if (killed)
						{
							Logger.WriteLine(MethodBase.GetCurrentMethod(), "The running time of curl.exe was more than " + Parameters.CurlWaitingTime.TotalMinutes + " min. Attempt count = " + attemptCount + ".", uuid, true);
						}
						else if (proc.ExitCode != 0)
						{
							Logger.WriteLine(MethodBase.GetCurrentMethod(), "Failed to report status file. Curl exit code = " + proc.ExitCode + ". Attempt count = " + attemptCount + ".", uuid, true);
						}
						else if (statusResponseAsynR.output.Length == 0)
						{
							Logger.WriteLine(MethodBase.GetCurrentMethod(), "Response is empty. Attempt count = " + attemptCount + ".", uuid, true);
						}
						else
						{
							string standardOutput = statusResponseAsynR.output.ToString();
							bool successXml = false;
							XmlDocument xmlDoc = new XmlDocument();
							xmlDoc.XmlResolver = null;
							try
							{
								xmlDoc.LoadXml(standardOutput);
								successXml = true;
							}
							catch (Exception loEx)
							{
								Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(loEx), uuid, true);
								Logger.WriteLine(MethodBase.GetCurrentMethod(), "Incorrect XML format. Server response = " + standardOutput, uuid, true);
								if (loEx.GetType() == typeof(System.Threading.ThreadInterruptedException))
								{
									throw new System.Threading.ThreadInterruptedException();
								}
							}

							if (successXml)
							{
								// The text returned is exactly what the handler collected, with a
								// trailing newline after each line.
								return standardOutput;
							}
						}
					}

					if (attemptCount != maxAttemptCount)
					{
						Thread.Sleep(5000);
					}
				}
			}
			catch (Exception loe)
			{
				Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(loe), uuid, true);
				if (loe.GetType() == typeof(System.Threading.ThreadInterruptedException))
				{
					throw new System.Threading.ThreadInterruptedException();
				}
			}

			return "";
		}

		// Return value:
		//  - True: Success
		//  - False: Failed
		public static bool DownloadFile(string srcUrl, string fileName, string systemKey, string accountId, string dstFile, TimeSpan curlWaitingTime)
		{
			try
			{
				if (Parameters.CustomerKey == "")
				{
					Logger.WriteLine(MethodBase.GetCurrentMethod(), "Customer key is empty. Please reinstall Garnerix Agent.", "", true);
					return false;
				}

				string curlExePath = LocalStorage.GetCurlEXE();
				String curlOption = "";
				// A null fileName means a plain GET of srcUrl with -L to follow redirects and no
				// key fields. Otherwise a form POST names the wanted file along with the keys.
				if (fileName == null)
				{
					curlOption = String.Format("-s -L -o \"{0}\" {1}",
						dstFile,
						srcUrl
					);
					// Replaced with "" so the log messages below read cleanly.
					fileName = "";
				}
				else
				{
					curlOption = String.Format("-s -o \"{0}\" -F custkey={1} -F syskey={2} -F accountId=\"{3}\" -F filename=\"{4}\" {5}",
						dstFile,
						Parameters.CustomerKey,
						systemKey,
						accountId,
						fileName,
						srcUrl
					);
				}
				string curlCmd = "";
				SecureString seCurlOption = GetCommonOptions(Parameters.IsServerCertificateSignedByCA, Parameters.UseProxy, ref curlCmd);
				string curlExe = Path.GetFileName(curlExePath);
				// The customer and system keys are masked in the logged command. For example, "-F
				// custkey=K -F syskey=S" is logged as "-F custkey=*** -F syskey=***".
				Logger.WriteLine(MethodBase.GetCurrentMethod(), curlExe + " " + curlCmd + " " + curlOption.Replace("custkey=" + Parameters.CustomerKey, "custkey=***").Replace("syskey=" + systemKey, "syskey=***") + ".", "", true);
				using (Process proc = new Process())
				{
					proc.StartInfo.FileName = curlExePath;
					proc.StartInfo.Arguments = SecureStringHelper.GetStringFromSS(seCurlOption) + " " + curlOption;
					proc.StartInfo.RedirectStandardOutput = true;
					proc.StartInfo.UseShellExecute = false;
					proc.StartInfo.CreateNoWindow = true;
					proc.StartInfo.Verb = "runas";
					proc.Start();
					// Delete arguments to prevent information leakage.
					proc.StartInfo.Arguments = "";

					bool killed = false;
					// Uses the caller's timeout rather than Parameters.CurlWaitingTime, so large
					// downloads can be given more time.
					proc.WaitForExit((int)curlWaitingTime.TotalMilliseconds);
					if (!proc.HasExited)
					{
						ProcessHelper.KillProcess(proc, curlExePath);
						killed = true;
					}

					if (killed)
					{
						Logger.WriteLine(MethodBase.GetCurrentMethod(), "The running time of curl.exe was more than " + curlWaitingTime.TotalMinutes + " min. File name = " + fileName + ".", "", true);
					}
					else if (proc.ExitCode != 0)
					{
						Logger.WriteLine(MethodBase.GetCurrentMethod(), "Failed to download the file " + fileName + " to " + System.IO.Path.GetFileName(dstFile) + ". Curl exit code = " + proc.ExitCode + ".", "", true);
					}
					else
					{
						// curl without -f exits with 0 even when the server answers with an HTTP
						// error status. The size of the saved file is the only content check made
						// here.
						double fileSize = FileHelper.GetFileSize(dstFile);

						Logger.WriteLine(MethodBase.GetCurrentMethod(), "Succeeded to download the file " + fileName + " to " + System.IO.Path.GetFileName(dstFile) + ". File size = " + fileSize + " bytes.", "", true);

						// Files under 1,000,000 bytes trigger only a warning in the log. The
						// method still returns true below.
						if (fileSize < 1000000)
						{
							Logger.WriteLine(MethodBase.GetCurrentMethod(), "Error. The downloaded file size is small. It is possible that a firewall blocks downloading a file.", "", true);
						}
						return true;
					}
				}
			}
			catch (Exception loe)
			{
				Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(loe), "", true);
				if (loe.GetType() == typeof(System.Threading.ThreadInterruptedException))
				{
					throw new System.Threading.ThreadInterruptedException();
				}
			}

			return false;
		}

		// Return value:
		//  - True: Success
		//  - False: Failed
		public static bool UploadFile(string url, string systemKey, string accountId, string localFilePath, string serverFile, int NumOfAttempts, TimeSpan CurlWaitingTime, FileType fileType)
		{
			try
			{
				if (Parameters.CustomerKey == "")
				{
					Logger.WriteLine(MethodBase.GetCurrentMethod(), "Customer key is empty. Please reinstall Garnerix Agent.", "", true);
					return false;
				}

				string curlExePath = LocalStorage.GetCurlEXE();
				// fileType is formatted with its ToString name. With an enum value Log, for
				// example, the field is filetype=Log.
				string curlOption = String.Format("-F file=@\"{0}\" -F filename=\"{1}\" -F custkey={2} -F syskey={3} -F accountId=\"{4}\" -F filetype={5} {6}",
					localFilePath,
					serverFile,
					Parameters.CustomerKey,
					systemKey,
					accountId,
					fileType,
					url
				);
				string curlCmd = "";
				SecureString seCurlOption = GetCommonOptions(Parameters.IsServerCertificateSignedByCA, Parameters.UseProxy, ref curlCmd);

				string errMsg = "";
				// errMsg is set in each failing branch of an attempt, so each log line describes
				// the current attempt. If NumOfAttempts is 0, no upload is tried and false is
				// returned.
				for (int attempCount = 1; attempCount <= NumOfAttempts; attempCount++)
				{
					using (Process proc = new Process())
					{
						proc.StartInfo.FileName = curlExePath;
						proc.StartInfo.Arguments = SecureStringHelper.GetStringFromSS(seCurlOption) + " " + curlOption;
						proc.StartInfo.RedirectStandardOutput = true;
						proc.StartInfo.UseShellExecute = false;
						proc.StartInfo.CreateNoWindow = true;
						proc.StartInfo.Verb = "runas";
						proc.Start();
						// Delete arguments to prevent information leakage.
						proc.StartInfo.Arguments = "";

						proc.WaitForExit((int)CurlWaitingTime.TotalMilliseconds);
						bool killed = false;
						if (!proc.HasExited)
						{
							ProcessHelper.KillProcess(proc, curlExePath);
							killed = true;
						}

						if (killed)
						{
							errMsg = "Failed. File = " + serverFile + ". Reason = curl running time was more than " + CurlWaitingTime.TotalMinutes + " min.";
						}
						else if (proc.ExitCode != 0)
						{
							errMsg = "Failed. File = " + serverFile + ". Reason = curl exit code is " + proc.ExitCode +  ".";
						}
						else
						{
							// Output is read only after a clean exit. Success depends on the
							// marker text, not on the exit code alone.
							string standardOutput = proc.StandardOutput.ReadToEnd();
							if (standardOutput.Contains("File Successfully Uploaded!"))
							{
								return true;
							}
							if (standardOutput == "")
							{
								errMsg = "Failed. File = " + serverFile + ". Reason = server response is empty.";
							}
							else
							{
								// Long responses are cut to at most 3000 characters so one log
								// line stays bounded.
								errMsg = "Failed. File = " + serverFile + ". Reason = server response is incorrect. Response = " + standardOutput.Substring(0, Math.Min(standardOutput.Length, 3000)) + ".";
							}
						}
					}

					if (errMsg != "")
					{
						Logger.WriteLine(MethodBase.GetCurrentMethod(), errMsg + " Attempt count = " + attempCount + ".", "", true);
					}

					if (attempCount != NumOfAttempts)
					{
						// The pause between upload attempts uses the watchdog send interval. It is
						// skipped after the last attempt.
						Thread.Sleep(Parameters.WatchdogConsecutiveDataSendInterval);
					}
				}
			}

			catch (Exception loe)
			{
				Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(loe), "", true);
				if (loe.GetType() == typeof(System.Threading.ThreadInterruptedException))
				{
					throw new System.Threading.ThreadInterruptedException();
				}
			}

			return false;
		}

		/// <summary>
		/// Sends a single operation=OFF notice with no retry. The outcome is only logged and
		/// nothing is returned to the caller. byWhich appears only in the log.
		/// </summary>
		public static void ReportOperationOff(string uuid, string systemKey, string accountId, string byWhich)
		{
			try
			{
				if (Parameters.CustomerKey == "")
				{
					Logger.WriteLine(MethodBase.GetCurrentMethod(), "Customer key is empty. Please reinstall Garnerix Agent.", "", true);
					return;
				}

				string curlExePath = LocalStorage.GetCurlEXE();
				// -m 120 makes curl itself stop after 120 seconds. The kill timeout below is a
				// separate outer limit.
				string curlOption = String.Format("-m 120 -F custkey={0} -F syskey={1} -F accountId=\"{2}\" -F operation=OFF {3}",
					Parameters.CustomerKey,
					systemKey,
					accountId,
					Parameters.OperationURL
				);
				string curlCmd = "";
				SecureString seCurlOption = GetCommonOptions(Parameters.IsServerCertificateSignedByCA, Parameters.UseProxy, ref curlCmd);
				using (Process proc = new Process())
				{
					proc.StartInfo.FileName = curlExePath;
					proc.StartInfo.Arguments = SecureStringHelper.GetStringFromSS(seCurlOption) + " " + curlOption;
					proc.StartInfo.RedirectStandardOutput = true;
					proc.StartInfo.RedirectStandardError = true;
					proc.StartInfo.UseShellExecute = false;
					proc.StartInfo.CreateNoWindow = true;
					proc.StartInfo.Verb = "runas";
					proc.Start();
					// Delete arguments to prevent information leakage.
					proc.StartInfo.Arguments = "";
					// Uses CurlWaitingTime_OFF instead of the general curl timeout.
					proc.WaitForExit((int)Parameters.CurlWaitingTime_OFF.TotalMilliseconds);
					bool killed = false;
					if (!proc.HasExited)
					{
						ProcessHelper.KillProcess(proc, curlExePath);
						killed = true;
					}
					string curlExe = System.IO.Path.GetFileName(curlExePath);
					// The notice and the masked command are logged after curl finishes, so they
					// sit next to its result in the log.
					Logger.WriteLine(MethodBase.GetCurrentMethod(), "Report operation OFF by " + byWhich + ".", uuid, true);
					Logger.WriteLine(MethodBase.GetCurrentMethod(), curlExe + " " + curlCmd + " " + curlOption.Replace("custkey=" + Parameters.CustomerKey, "custkey=***").Replace("syskey=" + systemKey, "syskey=***") + ".", uuid, true);
					if (proc.HasExited)
					{
						string processName = curlExe;
						if (killed)
						{
							processName = processName + " was killed.";
						}
						else
						{
							processName = processName + " has exited.";
						}
						Logger.WriteLine(MethodBase.GetCurrentMethod(), processName + " Exit code = " + proc.ExitCode + ".", uuid, true);

						// カールの出力
						Logger.WriteLine(MethodBase.GetCurrentMethod(), curlExe + " output = " + proc.StandardOutput.ReadToEnd(), uuid, true);

						if ((proc.ExitCode != 0) || killed)
						{
							// カールの標準エラー
							Logger.WriteLine(MethodBase.GetCurrentMethod(), curlExe + " stderr = " + Environment.NewLine + proc.StandardError.ReadToEnd(), uuid, true);
						}
					}
				}
			}
			catch (Exception loe)
			{
				Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(loe), uuid, true);
				if (loe.GetType() == typeof(System.Threading.ThreadInterruptedException))
				{
					throw new System.Threading.ThreadInterruptedException();
				}
			}
		}

		/// <summary>
		/// Sends operation=ON, retrying up to maxAttempt times with SleepTime1m between attempts.
		/// Success and failure are only logged, with nothing returned.
		/// </summary>
		public static void ReportOperationOn(string uuid, string systemKey, string accountId, Int32 maxAttempt)
		{
			try
			{
				if (Parameters.CustomerKey == "")
				{
					Logger.WriteLine(MethodBase.GetCurrentMethod(), "Customer key is empty. Please reinstall Garnerix Agent.", "", true);
					return;
				}

				string curlExePath = LocalStorage.GetCurlEXE();
				string curlOption = String.Format("-m 120 -F custkey={0} -F syskey={1} -F accountId=\"{2}\" -F operation=ON {3}",
					Parameters.CustomerKey,
					systemKey,
					accountId,
					Parameters.OperationURL
				);
				string curlCmd = "";
				SecureString seCurlOption = GetCommonOptions(Parameters.IsServerCertificateSignedByCA, Parameters.UseProxy, ref curlCmd);
				string curlExe = System.IO.Path.GetFileName(curlExePath);
				Logger.WriteLine(MethodBase.GetCurrentMethod(), "Report operation ON.", uuid, true);
				Logger.WriteLine(MethodBase.GetCurrentMethod(), curlExe + " " + curlCmd + " " + curlOption.Replace("custkey=" + Parameters.CustomerKey, "custkey=***").Replace("syskey=" + systemKey, "syskey=***") + ".", uuid, true);

				// Masking and logging happen once before the loop; each attempt logs only its own
				// result.
				for (int attemptCount = 1; attemptCount <= maxAttempt; attemptCount++)
				{
					using (Process proc = new Process())
					{
						proc.StartInfo.FileName = curlExePath;
						proc.StartInfo.Arguments = SecureStringHelper.GetStringFromSS(seCurlOption) + " " + curlOption;
						proc.StartInfo.RedirectStandardOutput = true;
						proc.StartInfo.RedirectStandardError = true;
						proc.StartInfo.UseShellExecute = false;
						proc.StartInfo.CreateNoWindow = true;
						proc.StartInfo.Verb = "runas";
						proc.Start();
						// Delete arguments to prevent information leakage.
						proc.StartInfo.Arguments = "";

						proc.WaitForExit((int)Parameters.CurlWaitingTime.TotalMilliseconds);
						bool killed = false;
						if (!proc.HasExited)
						{
							ProcessHelper.KillProcess(proc, curlExePath);
							killed = true;
						}

						if (proc.HasExited)
						{
							string processName = curlExe;
							if (killed)
							{
								processName = processName + " was killed.";
							}
							else
							{
								processName = processName + " has exited.";
							}
							Logger.WriteLine(MethodBase.GetCurrentMethod(), processName + " Exit code = " + proc.ExitCode + ". Attempt count = " + attemptCount + ".", uuid, true);

							// カールの出力
							string standardOutput = proc.StandardOutput.ReadToEnd();
							Logger.WriteLine(MethodBase.GetCurrentMethod(), curlExe + " output = " + standardOutput, uuid, true);

							if ((proc.ExitCode != 0) || killed)
							{
								// カールの標準エラー
								Logger.WriteLine(MethodBase.GetCurrentMethod(), curlExe + " stderr = " + Environment.NewLine + proc.StandardError.ReadToEnd(), uuid, true);
							}

							// An attempt counts as done only with exit code 0 and non-empty
							// output. The break also skips the pause.
							if ((proc.ExitCode == 0) && (standardOutput != ""))
							{
								break;
							}
						}
					}

					if (attemptCount != maxAttempt)
					{
						Thread.Sleep(Parameters.SleepTime1m);
					}
				}
			}
			catch (Exception loe)
			{
				Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(loe), uuid, true);
				if (loe.GetType() == typeof(System.Threading.ThreadInterruptedException))
				{
					throw new System.Threading.ThreadInterruptedException();
				}
			}
		}

		// Return a String received from metadata address
		public static string GetMetadata(string commandLine)
		{
			try
			{
				string curlExePath = LocalStorage.GetCurlEXE();
				// commandLine is appended unchanged, so the caller supplies the URL and any extra
				// curl options. The common options are not added here, so no proxy is used, and -k
				// skips certificate checks.
				string curlOption = "--connect-timeout 10 -k " + commandLine;

				// A single ProcessStartInfo is reused for every attempt, with the arguments fixed
				// in the constructor.
				ProcessStartInfo psi = new ProcessStartInfo(curlExePath, curlOption);
				psi.RedirectStandardOutput = true;
				psi.UseShellExecute = false;
				psi.CreateNoWindow = true;
				psi.Verb = "runas";

				int maxAttemptCount = 3;
				for (int attemptCount = 1; attemptCount <= maxAttemptCount; attemptCount++)
				{
					using (Process proc = Process.Start(psi))
					{
						proc.WaitForExit((int)Parameters.CurlWaitingTime.TotalMilliseconds);
						if (!proc.HasExited)
						{
							ProcessHelper.KillProcess(proc, curlExePath);
						}
						// After a kill, a timed-out run normally reports a non-zero exit code and
						// goes on to the pause and the next attempt.
						if (proc.ExitCode == 0)
						{
							string standardOutput = proc.StandardOutput.ReadToEnd();
							// Output containing an html, head, title, body or XML declaration tag,
							// in any case, is treated as a page rather than metadata and retried.
							if (!Regex.IsMatch(standardOutput, @"<html|<head|<title|<body|<\?xml", RegexOptions.IgnoreCase))
							{
								// Metadata present, only return the output
								return standardOutput;
							}
						}
						// The pause follows every unsuccessful attempt, including the third,
						// before "" is returned.
						Thread.Sleep(Parameters.DefaultSleepTime);
					}
				}
			}
			catch (Exception loe)
			{
				Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(loe), "", true);
				if (loe.GetType() == typeof(System.Threading.ThreadInterruptedException))
				{
					throw new System.Threading.ThreadInterruptedException();
				}
			}

			return "";
		}

		// Return log of Connections (String)
		public string GetListOfConnections(string systemKey, string accountId, ref bool successToReceive, CpuTimeReduction CTR)
		{
			try
			{
				if (Parameters.CustomerKey == "")
				{
					Logger.WriteLine(MethodBase.GetCurrentMethod(), "Customer key is empty. Please reinstall Garnerix Agent.", "", true);
					return "";
				}

				string curlExePath = LocalStorage.GetCurlEXE();
				string curlOption = String.Format("-F custkey={0} -F syskey={1} -F accountId=\"{2}\" {3}",
					Parameters.CustomerKey,
					systemKey,
					accountId,
					Parameters.ListOfConnectionsURL
				);
				string curlCmd = "";
				SecureString seCurlOption = GetCommonOptions(Parameters.IsServerCertificateSignedByCA, Parameters.UseProxy, ref curlCmd);

				int maxAttempCount = 2;
				for (int attemptCount = 1; attemptCount <= maxAttempCount; attemptCount++)
				{
					using (Process proc = new Process())
					{
						proc.StartInfo.FileName = curlExePath;
						proc.StartInfo.Arguments = SecureStringHelper.GetStringFromSS(seCurlOption) + " " + curlOption;
						proc.StartInfo.RedirectStandardOutput = true;
						proc.StartInfo.UseShellExecute = false;
						proc.StartInfo.CreateNoWindow = true;
						proc.StartInfo.Verb = "runas";
						// The same collection pattern as ReportStatus, but using its own buffer
						// and handler.
						listOfConnectionAsynR.output = new StringBuilder();
						proc.OutputDataReceived += new DataReceivedEventHandler(AsynchronousReadLine_listOfConnections);
						listOfConnectionAsynR.enabled = true;
						proc.Start();
						// Delete arguments to prevent information leakage.
						proc.StartInfo.Arguments = "";
						proc.BeginOutputReadLine();

						proc.WaitForExit((int)Parameters.CurlWaitingTime.TotalMilliseconds);
						bool killed = false;
						if (!proc.HasExited)
						{
							ProcessHelper.KillProcess(proc, curlExePath);
							killed = true;
						}
						Thread.Sleep(Parameters.SleepTime_AsynchronousReadType1);
						listOfConnectionAsynR.enabled = false;
						proc.OutputDataReceived -= new DataReceivedEventHandler(AsynchronousReadLine_listOfConnections);

						if (killed)
						{
							Logger.WriteLine(MethodBase.GetCurrentMethod(), "The running time of curl.exe was more than " + Parameters.CurlWaitingTime.TotalMinutes + " min. Attempt count = " + attemptCount + ".","", true);
						}
						else if (proc.ExitCode != 0)
						{
							Logger.WriteLine(MethodBase.GetCurrentMethod(), "Failed to get the list of connctions. Curl exit code = " + proc.ExitCode + ". Attempt count = " + attemptCount + ".", "", true);
						}
						else
						{
							// successToReceive is set only here. The caller must initialise it to
							// false to tell an empty list from a failed request.
							successToReceive = true;
							return listOfConnectionAsynR.output.ToString();
						}
					}

					if (attemptCount != maxAttempCount)
					{
						Thread.Sleep(5000);
					}
				}
			}
			catch (Exception loe)
			{
				Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(loe), "", true);
				if (loe.GetType() == typeof(System.Threading.ThreadInterruptedException))
				{
					throw new System.Threading.ThreadInterruptedException();
				}
			}

			return "";
		}

		/// <summary>
		/// Builds the TLS and proxy options added before each request's own options. It returns
		/// them as a SecureString and appends a masked copy to cmdLog, which must start as "". For
		/// example, server cert "0" with a proxy whose cert is not CA-signed gives "-k
		/// --proxy-insecure --proxy host:port ".
		/// </summary>
		public static SecureString GetCommonOptions(string isServerCertificateSignedByCA, string useProxy, ref string cmdLog)
		{
			try
			{
				string commonOptions = "";
				// Only the exact string "0" adds -k, which turns off server certificate checks.
				// Any other value keeps them.
				if (isServerCertificateSignedByCA == "0")
				{
					commonOptions = commonOptions + "-k ";
					cmdLog = cmdLog + "-k ";
				}
				if (useProxy == "1")
				{
					// A CA-signed proxy is checked against the local CA bundle; otherwise the
					// proxy certificate is not checked.
					if (Parameters.IsProxyCertificateSignedByCA == "1")
					{
						commonOptions = commonOptions + String.Format("--proxy-cacert \"{0}\" ",
							LocalStorage.GetCaBundleFile()
						);
						cmdLog = cmdLog + String.Format("--proxy-cacert \"{0}\" ",
							LocalStorage.GetCaBundleFile()
						);
					}
					else
					{
						commonOptions = commonOptions + "--proxy-insecure ";
						cmdLog = cmdLog + "--proxy-insecure ";
					}
					commonOptions = commonOptions + String.Format("--proxy {0}:{1} ",
						Parameters.HttpsProxy,
						Parameters.ProxyPort
					);
					cmdLog = cmdLog + String.Format("--proxy {0}:{1} ",
						Parameters.HttpsProxy,
						Parameters.ProxyPort
					);
					if (Parameters.UseProxyCredential == "1")
					{
						// Double quotes in the password are escaped so they do not end the quoted
						// argument. The log gets a fixed *** form instead of the user name and
						// password.
						commonOptions = commonOptions + String.Format("--proxy-user \"{0}:{1}\" ",
							Parameters.ProxyUserName,
							SecureStringHelper.GetStringFromSS(Parameters.ProxyPassword).Replace("\"", "\\\"") // Escape " to \".
						);
						cmdLog = cmdLog + "--proxy-user ***:*** ";
						if (Parameters.ProxyAuthenticationMethod != "")
						{
							// The method name is joined onto --proxy-. For example, a value of
							// ntlm gives --proxy-ntlm. An empty value leaves curl's default
							// method.
							commonOptions = commonOptions + "--proxy-" + Parameters.ProxyAuthenticationMethod + " ";
							cmdLog = cmdLog + "--proxy-" + Parameters.ProxyAuthenticationMethod + " ";
						}
					}
				}

				SecureString output = SecureStringHelper.GetSecureString(commonOptions);
				commonOptions = "";
				return output;
			}
			catch (Exception loe)
			{
				Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(loe), "", true);
				if (loe.GetType() == typeof(System.Threading.ThreadInterruptedException))
				{
					throw new System.Threading.ThreadInterruptedException();
				}
			}

			// On an exception, an empty SecureString is returned, so curl runs without these
			// options. cmdLog may already hold part of the masked text.
			return new SecureString();
		}

		/// <summary>
		/// Collects the customer key, proxy, certificate and server settings into one
		/// space-separated KEY=value string held as a SecureString. Proxy entries appear only when
		/// UseProxy is "1", and credentials only when UseProxyCredential is also "1".
		/// </summary>
		public static SecureString GetAllProperty()
		{
			try
			{
				string allProperty = String.Format("CUSTOMERKEY=\"{0}\" ", Parameters.CustomerKey);
				if (Parameters.UseProxy == "1")
				{
					if (Parameters.IsProxyCertificateSignedByCA == "1")
					{
						// Written only when the value is "1". When the proxy certificate is not
						// CA-signed, this property is left out entirely.
						allProperty += "IS_PROXY_CERTIFICATE_SIGNED_BY_CA=1 ";
					}
					allProperty += string.Format("USE_PROXY=1 HTTPS_PROXY=\"{0}\" PROXY_PORT={1} ",
						Parameters.HttpsProxy,
						Parameters.ProxyPort
					);
					if (Parameters.UseProxyCredential == "1")
					{
						allProperty += string.Format("USE_PROXY_CREDENTIAL=1 PROXY_USER_NAME=\"{0}\" PROXY_PASSWORD=\"{1}\" ",
							Parameters.ProxyUserName,
							SecureStringHelper.GetStringFromSS(Parameters.ProxyPassword)
						);
					}
				}
				if (Parameters.IsServerCertificateSignedByCA == "0")
				{
					// Written only for "0", which is the same condition GetCommonOptions uses for
					// -k.
					allProperty += "IS_SERVER_CERTIFICATE_SIGNED_BY_CA=0 ";
				}
				allProperty = allProperty + "SERVER_IP=" + Parameters.ServerIp + " SERVER_DOMAIN_NAME=\"" + Parameters.ServerDomainName + "\" ";
				allProperty = allProperty + "ALLOW_HOSTS_FILE_UPDATE=" + Parameters.AllowHostsFileUpdate + " ";
				allProperty = allProperty + "INSTALL_SQL_SERVER_PS_MODULE=" + Parameters.InstallSqlServerPsModule + " ";
				SecureString output = SecureStringHelper.GetSecureString(allProperty);
				allProperty = "";
				return output;
			}
			catch (Exception loe)
			{
				Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(loe), "", true);
				if (loe.GetType() == typeof(System.Threading.ThreadInterruptedException))
				{
					throw new System.Threading.ThreadInterruptedException();
				}
			}

			// On an exception, an empty SecureString is returned instead of a partial property
			// string.
			return new SecureString();
		}

		/// <summary>
		/// Raised once per line on a thread other than the caller's. Data is null when the stream
		/// ends. Lines are kept only while the flag is on, and a newline is added after each one.
		/// </summary>
		private void AsynchronousReadLine_statusResponse(object sendingProcess, DataReceivedEventArgs outLine)
		{
			// Collect the curl output.
			if (outLine.Data != null)
			{
				if (statusResponseAsynR.enabled)
				{
					// Add the text to the collected output.
					statusResponseAsynR.output.Append(outLine.Data + Environment.NewLine);
				}
			}
		}

		/// <summary>
		/// The same as the status handler, writing to the connection list buffer. The flag keeps
		/// late events out of a finished request.
		/// </summary>
		private void AsynchronousReadLine_listOfConnections(object sendingProcess, DataReceivedEventArgs outLine)
		{
			// Collect the curl output.
			if (outLine.Data != null)
			{
				if (listOfConnectionAsynR.enabled)
				{
					// Add the text to the collected output.
					listOfConnectionAsynR.output.Append(outLine.Data + Environment.NewLine);
				}
			}
		}
	}
}
