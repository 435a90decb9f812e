/*
 * Tests for theme and language normalisation, and for the wallpaper code that reads the current
 * user's Desktop registry key and lists files under WINDIR. Each registry test writes the key,
 * checks what the engine reads back, and deletes the key tree in finally so later tests start
 * empty. The listing test also swaps WINDIR and restores it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using WinFreshPro.Core;
using Xunit;

namespace WinFreshPro.Tests
{
    public class AppearanceTests : TempHomeTest
    {
        const string DesktopKey = @"Control Panel\Desktop";

        [Fact]
        public void Theme_and_language_keys_normalize_with_fallbacks()
        {
            // Known theme keys are trimmed and matched ignoring case. Unknown values such as Blue,
            // as well as blank and null, fall back to Light.
            Assert.Equal(new[] { "Dark", "Orange", "Light", "Light", "Light" },
                new[] { "dark", " ORANGE ", "Blue", "", null }.Select(ThemeManager.Normalize));
            // Region suffixes are dropped, so en-GB gives en. Unknown, blank and null languages
            // fall back to tr.
            Assert.Equal(new[] { "en", "de", "tr", "tr", "tr" },
                new[] { "en-GB", "DE", "fr", " ", null }.Select(Loc.Normalize));
            // Maps a language to a full culture; de-AT still gives de-DE. Unknown or empty input
            // falls back to tr-TR.
            Assert.Equal(new[] { "en-US", "de-DE", "tr-TR", "tr-TR" },
                new[] { "EN", "de-AT", "xx", "" }.Select(Loc.GetCultureCode));
        }

        [Fact]
        public void Current_wallpaper_and_fit_come_from_registry()
        {
            try
            {
                // With no Desktop values present, the path is empty and the fit defaults to Fill.
                Assert.Equal(("", WallpaperFit.Fill), (WallpaperEngine.GetCurrentWallpaperPath(), WallpaperEngine.GetCurrentFit()));

                // Each case is a WallpaperStyle value, a TileWallpaper value and the expected fit.
                // TileWallpaper 1 gives Tile even with style 6, and an unlisted style such as 99
                // falls back to Fill.
                var cases = new[] { ("6", "0", WallpaperFit.Fit), ("2", "0", WallpaperFit.Stretch), ("0", "0", WallpaperFit.Center),
                                    ("22", "0", WallpaperFit.Span), ("6", "1", WallpaperFit.Tile), ("10", "0", WallpaperFit.Fill), ("99", "0", WallpaperFit.Fill) };
                foreach (var (style, tile, fit) in cases)
                {
                    using (var key = Registry.CurrentUser.CreateSubKey(DesktopKey))
                    {
                        key.SetValue("Wallpaper", "/duvar/" + style + ".jpg");
                        key.SetValue("WallpaperStyle", style);
                        key.SetValue("TileWallpaper", tile);
                    }
                    // The path must come back exactly as it was written.
                    Assert.Equal(("/duvar/" + style + ".jpg", fit), (WallpaperEngine.GetCurrentWallpaperPath(), WallpaperEngine.GetCurrentFit()));
                }
            }
            finally
            {
                // false lets the delete succeed even if the key is already gone.
                Registry.CurrentUser.DeleteSubKeyTree(DesktopKey, false);
            }
        }

        [Fact]
        public void Wallpapers_and_themes_are_listed_from_windir()
        {
            var windir = NewDir("windir");
            // Writes a one-character file at the given path under windir, creating its folders
            // first.
            string Put(params string[] parts)
            {
                var p = Path.Combine(new[] { windir }.Concat(parts).ToArray());
                Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                File.WriteAllText(p, "x");
                return p;
            }
            // Expected wallpapers are img0.jpg one folder down, a.PNG with an upper-case
            // extension, and the 4K bmp. The files notlar.txt and the deeper derin.jpg must not be
            // listed.
            var nested = Put("Web", "Wallpaper", "Windows", "img0.jpg");
            var png = Put("Web", "Wallpaper", "Akis", "a.PNG");
            Put("Web", "Wallpaper", "notlar.txt");
            var k4 = Put("Web", "4K", "Wallpaper", "Windows", "img0_3840x2160.bmp");
            Put("Web", "4K", "Wallpaper", "Windows", "alt", "derin.jpg");
            // The .theme file is listed; the .msstyles file beside it is not.
            var aero = Put("Resources", "Themes", "aero.theme");
            Put("Resources", "Themes", "aero.msstyles");
            // User themes are found both directly in this folder and one folder deep.
            var userThemes = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Themes");
            Directory.CreateDirectory(userThemes);
            var custom = Path.Combine(userThemes, "Benim Temam.theme");
            File.WriteAllText(custom, "x");
            var pack = Path.Combine(userThemes, "Doga", "Doga.theme");
            Directory.CreateDirectory(Path.GetDirectoryName(pack)!);
            File.WriteAllText(pack, "x");

            var oldWindir = Environment.GetEnvironmentVariable("WINDIR");
            Environment.SetEnvironmentVariable("WINDIR", windir);
            try
            {
                // Written in upper case, so IsCurrent has to match the path ignoring case.
                using (var key = Registry.CurrentUser.CreateSubKey(DesktopKey))
                    key.SetValue("Wallpaper", png.ToUpperInvariant());

                var walls = WallpaperEngine.GetAvailableWallpapers();
                // Both sides are sorted because the order of the listing is not under test.
                Assert.Equal(new[] { k4, nested, png }.OrderBy(p => p), walls.Select(w => w.FilePath).OrderBy(p => p));
                Assert.Equal(new[] { "a.PNG" }, walls.Where(w => w.IsCurrent).Select(w => w.FileName));

                var themes = WallpaperEngine.GetInstalledThemes();
                // Theme names drop the .theme extension, so Benim Temam.theme lists as "Benim
                // Temam".
                Assert.Equal(new[] { ("aero", aero), ("Benim Temam", custom), ("Doga", pack) }.OrderBy(t => t.Item2), themes.Select(t => (t.Name, t.FilePath)).OrderBy(t => t.FilePath));
            }
            finally
            {
                // WINDIR applies to the whole process, so it is restored even when an assertion
                // fails.
                Environment.SetEnvironmentVariable("WINDIR", oldWindir);
                Registry.CurrentUser.DeleteSubKeyTree(DesktopKey, false);
                File.Delete(custom);
                Directory.Delete(Path.GetDirectoryName(pack)!, true);
            }
        }
    }
}
