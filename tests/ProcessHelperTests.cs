using System;
using Utility;
using Xunit;

namespace Tests
{
    public class ProcessHelperTests
    {
        public ProcessHelperTests() { var unused = Setup.InstallFolder; }

        [Fact]
        public void StartProcessReturnsOutputExitCodeAndStandardError()
        {
            string output = new ProcessHelper().StartProcess("sh", "-c \"read a; echo out $a $X; echo err >&2; exit 3\"",
                out string error, out bool finished, out int exitCode, out string errorOutput,
                TimeSpan.FromSeconds(20), TimeSpan.FromMilliseconds(10), false, ReadLineAsyncType.normal, null, "in\n",
                new System.Collections.Generic.Dictionary<string, string> { { "X", "env" } });
            Assert.Equal(("out in env", "", true, 3, "err"), (output, error, finished, exitCode, errorOutput));
        }

        [Fact]
        public void StartProcessKillsAProgramPastItsTime()
        {
            DateTime start = DateTime.UtcNow;
            new ProcessHelper().StartProcess("sleep", "30", out string error, out bool finished, out int exitCode,
                out string errorOutput, TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(10), false);
            Assert.False(finished);
            Assert.True(DateTime.UtcNow - start < TimeSpan.FromSeconds(10));
        }

        [Fact]
        public void StartProcessTellsWhyAProgramDidNotStart()
        {
            string output = new ProcessHelper().StartProcess("/nonexistent/program", "", out string error, out bool finished,
                out int exitCode, out string errorOutput, TimeSpan.FromSeconds(5), TimeSpan.FromMilliseconds(10), false);
            Assert.Equal("", output);
            Assert.StartsWith("Failed to run /nonexistent/program.", error);
        }
    }
}
