using System;
using System.IO;
using Xunit;

// The tests share the Garnerix folders and the registry, as the programs do: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>What every run sets: the install folder's ProgramFiles(x86), here under the temporary folder.</summary>
    public static class Setup
    {
        public static readonly string ProgramFiles = Path.Combine(Path.GetTempPath(), "garnerix-tests-pf86");

        static Setup()
        {
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", ProgramFiles);
            // No test asks the cloud metadata address the code names: a closed port of this machine stands there.
            Utility.Parameters.CloudMetadataAddress = "127.0.0.1:9";
            // As the installer does: curl.exe in the install folder is the system curl.
            File.Copy("/usr/bin/curl", Path.Combine(Utility.LocalStorage.GetInstallFolder(), "curl.exe"), true);
        }

        public static string InstallFolder
        {
            get { return Utility.LocalStorage.GetInstallFolder(); }
        }
    }
}
