// Stand-in for the redistributable installers: records its own file name and switches in installed.log,
// and fails with exit code 1 when REDIST_SETUP_FAIL names it.
using System;
using System.IO;
using System.Reflection;

namespace RedistSetup
{
    class Program
    {
        static int Main(string[] args)
        {
            var name = Path.GetFileName(Assembly.GetEntryAssembly().Location);
            File.AppendAllText("installed.log", name + " " + string.Join(" ", args) + "\n");
            return name == Environment.GetEnvironmentVariable("REDIST_SETUP_FAIL") ? 1 : 0;
        }
    }
}
