using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace HectorTests
{
    /// <summary>
    /// The two programs, started as the README starts them, on their default settings.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Assumes the test output sits five folders below the folder holding the program projects,
        /// and reuses the last two folder names so the program is taken from the same build
        /// configuration as the tests.
        /// </summary>
        static string OutputFolder(string part)
        {
            // The trailing separator is trimmed so that Name and Parent count from the test output
            // folder itself.
            var testFolder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
            string root = testFolder.Parent.Parent.Parent.Parent.Parent.FullName;
            return Path.Combine(root, part, "bin", testFolder.Parent.Name, testFolder.Name);
        }

        /// <summary>
        /// Output is redirected so a test can read what the program prints.
        /// </summary>
        static Process Run(string folder, string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            return Process.Start(start);
        }

        static bool Listening()
        {
            try
            {
                new TcpClient("127.0.0.1", 8001).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public void ConsoleServerRunsUntilInterrupted()
        {
            var server = Run(OutputFolder("HectorServer"), "mono", "HectorServer.exe");
            try
            {
                // ReadLine blocks until the first line is printed, so the client below connects
                // only after the server reports it is listening.
                Assert.Contains("listening for commands on port 8001", server.StandardOutput.ReadLine());
                using (var client = new Client(8001))
                {
                    Assert.Equal(JTokenType.Array, client.Call("getDeviceNames").Type);
                }
                // SIGINT stands in for Ctrl+C; the server must then exit within 10 seconds.
                Process.Start("kill", "-INT " + server.Id).WaitForExit();
                Assert.True(server.WaitForExit(10000));
            }
            finally
            {
                // Kills a server still running after a failed assertion, so port 8001 is free for
                // the next test.
                if (!server.HasExited) server.Kill();
            }
        }

        [Fact]
        public void ServiceStartsAndStops()
        {
            string folder = OutputFolder("HectorService");
            string lockFile = Path.Combine(Path.GetTempPath(), "hector-" + Guid.NewGuid() + ".lock");
            // mono-service returns once the daemon is launched, so this waits only for the launch.
            // The daemon's pid is read from the lock file; a fresh name keeps a stale lock from
            // blocking it.
            Run(folder, "mono-service", "-l:" + lockFile + " -d:" + folder + " HectorService.exe").WaitForExit();
            Servers.Until(Listening, 20);
            using (var client = new Client(8001))
            {
                Assert.Equal(JTokenType.Array, client.Call("getDeviceNames").Type);
            }
            // SIGTERM goes to the daemon's pid from the lock file, not to the launcher, which has
            // already exited.
            Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit();
            Servers.Until(() => !Listening(), 20);
        }
    }
}
