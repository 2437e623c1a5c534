// Stand-in for the redistributable installers: records its own file name and switches in installed.log.
using System.IO;
using System.Reflection;

namespace RedistSetup
{
    class Program
    {
        static void Main(string[] args)
        {
            var name = Path.GetFileName(Assembly.GetEntryAssembly().Location);
            File.AppendAllText("installed.log", name + " " + string.Join(" ", args) + "\n");
        }
    }
}
