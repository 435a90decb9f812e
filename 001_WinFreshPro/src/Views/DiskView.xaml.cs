using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WinFreshPro.Core;

namespace WinFreshPro.Views
{
    public partial class DiskView : UserControl
    {
        // Sürücü seçimi (ComboBox) + klasöre inme (drill-down)
        private CancellationTokenSource? _cts;
        private AnalysisResult? _last;
        /// <summary>
        /// Null means the volume selected in CmbDrive is scanned. DrillDown sets this value and
        /// BtnUp clears it.
        /// </summary>
        private string? _rootOverride; // null ise CmbDrive'deki volüm kullanılır

        /// <summary>
        /// Volume is the SelectedValuePath target, so FillDrives and RootPath read the selection
        /// through it.
        /// </summary>
        public sealed class DriveItem { public required string Volume { get; init; } public required string Title { get; init; } public required string Sub { get; init; } }
        /// <summary>
        /// FullPath keeps the untruncated path for drill-down and opening, while PathText is
        /// shortened for display only.
        /// </summary>
        public sealed class ItemRow { public required string Name { get; init; } public required string PathText { get; init; } public required string SizeText { get; init; } public required string FullPath { get; init; } }

        public DiskView()
        {
            InitializeComponent();
            Loaded += (_, _) => FillDrives();
        }

        /// <summary>
        /// Clearing Items drops the selection, so the old volume is captured first. It is then
        /// matched case-insensitively, falling back to index 0. With no volumes, the combo box is
        /// left with no selection.
        /// </summary>
        private void FillDrives()
        {
            // Önceki seçimi aklında tut (ComboBox'u yeniden doldurunca gidiyor)
            var keep = CmbDrive.SelectedValue as string;
            CmbDrive.Items.Clear();
            foreach (var v in Util.ListVolumes())
            {
                string title;
                // VolumeLabel is read only when IsReady, because reading it on a drive that is not
                // ready throws. Any other failure falls back to a generic title.
                try { var di = new System.IO.DriveInfo(v.volume); var kind = di.DriveType switch { System.IO.DriveType.Fixed => "Yerel Disk", System.IO.DriveType.Removable => "Çıkarılabilir Disk", System.IO.DriveType.CDRom => "CD/DVD Sürücü", System.IO.DriveType.Network => "Ağ Sürücüsü", System.IO.DriveType.Ram => "RAM Disk", _ => "Sürücü" }; var lbl = di.IsReady ? (di.VolumeLabel ?? "") : ""; title = string.IsNullOrWhiteSpace(lbl) ? kind + " (" + v.volume + ")" : lbl + " (" + v.volume + ")"; }
                catch { title = "Sürücü (" + v.volume + ")"; }
                var sub = Util.Human(v.free) + " boş; " + Util.Human(v.total) + " toplam";
                CmbDrive.Items.Add(new DriveItem { Volume = v.volume, Title = title, Sub = sub });
            }
            if (CmbDrive.Items.Count == 0) return;
            // Önceki seçim varsa ORASINDA kal (ÜST butonuyla dönüş gibi); yoksa ilk sürücü.
            int idx = 0;
            if (keep != null) { foreach (var it in CmbDrive.Items) { if (it is DriveItem di && di.Volume.Equals(keep, StringComparison.OrdinalIgnoreCase)) { idx = CmbDrive.Items.IndexOf(it); break; } } }
            CmbDrive.SelectedIndex = idx;
        }

        // RootPath: kullanıcının çift tıklayıp girdiği klasör varsa o, yoksa ComboBox'taki seçim
        private string RootPath => _rootOverride ?? (CmbDrive.SelectedValue as string) ?? @"C:";

