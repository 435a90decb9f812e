/*
 * Lists installed programs from the registry's Uninstall keys, splits and starts an entry's
 * uninstall command, and searches the program and data roots for folders left behind.
 * ListInstalled feeds both leftover searches. FindLeftovers builds candidate paths from one
 * entry's install location, name variants and publisher, while FindOrphanLeftovers scans every
 * first-level folder under the roots. Both searches pass each folder through the same filters in
 * order: it must exist, pass IsDeletable, not be claimed by another listed program through Claims,
 * and hold more than zero bytes as measured by Util.DirSize, with the settings loaded once per
 * search.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace WinFreshPro.Core
{
    /// <summary>
    /// Yüklü programlar (Uninstall anahtarları), kaldırıcıyı başlatma ve diskte kalan artık
    /// klasörler.
    /// </summary>
    public static class AppEngine
    {
        private const string UninstallPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Adı sistem, tarayıcı ya da ortak veri klasörü olan klasörler sahipsiz sayılmaz.
        /// </summary>
        private static readonly string[] ProtectedFolderNames =
        {
            "microsoft", "windows", "windows nt", "windowsapps", "packages", "package cache", "common files",
            "temp", "programs", "virtualstore", "crashdumps", "d3dscache", "history", "comms", "publishers",
            "connecteddevicesplatform", "placeholdertilelogofolder", "application data", "ssh", "regid.1991-06.com.microsoft",
            "google", "chrome", "chromium", "edge", "microsoft edge", "bravesoftware", "brave", "mozilla", "firefox",
            "opera", "opera software", "vivaldi", "yandex", "nvidia", "nvidia corporation", "intel", "amd", "realtek"
        };

        /// <summary>
        /// Reads three sources into one list: the 64-bit HKLM view, the 32-bit HKLM view, then the
        /// current user. The shared seen set drops any entry whose hive, subkey name and display
        /// name were already read. So an entry present with the same subkey and name in both HKLM
        /// views is listed once, from the 64-bit view. The result is sorted by display name under
        /// the current culture, ignoring case.
        /// </summary>
        public static List<AppEntry> ListInstalled()
        {
            var list = new List<AppEntry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ReadHive(list, seen, "HKLM", RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), false);
            // Passing Is64BitOperatingSystem as wowPath makes entries from this view record the
            // WOW6432Node key path only where a separate 32-bit view exists.
            ReadHive(list, seen, "HKLM", RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32), Environment.Is64BitOperatingSystem);
            ReadHive(list, seen, "HKCU", RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default), false);
            return list.OrderBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Kaldırma komutunu (yol, argümanlar) olarak ayırır: tırnaklı yol; tırnaksız yolda ".exe"
        /// ile biten en uzun ön ek (varsa diskte bulunan); ".exe" yoksa ilk boşluğa kadar.
        /// </summary>
        public static (string, string) ParseUninstallCommand(string cmd)
        {
            // Null and blank input both return two empty strings, which LaunchUninstall reports as
            // no registered command.
            var s = (cmd ?? "").Trim();
            if (s.Length == 0) return ("", "");

            if (s[0] == '"')
            {
                int end = s.IndexOf('"', 1);
                // An opening quote with no closing one takes the whole rest as the path, so a
                // value starting with a quote followed by C:\x.exe gives C:\x.exe with no
                // arguments.
                if (end < 0) return (s.Substring(1).Trim(), "");
                return (s.Substring(1, end - 1).Trim(), s.Substring(end + 1).Trim());
            }

            // Collects every position just after ".exe" where the command ends or whitespace
            // follows. For example, "C:\x.exe /S" gives one end at 8, and "C:\a.exe b.exe -q"
            // gives ends at 8 and 14. An ".exe" inside a longer word such as ".exec" is ignored.
            var ends = new List<int>();
            for (int i = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase); i >= 0; i = s.IndexOf(".exe", i + 1, StringComparison.OrdinalIgnoreCase))
            {
                int e = i + 4;
                if (e == s.Length || char.IsWhiteSpace(s[e])) ends.Add(e);
            }
            if (ends.Count > 0)
            {
                // Of the candidate ends, the last one whose prefix exists as a file wins; if none
                // exists, the longest candidate is used. In the second example, if only "C:\a.exe
                // b.exe" exists, the path ends at 14 and the arguments are "-q". The loop restarts
                // the search at i + 1, so every occurrence is found.
                int cut = ends.Where(e => File.Exists(s.Substring(0, e))).DefaultIfEmpty(ends.Last()).Last();
                return (s.Substring(0, cut), s.Substring(cut).Trim());
            }

            // Without any usable ".exe", the first space or tab separates path and arguments, so
            // "prog a b" gives "prog" and "a b".
            int sp = s.IndexOfAny(new[] { ' ', '\t' });
            return sp < 0 ? (s, "") : (s.Substring(0, sp), s.Substring(sp + 1).Trim());
        }

        /// <summary>
        /// Returns true once a start was requested; proc may still be null. err holds a user-facing
        /// message whenever the result is false.
        /// </summary>
        public static bool LaunchUninstall(AppEntry app, out Process? proc, out string err)
        {
            proc = null;
            err = "";
            var (path, args) = ParseUninstallCommand(app.UninstallString);
            if (path.Length == 0)
            {
                err = "Bu uygulama için kaldırma komutu kayıtlı değil.";
                return false;
            }
            // Klasör içeren yol diskte aranır; "MsiExec.exe" gibi yalın adları Windows PATH'te bulur.
            bool hasDir = path.IndexOfAny(new[] { '\\', '/', ':' }) >= 0;
            if (hasDir && !File.Exists(path))
            {
                err = "Kaldırıcı bulunamadı: " + path;
                return false;
            }
            try
            {
                // Kabuk üzerinden başlatılır: yönetici isteyen kaldırıcılar için Windows yükseltme sorar.
                var psi = new ProcessStartInfo(path, args) { UseShellExecute = true };
                // Only a path with a directory part gets a working directory; a bare name would
                // have no folder to use.
                if (hasDir) psi.WorkingDirectory = Path.GetDirectoryName(path) ?? "";
                proc = Process.Start(psi);
                return true;
            }
            catch (Exception ex)
            {
                err = "Kaldırıcı başlatılamadı: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Seçili uygulamanın diskte kalan klasörleri: kurulum konumu ve program/veri köklerinde
        /// adı ya da yayıncısıyla adlanmış klasörler. Başka bir yüklü programın sahip olduğu
        /// klasörler (örn. ortak yayıncı klasörü) listelenmez.
        /// </summary>
        public static List<JunkItem> FindLeftovers(AppEntry app)
        {
            // Reads the registry again so ownership is judged against the current install list.
            // Every entry with the same display name, ignoring case, is treated as the program
            // itself and cannot block its own folders.
            var others = ListInstalled().Where(a => !a.DisplayName.Equals(app.DisplayName, StringComparison.OrdinalIgnoreCase)).ToList();
            var candidates = new List<string>();
            // The recorded install location is the first candidate; CleanPath turns a relative,
            // blank or unparsable value into an empty string, which is then not added.
            var loc = CleanPath(app.InstallLocation);
            if (loc.Length > 0) candidates.Add(loc);

            var names = NameVariants(app.DisplayName).ToList();
            var publisher = app.Publisher.Trim();
            // For display name "Foo 2.1 (x64)" and publisher "Bar", each root yields root\Foo 2.1
            // (x64), root\Bar\Foo 2.1 (x64), root\Foo, root\Bar\Foo and root\Bar. Publisher paths
            // are built only when the publisher is a usable folder name.
            foreach (var root in Roots())
            {
                foreach (var n in names)
                {
                    candidates.Add(SafeCombine(root, n));
                    if (IsValidName(publisher)) candidates.Add(SafeCombine(SafeCombine(root, publisher), n));
                }
                if (IsValidName(publisher)) candidates.Add(SafeCombine(root, publisher));
            }

            var settings = Util.LoadSettings();
            var found = new List<JunkItem>();
            // Empty strings from failed combines are dropped and duplicates are compared without
            // case. Shorter paths come first, so an outer folder is accepted before any candidate
            // nested inside it is examined.
            foreach (var dir in candidates.Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
                                          .OrderBy(c => c.Length))
            {
                // A candidate that throws during any check or size count is skipped instead of
                // stopping the search.
                try
                {
                    if (!Directory.Exists(dir) || !IsDeletable(dir)) continue;
                    if (others.Any(o => Claims(o, dir))) continue;
                    // İç içe klasörlerden yalnız dıştaki listelenir.
                    if (found.Any(f => IsUnder(dir, f.FullPath))) continue;
                    long size = Util.DirSize(new DirectoryInfo(dir), settings);
                    // Empty folders are not listed; each item uses the folder path as both display
                    // and full path and is marked as a directory.
                    if (size > 0) found.Add(new JunkItem(dir, dir, size, true));
                }
                catch { }
            }
            return found;
        }

        /// <summary>
        /// Program/veri köklerinde hiçbir yüklü programın (kurulum konumu, adı ya da yayıncısı)
        /// sahiplenmediği, korumalı olmayan ve boş olmayan klasörler.
        /// </summary>
        public static List<JunkItem> FindOrphanLeftovers(List<AppEntry> installed)
        {
            var settings = Util.LoadSettings();
            var found = new List<JunkItem>();
            // Only first-level folders under each root are examined; a root that cannot be listed
            // is skipped.
            foreach (var root in Roots())
            {
                DirectoryInfo[] dirs;
                try { dirs = new DirectoryInfo(root).GetDirectories(); }
                catch { continue; }
                foreach (var d in dirs)
                {
                    try
                    {
                        // Junctions and symbolic links are skipped, so a folder reached through a
                        // link is neither sized nor offered.
                        if ((d.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        // Names starting with a dot, such as ".cache", are skipped together with
                        // the protected names.
                        if (ProtectedFolderNames.Contains(d.Name.ToLowerInvariant()) || d.Name.StartsWith(".")) continue;
                        // "Windows Mail", "USOShared" gibi Windows'un kendi klasörleri.
                        if (d.Name.StartsWith("windows", StringComparison.OrdinalIgnoreCase) || d.Name.StartsWith("uso", StringComparison.OrdinalIgnoreCase)) continue;
                        if (!IsDeletable(d.FullName)) continue;
                        // A folder claimed by any entry in the given list, through its location,
                        // name or publisher, stays off the result.
                        if (installed.Any(a => Claims(a, d.FullName))) continue;
                        // Keeps the same path, compared without case, from being reported twice.
                        if (found.Any(f => f.FullPath.Equals(d.FullName, StringComparison.OrdinalIgnoreCase))) continue;
                        long size = Util.DirSize(d, settings);
                        if (size > 0) found.Add(new JunkItem(d.FullName, d.FullName, size, true));
                    }
                    catch { }
                }
            }
            return found;
        }

        /// <summary>
        /// Disposes the base key it is given, so each call needs a freshly opened root. A failure
        /// opening the Uninstall key leaves the list unchanged, and a failure in one subkey skips
        /// only that entry.
        /// </summary>
        private static void ReadHive(List<AppEntry> list, HashSet<string> seen, string hive, RegistryKey root, bool wowPath)
        {
            try
            {
                using (root)
                using (var key = root.OpenSubKey(UninstallPath))
                {
                    if (key == null) return;
                    foreach (var sub in key.GetSubKeyNames())
                    {
                        try
                        {
                            using var sk = key.OpenSubKey(sub);
                            if (sk == null) continue;
                            var name = (sk.GetValue("DisplayName") as string)?.Trim();
                            if (string.IsNullOrEmpty(name)) continue;
                            // Entries flagged with SystemComponent = 1 are skipped; a missing or
                            // unconvertible flag reads as 0 and is kept.
                            if (ToLong(sk.GetValue("SystemComponent")) == 1) continue;
                            // İki HKLM görünümü aynı anahtara çıkıyorsa (32 bit sistem, Mono) bir kez alınır.
                            if (!seen.Add(hive + "|" + sub + "|" + name)) continue;
                            // RegKeyPath is stored without a hive prefix, and Hive carries "HKLM"
                            // or "HKCU" separately.
                            list.Add(new AppEntry
                            {
                                DisplayName = name!,
                                Version = sk.GetValue("DisplayVersion")?.ToString() ?? "",
                                Publisher = (sk.GetValue("Publisher") as string)?.Trim() ?? "",
                                EstimatedSize = ToLong(sk.GetValue("EstimatedSize")),
                                InstallLocation = (sk.GetValue("InstallLocation") as string)?.Trim() ?? "",
                                UninstallString = (sk.GetValue("UninstallString") as string)?.Trim() ?? "",
                                RegKeyPath = (wowPath ? @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" : UninstallPath) + "\\" + sub,
                                Hive = hive,
                            });
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Converts registry values such as DWORD numbers or numeric strings to long; null, or
        /// anything Convert.ToInt64 rejects, gives 0.
        /// </summary>
        private static long ToLong(object? v)
        {
            try { return v == null ? 0 : Convert.ToInt64(v); }
            catch { return 0; }
        }

        /// <summary>Program Files, Program Files (x86), ProgramData, AppData Roaming ve Local.</summary>
        private static IEnumerable<string> Roots()
        {
            var folders = new[]
            {
                Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolder.LocalApplicationData
            };
            // Empty or missing folder paths are dropped, and paths equal without case are kept
            // once. So when two special folders resolve to the same path, it is scanned only once.
            return folders.Select(Environment.GetFolderPath)
                          .Where(p => !string.IsNullOrEmpty(p) && Directory.Exists(p))
                          .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Klasör, programın kurulum konumunun kendisi, içi ya da dışı ise; ya da adı programın
        /// adına veya yayıncısına uyuyorsa programındır.
        /// </summary>
        private static bool Claims(AppEntry app, string dir)
        {
            // The install location counts in both directions: a folder equal to it, inside it or
            // containing it belongs to the program. For example, location C:\Apps\Foo claims both
            // C:\Apps and C:\Apps\Foo\Data.
            var loc = CleanPath(app.InstallLocation);
            if (loc.Length > 0 && (IsUnder(loc, dir) || IsUnder(dir, loc))) return true;
            // Trailing separators are removed first so Path.GetFileName returns the last folder
            // name instead of an empty string.
            var name = Path.GetFileName(dir.TrimEnd('\\', '/'));
            return NameMatches(name, app.DisplayName) || NameMatches(name, app.Publisher);
        }

        /// <summary>
        /// Büyük/küçük harf duyarsız eşitlik ya da sözcük sınırında ön ek: "7-Zip" klasörü
        /// "7-Zip 23.01 (x64)" adına, "JetBrains" klasörü "JetBrains s.r.o." yayıncısına uyar.
        /// </summary>
        private static bool NameMatches(string folder, string label)
        {
            label = (label ?? "").Trim();
            if (folder.Length == 0 || label.Length == 0) return false;
            if (label.Equals(folder, StringComparison.OrdinalIgnoreCase)) return true;
            // Indexing at the shorter length stays in range because equal strings already returned
            // true. Folder "Foo" with label "Foo 2.1" matches, since label[3] is a space. Folder
            // "Foo" with label "Foobar" does not, since label[3] is 'b'. Folder "Bar Inc" with
            // label "Bar" matches through the second clause.
            return (label.StartsWith(folder, StringComparison.OrdinalIgnoreCase) && !char.IsLetterOrDigit(label[folder.Length]))
                || (folder.StartsWith(label, StringComparison.OrdinalIgnoreCase) && !char.IsLetterOrDigit(folder[label.Length]));
        }

        /// <summary>Görünen ad ve sürüm/mimari ekinden arındırılmış hali ("7-Zip 23.01 (x64)" → "7-Zip").</summary>
        private static IEnumerable<string> NameVariants(string displayName)
        {
            var full = displayName.Trim();
            if (IsValidName(full)) yield return full;
            // Words are taken until one starts with "(", starts with a digit, or looks like a
            // version such as "v2", so "Foo Bar v2 (x64)" keeps "Foo Bar". Empty entries are
            // removed, so w[0] always exists.
            var words = full.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                            .TakeWhile(w => !w.StartsWith("(") && !char.IsDigit(w[0]) && !(w.Length > 1 && (w[0] == 'v' || w[0] == 'V') && char.IsDigit(w[1])))
                            .ToArray();
            // Dashes left before a version are trimmed, so "Foo - 2.0" gives "Foo".
            var shortName = string.Join(" ", words).Trim(' ', '-', '–');
            // The short form is yielded only when it is longer than one character and differs from
            // the full name.
            if (shortName.Length > 1 && shortName != full && IsValidName(shortName)) yield return shortName;
        }

        /// <summary>
        /// Rejects empty names, names with invalid file-name characters such as '\' or ':', and
        /// names made only of dots such as "..". This keeps a combined path a direct child of its
        /// parent.
        /// </summary>
        private static bool IsValidName(string name) =>
            name.Length > 0 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name.Trim('.').Length > 0;

        /// <summary>
        /// Returns an empty string instead of throwing; FindLeftovers drops empty candidates.
        /// </summary>
        private static string SafeCombine(string a, string b)
        {
            try { return Path.Combine(a, b); }
            catch { return ""; }
        }

        private static string CleanPath(string path)
        {
            try
            {
                // Surrounding quotes and trailing separators are removed, and relative paths are
                // rejected. A quoted value C:\Apps\Foo\ becomes C:\Apps\Foo, while a bare Foo
                // becomes empty.
                var p = (path ?? "").Trim().Trim('"').TrimEnd('\\', '/');
                return p.Length == 0 || !Path.IsPathRooted(p) ? "" : Path.GetFullPath(p);
            }
            catch { return ""; }
        }

        /// <summary>Korumalı sistem/yapay zekâ/tarayıcı yolu, kök klasör ya da bu programın kendi klasörü değilse.</summary>
        private static bool IsDeletable(string dir)
        {
            // Three independent refusals: paths Util reports as protected; folders whose own
            // lower-cased name is in ProtectedFolderNames, so that list must stay lower-case; and
            // any folder that is or contains Util.AppFolder.
            if (Util.IsProtectedSystemOrAiPath(dir) || Util.IsProtectedRootDirectory(dir)) return false;
            if (ProtectedFolderNames.Contains(Path.GetFileName(dir.TrimEnd('\\', '/')).ToLowerInvariant())) return false;
            return !IsUnder(Util.AppFolder, dir);
        }

        /// <summary>path, dir'in kendisi ya da içindeyse.</summary>
        private static bool IsUnder(string path, string dir)
        {
            var p = path.TrimEnd('\\', '/');
            var d = dir.TrimEnd('\\', '/');
            // Both sides lose trailing separators first, and a prefix only counts when a separator
            // follows it. So C:\A\B is under C:\A, but C:\AB is not.
            return p.Equals(d, StringComparison.OrdinalIgnoreCase)
                || (p.Length > d.Length && p.StartsWith(d, StringComparison.OrdinalIgnoreCase) && (p[d.Length] == '\\' || p[d.Length] == '/'));
        }
    }
}
