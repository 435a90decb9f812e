/*
 * Builds a small folder tree and checks DiskAnalyzer's totals, its top-level ordering and its
 * largest-file list, then checks that a missing root yields null rather than an exception.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WinFreshPro.Core;
using Xunit;

namespace WinFreshPro.Tests
{
    public class DiskAnalysisTests : TempHomeTest
    {
        [Fact]
        public async Task Analysis_totals_and_orders_a_tree_and_a_missing_root_gives_null()
        {
            var root = NewDir("disk");
            Directory.CreateDirectory(Path.Combine(root, "a", "deep"));
            File.WriteAllBytes(Path.Combine(root, "a", "x.bin"), new byte[300]);
            File.WriteAllBytes(Path.Combine(root, "a", "deep", "y.bin"), new byte[200]);
            File.WriteAllBytes(Path.Combine(root, "big.bin"), new byte[1000]);
            File.WriteAllBytes(Path.Combine(root, "small.bin"), new byte[10]);

            // Null progress is passed, so the analysis runs without reporting.
            var r = await DiskAnalyzer.AnalyzeAsync(root, null, CancellationToken.None);

            Assert.NotNull(r);
            // 300 + 200 + 1000 + 10 bytes make 1510 across four files.
            Assert.Equal(1510, r!.TotalBytes);
            Assert.Equal(4, r.FileCount);
            // Top-level nodes sort by size descending: big.bin 1000, folder a 500 (300 plus its
            // nested 200), small.bin 10.
            Assert.Equal(new[] { "big.bin", "a", "small.bin" }, r.Nodes.Select(n => n.Name));
            Assert.Equal(new long[] { 1000, 500, 10 }, r.Nodes.Select(n => n.Size));
            // The largest-file list is flat across all depths, so the nested x.bin and y.bin sit
            // between big.bin and small.bin.
            Assert.Equal(new[] { "big.bin", "x.bin", "y.bin", "small.bin" }, r.LargestFiles.Select(n => n.Name));

            Assert.Null(await DiskAnalyzer.AnalyzeAsync(Path.Combine(root, "yok"), null, CancellationToken.None));
        }
    }
}
