/*
 * Tests for JunkEngine scanning and cleaning. The first test builds three rules over fresh
 * folders, saves exclusions to settings, scans, cancels one clean, then cleans for real and checks
 * which files remain; settings are reset in finally. The second test takes the built-in browser
 * and wer_user rules and checks that a Chrome cache file is found and deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WinFreshPro.Core;
using Xunit;

namespace WinFreshPro.Tests
{
    public class CleaningTests : TempHomeTest
    {
        /// <summary>
        /// Writes a zero-filled file of the given size, creating any folders named in the path,
        /// such as "sub/".
        /// </summary>
        static string Put(string dir, string name, int bytes)
        {
            var p = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllBytes(p, new byte[bytes]);
            return p;
        }

        /// <summary>
        /// With no patterns the rule takes a folder's contents; otherwise it matches the given
        /// patterns inside the folder.
        /// </summary>
        static CleanRule Rule(string id, string dir, bool admin, params string[] patterns) => new()
        {
            Id = id,
            Title = id,
            Kind = patterns.Length == 0 ? RuleKind.FolderContents : RuleKind.FilesPattern,
            NeedsAdmin = admin,
            PathProvider = () => new[] { dir },
            Patterns = patterns
        };

        [Fact]
        public async Task Junk_scan_and_clean_follow_rules_exclusions_admin_and_cancel()
        {
            string junk = NewDir("junk"), logs = NewDir("logs"), adm = NewDir("adm");
            var a = Put(junk, "a.tmp", 100);
            var b = Put(junk, "sub/b.tmp", 50);
            var keptInSub = Put(junk, "sub/keep.tmp", 70);
            var keptDir = Put(junk, "keep/k.tmp", 80);
            var empty = Put(junk, "empty.tmp", 0);
            var log = Put(logs, "x.log", 30);
            var emptyLog = Put(logs, "z.log", 0);
            var exact = Put(logs, "state.dat", 20);
            var other = Put(logs, "other.txt", 40);
            var admFile = Put(adm, "c.tmp", 10);
            // Excludes the whole keep folder and one single file inside sub.
            Util.SaveSettings(new Util.Settings { Istisnalar = { Path.Combine(junk, "keep"), keptInSub } });
            try
            {
                var rules = new[] { Rule("folder", junk, false), Rule("files", logs, false, "*.log", "state.dat"), Rule("adm", adm, true) };
                // The admin check always answers false, so the admin rule produces no result.
                var results = await JunkEngine.ScanAllAsync(rules, () => false, null, CancellationToken.None);

                Assert.Equal(new[] { "folder", "files" }, results.Select(r => r.Rule.Id));
                // sub is reported as one item counting only b.tmp, because keep.tmp is excluded.
                // The zero-byte empty.tmp is not listed, so the total is 100 + 50 = 150.
                Assert.Equal(new[] { a, Path.Combine(junk, "sub") }.OrderBy(x => x), results[0].Items.Select(i => i.FullPath).OrderBy(x => x));
                Assert.Equal(150, results[0].TotalSize);
                // *.log and the exact name state.dat match, while other.txt and the zero-byte
                // z.log do not, so the total is 30 + 20 = 50.
                Assert.Equal(new[] { exact, log }, results[1].Items.Select(i => i.FullPath).OrderBy(x => x));
                Assert.Equal(50, results[1].TotalSize);

                // A token that is already cancelled must stop the clean before any file is
                // deleted.
                var cancelled = await JunkEngine.CleanResultsDetailedAsync(results, true, null, new CancellationToken(true));
                Assert.True(cancelled.WasCancelled);
                Assert.Equal(0, cancelled.TotalDeletedFiles);
                Assert.True(File.Exists(a) && File.Exists(b) && File.Exists(log) && File.Exists(exact));

                var report = await JunkEngine.CleanResultsDetailedAsync(results, true, null, CancellationToken.None);
                Assert.False(report.WasCancelled);
                // Four files are deleted, freeing 150 + 50 = 200 bytes. Excluded, zero-byte,
                // unmatched and admin-rule files all survive.
                Assert.Equal(4, report.TotalDeletedFiles);
                Assert.Equal(200, report.TotalFreedBytes);
                Assert.Empty(report.RemainingResults);
                Assert.False(File.Exists(a) || File.Exists(b) || File.Exists(log) || File.Exists(exact));
                Assert.True(File.Exists(keptInSub) && File.Exists(keptDir) && File.Exists(empty) && File.Exists(emptyLog) && File.Exists(other) && File.Exists(admFile));
            }
            finally { Util.SaveSettings(new Util.Settings()); }
        }

        [Fact]
        public async Task Privacy_rules_find_and_clean_a_browser_cache()
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Placed in the default profile's Cache folder under the Chrome user data path. The
            // 4096-byte size makes the size check exact.
            var cache = Put(Path.Combine(local, @"Google\Chrome\User Data", "Default", "Cache"), "data_1", 4096);
            // As PrivacyView picks them.
            var rules = JunkEngine.BuildRules().Where(r => r.Category == "Tarayıcılar" || r.Id == "wer_user").ToList();

            // Passes the real admin check rather than a fixed answer.
            var results = await JunkEngine.ScanAllAsync(rules, () => Util.IsAdministrator, null, CancellationToken.None);
            var chrome = Assert.Single(results, r => r.Rule.Id == "chrome");
            Assert.Equal(cache, Assert.Single(chrome.Items).FullPath);
            Assert.Equal(4096, chrome.TotalSize);

            // The freed byte count must equal the scanned sizes summed over all results, not only
            // chrome's.
            var freed = await JunkEngine.CleanResultsAsync(results, true, _ => { }, CancellationToken.None);
            Assert.Equal(results.Sum(r => r.TotalSize), freed);
            Assert.False(File.Exists(cache));
        }
    }
}
