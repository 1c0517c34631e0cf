/*
 * Checks that Logger.Log appends one line per call to Logs/<name>.txt under the process working
 * directory, creating the Logs folder when it is absent, with each message after a bracketed
 * prefix.
 */
using System;
using System.IO;
using RalsaNex.Utilities;
using Xunit;

namespace Security.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void Log_AppendsLinesUnderLogsInWorkingDirectory_MakingTheFolder()
        {
            string previous = Directory.GetCurrentDirectory();
            string dir = Path.Combine(Path.GetTempPath(), "log-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                Directory.SetCurrentDirectory(dir);
                Logger.Log("errors", "first");
                Logger.Log("errors", "second");

                string[] lines = File.ReadAllLines(Path.Combine(dir, "Logs", "errors.txt"));
                Assert.Equal(2, lines.Length);
                Assert.Matches(@"^\[.+\] first$", lines[0]);
                Assert.Matches(@"^\[.+\] second$", lines[1]);
            }
            finally
            {
                // The working directory is process-wide, so it is restored even when an assertion
                // fails.
                Directory.SetCurrentDirectory(previous);
            }
        }
    }
}
