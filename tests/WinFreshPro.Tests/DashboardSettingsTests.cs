/*
 * Exercises three Util services against the base class's temporary home: volume listing, settings
 * persistence and the log tail. The settings test rewrites the settings file in place to cover a
 * good round trip, a corrupt file and a partial file. Its finally block saves fresh defaults so
 * later tests start from the same state.
 */
using System.IO;
using System.Linq;
using WinFreshPro.Core;
using Xunit;

namespace WinFreshPro.Tests
{
    public class DashboardSettingsTests : TempHomeTest
    {
        [Fact]
        public void Volumes_are_ready_drives_with_free_within_total()
        {
            var vols = Util.ListVolumes();
            Assert.NotEmpty(vols);
            // Each volume must report free space between zero and its total inclusive, so a drive
            // reporting more free than total fails.
            Assert.All(vols, v => Assert.InRange(v.free, 0, v.total));
        }

        [Fact]
        public void Settings_survive_save_and_load_and_a_bad_file_gives_defaults()
        {
            var file = Path.Combine(Util.AppFolder, "ayarlar.json");
            try
            {
                // The Istisnalar initializer has no new, so it adds to the list the Settings
                // constructor already made.
                Util.SaveSettings(new Util.Settings { Istisnalar = { @"C:\Keep" }, ToplamKazancaBayt = 12345, SonTemizlik = "2024-05-01 10:00", KaliciSil = true });
                var s = Util.LoadSettings();
                Assert.Equal(new[] { @"C:\Keep" }, s.Istisnalar);
                Assert.Equal(12345, s.ToplamKazancaBayt);
                Assert.Equal("2024-05-01 10:00", s.SonTemizlik);
                Assert.True(s.KaliciSil);

                // Corrupt JSON must not throw: LoadSettings falls back to a default Settings,
                // which is checked field by field below.
                File.WriteAllText(file, "{ not json");
                var d = Util.LoadSettings();
                Assert.Empty(d.Istisnalar);
                Assert.Equal(0, d.ToplamKazancaBayt);
                Assert.Null(d.SonTemizlik);
                Assert.Equal("Light", d.Tema);

                // A file from an older version without these fields.
                File.WriteAllText(file, "{\"ToplamKazancaBayt\":7}");
                var old = Util.LoadSettings();
                Assert.Equal(7, old.ToplamKazancaBayt);
                Assert.Empty(old.Istisnalar);
                // Fields absent from the file keep their defaults, here Dil as tr, while the one
                // field present is still read.
                Assert.Equal("tr", old.Dil);
            }
            finally { Util.SaveSettings(new Util.Settings()); }
        }

        [Fact]
        public void Log_lines_come_back_from_the_tail()
        {
            Util.Log("TEST", "bir");
            Util.Log("TEST", "iki");
            Util.Log("TEST", "üç");
            // The tail comes back oldest first, so asking for two of three lines gives the second
            // and third. EndsWith allows for whatever Log writes before the tag.
            var tail = Util.ReadLogTail(2);
            Assert.Equal(2, tail.Count);
            Assert.EndsWith("[TEST] iki", tail[0]);
            Assert.EndsWith("[TEST] üç", tail[1]);
        }
    }
}
