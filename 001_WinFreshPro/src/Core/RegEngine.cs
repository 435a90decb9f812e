/*
 * Finds registry entries that point at files which no longer exist and deletes them after
 * exporting a backup. ScanAll runs four scanners in a fixed order: per-user MuiCache values, App
 * Paths subkeys, machine SharedDlls values and Uninstall subkeys. Each scanner appends to one
 * shared list and swallows its own exceptions, so one unreadable area does not stop the others.
 * Every candidate passes keyword checks in IsProtectedRegPath and the Util helpers before the
 * file-existence test. FixAsync takes the resulting issues, backs up every distinct hive and path
 * first, and throws before deleting anything if any export fails. It then re-checks protection and
 * removes a value or a whole subkey according to each issue's Kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace WinFreshPro.Core
{
    /// <summary>
    /// A StaleValue issue deletes ValueName under RegPath, and a StaleSubKey issue deletes the
    /// subkey named by RegPath's last segment. Hive is a tag rather than a registry name: FixAsync
    /// maps "HKLM" to the 32-bit view, "HKLM64" to the 64-bit view and "HKCU" to the default view.
    /// </summary>
    public sealed class RegIssue
    {
        public required IssueKind Kind { get; init; }
        public required string Module { get; init; } // UninstallOrphan | MuiCache | AppPaths | SharedDlls
        public required string Hive { get; init; }   // HKCU | HKLM | HKLM64
        public required string RegPath { get; init; } // değer/alt anahtar: silinecek yol
        /// <summary>
        /// A plain field that stays empty for StaleSubKey issues; only the value scanners set it.
        /// </summary>
        public string ValueName = "";                 // Silinecek değerin adı
        public required string Display { get; init; }
        /// <summary>
        /// True for the machine tags "HKLM" and "HKLM64"; FixAsync skips such issues when not
        /// running as administrator.
        /// </summary>
        public bool AdminRequired => Hive == "HKLM" || Hive == "HKLM64";
    }

    /// <summary>
    /// Artık kaldırılmış uygulamalara ait ölü kayıt defteri girdileri.
    /// </summary>
    public static class RegEngine
    {
        private const string MuiCache = @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache";
        private const string AppPathsUser = @"Software\Microsoft\Windows\CurrentVersion\App Paths";
        private const string AppPathsMachine = @"Software\Microsoft\Windows\CurrentVersion\App Paths";
        private const string SharedDlls = @"Software\Microsoft\Windows\CurrentVersion\SharedDlls";
        private const string UninstallPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// MuiCache value names are a file path followed by one of these suffixes; values without a
        /// listed suffix are ignored by the scan.
        /// </summary>
        private static readonly string[] KnownSuffixes = { ".FriendlyAppName", ".ApplicationDescription", ".ApplicationCompany", ".CommandPalette", ".DisplayLaw" };

        /// <summary>
        /// Matched as substrings of the lowercased combined path, so a short keyword protects every
        /// path that merely contains it anywhere.
        /// </summary>
        private static readonly string[] AiRegProtectedKeywords = new[] {
            "antigravity", "claude", "chatgpt", "openai", "anthropic", "cursor", "ollama",
            "lm studio", "lm-studio", "lmstudio", "jan", "windsurf", "codeium", "gemini",
            "nemotron", "nvidia", "huggingface", "continue", "copilot", "tabnine", "comfyui",
            "yapayzeka", "apayzeka", "models", "checkpoint", "embeddings", "opencode", "ai.opencode", "ai.opencode.desktop"
        };

        private static readonly string[] WindowsRegProtectedKeywords = new[] {
            "windowsapps", "systemapps", "appx", "packages", "microsoft.windows.", "microsoft.photos",
            "microsoft.paint", "microsoft.windowscalculator", "microsoft.windowsnotepad", "microsoft.screensketch",
            "microsoft.windowsstore", "microsoft.storepurchaseapp", "microsoft.desktopappinstaller",
            "microsoft.windowsalarms", "microsoft.windowscommunicationsapps", "microsoft.gethelp",
            "microsoft.zunevideo", "microsoft.zunemusic", "microsoft.windowsmaps", "microsoft.microsoftedge",
            "microsoft.gamingapp", "microsoft.xboxapp", "microsoft corporation", "photos.exe", "mspaint.exe",
            "notepad.exe", "calc.exe", "snippingtool.exe", "explorer.exe", "shellexperiencehost.exe",
            "startmenuexperiencehost.exe", "searchhost.exe", "visual studio", "visualstudio", "devenv",
            "microsoft visual studio", "vscommon", "msbuild", "roslyn", "dotnet", "nuget", "chrome",
            "google\\chrome", "edge", "microsoft\\edge", "brave", "firefox"
        };

        /// <summary>
        /// Joins the parts as "hive\regPath\valueName" in lower case and returns true on the first
        /// keyword or icon-related fragment found. For example ("HKLM", SharedDlls,
        /// @"C:\App\Icons\x.dll") contains "\icons\" and is protected.
        /// </summary>
        private static bool IsProtectedRegPath(string hive, string regPath, string valueName)
        {
            string fullStr = (hive + "\\" + regPath + "\\" + valueName).ToLowerInvariant();
            foreach (var kw in WindowsRegProtectedKeywords)
                if (fullStr.Contains(kw)) return true;
            foreach (var kw in AiRegProtectedKeywords)
                if (fullStr.Contains(kw)) return true;

            // İkon cache anahtarları silinmez
            if (fullStr.Contains(".ico") || fullStr.Contains(".lnk") || fullStr.Contains(".cur") || fullStr.Contains(".ani") || fullStr.Contains("iconcache") || fullStr.Contains("thumbcache") || fullStr.Contains("\\icons\\") || fullStr.Contains("\\icon\\"))
                return true;

            return false;
        }

        /// <summary>
        /// isAdmin is invoked once, during the SharedDlls step. The order of the calls fixes the
        /// order of the returned issues.
        /// </summary>
        public static List<RegIssue> ScanAll(Func<bool> isAdmin)
        {
            var issues = new List<RegIssue>();
            ScanMuiCache(issues);
            ScanAppPaths(issues);
            ScanSharedDlls(issues, isAdmin());
            ScanUninstallOrphans(issues);
            return issues;
        }

        /// <summary>
        /// Reads only the current user's MuiCache. A value whose stripped path no longer exists is
        /// reported as a StaleValue, keeping the full suffixed value name for deletion.
        /// </summary>
        private static void ScanMuiCache(List<RegIssue> issues)
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(MuiCache);
                if (key == null) return;
                foreach (var valueName in key.GetValueNames())
                {
                    string baseName = valueName;
                    bool hasSuffix = false;
                    foreach (var s in KnownSuffixes)
                    {
                        if (valueName.EndsWith(s, StringComparison.OrdinalIgnoreCase))
                        {
                            // For example "C:\Old\tool.exe.FriendlyAppName" loses its 16-character
                            // suffix and becomes "C:\Old\tool.exe", which is then checked on disk.
                            baseName = valueName.Substring(0, valueName.Length - s.Length);
                            hasSuffix = true;
                            break;
                        }
                    }
                    // The protection check below uses the full value name, while the Util checks
                    // and the existence check use the stripped path.
                    if (!hasSuffix) continue;

                    if (IsProtectedRegPath("HKCU", MuiCache, valueName)) continue;
                    if (Util.IsProtectedSystemOrAiPath(baseName)) continue;
                    if (Util.IsProgramIconPath(baseName)) continue;

                    if (!File.Exists(baseName))
                    {
                        issues.Add(new RegIssue
                        {
                            Kind = IssueKind.StaleValue,
                            Module = "MuiCache",
                            Hive = "HKCU",
                            RegPath = MuiCache,
                            ValueName = valueName,
                            Display = "Bayat uygulama tanımı: " + baseName
                        });
                    }
                }
            }
            catch { }
        }

        private static void ScanAppPaths(List<RegIssue> issues)
        {
            // Each subkey of App Paths is named after an executable, and its unnamed default value
            // holds the full path to that executable. A missing target, such as "C:\Old\app.exe",
            // yields a StaleSubKey issue for sub\exeName, so the whole subkey is later deleted.
            void ScanHive(string hive, string sub, RegistryKey root)
            {
                try
                {
                    using var key = root.OpenSubKey(sub);
                    if (key == null) return;
                    foreach (var exeName in key.GetSubKeyNames())
                    {
                        using var sk = key.OpenSubKey(exeName);
                        if (sk == null) continue;
                        var path = (sk.GetValue("") as string) ?? (sk.GetValue(null) as string) ?? "";
                        if (string.IsNullOrWhiteSpace(path)) continue;
                        // Bare or relative names such as "app.exe" are skipped because their
                        // location cannot be checked directly.
                        if (!path.Contains(':') || !Path.IsPathRooted(path)) continue; // yalnız mutlak yollar
                        if (IsProtectedRegPath(hive, sub + "\\" + exeName, path)) continue;
                        if (Util.IsProtectedSystemOrAiPath(path)) continue;
                        if (Util.IsProgramIconPath(path)) continue;

                        if (!File.Exists(path))
                        {
                            issues.Add(new RegIssue
                            {
                                Kind = IssueKind.StaleSubKey,
                                Module = "AppPaths",
                                Hive = hive,
                                RegPath = sub + "\\" + exeName,
                                Display = "Bayat uygulama yolu: " + exeName + " → " + path
                            });
                        }
                    }
                }
                catch { }
            }
            ScanHive("HKCU", AppPathsUser, Registry.CurrentUser);
            // The machine hive is read through the 32-bit view, matching the "HKLM" tag that
            // FixAsync maps back to Registry32.
            ScanHive("HKLM", AppPathsMachine, RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32));
        }

        /// <summary>
        /// SharedDlls value names are file paths. One is reported only when neither a file nor a
        /// directory exists at that path.
        /// </summary>
        private static void ScanSharedDlls(List<RegIssue> issues, bool isAdmin)
        {
            try
            {
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(SharedDlls);
                if (key == null) return;
                foreach (var name in key.GetValueNames())
                {
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    if (IsProtectedRegPath("HKLM", SharedDlls, name)) continue;
                    if (Util.IsProtectedSystemOrAiPath(name)) continue;
                    if (Util.IsProgramIconPath(name)) continue;
                    if (!File.Exists(name) && !Directory.Exists(name))
                    {
                        issues.Add(new RegIssue
                        {
                            Kind = IssueKind.StaleValue,
                            Module = "SharedDlls",
                            Hive = "HKLM",
                            RegPath = SharedDlls,
                            ValueName = name,
                            Display = "Bayat paylaşılan DLL kaydı: " + name
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Considers only entries that have both a DisplayName and an UninstallString. The
        /// executable part comes from AppEngine.ParseUninstallCommand(...).Item1. The machine key
        /// is scanned twice, once per registry view, and tagged separately so FixAsync reopens the
        /// same view.
        /// </summary>
        private static void ScanUninstallOrphans(List<RegIssue> issues)
        {
            void ScanHive(string hive, string subRoot, RegistryKey root)
            {
                try
                {
                    using var key = root.OpenSubKey(subRoot);
                    if (key == null) return;
                    foreach (var sub in key.GetSubKeyNames())
                    {
                        // This inner try lets one unreadable entry be skipped without ending the
                        // loop over that hive.
                        try
                        {
                            using var sk = key.OpenSubKey(sub);
                            if (sk == null) continue;
                            var display = (sk.GetValue("DisplayName") as string)?.Trim();
                            if (string.IsNullOrEmpty(display)) continue;
                            var uninst = sk.GetValue("UninstallString") as string ?? "";
                            if (string.IsNullOrWhiteSpace(uninst)) continue;

                            var pathPart = AppEngine.ParseUninstallCommand(uninst).Item1;
                            if (string.IsNullOrWhiteSpace(pathPart)) continue;
                            // A bare name such as "rundll32.exe" is found by Windows on its search path.
                            if (pathPart.IndexOfAny(new[] { '\\', '/', ':' }) < 0) continue;
                            // msiexec çağrıları atla
                            if (pathPart.ToLowerInvariant().Contains("msiexec") || pathPart.ToLowerInvariant().Contains("msi.dll")) continue;
                            // The protection check here receives the whole uninstall string, so a
                            // keyword appearing only in its arguments also protects the entry.
                            if (IsProtectedRegPath(hive, subRoot + "\\" + sub, uninst)) continue;
                            if (Util.IsProtectedSystemOrAiPath(pathPart)) continue;
                            if (Util.IsProgramIconPath(pathPart)) continue;

                            if (!File.Exists(pathPart))
                            {
                                issues.Add(new RegIssue
                                {
                                    Kind = IssueKind.StaleSubKey,
                                    Module = "UninstallOrphan",
                                    Hive = hive,
                                    RegPath = subRoot + "\\" + sub,
                                    Display = "Kalıntı kaldırma girdisi: " + display + " (" + pathPart + ")"
                                });
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            ScanHive("HKCU", UninstallPath, Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default));
            ScanHive("HKLM", UninstallPath, Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32));
            ScanHive("HKLM64", UninstallPath, Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64));
        }

        /// <summary>
        /// Reports each issue's Display with the running count done (0 for the first issue) in the
        /// percent slot. It returns only the number of values or subkeys actually deleted.
        /// </summary>
        public static async Task<int> FixAsync(IEnumerable<RegIssue> issues, IProgress<(string item, int percent)>? progress, System.Threading.CancellationToken token)
        {
            var fixedCount = 0;
            var done = 0;
            var issueList = issues.ToList();
            // An empty input returns 0 before any backup file is written.
            if (issueList.Count == 0) return 0;

            // Önce tüm silinecek yollar için toplu .reg yedeği — başarısız olursa DURDUR
            var paths = issueList.Select(x => (x.Hive, x.RegPath)).Distinct().ToList();
            if (!await BackupAsync(paths))
            {
                // If any export fails, nothing is deleted. Cancellation is not checked while the
                // backups run.
                throw new InvalidOperationException("Kayıt defteri yedeği alınamadığı için güvenlik amacıyla silme işlemi durduruldu.");
            }

            foreach (var issue in issueList)
            {
                // Checked outside the try, so cancellation propagates to the caller. Entries
                // already deleted stay deleted and the count so far is not returned.
                token.ThrowIfCancellationRequested();
                try
                {
                    progress?.Report((issue.Display, done));
                    // Skipped machine-hive issues advance done but not fixedCount.
                    if (issue.AdminRequired && !Util.IsAdministrator)
                    {
                        done++;
                        continue; // Bekçi modunda HKLM silinmez; sadece atlanır
                    }

                    var rv = issue.Hive == "HKLM64" ? RegistryView.Registry64 : (issue.Hive == "HKLM" ? RegistryView.Registry32 : RegistryView.Default);
                    var hive = issue.Hive == "HKLM" || issue.Hive == "HKLM64" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;

                    // For StaleSubKey issues ValueName is empty, so this recheck matches only the
                    // hive and path, unlike the scan-time check.
                    if (IsProtectedRegPath(issue.Hive, issue.RegPath, issue.ValueName))
                    {
                        done++;
                        continue;
                    }

                    if (issue.Kind == IssueKind.StaleValue)
                    {
                        using var root = RegistryKey.OpenBaseKey(hive, rv);
                        using var key = root.OpenSubKey(issue.RegPath, true);
                        // Deletes only if the value is still present, so fixedCount counts real
                        // removals. Each continue skips the done++ at the end of the loop, so done
                        // rises exactly once per issue.
                        if (key != null && key.GetValueNames().Contains(issue.ValueName))
                        {
                            key.DeleteValue(issue.ValueName, false);
                            fixedCount++;
                        }
                        done++;
                        continue;
                    }

                    // Splits at the last backslash: "Software\...\Uninstall\{id}" gives the parent
                    // "Software\...\Uninstall" and the name "{id}". A path with no parent segment
                    // is never deleted.
                    var idx = issue.RegPath.LastIndexOf('\\');
                    if (idx <= 0)
                    {
                        done++;
                        continue;
                    }
                    var parent = issue.RegPath.Substring(0, idx);
                    var name = issue.RegPath.Substring(idx + 1);

                    using var pRoot = RegistryKey.OpenBaseKey(hive, rv);
                    using var pKey = pRoot.OpenSubKey(parent, true);
                    if (pKey != null && pKey.GetSubKeyNames().Contains(name))
                    {
                        // Removes the subkey together with all of its children.
                        pKey.DeleteSubKeyTree(name, false);
                        fixedCount++;
                    }
                }
                catch { }
                done++;
            }
            return fixedCount;
        }

        /// <summary>
        /// Runs one export per path in parallel on the thread pool. It returns true only if every
        /// export reports success, and an empty list also yields true.
        /// </summary>
        private static async Task<bool> BackupAsync(List<(string Hive, string RegPath)> paths)
        {
            var results = await Task.WhenAll(paths.Select(t =>
            {
                var hiveStr = t.Hive == "HKCU" ? "HKEY_CURRENT_USER" : "HKEY_LOCAL_MACHINE";
                // For the "HKLM" tag on a 64-bit system, the exported path is rewritten to the
                // 32-bit location. For example "Software\Microsoft\...\Uninstall\{id}" becomes
                // "Software\Wow6432Node\Microsoft\...\Uninstall\{id}". Paths tagged HKLM64 or
                // HKCU, and paths already containing Wow6432Node, are left unchanged.
                var regPath = (t.Hive == "HKLM" && Environment.Is64BitOperatingSystem && t.RegPath.IndexOf("Wow6432Node", StringComparison.OrdinalIgnoreCase) < 0)
                              ? (t.RegPath.StartsWith("Software\\", StringComparison.OrdinalIgnoreCase)
                                  ? @"Software\Wow6432Node\" + t.RegPath.Substring("Software\\".Length)
                                  : t.RegPath)
                              : t.RegPath;
                // The six random characters keep exports started in the same second from colliding
                // on one file name.
                var file = Path.Combine(Util.BackupDir, $"reg_bk_{DateTime.Now:HHmmss}_{Guid.NewGuid().ToString("N").Substring(0, 6)}.reg");
                // Any tag other than "HKCU", including HKLM64, is exported under
                // HKEY_LOCAL_MACHINE.
                return Task.Run(() => Util.ExportRegBackup(hiveStr + "\\" + regPath, file, 10000));
            }));

            return results.All(ok => ok);
        }
    }
}
