/*
 * Runs the built installer end to end under mono, in a fresh temp folder, against a local HTTP
 * server started by a bash script. It then checks the downloaded files, the switches each setup
 * received, the console output and the exit code. The theory runs once with every setup succeeding
 * and once with the 2010 x64 setup made to fail through REDIST_SETUP_FAIL.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace RedistInstaller.Tests
{
    public class ProgramTests
    {
        [Theory]
        [InlineData(null)]
        [InlineData("2010_x64.exe")]
        public void DownloadsAndInstallsTheTwelveRedistributables(string failing)
        {
            // Binding to port 0 makes the OS pick a free port, which is then released for the
            // server to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // Five levels up from the test output folder is taken as the repository root.
            var repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
            var server = Process.Start("bash", Path.Combine(repo, "stubs/serve") + " " + port);
            try
            {
                WaitForServer(port);

                var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Directory.CreateDirectory(folder);
                var start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RedistInstaller.exe"))
                {
                    WorkingDirectory = folder,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                };
                start.EnvironmentVariables["REDIST_BASE_URL"] = "http://127.0.0.1:" + port + "/redist/";
                start.EnvironmentVariables["REDIST_SETUP_FAIL"] = failing;
                var installer = Process.Start(start);
                // Writing a line and then closing stdin answers the final key prompt, so the
                // installer exits instead of waiting.
                installer.StandardInput.WriteLine();
                installer.StandardInput.Close();
                var output = installer.StandardOutput.ReadToEnd();
                installer.WaitForExit();

                Assert.Equal(failing == null ? 0 : 1, installer.ExitCode);
                var names = new[] { "2005_x86", "2005_x64", "2008_x86", "2008_x64", "2010_x86", "2010_x64", "2012_x86", "2012_x64", "2013_x86", "2013_x64", "2015-19_x86", "2015-19_x64" };
                Assert.All(names, name => Assert.True(File.Exists(Path.Combine(folder, name + ".exe")), name));
                // The first two setups get /q, the next two /qb and the rest /passive /norestart;
                // for example, index 5 (2010_x64) gets /passive /norestart.
                var expected = names.Select((name, i) => name + ".exe " + (i < 2 ? "/q" : i < 4 ? "/qb" : "/passive /norestart"));
                Assert.Equal(expected, File.ReadAllLines(Path.Combine(folder, "installed.log")));
                // The failing setup still runs and is logged, so only the count of done lines
                // drops, from 12 to 11.
                Assert.Equal(failing == null ? 12 : 11, output.Split('\n').Count(line => line.EndsWith("      done!")));
                if (failing != null)
                    Assert.Contains("Installing: 2010 x64...      failed! (exit code 1)\n", output);
                Assert.EndsWith("Thanks for using Northwind's software!\nPress any key to continue . . .\n", output);
            }
            finally
            {
                server.Kill();
            }
        }

        private static void WaitForServer(int port)
        {
            // Polls up to 300 times at 500 ms, about 150 seconds in all, and returns without error
            // if the server never answers, leaving the later steps to fail.
            for (var tries = 0; tries < 300; tries++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(500);
                }
            }
        }
    }
}
