using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarvaTo.Tests
{
    /// <summary>
    /// stubs/printer.py on a pseudo-terminal linked as Link, until disposed
    /// </summary>
    sealed class PrinterStandIn : IDisposable
    {
        public const string Link = "/dev/ttyACM99";
        readonly Process process;

        public PrinterStandIn(params string[] options)
        {
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            string script;
            // Walks up from the test binaries until stubs/printer.py turns up. Reaching the root
            // without it ends in a null Parent.
            while (!File.Exists(script = Path.Combine(root.FullName, "stubs", "printer.py")))
                root = root.Parent;
            var arguments = new[] { script, Link }.Concat(options);
            // Each argument is quoted, so values holding newlines such as "PR\n441" stay one
            // argument.
            process = Process.Start(new ProcessStartInfo("python3", string.Join(" ", arguments.Select(x => $"\"{x}\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the stub prints its first line, so Link exists before a test opens it.
            process.StandardOutput.ReadLine(); // ready
        }

        public void Dispose()
        {
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            process.WaitForExit();
        }
    }
}
