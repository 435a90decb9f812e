/*
 * Scans the registry for issues on a background thread, lists them as selectable rows, and fixes
 * the selected ones after a confirmation dialog. _rows is the shared state. A scan replaces it, a
 * fix removes the selected rows from it, and both handlers re-enable Fix in finally based on its
 * count. Another button opens the backup folder.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WinFreshPro.Core;
using System.Linq;
using System.Collections.Generic;

namespace WinFreshPro.Views;

public partial class RegView : UserControl
{
    public RegView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The list control is bound to this same list instance, so reassigning it requires resetting
    /// Lst.ItemsSource.
    /// </summary>
    private List<IssueRow> _rows = new();

    public sealed class IssueRow
    {
        public required string Module { get; init; }
        public required string Display { get; init; }
        public required string Path { get; init; }
        public required RegIssue Issue { get; init; }
        public bool IsSelected { get; set; } = true;
    }

    private async void BtnScan_Click(object sender, RoutedEventArgs e)
    {
        BtnScan.IsEnabled = false;
        BtnFix.IsEnabled = false;
        // Cleared first, so that if the scan throws, finally sees zero rows and leaves Fix
        // disabled.
        _rows.Clear();
        Lst.ItemsSource = null;
        SummaryTb.Text = "taranıyor…";
        try
        {
            // Task.Run keeps the UI thread responsive during the scan; the administrator check is
            // passed as a delegate for the engine to call.
            var issues = await System.Threading.Tasks.Task.Run(() => RegEngine.ScanAll(() => Util.IsAdministrator));
            _rows = issues.Select(i => new IssueRow
            {
                IsSelected = true,
                Issue = i,
                Module = i.Module + (i.AdminRequired ? " (Y)" : ""),
                Display = i.Display,
                Path = i.RegPath
            }).ToList();
            Lst.ItemsSource = _rows;
            SummaryTb.Text = $"{_rows.Count} sorun" + (Util.IsAdministrator ? "" : " (HKLM sorunları için yönetici önerilir)");
            Nav.SetStatus($"Kayıt defteri: {_rows.Count} sorun bulundu");
        }
        catch (Exception ex)
        {
            SummaryTb.Text = "hata";
            MessageBox.Show(ex.Message);
        }
        finally
        {
            BtnScan.IsEnabled = true;
            BtnFix.IsEnabled = _rows.Count > 0;
        }
    }

    private async void BtnFix_Click(object sender, RoutedEventArgs e)
    {
        var sel = _rows.Where(r => r.IsSelected).Select(r => r.Issue).ToList();
        if (sel.Count == 0)
        {
            MessageBox.Show("Lütfen düzeltmek istediğiniz en az bir kayıt seçin.", "Kayıt Defteri", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        
        // Kayıt defteri onay penceresi
        var items = sel.Select(i => ("[" + i.Module + "] " + i.Display, (long?)null));
        var dlg = new ConfirmWindow("Kayıt girişleri düzeltilecek",
            $"{sel.Count} girdi • silme öncesi aynı anahtarlar .reg olarak yedeklenir", items, false);
        dlg.Owner = Window.GetWindow(this);
        if (dlg.ShowDialog() != true) return;
        
        BtnFix.IsEnabled = false;
        BtnScan.IsEnabled = false;
        SummaryTb.Text = "düzeltiliyor…";
        try
        {
            // Created on the UI thread, so Progress posts callbacks back to it and Nav.SetStatus
            // can be called safely.
            var progress = new Progress<(string M, int Done)>(t => Nav.SetStatus($"Düzeltme: {Trunc(t.M, 60)} ({t.Done}/{sel.Count})"));
            var n = await RegEngine.FixAsync(sel, progress, System.Threading.CancellationToken.None);
            Util.Log("REG", $"Düzeltme: {n}/{sel.Count}");
            
            // Tamamlandı bildirimi
            var extra = Util.IsAdministrator == false && n < sel.Count ? "\n\nNot: Bazı kayıtlar HKLM kökünde olduğu için düzeltilemedi. Bunlar için uygulamayı Yönetici Olarak çalıştırmanız önerilir." : "";
            MessageBox.Show($"{n} adet kayıt defteri sorunu başarıyla temizlendi ve düzeltildi.{extra}\n\nYedeklenen kayıtlar:\n{Util.BackupDir}", 
                "Kayıt Defteri Düzeltme", MessageBoxButton.OK, MessageBoxImage.Information);
            
            // FixAsync returns only a count, so every selected row is removed, including any whose
            // fix failed.
            _rows = _rows.Where(r => !r.IsSelected).ToList();
            // With no rows left, the list is unbound rather than shown empty.
            Lst.ItemsSource = _rows.Count > 0 ? _rows : null;
            SummaryTb.Text = $"{n} sorun düzeltildi.";
            Nav.SetStatus($"Kayıt defteri: {n} sorun düzeltildi.");
        }
        catch (Exception ex) { MessageBox.Show("Düzeltme hatası: " + ex.Message); }
        finally
        {
            BtnScan.IsEnabled = true;
            BtnFix.IsEnabled = _rows.Count > 0;
        }
    }

    /// <summary>
    /// Cuts the string to n characters plus an ellipsis; with n = 60, a 70-character string becomes
    /// its first 60 characters followed by "…".
    /// </summary>
    private static string Trunc(string s, int n) => s.Length <= n ? s : s[..n] + "…";

    private void BtnOpenBk_Click(object sender, RoutedEventArgs e) => Util.OpenFolder(Util.BackupDir);
}
