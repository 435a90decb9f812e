using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace WinFreshPro.Core
{
    public enum WallpaperFit { Fill, Fit, Stretch, Tile, Center, Span }

    public sealed class WallpaperImageItem
    {
        public string FilePath { get; set; } = "";
        public string FileName { get; set; } = "";
        public bool IsCurrent { get; set; }
    }

    public sealed class ThemeItem
    {
        public string Name { get; set; } = "";
        public string FilePath { get; set; } = "";
    }

    /// <summary>
    /// Masaüstü duvar kağıdı ve Windows teması işlemleri (HKCU\Control Panel\Desktop).
    /// </summary>
    public static class WallpaperEngine
    {
        private const string DesktopKey = @"Control Panel\Desktop";
        private const uint SPI_SETDESKWALLPAPER = 0x14;
        private const uint SPIF_UPDATEINIFILE = 0x01;
        private const uint SPIF_SENDCHANGE = 0x02;

        private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".bmp" };

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, string pvParam, uint fWinIni);

        private static string Windir => Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows";

        /// <summary>
        /// WallpaperStyle/TileWallpaper çifti; unrecognised combinations read as Fill.
        /// </summary>
        public static WallpaperFit GetCurrentFit()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(DesktopKey);
                var style = key?.GetValue("WallpaperStyle")?.ToString() ?? "";
                var tile = key?.GetValue("TileWallpaper")?.ToString() ?? "";
                if (tile == "1") return WallpaperFit.Tile;
                switch (style)
                {
                    case "6": return WallpaperFit.Fit;
                    case "2": return WallpaperFit.Stretch;
                    case "0": return WallpaperFit.Center;
                    case "22": return WallpaperFit.Span;
                }
            }
            catch (Exception ex)
            {
                Util.Log("WALLPAPER", $"Sığdırma modu okunamadı: {ex.Message}");
            }
            return WallpaperFit.Fill;
        }

        public static string GetCurrentWallpaperPath()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(DesktopKey);
                return key?.GetValue("Wallpaper") as string ?? "";
            }
            catch (Exception ex)
            {
                Util.Log("WALLPAPER", $"Duvar kağıdı yolu okunamadı: {ex.Message}");
                return "";
            }
        }

        public static List<WallpaperImageItem> GetAvailableWallpapers()
        {
            var current = GetCurrentWallpaperPath();
            var list = new List<WallpaperImageItem>();
            var sources = new[]
            {
                (Dir: Path.Combine(Windir, "Web", "Wallpaper"), Option: SearchOption.AllDirectories),
                (Dir: Path.Combine(Windir, "Web", "4K", "Wallpaper", "Windows"), Option: SearchOption.TopDirectoryOnly)
            };

            foreach (var (dir, option) in sources)
            {
                if (!Directory.Exists(dir)) continue;
                try
                {
                    foreach (var file in Directory.EnumerateFiles(dir, "*", option))
                    {
                        if (!ImageExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)) continue;
                        list.Add(new WallpaperImageItem
                        {
                            FilePath = file,
                            FileName = Path.GetFileName(file),
                            IsCurrent = string.Equals(file, current, StringComparison.OrdinalIgnoreCase)
                        });
                    }
                }
                catch (Exception ex)
                {
                    Util.Log("WALLPAPER", $"Klasör okunamadı ({dir}): {ex.Message}");
                }
            }
            return list;
        }

        public static List<ThemeItem> GetInstalledThemes()
        {
            var list = new List<ThemeItem>();
            var sources = new[]
            {
                (Dir: Path.Combine(Windir, "Resources", "Themes"), Option: SearchOption.TopDirectoryOnly),
                // Kullanıcının tema paketleri kendi alt klasörlerine açılır.
                (Dir: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Themes"), Option: SearchOption.AllDirectories)
            };

            foreach (var (dir, option) in sources)
            {
                if (!Directory.Exists(dir)) continue;
                try
                {
                    foreach (var file in Directory.EnumerateFiles(dir, "*.theme", option))
                    {
                        list.Add(new ThemeItem { Name = Path.GetFileNameWithoutExtension(file), FilePath = file });
                    }
                }
                catch (Exception ex)
                {
                    Util.Log("THEME", $"Tema klasörü okunamadı ({dir}): {ex.Message}");
                }
            }
            return list;
        }

        public static bool SetWallpaper(string path, WallpaperFit fit)
        {
            var (style, tile) = fit switch
            {
                WallpaperFit.Fit => ("6", "0"),
                WallpaperFit.Stretch => ("2", "0"),
                WallpaperFit.Tile => ("0", "1"),
                WallpaperFit.Center => ("0", "0"),
                WallpaperFit.Span => ("22", "0"),
                _ => ("10", "0")
            };

            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(DesktopKey))
                {
                    key.SetValue("WallpaperStyle", style);
                    key.SetValue("TileWallpaper", tile);
                }
                return SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, path, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
            }
            catch (Exception ex)
            {
                Util.Log("WALLPAPER", $"Duvar kağıdı ayarlanamadı: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Windows applies a .theme file when it is opened through the shell.
        /// </summary>
        public static bool ApplyTheme(string path)
        {
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                Util.Log("THEME", $"Tema uygulanamadı: {ex.Message}");
                return false;
            }
        }

        public static bool OpenDesktopIconSettings()
        {
            try
            {
                Process.Start(new ProcessStartInfo("rundll32.exe", "shell32.dll,Control_RunDLL desk.cpl,,0") { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                Util.Log("THEME", $"Masaüstü simge ayarları açılamadı: {ex.Message}");
                return false;
            }
        }
    }
}
