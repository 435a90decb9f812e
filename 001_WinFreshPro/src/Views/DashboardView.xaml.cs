/*
 * Shows the dashboard: total space freed so far, the last cleanup time, the recycle bin's size and
 * item count, and a usage bar for each volume. Refresh rebuilds all of it from Util when the view
 * loads and again whenever the language changes. The empty button checks the bin and asks for
 * confirmation. It then empties the bin on a background thread and re-reads the bin to tell
 * success from failure. Last, it refreshes the view and posts a status message.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WinFreshPro.Core;
using System.Windows.Shapes;

namespace WinFreshPro.Views
{
    public partial class DashboardView : UserControl
    {
        public DashboardView()
        {
            InitializeComponent();
            Loaded += (_, _) => Refresh();
            Loc.LanguageChanged += _ => Refresh();     // dashboard dili değişince de yenilenir (canlı)
        }

        /// <summary>
        /// Reads settings, recycle bin and volumes anew on every call. Any exception is swallowed,
        /// so a failure partway through the drive loop leaves the rows already added in place.
        /// </summary>
        private void Refresh()
        {
            try
            {
                var s = Util.LoadSettings();
                GainSize.Text = Util.Human(s.ToplamKazancaBayt);
                LastClean.Text = string.IsNullOrEmpty(s.SonTemizlik) ? Loc.T("Loc.DashNever", "temizlik kaydı yok") : Loc.T("Loc.DashLastClean", "Son temizlik:") + " " + s.SonTemizlik;

                var (rb, items) = Util.RecycleBinInfo();
                RbSize.Text = Util.Human(rb);
                RbCount.Text = items + " " + Loc.T("Loc.Items", "öğe");

                // Clearing first keeps repeated refreshes, such as on a language switch, from
                // stacking duplicate drive rows.
                DrivesPanel.Children.Clear();
                var vols = Util.ListVolumes();
                foreach (var v in vols)
                {
                    // Example: 500 GB total and 100 GB free gives usedPct 0.8, so pct is 80 and
                    // the fill is 240 of 300 px. A volume reporting a total of zero gets 0 instead
                    // of dividing by zero.
                    var usedPct = v.total > 0 ? 1.0 - (double)v.free / v.total : 0;
                    var pct = (int)Math.Round(usedPct * 100);
                    
                    // Columns: the name is fixed at 70 px, the bar and label share the leftover
                    // space equally, and the size text takes its natural width.
                    var g = new Grid { Margin = new Thickness(0, 4, 0, 18) };
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) }); // Sürücü Adı
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // [İki Katlı Bar]
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Boş / Dolu Yazısı
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Etiket

                    var tName = new TextBlock { 
                        Text = v.volume, 
                        FontWeight = FontWeights.SemiBold, FontSize = 13, VerticalAlignment = VerticalAlignment.Center 
                    };
                    
                    // 🟢 TAM SİMETRİK SABİT GENİŞLİKLİ ÇİFT KATMANLI BAR (Grid içində)
                    double barWidth = 300; // Tüm sürücüler için standart ve eşit uzunluk (300px)
                    // The track has a fixed width, so bars on different drives line up. The fill
                    // rectangle sits in the same single-cell grid, and both are left-aligned, so
                    // the fill grows from the left. Its width is clamped to 0–300 px.
                    var barBg = new Rectangle {
                        Width = barWidth,
                        Height = 13,
                        RadiusX = 6.5, RadiusY = 6.5,
                        HorizontalAlignment = HorizontalAlignment.Left
                    };
                    // A resource reference rather than a fixed brush lets a theme switch recolour
                    // the bar without a rebuild.
                    barBg.SetResourceReference(Rectangle.FillProperty, "Brush.Badge");

                    // barın dolu kısmına yumuşak çift ton renk geçişi animasyonu gereksiz, Fill tek renk (dolu/boş oran tek renk)
                    var barFg = new Rectangle {
                        Width = Math.Max(0, Math.Min(barWidth, barWidth * usedPct)),
                        Height = 13,
                        RadiusX = 6.5, RadiusY = 6.5,
                        HorizontalAlignment = HorizontalAlignment.Left
                    };
                    // The fill colour comes from the usage thresholds in BrushKeyFor.
                    barFg.SetResourceReference(Rectangle.FillProperty, BrushKeyFor(usedPct));

                    var barGrid = new Grid();
                    barGrid.Children.Add(barBg);
                    barGrid.Children.Add(barFg);
                    Grid.SetColumn(barGrid, 1);

                    // 🟢 BOŞ / DOLU OLANLARIN YER AYARLARI (translate edilebilir)
                    var tUsed = new TextBlock {
                        Text = $"{Util.Human(v.free)} {Loc.T("Loc.Free", "boş")} / {Util.Human(v.total)} • %{pct} {Loc.T("Loc.Used", "dolu")}",
                        FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(14, 0, 0, 0)
                    };
                    tUsed.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Text");
                    Grid.SetColumn(tUsed, 2);

                    // ETİKET TAM SAĞ
                    var tLabel = new TextBlock {
                        Text = string.IsNullOrWhiteSpace(v.label) ? "" : $"[{v.label}]",
                        FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(10, 0, 0, 0)
                    };
                    tLabel.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Subtle");
                    Grid.SetColumn(tLabel, 3);

                    // The name is the only element not given a column when built; it is placed in
                    // column 0 here.
                    Grid.SetColumn(tName, 0);
                    g.Children.Add(tName);
                    g.Children.Add(barGrid);
                    g.Children.Add(tUsed);
                    g.Children.Add(tLabel);
                    DrivesPanel.Children.Add(g);
                }
            }
            catch { }
        }

        /// <summary>
        /// Below 80% gives OK, 80% up to but not including 92% gives Warn, and anything higher
        /// gives Danger. For example, 0.91 maps to Warn and 0.92 maps to Danger.
        /// </summary>
        private string BrushKeyFor(double usedPct)
        {
            if (usedPct < 0.80) return "Brush.OK";
            if (usedPct < 0.92) return "Brush.Warn";
            return "Brush.Danger";
        }



        private async void BtnEmpty_Click(object sender, RoutedEventArgs e)
        {
            var (rb, items) = Util.RecycleBinInfo();
            // An empty bin ends the handler before any confirmation or log entry.
            if (items == 0) { MessageBox.Show("Kutu zaten boş.", "Geri Dönüşüm Kutusu", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // No is the default result, and any answer other than Yes cancels the emptying.
            if (MessageBox.Show($"{items} öğe ({Util.Human(rb)}) kalıcı olarak silinsin mi?",
                "Kutuyu boşalt", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            // Emptying runs off the UI thread so the window stays responsive.
            await Task.Run(() => Util.EmptyRecycleBin());
            // EmptyRecycleBin only logs its failures, so success is read from what is left.
            var bos = Util.RecycleBinInfo().items == 0;
            // rb is the size read before emptying, so the log records how much was meant to be
            // removed.
            Util.Log("DASHBOARD", (bos ? "Kutu boşaltıldı (" : "Kutu boşaltılamadı (") + Util.Human(rb) + ")");
            Refresh();
            Nav.SetStatus(bos ? "Geri dönüşüm kutusu boşaltıldı" : "Geri dönüşüm kutusu boşaltılamadı");
        }

        private void BtnGoClean_Click(object sender, RoutedEventArgs e) => Nav.Go("clean");
    }
}
