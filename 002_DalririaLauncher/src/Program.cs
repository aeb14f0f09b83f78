using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Dalriria.Launcher
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            var dalririaPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Dalriria.exe");
            // A missing executable ends the launcher silently.
            if (!File.Exists(dalririaPath))
            {
                return;
            }

            var dalririaProcess = new Process();
            dalririaProcess.StartInfo.FileName = dalririaPath;
            // Aggregate throws on an empty sequence, so arguments are only set when at least one
            // was passed. Each is quoted, with the backslashes before a quote or its end doubled,
            // so one holding spaces reaches the app whole.
            if (args.Length > 0)
            {
                dalririaProcess.StartInfo.Arguments = args.Select(a => "\"" + Regex.Replace(Regex.Replace(a, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"")
                    .Aggregate((i, j) => i + " " + j);
            }
            // CreateNoWindow only takes effect when the shell is not used to start the process.
            dalririaProcess.StartInfo.UseShellExecute = false;
            dalririaProcess.StartInfo.CreateNoWindow = true;
            dalririaProcess.Start();
        }
    }
}
