/*
 * Downloads a fixed list of runtime installer executables into the working directory, then runs
 * each one and reports the outcome on the console. Main attaches the embedded-assembly resolver
 * and takes the base URL from REDIST_BASE_URL or a default. It then awaits one download at a time
 * through a shared WebClient whose handlers read the captured currentDownloadName, so that name
 * must be set before each download. The installers then run one after another through Installed,
 * which waits for each to exit; a failure sets the exit code to 1 but does not stop later
 * installs.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;

namespace Redist.Installer
{
    class Program
    {
        /// <summary>
        /// Throttles progress redraws and is restarted each time a line is written.
        /// </summary>
        private static Stopwatch stopwatch;

        static async Task Main(string[] args)
        {
            // Runs first so the resolver is in place before anything in Main needs an embedded
            // assembly.
            Costura.AssemblyLoader.Attach();
            // File names are appended directly to this value, so it needs a trailing slash.
            var baseUrl = Environment.GetEnvironmentVariable("REDIST_BASE_URL") ?? "https://files.example/redist/";
            // Last percentage drawn; a redraw happens only when the reported percentage differs.
            int percentComplete = 0;
            // Shared by both handlers and DownloadWithProgressAsync; it names the local file and
            // the progress text.
            string currentDownloadName = "";

            stopwatch = Stopwatch.StartNew();
            var client = new WebClient();
            client.DownloadProgressChanged += (sender, eventArgs) =>
            {
                // Example: a change from 41 to 42 arriving 60 ms after the last redraw is skipped
                // and shows up with the first event past 100 ms; column 0 rewrites the same line,
                // and the trailing spaces blank out longer earlier text.
                if (eventArgs.ProgressPercentage != percentComplete && stopwatch.ElapsedMilliseconds > 100)
                {
                    stopwatch.Restart();
                    percentComplete = eventArgs.ProgressPercentage;
                    Console.SetCursorPosition(0, Console.CursorTop);
                    Console.Write($"Downloading... {currentDownloadName} {eventArgs.ProgressPercentage}% complete     ");
                }
            };
            client.DownloadFileCompleted += (sender, eventArgs) =>
            {
                // Ends the rewritten progress line with a newline, so the next download starts on
                // a fresh line.
                Console.SetCursorPosition(0, Console.CursorTop);
                Console.WriteLine("Downloading..." + currentDownloadName + " 100% complete       ");
            };

            async Task DownloadWithProgressAsync(WebClient webClient, string uri)
            {
                // The local file is "./" plus currentDownloadName, which can differ from the
                // remote name; for example "2015_2017_2019_x64.exe?raw=true" is saved as
                // "2015-19_x64.exe", the name the install step later starts.
                await webClient.DownloadFileTaskAsync(new Uri(uri), "./" + currentDownloadName);
            }

            // 3010: installed, a restart is needed (the installers run with /norestart).
            bool Installed(Process process)
            {
                // Blocks until the installer exits, so no two installers run at once.
                process.WaitForExit();
                if (process.ExitCode == 0 || process.ExitCode == 3010)
                    return true;
                // The red colour set here stays until the caller's ResetColor.
                Environment.ExitCode = 1;
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine($"failed! (exit code {process.ExitCode})");
                return false;
            }
        
            /* 2005 */
            currentDownloadName = "2005_x64.exe";
            // Each remote name gets "?raw=true" appended; the local name comes from
            // currentDownloadName assigned just before.
            await DownloadWithProgressAsync(client, baseUrl + "2005_x64.exe?raw=true");
            currentDownloadName = "2005_x86.exe";
            await DownloadWithProgressAsync(client, baseUrl + "2005_x86.exe?raw=true");
        
            /* 2008 */
            currentDownloadName = "2008_x64.exe";
            await DownloadWithProgressAsync(client, baseUrl + "2008_x64.exe?raw=true");
            currentDownloadName = "2008_x86.exe";
            await DownloadWithProgressAsync(client, baseUrl + "2008_x86.exe?raw=true");
        
            /* 2010 */
            currentDownloadName = "2010_x64.exe";
            await DownloadWithProgressAsync(client, baseUrl + "2010_x64.exe?raw=true");
            currentDownloadName = "2010_x86.exe";
            await DownloadWithProgressAsync(client, baseUrl + "2010_x86.exe?raw=true");
        
            /* 2012 */
            currentDownloadName = "2012_x64.exe";
            await DownloadWithProgressAsync(client, baseUrl + "2012_x64.exe?raw=true");
            currentDownloadName = "2012_x86.exe";
            await DownloadWithProgressAsync(client, baseUrl + "2012_x86.exe?raw=true");
        
            /* 2013 */
            currentDownloadName = "2013_x64.exe";
            await DownloadWithProgressAsync(client, baseUrl + "2013_x64.exe?raw=true");
            currentDownloadName = "2013_x86.exe";
            await DownloadWithProgressAsync(client, baseUrl + "2013_x86.exe?raw=true");
        
            /* 2015 / 16 / 17 / 18 / 19 */
            currentDownloadName = "2015-19_x64.exe";
            // The remote names for this pair differ from the local names set before each call.
            await DownloadWithProgressAsync(client, baseUrl + "2015_2017_2019_x64.exe?raw=true");
            currentDownloadName = "2015-19_x86.exe";
            await DownloadWithProgressAsync(client, baseUrl + "2015_2017_2019_x86.exe?raw=true");
        
            // Reached only if every awaited download completed; an exception from any of them
            // leaves Main before an installer runs.
            Console.WriteLine();
            Console.WriteLine("Files download finished!");
            Console.WriteLine("Performing install...");
            Console.WriteLine();
            
            /* 2005 */
            
            Console.Write("Installing: 2005 x86...      ");
            
            // The relative name matches the file saved as "./2005_x86.exe"; installs go x86 first,
            // the reverse of the download order.
            if (Installed(Process.Start("2005_x86.exe", "/q")))
            {
                Console.ForegroundColor = ConsoleColor.Green;
            
                Console.WriteLine("done!");
            }
            
            // Runs after either outcome, clearing the green set on success or the red left by
            // Installed on failure.
            Console.ResetColor();
            
            Console.Write("Installing: 2005 x64...      ");
            
            if (Installed(Process.Start("2005_x64.exe", "/q")))
            {
                Console.ForegroundColor = ConsoleColor.Green;
            
                Console.WriteLine("done!");
            }
            
            Console.ResetColor();
            
            /* 2008 */
            
            Console.Write("Installing: 2008 x86...      ");
            
            // Each year's pair is started with its own switch string; these two use "/qb", unlike
            // the "/q" used above.
            if (Installed(Process.Start("2008_x86.exe", "/qb")))
            {
                Console.ForegroundColor = ConsoleColor.Green;
            
                Console.WriteLine("done!");
            }
            
            Console.ResetColor();

            Console.Write("Installing: 2008 x64...      ");
            
            if (Installed(Process.Start("2008_x64.exe", "/qb")))
            {
                Console.ForegroundColor = ConsoleColor.Green;
            
                Console.WriteLine("done!");
            }
            
            Console.ResetColor();
            
            /* 2010 */

            Console.Write("Installing: 2010 x86...      ");
            
            if (Installed(Process.Start("2010_x86.exe", "/passive /norestart")))
            {
                Console.ForegroundColor = ConsoleColor.Green;
            
                Console.WriteLine("done!");
            }
            
            Console.ResetColor();

            Console.Write("Installing: 2010 x64...      ");
            
            if (Installed(Process.Start("2010_x64.exe", "/passive /norestart")))
            {
                Console.ForegroundColor = ConsoleColor.Green;
            
                Console.WriteLine("done!");
            }
            
            Console.ResetColor();
            
            /* 2012 */

            Console.Write("Installing: 2012 x86...      ");
            
            if (Installed(Process.Start("2012_x86.exe", "/passive /norestart")))
            {
                Console.ForegroundColor = ConsoleColor.Green;
            
                Console.WriteLine("done!");
            }
            
            Console.ResetColor();
            
            Console.Write("Installing: 2012 x64...      ");
            
            if (Installed(Process.Start("2012_x64.exe", "/passive /norestart")))
            {
                Console.ForegroundColor = ConsoleColor.Green;
            
                Console.WriteLine("done!");
            }
            
            Console.ResetColor();
            
            /* 2013 */

            Console.Write("Installing: 2013 x86...      ");
            
            if (Installed(Process.Start("2013_x86.exe", "/passive /norestart")))
            {
                Console.ForegroundColor = ConsoleColor.Green;
            
                Console.WriteLine("done!");
            }
            
            Console.ResetColor();
            
            Console.Write("Installing: 2013 x64...      ");
            
            if (Installed(Process.Start("2013_x64.exe", "/passive /norestart")))
            {
                Console.ForegroundColor = ConsoleColor.Green;

                Console.WriteLine("done!");
            }
            Console.ResetColor();
            
            /* 2015 / 16 / 17 / 18 / 19 */

            Console.Write("Installing: 2015, 2017 & 2019 x86...      ");
            
            // Uses the local name set before the download, not the remote "2015_2017_2019" name.
            if (Installed(Process.Start("2015-19_x86.exe", "/passive /norestart")))
            {
                Console.ForegroundColor = ConsoleColor.Green;
            
                Console.WriteLine("done!");
            }
            
            Console.ResetColor();
            
            Console.Write("Installing: 2015, 2017 & 2019 x64...      ");
            
            if (Installed(Process.Start("2015-19_x64.exe", "/passive /norestart")))
            {
                Console.ForegroundColor = ConsoleColor.Green;

                Console.WriteLine("done!");
            }
            Console.ResetColor();
            
            Console.WriteLine();
            Console.WriteLine("Thanks for using Northwind's software!");
            Console.WriteLine("Press any key to continue . . .");
            // Holds the console open until a key is pressed; the exit code stays as any failed
            // install set it.
            Console.ReadKey();
        }
    }
}
