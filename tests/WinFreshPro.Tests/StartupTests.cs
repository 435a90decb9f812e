/*
 * Plants a value under HKCU Run and checks that StartupEngine lists it, toggles it off and on, and
 * deletes it only when a registry backup can be made. Find lists all startup items afresh on each
 * call, because an item read earlier does not reflect later changes. The finally block removes the
 * name from both the Run and StartupApproved keys, however far the test got.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using WinFreshPro.Core;
using Xunit;

namespace WinFreshPro.Tests
{
    public class StartupTests : TempHomeTest
    {
        private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

        [Fact]
        public void RunValueIsListedTogglesAndIsDeletedAfterBackup()
        {
            // Eight hex digits of a GUID give a name unique to this run.
            var name = "wfp_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var command = "\"" + Path.Combine(Home, "app.exe") + "\" --tray";
            using (var k = Registry.CurrentUser.CreateSubKey(Run)) { k.SetValue(name, command); k.Flush(); }
            StartupItem Find() => StartupEngine.ListAll().SingleOrDefault(i => i.Name == name && i.Src == StartSrc.HkcuRun);
            try
            {
                var item = Find();
                Assert.NotNull(item);
                Assert.True(item!.Enabled);
                Assert.Equal(command, item.Command);

                // Each toggle flips Enabled: the first turns the item off, the second turns it
                // back on.
                Assert.True(StartupEngine.Toggle(item, out var msg), msg);
                item = Find();
                Assert.False(item!.Enabled);
                Assert.True(StartupEngine.Toggle(item, out msg), msg);
                item = Find();
                Assert.True(item!.Enabled);

                // With onPath false the delete fails and the value stays.
                using (new RegStandIn(onPath: false)) Assert.False(StartupEngine.DeleteEntry(item, out msg));
                Assert.NotNull(Find());
                var before = Directory.Exists(Util.BackupDir) ? Directory.GetFiles(Util.BackupDir) : new string[0];
                using (new RegStandIn()) Assert.True(StartupEngine.DeleteEntry(item, out msg), msg);
                Assert.Null(Find());
                using (var k = Registry.CurrentUser.OpenSubKey(Run)) Assert.DoesNotContain(name, k!.GetValueNames());
                // Exactly one new backup file appears; read as UTF-16, it names the deleted value.
                var backup = Assert.Single(Directory.GetFiles(Util.BackupDir).Except(before));
                Assert.Contains(name, File.ReadAllText(backup, Encoding.Unicode));
            }
            finally
            {
                using (var k = Registry.CurrentUser.OpenSubKey(Run, true)) k?.DeleteValue(name, false);
                using (var k = Registry.CurrentUser.OpenSubKey(Approved, true)) k?.DeleteValue(name, false);
            }
        }
    }
}
