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
        }

        public static string InstallFolder
        {
            get { return Utility.LocalStorage.GetInstallFolder(); }
        }
    }
}
