// Stand-in for the AWS replication agent's installer (the CloudEndure agent of CloudEndure.cs):
// AwsReplicationWindowsInstaller.exe and AwsReplicationWindowsLegacyInstaller.exe, one source that the Makefile
// builds under both names (the kind is the assembly's name, which a download under another file name keeps).
// A managed .exe, so that Mono runs the downloaded file without an execute bit, as Windows does.
//   <installer> --region R --aws-access-key-id K --aws-secret-access-key S [--no-prompt]
//     The OS version (ver.txt of WINDOWS_STUB_DATA; 6.1 and older take the legacy installer) must fit this
//     installer, else it names the one that does after "You can download the appropriate installer from:" and
//     exits 1. The key pair must be one of aws.credentials, else exit 1. It then writes the dist folder
//     "C:\Program Files (x86)\AWS Replication Agent\dist" as the watchdog names it, with this program as
//     install_agent_windows.exe, and registers the services AwsReplication* in Mono's registry (ImagePath:
//     service_image), not started. On Linux that relative path is one folder under two names in the working
//     directory: "C:/Program Files (x86)/..." (where Mono with MONO_IOMAP=all opens files) and a link named with
//     the "\" (where Directory.Exists looks).
//   install_agent_windows.exe --remove: stops the services (SIGTERM to the pid in <temp>/<name>.scm.lock, as the
//     Service Control Manager stand-in runs them), removes them and the dist folder.
// Data: <WINDOWS_STUB_DATA>/thirdparty.json, {"service_image": "...", "aws": {"credentials": {"<key id>": "<secret>"},
// "s3_domain": "amazonaws.com"}} (README.md here).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

static class AwsReplicationInstaller
{
    const string Dist = @"C:\Program Files (x86)\AWS Replication Agent\dist";
    static readonly string Folder = Dist.Replace('\\', '/');
    const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";
    static readonly string[] Services = { "AwsReplicationService", "AwsReplicationPostConvertService",
        "AwsReplicationVolumeUpdaterService", "AwsReplicationDriverLogger", "AwsReplicationLogger" };

    static int Main(string[] args)
    {
        return Array.IndexOf(args, "--remove") >= 0 ? Remove() : Install(args);
    }

    static Dictionary<string, object> Data()
    {
        string file = Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STUB_DATA") ?? "", "thirdparty.json");
        return File.Exists(file) ? new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file))
            : new Dictionary<string, object>();
    }

    static string Get(Dictionary<string, object> d, string key)
    {
        object v;
        return d != null && d.TryGetValue(key, out v) && v != null ? v.ToString() : null;
    }

    static int Install(string[] args)
    {
        string region = null, keyId = null, secret = null;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--region") region = args[++i];
            else if (args[i] == "--aws-access-key-id") keyId = args[++i];
            else if (args[i] == "--aws-secret-access-key") secret = args[++i];
        }
        Console.WriteLine("The installation of the AWS Replication Agent has started.");
        if (region == null || keyId == null || secret == null)
        {
            Console.WriteLine("Error: the arguments --region, --aws-access-key-id and --aws-secret-access-key are required.");
            return 1;
        }
        Dictionary<string, object> data = Data();
        Dictionary<string, object> aws = data.ContainsKey("aws") ? (Dictionary<string, object>)data["aws"] : null;
        string domain = Get(aws, "s3_domain") ?? "amazonaws.com";

        string verFile = Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STUB_DATA") ?? "", "ver.txt");
        Match ver = Regex.Match(File.Exists(verFile) ? File.ReadAllText(verFile) : "", @"(\d+)\.(\d+)");
        bool legacyOs = ver.Success && int.Parse(ver.Groups[1].Value) * 100 + int.Parse(ver.Groups[2].Value) <= 601;
        bool legacyInstaller = Assembly.GetExecutingAssembly().GetName().Name.Contains("Legacy");
        if (ver.Success && legacyOs != legacyInstaller)
        {
            Console.WriteLine("This installer does not support Windows " + ver.Value + ".");
            Console.WriteLine("You can download the appropriate installer from:");
            Console.WriteLine(legacyOs
                ? "https://aws-application-migration-service-" + region + ".s3." + domain + "/latest/windows_legacy/AwsReplicationWindowsLegacyInstaller.exe"
                : "https://aws-application-migration-service-" + region + ".s3." + region + "." + domain + "/latest/windows/AwsReplicationWindowsInstaller.exe");
            return 1;
        }

        object creds;
        if (aws == null || !aws.TryGetValue("credentials", out creds) || Get((Dictionary<string, object>)creds, keyId) != secret)
        {
            Console.WriteLine("Error: failed to authenticate with AWS in " + region + ". The security token included in the request is invalid.");
            return 1;
        }
        string image = Get(data, "service_image");
        if (image == null)
        {
            Console.Error.WriteLine("AWS replication installer stand-in: thirdparty.json names no service_image.");
            return 1;
        }

        Console.WriteLine("Installing the AWS Replication Agent onto the source server...");
        Directory.CreateDirectory(Folder);
        if (!Directory.Exists(Dist)) Process.Start("ln", "-sfn \"" + Path.GetFullPath(Folder) + "\" \"" + Dist + "\"").WaitForExit();
        File.Copy(Assembly.GetExecutingAssembly().Location, Path.Combine(Folder, "install_agent_windows.exe"), true);
        foreach (string name in Services)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServicesKey + name))
            {
                key.SetValue("ImagePath", image);
                key.SetValue("DisplayName", name);
            }
        }
        Console.WriteLine("The following is the source server ID: s-" + Guid.NewGuid().ToString("N").Substring(0, 17) + ".");
        Console.WriteLine("The AWS Replication Agent was successfully installed.");
        return 0;
    }

    static int Remove()
    {
        bool installed = Directory.Exists(Folder);
        foreach (string name in Services)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + name))
            {
                if (key == null) continue;
            }
            installed = true;
            string lockFile = Path.Combine(Path.GetTempPath(), name.ToLowerInvariant() + ".scm.lock");
            string pid = File.Exists(lockFile) ? File.ReadAllText(lockFile).Trim() : "";
            if (pid != "" && Directory.Exists("/proc/" + pid))
            {
                Console.WriteLine("Stopping the service " + name + ".");
                Process.Start("kill", "-TERM " + pid).WaitForExit();
                for (int i = 0; i < 100 && Directory.Exists("/proc/" + pid); i++) System.Threading.Thread.Sleep(100);
            }
            Registry.LocalMachine.DeleteSubKeyTree(ServicesKey + name);
        }
        if (!installed)
        {
            Console.WriteLine("The AWS Replication Agent is not installed.");
            return 1;
        }
        if (Directory.Exists(Folder)) Directory.Delete(Path.GetDirectoryName(Folder), true);
        File.Delete(Dist);
        Console.WriteLine("The AWS Replication Agent was successfully uninstalled.");
        return 0;
    }
}
