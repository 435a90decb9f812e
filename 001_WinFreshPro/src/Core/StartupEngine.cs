/*
 * Lists, enables, disables and deletes startup entries from the Run keys and the startup folders.
 * ListAll reads the user Run key, the 64-bit and 32-bit machine Run keys, and the user and common
 * startup folders. It marks each entry from the StartupApproved values for its source. Toggle
 * writes that value, while DeleteEntry removes the Run value or the file and then the approval
 * value. For each StartSrc, the small helpers at the end pick the entry's hive and view, the hive
 * for its approval value, and its approval subkey.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace WinFreshPro.Core
{
    /// <summary>
    /// Başlangıç öğeleri: Run anahtarları ve Başlangıç klasörleri. Açık/kapalı durumu Windows'un
    /// kendi tuttuğu StartupApproved ikili değerleridir; değer yoksa öğe açıktır.
    /// </summary>
    public static class StartupEngine
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";

        public static List<StartupItem> ListAll()
        {
            // The 64-bit HKLM view is read before the 32-bit one, so the latter's copies can be
            // recognised and dropped.
            var list = new List<StartupItem>();
            ReadRun(list, StartSrc.HkcuRun);
            ReadRun(list, StartSrc.HklmRun);
            ReadRun(list, StartSrc.HklmWowRun);
            ReadFolder(list, StartSrc.StartupFolder);
            ReadFolder(list, StartSrc.CommonStartupFolder);
            return list;
        }

        public static bool Toggle(StartupItem item, out string msg)
        {
            // The new state is the inverse of the item's current one, so the item's Enabled must
            // match the registry for the toggle to go the intended way.
            bool enable = !item.Enabled;
            try
            {
                using var root = ApprovedRoot(item.Src);
                // CreateSubKey opens the approval subkey for writing and creates it when no value
                // has been stored there yet.
                using var key = root.CreateSubKey(ApprovedKey + "\\" + ApprovedSub(item.Src));
                if (key == null)
                {
                    msg = "Başlangıç onay anahtarı açılamadı.";
                    return false;
                }
                // Windows'un biçimi: 12 bayt, ilk bayt 02 açık / 03 kapalı; kapatılınca son 8 bayt
                // kapatılma zamanıdır (FILETIME).
                var data = new byte[12];
                data[0] = enable ? (byte)0x02 : (byte)0x03;
                // Enabling leaves bytes 1 to 11 zero.
                if (!enable) BitConverter.GetBytes(DateTime.Now.ToFileTime()).CopyTo(data, 4);
                key.SetValue(ApprovedName(item), data, RegistryValueKind.Binary);
                // Enabled changes only after the registry write has succeeded.
                item.Enabled = enable;
                msg = enable ? "Başlangıç öğesi etkinleştirildi." : "Başlangıç öğesi devre dışı bırakıldı.";
                return true;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                msg = "Bu öğeyi değiştirmek için yönetici izni gerekli.";
                return false;
            }
            catch (Exception ex)
            {
                msg = "Durum değiştirilemedi: " + ex.Message;
                return false;
            }
        }

        public static bool DeleteEntry(StartupItem item, out string msg)
        {
            try
            {
                // Folder entries are removed by deleting the file, with no registry backup.
                if (IsFolder(item.Src))
                {
                    if (File.Exists(item.FilePath)) File.Delete(item.FilePath);
                    RemoveApproved(item);
                    msg = "Başlangıç öğesi silindi.";
                    return true;
                }

                // The name combines the time of day with six hex digits of a new GUID, so two
                // backups in the same second do not collide.
                var file = Path.Combine(Util.BackupDir, $"startup_bk_{DateTime.Now:HHmmss}_{Guid.NewGuid().ToString("N").Substring(0, 6)}.reg");
                // Deletion stops here unless Util.ExportRegBackup reports success for the key
                // holding the value.
                if (!Util.ExportRegBackup(ExportPath(item), file, 10000))
                {
                    msg = "Kayıt defteri yedeği alınamadığı için güvenlik amacıyla silme yapılmadı.";
                    return false;
                }

                // A missing key or value is not an error: a null key is skipped, and DeleteValue
                // does not throw on a missing name.
                using (var root = RunRoot(item.Src))
                using (var key = root.OpenSubKey(item.RegPath, true))
                    key?.DeleteValue(item.ValueName, false);
                // The approval value is removed after the entry so no leftover state remains;
                // failures there are ignored.
                RemoveApproved(item);
                msg = "Başlangıç öğesi silindi (yedek: " + Path.GetFileName(file) + ").";
                return true;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                msg = "Bu öğeyi silmek için yönetici izni gerekli.";
                return false;
            }
            catch (Exception ex)
            {
                msg = "Silinemedi: " + ex.Message;
                return false;
            }
        }

        private static void ReadRun(List<StartupItem> list, StartSrc src)
        {
            try
            {
                using var root = RunRoot(src);
                using var key = root.OpenSubKey(RunKey);
                if (key == null) return;
                var approved = ReadApproved(src);
                foreach (var name in key.GetValueNames())
                {
                    if (string.IsNullOrEmpty(name)) continue;
                    // Non-string values are turned into text with ToString, and a null value gives
                    // an empty command.
                    var cmd = key.GetValue(name)?.ToString() ?? "";
                    // 32 bit görünüm 64 bit ile aynı anahtarsa (32 bit sistem, Mono) öğe iki kez
                    // listelenmez.
                    if (src == StartSrc.HklmWowRun && list.Any(x => x.Src == StartSrc.HklmRun && x.ValueName == name && x.Command == cmd)) continue;
                    list.Add(new StartupItem
                    {
                        Name = name,
                        Command = cmd,
                        Src = src,
                        RegPath = RunKey,
                        ValueName = name,
                        Enabled = IsEnabled(approved, name)
                    });
                }
            }
            catch { }
        }

        private static void ReadFolder(List<StartupItem> list, StartSrc src)
        {
            try
            {
                // Each folder source maps to the per-user or all-users Startup folder; a missing
                // folder adds nothing.
                var dir = Environment.GetFolderPath(src == StartSrc.StartupFolder ? Environment.SpecialFolder.Startup : Environment.SpecialFolder.CommonStartup);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                var approved = ReadApproved(src);
                foreach (var f in Directory.GetFiles(dir))
                {
                    var fileName = Path.GetFileName(f);
                    // desktop.ini holds the folder's display settings and is not a startup entry.
                    if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    // The file name with extension is the value name looked up under
                    // StartupApproved\StartupFolder, so it serves both for the lookup and as
                    // ValueName.
                    list.Add(new StartupItem
                    {
                        Name = Path.GetFileNameWithoutExtension(f),
                        Command = f,
                        Src = src,
                        ValueName = fileName,
                        FilePath = f,
                        Enabled = IsEnabled(approved, fileName)
                    });
                }
            }
            catch { }
        }

        /// <summary>StartupApproved değerleri: ad → ikili veri.</summary>
        private static Dictionary<string, byte[]> ReadApproved(StartSrc src)
        {
            // Names are compared without case, as registry value names are.
            var map = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var root = ApprovedRoot(src);
                using var key = root.OpenSubKey(ApprovedKey + "\\" + ApprovedSub(src));
                if (key == null) return map;
                // Only binary values are kept; any other type counts as missing, which leaves the
                // entry enabled.
                foreach (var n in key.GetValueNames())
                    if (key.GetValue(n) is byte[] b) map[n] = b;
            }
            catch { }
            return map;
        }

        /// <summary>İlk bayt çift (02, 06) ise açık, tek (03) ise kapalı; değer yoksa açık.</summary>
        private static bool IsEnabled(Dictionary<string, byte[]> approved, string name) =>
            !approved.TryGetValue(name, out var b) || b.Length == 0 || (b[0] & 1) == 0;

        /// <summary>
        /// Errors are ignored so a missing approval key never fails a deletion that already
        /// succeeded.
        /// </summary>
        private static void RemoveApproved(StartupItem item)
        {
            try
            {
                using var root = ApprovedRoot(item.Src);
                using var key = root.OpenSubKey(ApprovedKey + "\\" + ApprovedSub(item.Src), true);
                key?.DeleteValue(ApprovedName(item), false);
            }
            catch { }
        }

        private static bool IsFolder(StartSrc src) => src == StartSrc.StartupFolder || src == StartSrc.CommonStartupFolder;

        private static bool IsMachine(StartSrc src) => src == StartSrc.HklmRun || src == StartSrc.HklmWowRun || src == StartSrc.CommonStartupFolder;

        /// <summary>
        /// Both folder sources share StartupFolder, and 32-bit machine Run entries use Run32. User
        /// and 64-bit machine Run entries both use Run, each under its own hive.
        /// </summary>
        private static string ApprovedSub(StartSrc src) => IsFolder(src) ? "StartupFolder" : src == StartSrc.HklmWowRun ? "Run32" : "Run";

        private static string ApprovedName(StartupItem item) => IsFolder(item.Src) ? Path.GetFileName(item.FilePath) : item.ValueName;

        /// <summary>
        /// HklmWowRun opens the 32-bit view, so RunKey resolves to the 32-bit Run key there; HKCU
        /// uses the default view.
        /// </summary>
        private static RegistryKey RunRoot(StartSrc src) => src switch
        {
            StartSrc.HklmRun => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64),
            StartSrc.HklmWowRun => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32),
            _ => RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default)
        };

        /// <summary>Gezgin 64 bittir; HKLM onay değerleri 64 bit görünümdedir.</summary>
        private static RegistryKey ApprovedRoot(StartSrc src) => IsMachine(src)
            ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
            : RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);

        /// <summary>
        /// reg.exe yolu: 32 bit Run, 64 bit Windows'ta Software\WOW6432Node altındadır.
        /// </summary>
        private static string ExportPath(StartupItem item)
        {
            // Example: an HklmWowRun item on 64-bit Windows with RegPath
            // Software\Microsoft\Windows\CurrentVersion\Run exports
            // HKEY_LOCAL_MACHINE\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run. On a
            // 32-bit system, the WOW6432Node part is left out.
            if (item.Src == StartSrc.HkcuRun) return "HKEY_CURRENT_USER\\" + item.RegPath;
            // The Substring relies on RegPath starting with "Software\", which holds for every Run
            // item because ReadRun stores RunKey.
            var path = item.Src == StartSrc.HklmWowRun && Environment.Is64BitOperatingSystem
                ? @"Software\WOW6432Node\" + item.RegPath.Substring("Software\\".Length)
                : item.RegPath;
            return "HKEY_LOCAL_MACHINE\\" + path;
        }
    }
}
