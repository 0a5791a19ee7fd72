using System.IO;
using System.Linq;

// The start keeps process-wide state (the settings a case sets, the save handler it installs), so
// tests run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DentalProcessors.Tests
{
    /// <summary>Runs the start (example/ProcessorHost) as a user would and returns its exit code and output.</summary>
    internal static class Start
    {
        public static string CrownCase => Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cases", "crown", "crown.case");

        public static (int Exit, string Output) Run(params string[] args)
        {
            var output = new StringWriter();
            int exit = ProcessorHost.Program.Run(args, output);
            return (exit, output.ToString());
        }

        public static string NewTempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dental-tests-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
