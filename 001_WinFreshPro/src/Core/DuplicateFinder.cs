/*
 * Finds files with identical content under a folder in two passes on a thread-pool task. The first
 * pass walks the tree with a stack, skipping links and unreadable entries, and buckets paths of at
 * least minBytes by length. The second pass hashes only buckets holding two or more paths and
 * splits them by SHA-256 digest. Both passes share one throttled Report closure and one 1 MiB read
 * buffer. Cancellation is checked per folder, per file and per read block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace WinFreshPro.Core
{
    public sealed class DupeFile
    {
        public string Path { get; set; } = "";
        public long Size { get; set; }
    }

    /// <summary>
    /// Aynı içerikli dosyalar. FileCount ve GroupSize Files'tan hesaplanır; dosya çıkarılınca güncellenir.
    /// </summary>
    public sealed class DupeGroup
    {
        /// <summary>
        /// GroupSize example: three copies of a 10 MB file give (3 − 1) × 10 MB = 20 MB, while a
        /// single file gives 0. It reads Files[0].Size for all copies, which holds because each
        /// group is built from one size bucket.
        /// </summary>
        public List<DupeFile> Files { get; } = new();
        public int FileCount => Files.Count;
        /// <summary>Biri dışında tüm kopyalar silinirse kazanılan alan.</summary>
        public long GroupSize => Files.Count > 1 ? (Files.Count - 1) * Files[0].Size : 0;
    }

    public static class DuplicateFinder
    {
        const int ReportMs = 150;

        /// <summary>
        /// minBytes ve üstü dosyaları önce boyuta, sonra SHA-256 özetine göre gruplar. Okunamayan
        /// klasör ve dosyalar atlanır, bağlantı noktaları izlenmez. En çok yer kazandıran grup önce gelir.
        /// </summary>
        public static Task<List<DupeGroup>> FindAsync(string root, long minBytes, IProgress<(int files, string cur)>? progress, CancellationToken token)
            => Task.Run(() => Find(root, minBytes, progress, token), token);

        static List<DupeGroup> Find(string root, long minBytes, IProgress<(int files, string cur)>? progress, CancellationToken token)
        {
            var sw = Stopwatch.StartNew();
            // Starts at minus ReportMs so the first call reports at once.
            long lastReport = -ReportMs;
            // Counts every file seen, including those below minBytes.
            int files = 0;
            void Report(string cur)
            {
                if (sw.ElapsedMilliseconds - lastReport < ReportMs) return;
                lastReport = sw.ElapsedMilliseconds;
                progress?.Report((files, cur));
            }

            // 1) Boyuta göre grupla
            var bySize = new Dictionary<long, List<string>>();
            var stack = new Stack<DirectoryInfo>();
            // If the root cannot be listed, the loop skips it and the search returns an empty list
            // instead of throwing.
            stack.Push(new DirectoryInfo(root));
            while (stack.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                var dir = stack.Pop();
                Report(dir.FullName);

                FileSystemInfo[] entries;
                try { entries = dir.GetFileSystemInfos(); }
                catch { continue; }
                foreach (var e in entries)
                {
                    // Only I/O and access errors skip an entry; any other exception ends the
                    // search.
                    try
                    {
                        // Linked folders are never pushed, so junction loops cannot repeat the
                        // walk.
                        if (e is DirectoryInfo d) { if ((d.Attributes & FileAttributes.ReparsePoint) == 0) stack.Push(d); continue; }
                        files++;
                        long len = ((FileInfo)e).Length;
                        if (len < minBytes) continue;
                        if (!bySize.TryGetValue(len, out var list)) bySize[len] = list = new List<string>();
                        list.Add(e.FullName);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }

            // 2) Aynı boyuttakileri içerik özetine göre ayır
            var groups = new List<DupeGroup>();
            var buf = new byte[1 << 20];
            foreach (var kv in bySize)
            {
                // A length shared by no other file cannot have a duplicate, so that file is never
                // read.
                if (kv.Value.Count < 2) continue;
                var byHash = new Dictionary<string, DupeGroup>();
                foreach (var path in kv.Value)
                {
                    token.ThrowIfCancellationRequested();
                    Report(path);
                    var h = Hash(path, buf, token);
                    // Files that could not be read are left out of every group.
                    if (h == null) continue;
                    if (!byHash.TryGetValue(h, out var g)) byHash[h] = g = new DupeGroup();
                    g.Files.Add(new DupeFile { Path = path, Size = kv.Key });
                }
                // Digests held by only one file are dropped.
                groups.AddRange(byHash.Values.Where(g => g.FileCount >= 2));
            }

            return groups.OrderByDescending(g => g.GroupSize).ToList();
        }

        /// <summary>Dosyanın SHA-256 özeti; okunamazsa null.</summary>
        static string? Hash(string path, byte[] buf, CancellationToken token)
        {
            try
            {
                using var sha = SHA256.Create();
                // Sharing ReadWrite and Delete lets files that other processes hold open still be
                // read.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    // The resulting OperationCanceledException is not among the caught types, so
                    // cancellation propagates out of FindAsync.
                    token.ThrowIfCancellationRequested();
                    sha.TransformBlock(buf, 0, n, null, 0);
                }
                // Finishes with an empty final block; the digest becomes a Base64 string used as
                // the dictionary key.
                sha.TransformFinalBlock(buf, 0, 0);
                return Convert.ToBase64String(sha.Hash);
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }
    }
}
