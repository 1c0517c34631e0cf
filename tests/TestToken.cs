/*
 * Creates throwaway SoftHSM2 tokens by running the repository's make-token.sh into a fresh
 * temporary folder, and switches the process to one of them through SOFTHSM2_CONF. The repository
 * root is found once by walking up from the test binaries until the script appears. One shared
 * token is built on first use, and tests that need an expired certificate build their own.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Security.Tests
{
    /// <summary>A SoftHSM2 token made by stubs/make-token.sh in a new temporary folder.</summary>
    public class TestToken
    {
        public const string Pin = "123456";
        public const string Driver = "/usr/lib/softhsm/libsofthsm2.so";

        /// <summary>
        /// Declared before Shared on purpose: static initializers run in textual order, so RepoRoot
        /// is already set when the Shared constructor runs the script.
        /// </summary>
        public static readonly string RepoRoot = FindRoot();
        public static readonly TestToken Shared = new TestToken();

        public string Folder { get; private set; }
        public string Conf { get { return Path.Combine(Folder, "softhsm2.conf"); } }

        public TestToken(bool expired = false)
        {
            // A GUID in "N" format (32 hex digits, no hyphens) gives each token its own folder, so
            // tokens never share state.
            Folder = Path.Combine(Path.GetTempPath(), "token-" + Guid.NewGuid().ToString("N"));
            // The script receives the folder and, for expired tokens, a trailing --expired flag.
            Run("bash", Quote(Path.Combine(RepoRoot, "stubs", "make-token.sh")) + " " + Quote(Folder) + (expired ? " --expired" : ""));
        }

        /// <summary>Points SoftHSM at this token; takes effect when the driver is next loaded.</summary>
        public TestToken Use()
        {
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Conf);
            return this;
        }

        /// <summary>
        /// Runs a process to completion and returns its standard output. A non-zero exit code
        /// throws InvalidOperationException carrying the command line together with stdout and
        /// stderr.
        /// </summary>
        public static string Run(string file, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(file + " " + arguments + " failed: " + output + error);
                }
                return output;
            }
        }

        private static string Quote(string s)
        {
            // Wraps the value in double quotes so a path containing spaces stays one argument.
            return "\"" + s + "\"";
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "make-token.sh")))
            {
                // BaseDirectory ends with a separator, and GetDirectoryName on "/a/b/" returns
                // "/a/b" itself, so the slash is trimmed first to actually climb one level. If the
                // root is reached without finding the script, GetDirectoryName returns null and
                // the next Path.Combine throws.
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }
    }
}
