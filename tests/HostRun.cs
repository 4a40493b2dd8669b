using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AtomicBreathMod.Tests
{
    // Runs the example host as its own process, from its own working folder, on a script.
    public static class HostRun
    {
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "atomic-breath-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // The output cut at each status line: part i is what came after the i-th status.
        public static string[] Parts(string output) => Regex.Split(output, "(?m)^player health.*$");

        public static string Run(string folder, string script, string arguments = "")
        {
            File.WriteAllText(Path.Combine(folder, "script.txt"), script.Replace("; ", "\n") + "\nquit\n");
            ProcessStartInfo start = new ProcessStartInfo("dotnet",
                "\"" + typeof(ExampleHost.Host).Assembly.Location + "\" script.txt " + arguments)
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using Process process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
