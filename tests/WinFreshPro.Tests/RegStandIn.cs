using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace WinFreshPro.Tests
{
    /// <summary>
    /// Makes the `reg.exe` stand-in (copied into the test output folder) reachable or not: with onPath its
    /// folder leads PATH; without, PATH is cleared of every folder holding a reg.exe and the working
    /// directory (the output folder, which Mono searches first) moves to the temporary folder.
    /// Dispose restores both.
    /// </summary>
    internal sealed class RegStandIn : IDisposable
    {
        private readonly string _oldPath = Environment.GetEnvironmentVariable("PATH") ?? "";
        private readonly string _oldDir = Environment.CurrentDirectory;

        public RegStandIn(bool onPath = true)
        {
            var dirs = _oldPath.Split(':').Where(d => d.Length > 0 && !File.Exists(Path.Combine(d, "reg.exe")));
            if (onPath)
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
                using (var p = Process.Start(new ProcessStartInfo("chmod", $"+x \"{Path.Combine(dir, "reg.exe")}\"") { UseShellExecute = false }))
                    p!.WaitForExit();
                dirs = new[] { dir }.Concat(dirs);
            }
            else Environment.CurrentDirectory = Path.GetTempPath();
            Environment.SetEnvironmentVariable("PATH", string.Join(":", dirs));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _oldPath);
            Environment.CurrentDirectory = _oldDir;
        }
    }
}
