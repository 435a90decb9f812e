/*
 * Plants HKCU registry entries that point at paths which do not exist, then checks that
 * RegEngine's scan reports exactly the stale ones and that its fix deletes them only when backups
 * can be written. The folder name from NewDir tags every planted entry, so the scan is filtered to
 * this test's entries. The fix runs twice: first inside a RegStandIn created with onPath false,
 * where it must throw and delete nothing, then inside a default RegStandIn, where it must delete
 * all three and leave one .reg backup each. The finally block removes every planted key and value
 * whether or not the fix ran.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using WinFreshPro.Core;
using Xunit;

namespace WinFreshPro.Tests
{
    public class RegistryTests : TempHomeTest
    {
        private const string MuiCache = @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache";
        private const string AppPaths = @"Software\Microsoft\Windows\CurrentVersion\App Paths";
        private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        [Fact]
        public async Task ScanFindsStaleEntriesAndFixRemovesThemOnlyAfterBackup()
        {
            var dir = NewDir("reg");
            var tag = Path.GetFileName(dir);
            // The value name is the missing exe's path plus .FriendlyAppName; gone.exe is never
            // created.
            var muiValue = Path.Combine(dir, "gone.exe") + ".FriendlyAppName";
            // Also points at an exe that does not exist, yet the scan must not report it.
            var protectedValue = Path.Combine(dir, "claude.exe") + ".FriendlyAppName";
            var appExe = tag + ".exe";
            // App Paths takes only absolute paths with a drive colon; on Linux a rooted path containing ':'.
            var appPath = Path.Combine(dir, "C:", "gone.exe");
            var uninstKey = "{" + tag + "}";
            var clickOnceKey = "{C" + tag + "}";
            var cu = Registry.CurrentUser;
            try
            {
                using (var k = cu.CreateSubKey(MuiCache))
                {
                    k.SetValue(muiValue, "Gone");
                    k.SetValue(protectedValue, "Claude");
                    k.Flush();
                }
                // The empty name sets the key's default value, which holds the App Paths target.
                using (var k = cu.CreateSubKey(AppPaths + "\\" + appExe)) { k.SetValue("", appPath); k.Flush(); }
                using (var k = cu.CreateSubKey(Uninstall + "\\" + uninstKey))
                {
                    k.SetValue("DisplayName", "Gone App");
                    // The uninstaller path is quoted and followed by a switch; the file is never
                    // created, so this entry is orphaned.
                    k.SetValue("UninstallString", "\"" + Path.Combine(dir, "unins000.exe") + "\" /SILENT");
                    k.Flush();
                }
                // Windows finds a bare program name on its search path, so this entry is not stale.
                using (var k = cu.CreateSubKey(Uninstall + "\\" + clickOnceKey))
                {
                    k.SetValue("DisplayName", "ClickOnce App");
                    k.SetValue("UninstallString", "rundll32.exe dfshim.dll,ShArpMaintain " + tag + ".application");
                    k.Flush();
                }

                // The admin check is passed as a delegate. The filter on tag drops entries the
                // scan finds elsewhere on the machine.
                var issues = RegEngine.ScanAll(() => Util.IsAdministrator).Where(i => (i.RegPath + i.ValueName + i.Display).Contains(tag)).ToList();
                // Three stale entries: the MuiCache value, the App Paths key and the Uninstall
                // key. The ClickOnce entry and the second MuiCache value are not counted.
                Assert.Equal(3, issues.Count);
                Assert.Contains(issues, i => i.Module == "MuiCache" && i.Kind == IssueKind.StaleValue && i.ValueName == muiValue);
                Assert.Contains(issues, i => i.Module == "AppPaths" && i.Kind == IssueKind.StaleSubKey && i.Hive == "HKCU" && i.RegPath == AppPaths + "\\" + appExe);
                Assert.Contains(issues, i => i.Module == "UninstallOrphan" && i.Hive == "HKCU" && i.RegPath == Uninstall + "\\" + uninstKey);
                Assert.DoesNotContain(issues, i => i.ValueName == protectedValue);

                // Backups already present are recorded so that only files written by this fix are
                // counted below.
                var before = Directory.Exists(Util.BackupDir) ? Directory.GetFiles(Util.BackupDir) : new string[0];
                using (new RegStandIn(onPath: false))
                    await Assert.ThrowsAsync<InvalidOperationException>(() => RegEngine.FixAsync(issues, null, CancellationToken.None));
                // All three entries still exist after the failed fix, so nothing is deleted before
                // a backup succeeds.
                using (var k = cu.OpenSubKey(MuiCache)) Assert.Contains(muiValue, k!.GetValueNames());
                using (var k = cu.OpenSubKey(AppPaths)) Assert.Contains(appExe, k!.GetSubKeyNames());
                using (var k = cu.OpenSubKey(Uninstall)) Assert.Contains(uninstKey, k!.GetSubKeyNames());

                int n;
                using (new RegStandIn()) n = await RegEngine.FixAsync(issues, null, CancellationToken.None);
                Assert.Equal(3, n);
                var backups = Directory.GetFiles(Util.BackupDir, "reg_bk_*.reg").Except(before).ToList();
                Assert.Equal(3, backups.Count);
                // Backup files are read as UTF-16, and their texts are joined so each assertion
                // can match any of them.
                var text = string.Concat(backups.Select(f => File.ReadAllText(f, Encoding.Unicode)));
                Assert.Contains(tag + ".exe]", text);
                Assert.Contains(uninstKey + "]", text);
                Assert.Contains("Gone App", text);
                Assert.Contains("gone.exe.FriendlyAppName", text);
                using (var k = cu.OpenSubKey(MuiCache))
                {
                    Assert.DoesNotContain(muiValue, k!.GetValueNames());
                    Assert.Contains(protectedValue, k.GetValueNames());
                }
                using (var k = cu.OpenSubKey(AppPaths)) Assert.DoesNotContain(appExe, k!.GetSubKeyNames());
                using (var k = cu.OpenSubKey(Uninstall)) Assert.DoesNotContain(uninstKey, k!.GetSubKeyNames());
            }
            finally
            {
                // Deletes pass false for throw-on-missing, so cleanup works whether or not the fix
                // removed the entries.
                using (var k = cu.OpenSubKey(MuiCache, true))
                {
                    k?.DeleteValue(muiValue, false);
                    k?.DeleteValue(protectedValue, false);
                }
                using (var k = cu.OpenSubKey(AppPaths, true)) k?.DeleteSubKeyTree(appExe, false);
                using (var k = cu.OpenSubKey(Uninstall, true))
                {
                    k?.DeleteSubKeyTree(uninstKey, false);
                    k?.DeleteSubKeyTree(clickOnceKey, false);
                }
            }
        }
    }
}