        private async void BtnAnalyze_Click(object sender, RoutedEventArgs e)
        {
            // This signals any earlier scan to stop before a new token is issued, so two scans do
            // not share one token.
            _cts?.Cancel();
            var cts = _cts = new CancellationTokenSource();
            // The root is captured once, so the status texts name the same path even if the
            // selection changes during the scan.
            var root = RootPath;

            SetBusy(true);
            LblScanState.Text = "Taranıyor: " + root;
            try
            {
                // Progress is created on the UI thread and posts its callbacks there, so the label
                // is set directly.
                IProgress<(string item, int dirs, long files)> prog = new Progress<(string item, int dirs, long files)>(t =>
                {
                    // hız: tam sayfa yerine sadece durum satırı
                    LblScanState.Text = "Geziliyor: " + Trunc(t.item, 70);
                });

                // Tarama arka planda; await ile arayüz serbest kalır, sonuç arayüz iş parçacığına döner.
                var r = await DiskAnalyzer.AnalyzeAsync(root, prog, _cts.Token);
                if (r == null) { MessageBox.Show("Klasör erişilemedi veya geçersiz.", "Disk Analizi", MessageBoxButton.OK, MessageBoxImage.Information); LblScanState.Text = ""; return; }
                _last = r;

                LblTotal.Text = Util.Human(r.TotalBytes);
                LblFiles.Text = r.FileCount.ToString("N0");
                LblTime.Text = $"{r.Elapsed.TotalSeconds:0.0} sn";

                LstNodes.ItemsSource = r.Nodes.Select(n => Row(n)).ToList();
                LstLarge.ItemsSource = r.LargestFiles.Select(n => Row(n)).ToList();

                LblScanState.Text = "Analiz tamamlandı";
                Nav.SetStatus($"Disk analizi: {root} → {Util.Human(r.TotalBytes)}, {r.FileCount:N0} dosya");
            }
            // A scan replaced by a newer one (a drill-down started meanwhile) leaves the state to it.
            catch (OperationCanceledException) { if (cts == _cts) LblScanState.Text = "Analiz iptal edildi"; }
            catch (Exception ex) { MessageBox.Show("Analiz hatası: " + ex.Message, "Disk Analizi", MessageBoxButton.OK, MessageBoxImage.Error); LblScanState.Text = "Hata"; }
            finally { if (cts == _cts) SetBusy(false); }
        }

        // Düğümü liste satırına çevirir
        private static ItemRow Row(DiskNode n) => new ItemRow { Name = n.Name, PathText = Trunc(n.FullPath, 68), SizeText = Util.Human(n.Size), FullPath = n.FullPath };

        private void BtnUp_Click(object sender, RoutedEventArgs e)
        {
            _rootOverride = null;       // ComboBox'taki sürücüye geri dön; liste yeniden doldurulur
            FillDrives();
        }

        // Satır çift tıkla: dizinse o dizini analiz et (drill-down); değilse Util.OpenFolder ile aç
        private void LstNodes_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            var row = (sender as ListView)?.SelectedItem as ItemRow;
            if (row == null) return;
            // Only an existing directory is drilled into. Anything else, including a path that has
            // since vanished, goes to OpenFolder.
            if (System.IO.Directory.Exists(row.FullPath)) DrillDown(row.FullPath);
            else Util.OpenFolder(row.FullPath);
        }

        private void DrillDown(string path)
        {
            _rootOverride = path;
            // Reuses the analyze handler. _rootOverride stays set, so later Analyze clicks rescan
            // this folder until BtnUp clears it.
            BtnAnalyze_Click(this, new RoutedEventArgs());   // sadece seçili dizini tara; üstü sıfırlamaz (BtnUp null'i ayarlıyor)
        }

        /// <summary>
        /// Keeps the tail of the path, where the distinguishing names are. Example: "C:\a\b\c.txt"
        /// with n=5 becomes "…c.txt", which is n+1 characters.
        /// </summary>
        private static string Trunc(string s, int n) => s.Length <= n ? s : "…" + s.Substring(s.Length - n);

        /// <summary>
        /// Disabling both buttons while busy keeps Analyze and BtnUp from starting another scan or
        /// reset mid-scan.
        /// </summary>
        private void SetBusy(bool busy)
        {
            BtnAnalyze.IsEnabled = !busy; BtnUp.IsEnabled = !busy;
            Bar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
