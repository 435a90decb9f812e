/*
 * Tests AppEngine's listing of uninstall entries, its launching and parsing of uninstall commands,
 * and its search for leftover folders. The listing test plants two HKCU uninstall keys tagged with
 * a NewDir folder name. It uses a shell script as the uninstaller, which writes its arguments to a
 * marker file so the test can see what was passed. The leftover test plants folders under the
 * local and roaming application data folders, tagged with a short GUID, and checks which are tied
 * to an app and which are reported as having no owner.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using WinFreshPro.Core;
using Xunit;

namespace WinFreshPro.Tests
{
    public class UninstallerTests : TempHomeTest
    {
        private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        [Fact]
        public void ListsPlantedEntrySkipsSystemComponentAndLaunchesItsUninstaller()
        {
            var dir = NewDir("app");
            var tag = Path.GetFileName(dir);
            var marker = Path.Combine(dir, "ran.txt");
            var script = Path.Combine(dir, "uninstall.sh");
            // The script echoes its arguments into ran.txt, so the marker shows exactly what
            // LaunchUninstall passed.
            File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > \"" + marker + "\"\n");
            // The script is run directly, so it must be executable.
            using (var p = Process.Start(new ProcessStartInfo("chmod", "+x \"" + script + "\"") { UseShellExecute = false })) p!.WaitForExit();
            string keyA = "{A" + tag + "}", keyB = "{B" + tag + "}";
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(Uninstall + "\\" + keyA))
                {
                    k.SetValue("DisplayName", "Demo " + tag);
                    k.SetValue("DisplayVersion", "2.1");
                    k.SetValue("Publisher", "Demo Soft");
                    // EstimatedSize is written as a DWORD and read back as the long 2048.
                    k.SetValue("EstimatedSize", 2048, RegistryValueKind.DWord);
                    k.SetValue("InstallLocation", dir);
                    k.SetValue("UninstallString", "\"" + script + "\" /SILENT /NORESTART");
                }
                using (var k = Registry.CurrentUser.CreateSubKey(Uninstall + "\\" + keyB))
                {
                    k.SetValue("DisplayName", "Hidden " + tag);
                    // SystemComponent set to 1 hides this entry, so only the first tagged key is
                    // listed.
                    k.SetValue("SystemComponent", 1, RegistryValueKind.DWord);
                }

                var apps = AppEngine.ListInstalled().Where(a => a.DisplayName.Contains(tag)).ToList();
                var app = Assert.Single(apps);
                Assert.Equal(("2.1", "Demo Soft", 2048L, dir), (app.Version, app.Publisher, app.EstimatedSize, app.InstallLocation));
                Assert.Equal("HKCU", app.Hive);
                Assert.Equal(Uninstall + "\\" + keyA, app.RegKeyPath, ignoreCase: true); // Mono's registry lowercases key names

                // The quoted path is split off and the two switches are passed as arguments. The
                // started process is handed back for the test to wait on.
                Assert.True(AppEngine.LaunchUninstall(app, out var proc, out var err), err);
                // Waits up to 10 seconds; the using disposes the process afterwards.
                using (proc) Assert.True(proc!.WaitForExit(10000));
                Assert.Equal("/SILENT /NORESTART", File.ReadAllText(marker).Trim());

                // The uninstaller file was never created, so launching fails before any process
                // starts.
                var missing = new AppEntry { DisplayName = "Gone", RegKeyPath = "", Hive = "HKCU", UninstallString = "\"" + Path.Combine(dir, "nope.exe") + "\" /S" };
                Assert.False(AppEngine.LaunchUninstall(missing, out proc, out err));
                Assert.Null(proc);
                Assert.Contains("nope.exe", err);
            }
            finally
            {
                using var k = Registry.CurrentUser.OpenSubKey(Uninstall, true);
                k?.DeleteSubKeyTree(keyA, false);
                k?.DeleteSubKeyTree(keyB, false);
            }
        }

        [Fact]
        public void ParseUninstallCommandSplitsPathAndArguments()
        {
            // A quoted path is taken up to the closing quote, spaces included.
            Assert.Equal((@"C:\Program Files\Demo\unins000.exe", "/SILENT"), AppEngine.ParseUninstallCommand("\"C:\\Program Files\\Demo\\unins000.exe\" /SILENT"));
            // Unquoted paths may hold spaces too; the split falls after the .exe.
            Assert.Equal((@"C:\Program Files\Demo App\uninstall.exe", "/S"), AppEngine.ParseUninstallCommand(@"C:\Program Files\Demo App\uninstall.exe /S"));
            // A bare program name keeps its case, and the rest becomes the argument.
            Assert.Equal(("MsiExec.exe", "/X{12345678-ABCD-EF00-1234-56789ABCDEF0}"), AppEngine.ParseUninstallCommand("MsiExec.exe /X{12345678-ABCD-EF00-1234-56789ABCDEF0}"));
        }

        [Fact]
        public void LeftoversAreFoundByLocationNameAndPublisherAndOrphansByNoOwner()
        {
            var tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string Plant(string path)
            {
                Directory.CreateDirectory(path);
                File.WriteAllText(Path.Combine(path, "data.bin"), "x");
                return path;
            }
            var loc = Plant(NewDir("loc"));
            // Named after the display name without its version and architecture suffix: Demo plus
            // the tag.
            var byName = Plant(Path.Combine(local, "Demo" + tag));
            Plant(Path.Combine(roaming, "Pub" + tag, "Demo" + tag));
            // The publisher folder holds a folder with the app's name, and the publisher folder
            // itself is what gets reported.
            var byPublisher = Path.Combine(roaming, "Pub" + tag);
            var orphan = Plant(Path.Combine(local, "Orphan" + tag));
            // A folder under a Windows component name is not reported as an orphan.
            Plant(Path.Combine(local, "Windows Media Player " + tag));
            var empty = Path.Combine(roaming, "Empty" + tag);
            // An empty folder is reported neither as a leftover nor as an orphan.
            Directory.CreateDirectory(empty);
            var app = new AppEntry { DisplayName = "Demo" + tag + " 2.1 (x64)", Publisher = "Pub" + tag, InstallLocation = loc, RegKeyPath = "", Hive = "HKCU" };

            var left = AppEngine.FindLeftovers(app).Select(j => j.FullPath).OrderBy(p => p).ToList();
            Assert.Equal(new[] { loc, byName, byPublisher }.OrderBy(p => p), left);

            // With this app as the only known one, only the folder no app owns is an orphan. The
            // tag filter ignores real folders on the machine.
            var orphans = AppEngine.FindOrphanLeftovers(new() { app }).Select(j => j.FullPath).Where(p => p.Contains(tag)).ToList();
            Assert.Equal(new[] { orphan }, orphans);
        }
    }
}
