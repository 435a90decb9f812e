/*
 * Measures a folder's direct children and finds the largest files below it on a thread-pool task.
 * Analyze lists the root once, sizes each file directly and each non-link subfolder through a
 * single Walker. That Walker's counters, progress throttle and largest-file list are shared across
 * the whole walk. Progress is reported at most once per ReportMs milliseconds with the current
 * folder, folders visited and files counted, and cancellation is checked before every folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WinFreshPro.Core
{
    public sealed class DiskNode
    {
        public string Name { get; set; } = "";
        public string FullPath { get; set; } = "";
        public long Size { get; set; }
    }

    public sealed class AnalysisResult
    {
        public long TotalBytes { get; set; }
        public long FileCount { get; set; }
        public TimeSpan Elapsed { get; set; }
        /// <summary>Kökün doğrudan içerikleri (klasör ve dosyalar), büyükten küçüğe.</summary>
        public List<DiskNode> Nodes { get; set; } = new();
        /// <summary>Ağacın tamamındaki en büyük dosyalar, büyükten küçüğe.</summary>
        public List<DiskNode> LargestFiles { get; set; } = new();
    }

    public static class DiskAnalyzer
    {
        const int LargestCount = 50;
        const int ReportMs = 150;

        /// <summary>
        /// Kökü gezer; okunamayan klasörler atlanır, bağlantı noktaları (junction/symlink) izlenmez.
        /// Kökün kendisi okunamazsa null döner.
        /// </summary>
        public static Task<AnalysisResult?> AnalyzeAsync(string root, IProgress<(string item, int dirs, long files)>? progress, CancellationToken token)
            => Task.Run(() => Analyze(root, progress, token), token);

        static AnalysisResult? Analyze(string root, IProgress<(string item, int dirs, long files)>? progress, CancellationToken token)
        {
            // "C:" tek başına sürücünün geçerli klasörü demektir; kökü kastediyoruz.
            if (root.Length == 2 && root[1] == ':') root += Path.DirectorySeparatorChar;

            var sw = Stopwatch.StartNew();
            FileSystemInfo[] entries;
            // Only a failure to list the root itself yields null; later failures skip just one
            // folder.
            try { entries = new DirectoryInfo(root).GetFileSystemInfos(); }
            catch { return null; }

            var w = new Walker(progress, token, sw);
            var nodes = new List<DiskNode>();
            foreach (var e in entries)
            {
                long size;
                // Files whose length cannot be read are left out of Nodes, and links among the
                // root's children are skipped entirely.
                if (e is FileInfo f) { if (!w.AddFile(f, out size)) continue; }
                else if (IsLink(e)) continue;
                else size = w.DirSize((DirectoryInfo)e);
                nodes.Add(new DiskNode { Name = e.Name, FullPath = e.FullName, Size = size });
            }

            // TotalBytes is the sum of the listed children, so skipped files and links add nothing
            // to it.
            return new AnalysisResult
            {
                TotalBytes = nodes.Sum(n => n.Size),
                FileCount = w.Files,
                Elapsed = sw.Elapsed,
                Nodes = nodes.OrderByDescending(n => n.Size).ToList(),
                LargestFiles = w.Largest()
            };
        }

        static bool IsLink(FileSystemInfo e)
        {
            try { return (e.Attributes & FileAttributes.ReparsePoint) != 0; }
            catch { return true; }
        }

        sealed class Walker
        {
            readonly IProgress<(string item, int dirs, long files)>? _progress;
            readonly CancellationToken _token;
            readonly Stopwatch _sw;
            /// <summary>
            /// Starts at minus ReportMs so the first folder always reports: 0 − (−150) is 150,
            /// which meets the threshold.
            /// </summary>
            long _lastReport = -ReportMs;
            readonly List<DiskNode> _largest = new();
            /// <summary>
            /// The size of the smallest kept file at the last Trim; later files must exceed it to
            /// be admitted once the list is full.
            /// </summary>
            long _minLargest;

            /// <summary>
            /// Dirs counts every folder popped, including those that cannot be listed; Files counts
            /// only files whose length was read.
            /// </summary>
            public int Dirs;
            public long Files;

            public Walker(IProgress<(string item, int dirs, long files)>? progress, CancellationToken token, Stopwatch sw)
            {
                _progress = progress; _token = token; _sw = sw;
            }

            /// <summary>Klasörün toplam boyutu; alt klasörler yığınla (özyinelemesiz) gezilir.</summary>
            public long DirSize(DirectoryInfo top)
            {
                long total = 0;
                var stack = new Stack<DirectoryInfo>();
                stack.Push(top);
                while (stack.Count > 0)
                {
                    _token.ThrowIfCancellationRequested();
                    var dir = stack.Pop();
                    Dirs++;
                    if (_sw.ElapsedMilliseconds - _lastReport >= ReportMs)
                    {
                        _lastReport = _sw.ElapsedMilliseconds;
                        _progress?.Report((dir.FullName, Dirs, Files));
                    }

                    FileSystemInfo[] entries;
                    // An unreadable folder contributes nothing and its children are never pushed.
                    try { entries = dir.GetFileSystemInfos(); }
                    catch { continue; }
                    foreach (var e in entries)
                    {
                        if (e is FileInfo f) { if (AddFile(f, out var len)) total += len; }
                        else if (!IsLink(e)) stack.Push((DirectoryInfo)e);
                    }
                }
                return total;
            }

            /// <summary>Dosyayı sayar ve en büyükler listesine aday yapar; boyutu okunamazsa false.</summary>
            public bool AddFile(FileInfo f, out long len)
            {
                try { len = f.Length; }
                catch { len = 0; return false; }
                Files++;
                // Once the list holds LargestCount entries, a file no larger than the cutoff is
                // counted but not kept.
                if (_largest.Count >= LargestCount && len <= _minLargest) return true;
                _largest.Add(new DiskNode { Name = f.Name, FullPath = f.FullName, Size = len });
                // Liste iki katına çıkınca sıralayıp kırp; her dosyada sıralamaktan ucuz.
                if (_largest.Count >= LargestCount * 2) Trim();
                return true;
            }

            public List<DiskNode> Largest() { Trim(); return _largest; }

            /// <summary>
            /// Sorts by size descending, cuts to LargestCount and refreshes the cutoff. Reaching
            /// 100 entries leaves the 50 largest, and the 50th size becomes _minLargest. The cutoff
            /// only rises at trims, so files admitted in between are still ranked correctly by the
            /// final Trim in Largest.
            /// </summary>
            void Trim()
            {
                _largest.Sort((a, b) => b.Size.CompareTo(a.Size));
                if (_largest.Count > LargestCount) _largest.RemoveRange(LargestCount, _largest.Count - LargestCount);
                if (_largest.Count > 0) _minLargest = _largest[_largest.Count - 1].Size;
            }
        }
    }
}
