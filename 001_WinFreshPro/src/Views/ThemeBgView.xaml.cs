/*
 * Desktop wallpaper and theme panel. On load it fills the fit-mode combo box, selects the system's
 * current fit, shows the current wallpaper in a preview, and starts background loads of the
 * wallpaper gallery and the installed themes. Clicking a gallery item, browsing for a file and
 * changing the fit mode all call WallpaperEngine.SetWallpaper with the fit taken from the selected
 * combo item's Tag. A click or a browse also updates the preview on success. _currentWallpaper
 * holds the path last shown, and _initializing stops the selection handler from re-applying the
 * wallpaper while Init sets the combo box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using WinFreshPro.Core;

namespace WinFreshPro.Views;

public partial class ThemeBgView : UserControl
{
    /// <summary>
    /// Path currently shown in the preview; UpdatePreview sets it and the fit-mode handler reuses
    /// it to re-apply the same image. Empty means no wallpaper is known.
    /// </summary>
    private string _currentWallpaper = "";
    /// <summary>
    /// Starts true so that selection changes raised while Init fills and selects CmbFit do not call
    /// SetWallpaper; Init's finally clears it even when Init throws.
    /// </summary>
    private bool _initializing = true;

    /// <summary>
    /// Backing list for the gallery. A plain List raises no change notifications, so ItemsSource is
    /// reassigned after every change.
    /// </summary>
    private readonly List<WallpaperImageItem> _wallpapers = new();

    public ThemeBgView()
    {
        InitializeComponent();
        // Loaded can fire more than once if the control is re-added to the visual tree, so Init
        // must tolerate reruns; the Items.Count check keeps the fit entries from being added
        // twice.
        Loaded += (_, _) => Init();
    }

    private void Init()
    {
        _initializing = true;
        try
        {
            // Doldurma (Fit) modları yükle
            if (CmbFit.Items.Count == 0)
            {
                CmbFit.Items.Add(new ComboBoxItem { Content = "Doldur (Fill)", Tag = WallpaperFit.Fill });
                CmbFit.Items.Add(new ComboBoxItem { Content = "Sığdır (Fit)", Tag = WallpaperFit.Fit });
                CmbFit.Items.Add(new ComboBoxItem { Content = "Genişlet (Stretch)", Tag = WallpaperFit.Stretch });
                CmbFit.Items.Add(new ComboBoxItem { Content = "Döşe (Tile)", Tag = WallpaperFit.Tile });
                CmbFit.Items.Add(new ComboBoxItem { Content = "Ortala (Center)", Tag = WallpaperFit.Center });
                CmbFit.Items.Add(new ComboBoxItem { Content = "Yay (Span)", Tag = WallpaperFit.Span });
            }

            // Selects the combo entry whose Tag equals the system's current fit.
            var curFit = WallpaperEngine.GetCurrentFit();
            foreach (ComboBoxItem item in CmbFit.Items)
            {
                if (item.Tag is WallpaperFit fitMode && fitMode == curFit)
                {
                    CmbFit.SelectedItem = item;
                    break;
                }
            }
            // No entry matched the current fit, so the first entry (Fill) is used.
            if (CmbFit.SelectedIndex < 0)
            {
                CmbFit.SelectedIndex = 0;
            }

            // Mevcut arka planı al ve göster
            _currentWallpaper = WallpaperEngine.GetCurrentWallpaperPath();
            UpdatePreview(_currentWallpaper);

            // Galeriyi async yükle
            _ = LoadGallery();

            // Temaları async yükle
            _ = LoadThemes();
        }
        catch (Exception ex)
        {
            // Only synchronous setup failures reach this catch; the gallery and theme loads are
            // not awaited and log their own errors.
            Util.Log("THEME_VIEW", $"Init hatası: {ex.Message}");
        }
        finally
        {
            _initializing = false;
        }
    }

    /// <summary>
    /// Blank or whitespace paths show placeholder texts and clear the image; a non-blank path that
    /// does not exist on disk keeps its text but also clears the image.
    /// </summary>
    private void UpdatePreview(string path)
    {
        _currentWallpaper = path;
        TbWallpaperPath.Text = string.IsNullOrWhiteSpace(path) ? "Varsayılan / Belirlenemedi" : path;
        TbCurrentWallpaper.Text = string.IsNullOrWhiteSpace(path) ? "Masaüstü Duvar Kağıdı" : $"Duvar Kağıdı: {System.IO.Path.GetFileName(path)}";

        if (!string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path))
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit so the image file is not kept open;
                // Freeze makes the bitmap immutable.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();
                ImgPreview.Source = bmp;
            }
            catch
            {
                // Any decode failure, such as a non-image picked through the All Files filter,
                // leaves the preview empty instead of throwing.
                ImgPreview.Source = null;
            }
        }
        else
        {
            ImgPreview.Source = null;
        }
    }

    private async Task LoadGallery()
    {
        try
        {
            // Enumeration runs on a thread-pool thread; the code after await resumes on the UI
            // thread, where the list and ItemsSource can be touched.
            var imgs = await Task.Run(() => WallpaperEngine.GetAvailableWallpapers());
            _wallpapers.Clear();
            _wallpapers.AddRange(imgs);
            // Setting null first makes the ItemsControl rebuild from the same list instance;
            // reassigning the identical reference alone would not refresh it.
            ItemsWallpapers.ItemsSource = null;
            ItemsWallpapers.ItemsSource = _wallpapers;
        }
        catch (Exception ex)
        {
            Util.Log("THEME_VIEW", $"Galeri yükleme hatası: {ex.Message}");
        }
    }

    private async Task LoadThemes()
    {
        try
        {
            var themes = await Task.Run(() => WallpaperEngine.GetInstalledThemes());
            ItemsThemes.ItemsSource = themes;
        }
        catch (Exception ex)
        {
            Util.Log("THEME_VIEW", $"Tema yükleme hatası: {ex.Message}");
        }
    }

    // ── EVENTS ──

    private void WallpaperItem_Click(object sender, MouseButtonEventArgs e)
    {
        // The clicked element's DataContext is the gallery item bound by its template.
        if (sender is FrameworkElement fe && fe.DataContext is WallpaperImageItem item)
        {
            ApplyWallpaper(item.FilePath);
        }
    }

    private void ApplyWallpaper(string path)
    {
        // Blank or missing paths are ignored without a message.
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
        {
            return;
        }

        // Falls back to Fill when nothing is selected or the Tag is not a WallpaperFit.
        var fit = (CmbFit.SelectedItem as ComboBoxItem)?.Tag is WallpaperFit f ? f : WallpaperFit.Fill;
        if (WallpaperEngine.SetWallpaper(path, fit))
        {
            UpdatePreview(path);
            TbStatus.Text = "✔ Duvar kağıdı uygulandı.";
            Nav.SetStatus($"Masaüstü duvar kağıdı güncellendi: {System.IO.Path.GetFileName(path)}");
            Util.Log("WALLPAPER", $"Duvar kağıdı uygulandı: {path} (Mod: {fit})");
        }
        else
        {
            TbStatus.Text = "✖ Uygulanamadı.";
            MessageBox.Show("Duvar kağıdı uygulanamadı. Lütfen geçerli bir resim dosyası seçin.", "Tema & Arka Plan", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
    }

    private void CmbFit_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing)
        {
            return;
        }

        // Re-applies only when a wallpaper path is known and still exists; otherwise the new fit
        // stays selected and is used by the next ApplyWallpaper.
        if (!string.IsNullOrWhiteSpace(_currentWallpaper) && System.IO.File.Exists(_currentWallpaper))
        {
            var fit = (CmbFit.SelectedItem as ComboBoxItem)?.Tag is WallpaperFit f ? f : WallpaperFit.Fill;
            if (WallpaperEngine.SetWallpaper(_currentWallpaper, fit))
            {
                TbStatus.Text = $"✔ Sığdırma modu uygulandı: {fit}";
                Nav.SetStatus($"Duvar kağıdı sığdırma modu: {fit}");
            }
            else TbStatus.Text = "✖ Uygulanamadı.";
        }
    }

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Masaüstü Arka Planı İçin Fotoğraf Seçin",
            Filter = "Resim Dosyaları (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp|Tüm Dosyalar (*.*)|*.*",
            Multiselect = false
        };

        // ShowDialog returns a nullable bool, so comparing with true treats both Cancel and null
        // as no selection.
        if (dlg.ShowDialog() == true && System.IO.File.Exists(dlg.FileName))
        {
            var selected = dlg.FileName;

            // Galeriye ekle (eğer listede yoksa)
            if (!_wallpapers.Any(w => w.FilePath.Equals(selected, StringComparison.OrdinalIgnoreCase)))
            {
                // The duplicate check ignores case. A new file goes to the top marked IsCurrent;
                // older entries keep their IsCurrent values.
                _wallpapers.Insert(0, new WallpaperImageItem
                {
                    FilePath = selected,
                    FileName = System.IO.Path.GetFileName(selected),
                    IsCurrent = true
                });
                ItemsWallpapers.ItemsSource = null;
                ItemsWallpapers.ItemsSource = _wallpapers;
            }

            // Applied whether or not the file was already in the gallery.
            ApplyWallpaper(selected);
        }
    }

    private void BtnApplyTheme_Click(object sender, RoutedEventArgs e)
    {
        // Each theme button carries its theme file path in Tag.
        if (sender is Button btn && btn.Tag is string themePath && System.IO.File.Exists(themePath))
        {
            if (WallpaperEngine.ApplyTheme(themePath))
            {
                Nav.SetStatus($"Tema uygulanıyor: {System.IO.Path.GetFileNameWithoutExtension(themePath)}");
                Util.Log("THEME", $"Tema uygulandı: {themePath}");
                TbStatus.Text = "✔ Tema sisteme uygulandı.";

                // Kısa bir süre sonra önizlemeyi yenile
                _ = Task.Delay(1200).ContinueWith(_ =>
                {
                    // The Task.Delay continuation runs off the UI thread, so Dispatcher.Invoke
                    // moves the refresh back to it; the 1200 ms wait lets the theme change take
                    // effect before the new path is read.
                    Dispatcher.Invoke(() =>
                    {
                        _currentWallpaper = WallpaperEngine.GetCurrentWallpaperPath();
                        UpdatePreview(_currentWallpaper);
                    });
                });
            }
            else
            {
                MessageBox.Show("Tema uygulanamadı.", "Hata", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }
    }

    private void BtnDesktopIcons_Click(object sender, RoutedEventArgs e)
    {
        if (WallpaperEngine.OpenDesktopIconSettings())
        {
            Nav.SetStatus("Masaüstü Simge Ayarları penceresi açıldı.");
        }
        else
        {
            MessageBox.Show("Masaüstü Simge Ayarları açılamadı.", "Hata", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
    }
}
