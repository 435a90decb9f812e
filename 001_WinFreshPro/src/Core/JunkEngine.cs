/*
 * Builds a catalogue of cleaning rules, measures what each rule would remove, and then deletes
 * those items while tallying what was freed, what failed and what is left. BuildRules only
 * describes rules; the path lists are produced by PathProvider lambdas that run later, during
 * scanning. ScanAllAsync runs ScanRule for each rule in turn and keeps only the results that found
 * items. Those results go to CleanResultsDetailedAsync, which deletes item by item through
 * Util.DeleteSinglePathLive. Its report carries leftovers in the same RuleScanResult shape, so
 * they can be shown again or passed to another clean. CleanResultsAsync is a thin wrapper that
 * returns only the freed byte count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WinFreshPro.Core
{
    /// <summary>
    /// Holds no mutable state; the only fields are folder roots read once when the type is first
    /// used, and every rule lambda shares them.
    /// </summary>
    public static class JunkEngine
    {
        /// <summary>
        /// Falls back to LocalAppData\Temp only when the TEMP variable is not set at all, since
        /// GetEnvironmentVariable returns null in that case.
        /// </summary>
        static readonly string Temp = Environment.GetEnvironmentVariable("TEMP") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp");
        /// <summary>
        /// The fixed fallback is used only when WINDIR is unset; every Windows-side rule path is
        /// combined from this value.
        /// </summary>
        static readonly string Windir = Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows";
        /// <summary>
        /// These four roots come from the current user's special folders, so per-user rules target
        /// the account the process runs under.
        /// </summary>
        static readonly string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        static readonly string Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        static readonly string ProgData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        static readonly string UserProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        /// <summary>
        /// Returns a new list on every call, in a fixed order that ScanAllAsync follows when
        /// scanning. The local function E is declared at the end but can be called above it, and it
        /// appends to L through the closure.
        /// </summary>
        public static List<CleanRule> BuildRules()
        {
            var L = new List<CleanRule>();

            // ---- Sistem ----
            E("Sistem", "user_temp", "Kullanıcı Geçici Dosyaları", "%TEMP% içindeki geçici dosyalar", false, true, Temp);
            // The admin flag is true here, so ScanRule reports this rule as blocked unless the
            // isAdmin callback returns true, even though the rule is checked by default.
            E("Sistem", "win_temp", "Windows Geçici Dosyaları", "Windows klasörü Temp içeriği", true, true, Path.Combine(Windir, "Temp"));
            // Has no patterns, so it becomes a FolderContents rule: each top-level entry of the
            // Download folder becomes its own item.
            E("Sistem", "wu_cache", "Windows Update Önbelleği", "İndirilmiş güncelleme paketleri", true, false, Path.Combine(Windir, "SoftwareDistribution", "Download"));
            E("Sistem", "prefetch", "Prefetch", "Uygulama açılış ön-okuma dosyaları", true, false, Path.Combine(Windir, "Prefetch"));
            // Has wildcard patterns, so it becomes a FilesPattern rule that matches only files
            // directly inside Logs, with no recursion into subfolders.
            E("Sistem", "sys_logs", "Sistem Günlükleri", "*.log dosyaları (\\Logs)", true, false, Path.Combine(Windir, "Logs"), new[] { "*.log", "*.evtx.old" });
            E("Sistem", "wer_user", "Hata Raporları (Kullanıcı)", "Windows Hata Bildirimi dosyaları", false, true, Path.Combine(LocalAppData, @"Microsoft\Windows\WER"));
            E("Sistem", "wer_sys", "Hata Raporları (Sistem)", "Windows Hata Bildirimi dosyaları", true, false, Path.Combine(ProgData, @"Microsoft\Windows\WER"));
            E("Sistem", "do_cache", "Teslimat Optimizasyonu Önbelleği", "Windows güncelleme teslimat önbelleği", true, false, Path.Combine(Windir, @"ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache"));
            // These patterns have no wildcards, so ScanRule treats each one as an exact subpath of
            // LocalAppData. For example, LocalAppData\NVIDIA\DXCache becomes one directory item
            // sized by Util.DirSize, but only if it exists.
            E("Sistem", "shader_cache", "GPU Shader Önbelleği", "DirectX/NVIDIA/AMD derlenmiş shader önbellekleri", false, false, LocalAppData, new[] { "D3DSCache", @"AMD\DxcCache", @"NVIDIA\DXCache", @"NVIDIA\GLCache", @"NVIDIA Corporation\NV_Cache" });

            // Built inline instead of through E, but the result has the same shape: one root plus
            // one wildcard pattern, so only *.dmp files at the top of CrashDumps are listed.
            L.Add(new CleanRule
            {
                Id = "crash_dumps",
                Title = "Uygulama Çökme Dökümleri",
                Category = "Sistem",
                Desc = @"%LOCALAPPDATA%\CrashDumps içeriği",
                Kind = RuleKind.FilesPattern,
                DefaultChecked = true,
                PathProvider = () => new[] { Path.Combine(LocalAppData, "CrashDumps") },
                Patterns = new[] { "*.dmp" }
            });

            // DefaultChecked is false, so the thumbcache_*.db files are listed only when the user
            // selects this rule.
            L.Add(new CleanRule
            {
                Id = "thumbnails",
                Title = "Önizleme Parçası Önbelleği",
                Category = "Sistem",
                Desc = "thumbcache veritabanları (küçük resim önbelleği; masaüstü simgelerinin bozulmaması için varsayılan olarak kapalıdır)",
                Kind = RuleKind.FilesPattern,
                DefaultChecked = false,
                PathProvider = () => new[] { Path.Combine(LocalAppData, @"Microsoft\Windows\Explorer") },
                Patterns = new[] { "thumbcache_*.db" }
            });

            // All three Chromium rules share one builder that differs only by id, title and User
            // Data root, and none is checked by default.
            L.Add(ChromiumRule("chrome", "Google Chrome", Path.Combine(LocalAppData, @"Google\Chrome\User Data"), false));
            L.Add(ChromiumRule("edge", "Microsoft Edge", Path.Combine(LocalAppData, @"Microsoft\Edge\User Data"), false));
            L.Add(ChromiumRule("brave", "Brave", Path.Combine(LocalAppData, @"BraveSoftware\Brave-Browser\User Data"), false));
            L.Add(FirefoxRule(false));

            // Passwords & Session cleaning rules
            L.Add(BrowserPasswordsRule());
            // The password and session rules come before the application rules, so they also
            // appear earlier in scan order.
            L.Add(BrowserSessionsRule());
            L.Add(FirefoxPasswordsSessionsRule());

            // ---- Uygulamalar ----
            E("Uygulamalar", "vscode_cache", "VS Code Önbelleği", "VS Code derleme/uzantı önbellekleri", false, false, Roaming, new[] { @"Code\Cache", @"Code\CachedData", @"Code\CachedExtensionVSIXs", @"Code\Cache\jspartitions" });
            E("Uygulamalar", "discord_cache", "Discord Önbelleği", "Discord görsel/medya önbelleği", false, false, Roaming, new[] { @"discord\Cache", @"discord\Code Cache", @"discord\GPUCache" });
            // The base path is the Teams folder itself, so these patterns resolve inside it, for
            // example Teams\Media-Stack\cache.
            E("Uygulamalar", "teams_cache", "MS Teams Önbelleği", "Eski Teams istemcisi önbelleği", false, false, Path.Combine(LocalAppData, @"Microsoft\Teams"), new[] { "Cache", @"Media-Stack\cache", @"EBWebView\CR_CACHE" });

            // ---- Geliştirici ----
            E("Geliştirici", "npm_cache", "npm Önbelleği", "Node.js paket indirme önbelleği", false, false, Path.Combine(LocalAppData, "npm-cache"));
            E("Geliştirici", "pip_cache", "pip Önbelleği", "Python paket indirme önbelleği", false, false, Path.Combine(LocalAppData, @"pip\cache"));
            E("Geliştirici", "nuget_cache", "NuGet Paketleri", "VS / dotnet paket deposu", false, false, Path.Combine(UserProfile, @".nuget\packages"));

            // ---- Geri dönüşüm ----
            L.Add(new CleanRule
            {
                Id = "recycle",
                Title = "Geri Dönüşüm Kutusu",
                Category = "Sistem",
                Desc = "Kutu içindeki tüm silinmiş dosyalar",
                Kind = RuleKind.RecycleBin,
                DefaultChecked = true,
                EnumerateOverride = () =>
                {
                    // Reads the bin's total bytes and item count; this lambda replaces path
                    // scanning entirely for this rule.
                    var (bytes, items) = Util.RecycleBinInfo();
                    // An empty bin yields no items, so ScanAllAsync drops the rule from its
                    // results.
                    if (items == 0) return new List<JunkItem>();
                    // Always a single summary item. "<RECYCLE>" is not a real path; the clean step
                    // selects this rule by its RecycleBin kind, not by this value.
                    return new List<JunkItem> { new($"Geri Dönüşüm Kutusu ({items} öğe)", "<RECYCLE>", bytes, false) };
                }
            });

            // The recycle rule is added last but carries the "Sistem" category, so grouping by
            // category does not follow list order.
            return L;

            // A null patterns argument selects FolderContents, and a non-null one selects
            // FilesPattern. The single path is captured by the lambda and returned as a
            // one-element array at scan time.
            void E(string cat, string id, string title, string desc, bool admin, bool checkbox, string path, string[]? patterns = null)
            {
                L.Add(new CleanRule
                {
                    Id = id,
                    Title = title,
                    Desc = desc,
                    Category = cat,
                    Kind = patterns == null ? RuleKind.FolderContents : RuleKind.FilesPattern,
                    NeedsAdmin = admin,
                    DefaultChecked = checkbox,
                    PathProvider = () => new[] { path },
                    Patterns = patterns ?? Array.Empty<string>()
                });
            }
        }

        /// <summary>
        /// The profile and cache folders are looked up each time the provider runs, so profiles
        /// created after BuildRules are still found.
        /// </summary>
        static CleanRule ChromiumRule(string id, string title, string userDataRoot, bool checkbox) => new()
        {
            Id = id,
            Title = $"{title} Önbelleği",
            Category = "Tarayıcılar",
            Desc = "Web tarayıcı önbellek klasörleri",
            Kind = RuleKind.FolderContents,
            DefaultChecked = checkbox,
            PathProvider = () =>
            {
                var paths = new List<string>();
                // If the browser is not installed, this returns an empty array and the rule finds
                // nothing.
                if (!Directory.Exists(userDataRoot)) return paths.ToArray();

                // Target common profiles: Default, Profile 1, ..., Profile 10
                var profiles = new List<string> { "Default" };
                // Only "Default" and "Profile 1" to "Profile 10" are checked; profiles with any
                // other folder name are ignored.
                for (int i = 1; i <= 10; i++) profiles.Add($"Profile {i}");

                foreach (var prof in profiles)
                {
                    var profPath = Path.Combine(userDataRoot, prof);
                    if (!Directory.Exists(profPath)) continue;

                    // High-value folders
                    foreach (var fld in new[] { "Cache", "Code Cache", "GPUCache", "ShaderCache", "GrShaderCache", @"Service Worker\CacheStorage", @"Service Worker\ScriptCache" })
                    {
                        var target = Path.Combine(profPath, fld);
                        if (Directory.Exists(target)) paths.Add(target);
                    }
                }

                // These shader caches sit directly under User Data rather than in a profile, so
                // they are checked once per browser.
                foreach (var globalFld in new[] { "ShaderCache", "GrShaderCache", "Graphite Dawn Cache" })
                {
                    var target = Path.Combine(userDataRoot, globalFld);
                    if (Directory.Exists(target)) paths.Add(target);
                }

                return paths.ToArray();
            }
        };

        /// <summary>
        /// Checks both the Local and the Roaming profile roots, and every subfolder under a root is
        /// treated as a profile.
        /// </summary>
        static CleanRule FirefoxRule(bool checkbox) => new()
        {
            Id = "firefox",
            Title = "Firefox Önbelleği",
            Category = "Tarayıcılar",
            Desc = "Profil cache2 klasörleri",
            Kind = RuleKind.FolderContents,
            DefaultChecked = checkbox,
            PathProvider = () =>
            {
                var paths = new List<string>();
                // Firefox stores profiles both in AppData\Roaming and AppData\Local (Microsoft Store version)
                var profilesRoots = new[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Mozilla\Firefox\Profiles"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Mozilla\Firefox\Profiles")
                };

                // Distinct prevents the same root from being walked twice if both special folders
                // resolve to the same place.
                foreach (var root in profilesRoots.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (!Directory.Exists(root)) continue;

                    foreach (var prof in Directory.GetDirectories(root))
                    {
                        var cache2 = Path.Combine(prof, "cache2");
                        // A case-insensitive check keeps one entry per cache2 folder even if the
                        // same folder is reached from both roots.
                        if (Directory.Exists(cache2) && !paths.Contains(cache2, StringComparer.OrdinalIgnoreCase))
                        {
                            paths.Add(cache2);
                        }
                    }
                }
                return paths.ToArray();
            }
        };

        /// <summary>
        /// The provider returns whole profile folders, and the exact-name patterns pick out the
        /// login database files inside them. Each name that exists becomes a file item, or a
        /// directory item if it is a folder.
        /// </summary>
        static CleanRule BrowserPasswordsRule() => new()
        {
            Id = "browser_passwords",
            Title = "Tarayıcı Kayıtlı Şifreleri (Edge, Chrome, Brave)",
            Category = "Gelişmiş Tarayıcı Temizliği",
            Desc = "Tarayıcılarda otomatik doldurulan kayıtlı kullanıcı adı ve şifre veritabanları (Login Data)",
            Kind = RuleKind.FilesPattern,
            DefaultChecked = false,
            PathProvider = () =>
            {
                // Uses the same three User Data roots as the Chromium cache rules, listed again
                // here.
                var roots = new[]
                {
                    Path.Combine(LocalAppData, @"Google\Chrome\User Data"),
                    Path.Combine(LocalAppData, @"Microsoft\Edge\User Data"),
                    Path.Combine(LocalAppData, @"BraveSoftware\Brave-Browser\User Data")
                };
                var paths = new List<string>();
                foreach (var root in roots)
                {
                    if (!Directory.Exists(root)) continue;
                    var profiles = new List<string> { "Default" };
                    // Uses the same eleven candidate profile names as ChromiumRule; other profile
                    // names are not visited.
                    for (int k = 1; k <= 10; k++) profiles.Add($"Profile {k}");
                    foreach (var p in profiles)
                    {
                        var target = Path.Combine(root, p);
                        if (Directory.Exists(target)) paths.Add(target);
                    }
                }
                return paths.ToArray();
            },
            Patterns = new[] { "Login Data", "Login Data-journal", "Login Data For Account", "Login Data For Account-journal" }
        };

        /// <summary>
        /// Works like the password rule, but "Sessions" and "Session Storage" are usually folders.
        /// When they exist, ScanRule lists them as one directory item each, sized recursively.
        /// </summary>
        static CleanRule BrowserSessionsRule() => new()
        {
            Id = "browser_sessions",
            Title = "Tarayıcı Başlangıç Sayfaları ve Açık Sekmeler (Edge, Chrome, Brave)",
            Category = "Gelişmiş Tarayıcı Temizliği",
            Desc = "Tarayıcıların başlangıç oturumu, son açık sekmeler ve oturum geçmişi verileri (Sessions, Session Storage)",
            Kind = RuleKind.FilesPattern,
            DefaultChecked = false,
            PathProvider = () =>
            {
                var roots = new[]
                {
                    Path.Combine(LocalAppData, @"Google\Chrome\User Data"),
                    Path.Combine(LocalAppData, @"Microsoft\Edge\User Data"),
                    Path.Combine(LocalAppData, @"BraveSoftware\Brave-Browser\User Data")
                };
                var paths = new List<string>();
                foreach (var root in roots)
                {
                    if (!Directory.Exists(root)) continue;
                    var profiles = new List<string> { "Default" };
                    for (int k = 1; k <= 10; k++) profiles.Add($"Profile {k}");
                    foreach (var p in profiles)
                    {
                        var target = Path.Combine(root, p);
                        if (Directory.Exists(target)) paths.Add(target);
                    }
                }
                return paths.ToArray();
            },
            Patterns = new[] { "Sessions", "Session Storage", "Current Session", "Current Tabs", "Last Session", "Last Tabs" }
        };

        /// <summary>
        /// Only the Roaming profile root is searched here, unlike FirefoxRule, which also checks
        /// LocalAppData.
        /// </summary>
        static CleanRule FirefoxPasswordsSessionsRule() => new()
        {
            Id = "firefox_passwords_sessions",
            Title = "Firefox Kayıtlı Şifreler ve Oturumlar",
            Category = "Gelişmiş Tarayıcı Temizliği",
            Desc = "Firefox şifre kasası ve sekme/oturum kurtarma dosyaları (logins.json, key4.db, sessionstore)",
            Kind = RuleKind.FilesPattern,
            DefaultChecked = false,
            PathProvider = () =>
            {
                var root = Path.Combine(Roaming, @"Mozilla\Firefox\Profiles");
                if (!Directory.Exists(root)) return Array.Empty<string>();
                // Every subfolder of Profiles counts as a profile, and the four exact names are
                // looked up inside each one.
                return Directory.GetDirectories(root);
            },
            Patterns = new[] { "logins.json", "key4.db", "sessionstore.jsonlz4", "sessionstore-backups" }
        };

        // ---------- Tarama ----------
        public static Task<List<RuleScanResult>> ScanAllAsync(IEnumerable<CleanRule> rules, Func<bool> isAdmin, IProgress<(string id, string status)>? progress, CancellationToken token)
        {
            return Task.Run(async () =>
            {
                var results = new List<RuleScanResult>();
                foreach (var rule in rules)
                {
                    token.ThrowIfCancellationRequested();
                    progress?.Report((rule.Id, "Taranıyor"));
                    // The inner Task.Run gets CancellationToken.None, so a cancellation request
                    // cannot abandon a half-finished ScanRule.
                    var res = await Task.Run(() => ScanRule(rule, isAdmin), CancellationToken.None);
                    if (res.Items.Count > 0) results.Add(res);
                    // Status is chosen in this order: admin blocked, then the error message, then
                    // "-" for zero bytes, and otherwise the human-readable size.
                    progress?.Report((rule.Id, res.AdminBlocked ? "Yönetici gerekli" : res.Error != null ? "Hata: " + res.Error : res.TotalSize == 0 ? "-" : Util.Human(res.TotalSize)));
                }
                return results;
            }, token);
        }

        /// <summary>Tek kuralı tarar (her kuralın kendi PathProvider'ı).</summary>
        public static RuleScanResult ScanRule(CleanRule r, Func<bool> isAdmin)
        {
            // Items starts as an empty list, so callers can always read Items.Count, even after an
            // early return or an error.
            var res = new RuleScanResult { Rule = r, Items = new List<JunkItem>() };
            try
            {
                // The admin check runs before any disk access; a blocked rule returns with no
                // items and AdminBlocked set.
                if (r.NeedsAdmin && !isAdmin())
                {
                    res.AdminBlocked = true;
                    return res;
                }

                // Özel sayım/listeleme (Geri Dönüşüm Kutusu).
                if (r.EnumerateOverride != null)
                {
                    // The override's result replaces path scanning, and any null entries are
                    // filtered out before the sizes are summed.
                    res.Items = r.EnumerateOverride().Where(x => x != null).ToList();
                    res.TotalSize = res.Items.Sum(i => i.Size);
                    return res;
                }

                // Exclusion settings are loaded again for every rule, so one ScanAllAsync pass
                // reads them once per rule.
                var settings = Util.LoadSettings();
                var items = new List<JunkItem>();
                // A rule without a PathProvider scans nothing and returns an empty, error-free
                // result.
                var paths = r.PathProvider?.Invoke() ?? Array.Empty<string>();
                foreach (var p in paths)
                {
                    // Blank or missing paths are skipped silently, which is how rules for software
                    // that isn't installed end up empty.
                    if (string.IsNullOrWhiteSpace(p) || !Directory.Exists(p)) continue;
                    var di = new DirectoryInfo(p);

                    if (r.Kind == RuleKind.FilesPattern)
                    {
                        foreach (var pa in r.Patterns)
                        {
                            try
                            {
                                // A pattern may contain a subfolder part, so it is joined to the
                                // root first and then split back into a folder and a file mask.
                                string targetPath = Path.Combine(p, pa);

                                // Example: p=C:\Windows\Logs with pa="*.log" gives parentDir=p and
                                // searchPattern="*.log", so only files in the top level of Logs
                                // are matched.
                                if (pa.Contains('*') || pa.Contains('?'))
                                {
                                    // Wildcard pattern search in parent directory
                                    string parentDir = Path.GetDirectoryName(targetPath) ?? p;
                                    string searchPattern = Path.GetFileName(targetPath) ?? "*.*";

                                    if (Directory.Exists(parentDir))
                                    {
                                        var parentInfo = new DirectoryInfo(parentDir);
                                        foreach (var fi in parentInfo.GetFiles(searchPattern, SearchOption.TopDirectoryOnly))
                                        {
                                            // Excluded files and zero-length files are left out,
                                            // so a folder of empty logs adds no items.
                                            if (Util.Excluded(fi.FullName, settings)) continue;
                                            if (fi.Length <= 0) continue;
                                            items.Add(new JunkItem(fi.FullName, fi.FullName, fi.Length, false));
                                        }
                                    }
                                }
                                else
                                {
                                    // Specific exact path
                                    if (targetPath.Equals(p, StringComparison.OrdinalIgnoreCase)) continue;
                                    // Targets for which Util.IsProtectedRootDirectory returns true
                                    // are never listed as items.
                                    if (Util.IsProtectedRootDirectory(targetPath)) continue;
                                    if (Util.Excluded(targetPath, settings)) continue;

                                    if (Directory.Exists(targetPath))
                                    {
                                        long sz = Util.DirSize(new DirectoryInfo(targetPath), settings);
                                        // An item is added only if it has a nonzero size and its
                                        // path, compared case-insensitively, is not already
                                        // listed. This keeps two patterns that resolve to the same
                                        // target from counting it twice.
                                        if (sz > 0 && !items.Any(x => x.FullPath.Equals(targetPath, StringComparison.OrdinalIgnoreCase)))
                                            items.Add(new JunkItem(targetPath, targetPath, sz, true));
                                    }
                                    else if (File.Exists(targetPath))
                                    {
                                        var fi = new FileInfo(targetPath);
                                        if (fi.Length > 0 && !items.Any(x => x.FullPath.Equals(targetPath, StringComparison.OrdinalIgnoreCase)))
                                            items.Add(new JunkItem(targetPath, targetPath, fi.Length, false));
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                    else // FolderContents
                    {
                        try
                        {
                            // Top-level subfolders are listed before files, and each entry becomes
                            // its own item.
                            bool isProtected = Util.IsProtectedRootDirectory(p);
                            var entries = new List<FileSystemInfo>();
                            entries.AddRange(di.GetDirectories());
                            entries.AddRange(di.GetFiles());

                            // Optimization: very large directories with many subfolders avoid deep scanning, sum directly
                            if (entries.Count > 200 && !isProtected)
                            {
                                long dirSize = Util.DirSize(di, settings);
                                if (dirSize > 0) items.Add(new JunkItem(p, p, dirSize, true));
                                continue;
                            }

                            foreach (var fsi in entries)
                            {
                                if (Util.Excluded(fsi.FullName, settings)) continue;
                                if (fsi is DirectoryInfo sub)
                                {
                                    // A subfolder's size comes from Util.DirSize with the same
                                    // settings, and subfolders that total zero bytes are dropped.
                                    long sz = Util.DirSize(sub, settings);
                                    if (sz > 0) items.Add(new JunkItem(fsi.FullName, fsi.FullName, sz, true));
                                }
                                else
                                {
                                    var f = (FileInfo)fsi;
                                    if (f.Length > 0) items.Add(new JunkItem(fsi.FullName, fsi.FullName, f.Length, false));
                                }
                            }
                        }
                        catch { }
                    }
                }
                // Items and TotalSize are assigned only here, after all paths, so an exception
                // thrown before this point leaves Items empty.
                res.Items = items;
                res.TotalSize = items.Sum(i => i.Size);
            }
            catch (Exception ex)
            {
                // Only the message is kept. Because Items is then empty, ScanAllAsync drops the
                // result, though the error still appears in its progress status.
                res.Error = ex.Message;
            }
            return res;
        }

        // ---------- Temizlik ----------
        public sealed class FailedCleanItem
        {
            public required string RuleTitle { get; init; }
            public required string DisplayPath { get; init; }
            public long Size { get; init; }
            public required string Reason { get; init; }
        }

        /// <summary>
        /// An immutable snapshot of the running totals, sent through IProgress while cleaning.
        /// </summary>
        public sealed class CleanProgressInfo
        {
            public required string RuleTitle { get; init; }
            public required string CurrentItem { get; init; }
            public int TotalDeletedFiles { get; init; }
            public long TotalFreedBytes { get; init; }
        }

        /// <summary>
        /// Filled in on the cleaning thread and returned only after that work ends.
        /// RemainingResults uses the scan result shape so leftovers can be re-listed or cleaned
        /// again.
        /// </summary>
        public sealed class CleanReport
        {
            public int TotalDeletedFiles { get; set; }
            public int TotalFailedFiles { get; set; }
            public long TotalFreedBytes { get; set; }
            public List<FailedCleanItem> FailedItems { get; } = new();
            public List<RuleScanResult> RemainingResults { get; } = new();
            public bool WasCancelled { get; set; }
        }

        /// <summary>
        /// All work runs on a single pool thread started with CancellationToken.None, so the
        /// returned task is not cancelled. A cancellation request shows up only as WasCancelled,
        /// and the partial totals are still returned.
        /// </summary>
        public static async Task<CleanReport> CleanResultsDetailedAsync(IEnumerable<RuleScanResult> toClean, bool permanent, IProgress<CleanProgressInfo>? progress, CancellationToken token)
        {
            var report = new CleanReport();
            // Exclusion settings are loaded once and passed to every delete and size call in this
            // run.
            var settings = Util.LoadSettings();

            await Task.Run(() =>
            {
                try
                {
                    foreach (var res in toClean)
                    {
                        // Checked before each rule; once cancellation is requested, later rules
                        // are neither touched nor listed as remaining.
                        if (token.IsCancellationRequested)
                        {
                            report.WasCancelled = true;
                            break;
                        }

                        // The recycle bin is emptied in one call instead of per item, and the
                        // result is judged by asking for the bin's state again afterwards.
                        if (res.Rule.Kind == RuleKind.RecycleBin)
                        {
                            progress?.Report(new CleanProgressInfo
                            {
                                RuleTitle = res.Rule.Title,
                                CurrentItem = "Geri Dönüşüm Kutusu boşaltılıyor…",
                                TotalDeletedFiles = report.TotalDeletedFiles,
                                TotalFreedBytes = report.TotalFreedBytes
                            });

                            Util.EmptyRecycleBin();

                            var (remBytes, remItems) = Util.RecycleBinInfo();
                            // If the bin is now empty, the full scanned size counts as freed and
                            // at least one deletion is counted, even if the scan listed no items.
                            if (remItems == 0)
                            {
                                report.TotalFreedBytes += res.TotalSize;
                                report.TotalDeletedFiles += Math.Max(1, res.Items.Count);
                            }
                            else
                            {
                                // Example: 500 MB scanned and 120 MB still in the bin gives 380 MB
                                // freed. If the bin grew in the meantime, the clamp keeps the
                                // freed amount at zero instead of negative.
                                long freed = Math.Max(0, res.TotalSize - remBytes);
                                report.TotalFreedBytes += freed;
                                report.TotalFailedFiles += remItems;
                                report.FailedItems.Add(new FailedCleanItem
                                {
                                    RuleTitle = res.Rule.Title,
                                    DisplayPath = "Geri Dönüşüm Kutusu",
                                    Size = remBytes,
                                    Reason = "Bazı dosyalar kullanımda olduğu için geri dönüşüm kutusundan silinemedi"
                                });

                                // The leftover is a fresh summary item built from the counts after
                                // emptying, in the same form the scan produces.
                                var leftover = new RuleScanResult
                                {
                                    Rule = res.Rule,
                                    TotalSize = remBytes,
                                    Items = new List<JunkItem> { new JunkItem($"Geri Dönüşüm Kutusu ({remItems} öğe)", "<RECYCLE>", remBytes, false) }
                                };
                                report.RemainingResults.Add(leftover);
                            }
                            continue;
                        }

                        // Normal folder/file cleaning
                        var remainingItems = new List<JunkItem>();
                        int deletedCount = 0;
                        int failedCount = 0;
                        long freedForRule = 0;

                        foreach (var item in res.Items)
                        {
                            // Items reached after cancellation are carried into the leftovers
                            // untouched, so this rule's remaining list stays complete.
                            if (token.IsCancellationRequested)
                            {
                                report.WasCancelled = true;
                                remainingItems.Add(item);
                                continue; // Let it clean partially but immediately exit outer loops on next rule
                            }

                            // Reports the item about to be deleted, using the totals as they stand
                            // before it.
                            progress?.Report(new CleanProgressInfo
                            {
                                RuleTitle = res.Rule.Title,
                                CurrentItem = item.DisplayPath,
                                TotalDeletedFiles = report.TotalDeletedFiles,
                                TotalFreedBytes = report.TotalFreedBytes
                            });

                            // The report is updated only after this call returns, so each live
                            // callback adds just its own file and bytes to the totals as they
                            // stood before this item.
                            var result = Util.DeleteSinglePathLive(item.FullPath, permanent, (filePath, bytes) =>
                            {
                                progress?.Report(new CleanProgressInfo
                                {
                                    RuleTitle = res.Rule.Title,
                                    CurrentItem = filePath,
                                    TotalDeletedFiles = report.TotalDeletedFiles + 1,
                                    TotalFreedBytes = report.TotalFreedBytes + bytes
                                });
                            }, token, settings);

                            // Positive counts from the delete result are added both to this rule's
                            // tally and to the report totals.
                            if (result.DeletedFilesCount > 0)
                            {
                                deletedCount += result.DeletedFilesCount;
                                report.TotalDeletedFiles += result.DeletedFilesCount;
                            }
                            if (result.FreedBytes > 0)
                            {
                                freedForRule += result.FreedBytes;
                                report.TotalFreedBytes += result.FreedBytes;
                            }
                            if (result.FailedFilesCount > 0)
                            {
                                failedCount += result.FailedFilesCount;
                                report.TotalFailedFiles += result.FailedFilesCount;

                                // One failure entry is added per item, however many of its files
                                // failed, with a fallback reason if none was given.
                                report.FailedItems.Add(new FailedCleanItem
                                {
                                    RuleTitle = res.Rule.Title,
                                    DisplayPath = item.DisplayPath,
                                    Size = item.Size,
                                    Reason = result.Reason ?? "Dosya kullanımda (Kilitli)"
                                });
                            }

                            // If item still exists on physical disk, remains for rescan
                            if (File.Exists(item.FullPath))
                            {
                                long currentSize = 0;
                                try { currentSize = new FileInfo(item.FullPath).Length; } catch { }
                                remainingItems.Add(new JunkItem(item.DisplayPath, item.FullPath, currentSize, false));
                            }
                            else if (Directory.Exists(item.FullPath))
                            {
                                // A directory that still exists is re-measured, and it is kept
                                // only if it still holds bytes, so folders left with only empty
                                // subfolders are dropped.
                                long dirSize = Util.DirSize(new DirectoryInfo(item.FullPath), settings);
                                if (dirSize > 0)
                                    remainingItems.Add(new JunkItem(item.DisplayPath, item.FullPath, dirSize, true));
                            }
                        }

                        // Update rule results leftover items
                        if (remainingItems.Count > 0)
                        {
                            // The Error field is reused here to carry a count of what remains,
                            // rather than an exception message.
                            var leftover = new RuleScanResult
                            {
                                Rule = res.Rule,
                                Items = remainingItems,
                                TotalSize = remainingItems.Sum(x => x.Size),
                                Error = $"Kalan: {remainingItems.Count} öğe"
                            };
                            report.RemainingResults.Add(leftover);
                        }

                        // Written once per non-recycle rule, including a rule interrupted by
                        // cancellation.
                        Util.Log("TEMIZLIK", $"{res.Rule.Title}: silinen={deletedCount}, kalan={failedCount}, kazanç={Util.Human(freedForRule)}");
                    }
                }
                catch (OperationCanceledException)
                {
                    // An OperationCanceledException from any step ends the whole run here, and the
                    // partly filled report is still returned. Other exceptions propagate out of
                    // the await.
                    report.WasCancelled = true;
                }
            }, CancellationToken.None);

            return report;
        }

        /// <summary>
        /// Converts the plain callback so it receives only the rule title. The Progress instance
        /// posts to the synchronization context current when this method is called. Failures and
        /// leftovers are discarded, and only the freed bytes are returned.
        /// </summary>
        public static async Task<long> CleanResultsAsync(IEnumerable<RuleScanResult> toClean, bool permanent, Action<string>? progress, CancellationToken token)
        {
            var internalProgress = progress != null ? new Progress<CleanProgressInfo>(p => progress(p.RuleTitle)) : null;
            var report = await CleanResultsDetailedAsync(toClean, permanent, internalProgress, token);
            return report.TotalFreedBytes;
        }
    }
}
