/*
 * Plants files with chosen sizes and fill bytes, runs DuplicateFinder over them, and checks which
 * groups form, their order and their reclaimable size. It then mirrors the view's removal of a
 * deleted copy and checks that the group's counts update.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WinFreshPro.Core;
using Xunit;

namespace WinFreshPro.Tests
{
    public class DuplicateTests : TempHomeTest
    {
        /// <summary>
        /// Writes bytes copies of fill at a relative path under root, creating parent folders, and
        /// returns the full path.
        /// </summary>
        static string Put(string root, string name, int bytes, byte fill)
        {
            var p = Path.Combine(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllBytes(p, Enumerable.Repeat(fill, bytes).ToArray());
            return p;
        }

        [Fact]
        public async Task Equal_files_are_grouped_by_reclaimable_size_and_removal_updates_the_group()
        {
            var root = NewDir("dupe");
            var a1 = Put(root, "a1.bin", 2000, 1);
            var a2 = Put(root, "sub/a2.bin", 2000, 1);
            var a3 = Put(root, "sub/deep/a3.bin", 2000, 1);
            // Same size as the a files but different content, so it must not join their group.
            Put(root, "other.bin", 2000, 2);
            var c1 = Put(root, "c1.bin", 3000, 3);
            var c2 = Put(root, "sub/c2.bin", 3000, 3);
            // These equal 500-byte files fall below the 1000-byte minimum and form no group.
            Put(root, "s1.bin", 500, 4);
            Put(root, "s2.bin", 500, 4);

            var groups = await DuplicateFinder.FindAsync(root, 1000, null, CancellationToken.None);

            Assert.Equal(2, groups.Count);
            Assert.Equal(new[] { a1, a2, a3 }.OrderBy(x => x), groups[0].Files.Select(f => f.Path).OrderBy(x => x));
            // GroupSize counts the bytes freed by keeping one copy: 2000 times two extra copies
            // gives 4000, which also puts this group first.
            Assert.Equal(4000, groups[0].GroupSize);
            Assert.Equal(new[] { c1, c2 }.OrderBy(x => x), groups[1].Files.Select(f => f.Path).OrderBy(x => x));
            Assert.Equal(3000, groups[1].GroupSize);

            // As DupeView does after deleting the selected copies.
            var group = groups[0];
            Assert.True(Util.DeletePaths(new[] { a3 }, true, out var err), err);
            // Only entries whose file is really gone are dropped, so a failed delete would leave
            // the group unchanged.
            group.Files.RemoveAll(f => f.Path == a3 && !File.Exists(f.Path));
            Assert.Equal(2, group.FileCount);
            // With two copies left, one is reclaimable: 2000 bytes.
            Assert.Equal(2000, group.GroupSize);
        }
    }
}
