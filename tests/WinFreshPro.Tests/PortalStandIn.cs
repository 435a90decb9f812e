/*
 * Starts the Python portal server as a child process and hands tests its base address. The server
 * is asked for port 0 and must print its chosen address as its first output line; the constructor
 * waits for that line and builds BaseUrl from it. Optional data JSON lives in a per-instance
 * temporary folder, which Dispose removes after stopping the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace WinFreshPro.Tests
{
    /// <summary>
    /// Runs stubs/portal/portal_server.py on a free localhost port; Dispose stops it. Given data JSON is
    /// written to a temporary folder with the package file copied beside it.
    /// </summary>
    public sealed class PortalStandIn : IDisposable
    {
        /// <summary>
        /// Resolved once per test run by walking up from the test binaries to the solution folder.
        /// </summary>
        public static readonly string PortalDir = Path.Combine(FindRepo(), "stubs", "portal");

        private readonly Process _process;
        private readonly string? _dataDir;

        public string BaseUrl { get; } = "";

        public PortalStandIn(string? dataJson = null)
        {
            var args = "\"" + Path.Combine(PortalDir, "portal_server.py") + "\" 0";
            if (dataJson != null)
            {
                _dataDir = Path.Combine(Path.GetTempPath(), "portal_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(_dataDir);
                File.WriteAllText(Path.Combine(_dataDir, "data.json"), dataJson);
                // The package file is copied beside the data JSON, which the tests' data names by
                // bare file name.
                File.Copy(Path.Combine(PortalDir, "paket-1.2.0.msi"), Path.Combine(_dataDir, "paket-1.2.0.msi"));
                args += " \"" + Path.Combine(_dataDir, "data.json") + "\"";
            }

            _process = Process.Start(new ProcessStartInfo("python3", args) { UseShellExecute = false, RedirectStandardOutput = true })!;
            // ReadLine runs on a pool thread, so a server that never prints can be abandoned after
            // the 15-second wait.
            var line = Task.Run(() => _process.StandardOutput.ReadLine());
            const string prefix = "listening on ";
            if (!line.Wait(TimeSpan.FromSeconds(15)) || line.Result?.StartsWith(prefix) != true)
            {
                Dispose();
                throw new InvalidOperationException("Portal stand-in did not start.");
            }
            // Everything after the prefix, trimmed, is taken as the host and port.
            BaseUrl = "http://" + line.Result.Substring(prefix.Length).Trim();
        }

        /// <summary>An address on which nothing listens.</summary>
        public static string ClosedUrl()
        {
            // Port 0 lets the system choose a free loopback port. Stopping the listener straight
            // after leaves nothing listening on that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return "http://127.0.0.1:" + port;
        }

        public void Dispose()
        {
            try
            {
                // Errors are swallowed because the process may exit between the check and Kill,
                // and cleanup must still reach Dispose and the folder delete.
                if (!_process.HasExited) _process.Kill();
                _process.WaitForExit(5000);
            }
            catch { }
            _process.Dispose();
            if (_dataDir != null) Directory.Delete(_dataDir, true);
        }

        private static string FindRepo()
        {
            // Stops at the first ancestor holding the solution file; reaching the root throws.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "WinFreshPro.slnx"))) return dir.FullName;
            throw new DirectoryNotFoundException("WinFreshPro.slnx not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }
    }
}
