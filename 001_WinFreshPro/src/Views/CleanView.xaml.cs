/*
 * Drives the cleaning screen. It turns the engine's rules into checkable rows grouped by category,
 * scans the checked rules, lists results per rule, and cleans only after several confirmation
 * dialogs. A scan stores its results and the ids of the rules it covered, and cleaning proceeds
 * only when every checked rule is among those ids. After cleaning, the stored results are replaced
 * by whatever remained. One cancellation source serves both scanning and cleaning, and SetBusy
 * disables scanning while either is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WinFreshPro.Core;

namespace WinFreshPro.Views;

public partial class CleanView : UserControl
{
    /// <summary>
    /// Bindable wrapper around a rule. Checked raises PropertyChanged only when the value actually
    /// changes.
    /// </summary>
    public sealed class RuleRow : System.ComponentModel.INotifyPropertyChanged
    {
        public required CleanRule Rule { get; init; }
        private bool _checked;
        public bool Checked
        {
            get => _checked;
            set { if (_checked != value) { _checked = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Checked))); } }
        }
        public string Title => Rule.Title;
        public string Desc => Rule.Desc;
        /// <summary>
        /// Non-empty label only for rules needing administrator rights, so they stand out in the
        /// list.
        /// </summary>
        public string Tag => Rule.NeedsAdmin ? "yönetici" : "";

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    public sealed class CatGroup
    {
        public required string Cat { get; init; }
        public required List<RuleRow> Rules { get; init; }
    }
    /// <summary>
    /// Display-only row for the results list, rebuilt from scan or clean results each time.
    /// </summary>
    public sealed class ResRow
    {
        public required string RuleName { get; init; }
        public int Count { get; init; }
        public required string SizeText { get; init; }
        public required string State { get; init; }
    }

    /// <summary>
    /// Null until a scan completes, and this gates the clean button. After cleaning it holds only
    /// the remaining results.
    /// </summary>
    private List<RuleScanResult>? _lastResults;
    /// <summary>
    /// Holds the ids from the most recent successful scan only; a new scan replaces the set rather
    /// than adding to it.
    /// </summary>
    private HashSet<string> _scannedRuleIds = new();
    /// <summary>
    /// Shared by scanning and cleaning. During cleaning the progress window also holds it so it can
    /// cancel.
    /// </summary>
    private CancellationTokenSource? _cts;

    public CleanView()
    {
        InitializeComponent();
        // The admin relaunch button is hidden when the process is already elevated.
        Loaded += (_, _) =>
        {
            BtnRunAdmin.Visibility = Util.IsAdministrator ? Visibility.Collapsed : Visibility.Visible;
            LoadRulesOnce();
        };
    }

    private void BtnRunAdmin_Click(object sender, RoutedEventArgs e)
    {
        Util.ReAsAdmin();
    }

    private void LoadRulesOnce()
    {
        // Loaded can fire again when the view is reattached. An existing group list means the
        // rules were already built, so the user's selections are kept.
        if (CatHost.ItemsSource is List<CatGroup>) return;
        // Rows start with each rule's default check state. LINQ GroupBy keeps categories in the
        // order they first appear.
        var groups = JunkEngine.BuildRules()
            .Select(r => new RuleRow { Rule = r, Checked = r.DefaultChecked })
            .ToList()
            .GroupBy(r => r.Rule.Category)
            .Select(g => new CatGroup { Cat = g.Key, Rules = g.ToList() })
            .ToList();
        CatHost.ItemsSource = groups;
    }

    private List<RuleRow> AllRows() =>
        (CatHost.ItemsSource as List<CatGroup>)?.SelectMany(g => g.Rules).ToList() ?? new List<RuleRow>();

    private List<RuleRow> CheckedRows() => AllRows().Where(r => r.Checked).ToList();

    private void RefreshRules()
    {
        if (CatHost.ItemsSource is not List<CatGroup> cur) return;
        // Assigning a fresh list of the same groups makes the items control regenerate. Because it
        // is still a List<CatGroup>, LoadRulesOnce keeps skipping.
        CatHost.ItemsSource = cur.ToList();
    }

    private void SetBusy(bool busy)
    {
        BtnScan.IsEnabled = !busy;
        // Clean stays disabled until some scan has produced results.
        BtnClean.IsEnabled = !busy && _lastResults != null;
    }



    private void BtnInfo_Click(object sender, RoutedEventArgs e)
    {
        var info = new CleanInfoModalWindow
        {
            Owner = Window.GetWindow(this)
        };
        info.ShowDialog();
    }

    private async void BtnScan_Click(object sender, RoutedEventArgs e)
    {
        // Cancels any running operation before a new scan starts, even if no rule is checked.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var rules = CheckedRows().Select(r => r.Rule).ToList();
        if (rules.Count == 0)
        {
            ModernMessage.ShowInfo("Lütfen taramak için en az bir temizlik kuralı seçin.", "Kural Seçilmedi", Window.GetWindow(this));
            return;
        }
        SetBusy(true);
        Bar.Visibility = Visibility.Visible;
        SummaryTb.Text = "Taranıyor…";
        ResultsLst.ItemsSource = Array.Empty<ResRow>();
        try
        {
            // Progress created on the UI thread posts its callbacks back to it, so the status bar
            // is updated directly; the raw rule id is shown when no row matches.
            var prog = new Progress<(string RuleId, string Status)>(t =>
            {
                var row = AllRows().FirstOrDefault(r => r.Rule.Id == t.RuleId);
                Nav.SetStatus($"Taranıyor: {row?.Title ?? t.RuleId} — {t.Status}");
            });
            var results = await JunkEngine.ScanAllAsync(rules, () => Util.IsAdministrator, prog, _cts.Token);
            _lastResults = results;
            // Set only after a successful scan, so a cancelled or failed scan leaves the previous
            // set in place.
            _scannedRuleIds = rules.Select(r => r.Id).ToHashSet();
            ResultsLst.ItemsSource = results.Select(r => new ResRow
            {
                RuleName = r.Rule.Title,
                Count = r.Items.Count,
                SizeText = Util.Human(r.TotalSize),
                State = r.AdminBlocked ? "Yönetici hakları gerekli"
                                  : (string.IsNullOrEmpty(r.Error) ? "Hazır" : r.Error)
            }).ToList();
            SummaryTb.Text = $"{results.Sum(x => x.Items.Count)} öğe • toplam {Util.Human(results.Sum(x => x.TotalSize))}";
            Nav.Go("clean");
        }
        catch (OperationCanceledException) { SummaryTb.Text = "Tarama iptal edildi"; }
        catch (Exception ex)
        {
            ModernMessage.ShowError("Tarama sırasında bir sorun oluştu: " + ex.Message, "Tarama Hatası", Window.GetWindow(this));
            SummaryTb.Text = "Hata";
        }
        finally
        {
            Bar.Visibility = Visibility.Collapsed;
            SetBusy(false);
        }
    }

    private async void BtnClean_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResults == null) return;

        var targetIds = CheckedRows().Select(r => r.Rule.Id).ToHashSet();

        // 1. Check for unscanned rules.
        var unScanned = targetIds.Where(id => !_scannedRuleIds.Contains(id)).ToList();
        // With rules A and B checked but only A scanned, the prompt lists B's id. Answering yes
        // starts a scan and this handler returns either way, so cleaning needs another click.
        if (unScanned.Count > 0)
        {
            var names = string.Join("\n• ", unScanned);
            var res = ModernMessage.Show(
                "Aşağıdaki kurallar henüz taranmadı:\n• " + names + "\n\nBu kuralların önce taranması gerekiyor. Şimdi otomatik taranıp devam edilsin mi?",
                "Taranmamış Kurallar",
                ModernMessageIcon.Warning,
                ModernMessageButtons.YesNo,
                Window.GetWindow(this));

            if (res)
            {
                BtnScan_Click(sender, e);
            }
            return;
        }

        // 2. All checked rules are scanned. Filter the scan results.
        var targets = _lastResults.Where(r => targetIds.Contains(r.Rule.Id) && r.Items.Count > 0).ToList();
        // Scanned rules with no items are dropped, so this also covers every checked rule coming
        // back empty.
        if (targets.Count == 0)
        {
            ModernMessage.ShowInfo("Seçili kurallar için silinecek veya temizlenecek herhangi bir öğe bulunamadı.", "Temizlenecek Öğe Yok", Window.GetWindow(this));
            return;
        }

        var warnWin = new CleanWarningModalWindow(targets.Select(t => t.Rule).ToList())
        {
            Owner = Window.GetWindow(this)
        };
        if (warnWin.ShowDialog() != true)
        {
            Nav.SetStatus("Temizlik işlemi kontrol edilmek üzere bekletildi.");
            return;
        }

        var s = Util.LoadSettings();
        // Flattens every item of every target into path and size pairs for the confirmation list.
        var items = targets.SelectMany(t => t.Items.Select(i => (i.DisplayPath, (long?)i.Size))).ToList();
        var headline = $"Silinecek: {items.Count} öğe • toplam {Util.Human(targets.Sum(t => t.TotalSize))}";
        // The saved permanent-delete setting is only the dialog's starting choice; the dialog's
        // Permanent value decides the actual mode.
        var dlg = new ConfirmWindow("Silme öncesi onay (Korumalı Mod)",
                                    headline, items, s.KaliciSil)
        {
            Owner = Window.GetWindow(this)
        };
        if (dlg.ShowDialog() != true) return;

        bool permanent = dlg.Permanent;
        _cts = new CancellationTokenSource();
        SetBusy(true);
        Bar.Visibility = Visibility.Visible;
        SummaryTb.Text = "Temizleniyor…";

        // Receives the cancellation source so stopping from this window cancels the engine call.
        var progressDlg = new CleaningProgressWindow(_cts)
        {
            Owner = Window.GetWindow(this)
        };
        progressDlg.Show();

        try
        {
            var progress = new Progress<JunkEngine.CleanProgressInfo>(info =>
            {
                progressDlg.UpdateProgress(info);
                Nav.SetStatus($"Temizleniyor: {info.RuleTitle} ({info.TotalDeletedFiles} dosya)");
            });

            var report = await JunkEngine.CleanResultsDetailedAsync(targets, permanent, progress, _cts.Token);
            // Closed before the result dialog opens; the calls are guarded because finally closes
            // it again on every path.
            try { progressDlg.Close(); } catch { }

            long freed = report.TotalFreedBytes;
            // Freed bytes add to the running total kept in settings, which are saved right away
            // along with the time.
            s.ToplamKazancaBayt += freed;
            s.SonTemizlik = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            Util.SaveSettings(s);
            Util.Log("CLEAN", $"Temizlendi: {report.TotalDeletedFiles} dosya, {Util.Human(freed)}, kalan={report.TotalFailedFiles}, kalıcı={permanent}");

            var resWin = new CleanResultWindow(report)
            {
                Owner = Window.GetWindow(this)
            };
            resWin.ShowDialog();

            // Only what could not be removed stays cleanable, so a second clean works on it
            // without rescanning.
            _lastResults = report.RemainingResults;
            if (report.RemainingResults.Count > 0)
            {
                ResultsLst.ItemsSource = report.RemainingResults.Select(r => new ResRow
                {
                    RuleName = r.Rule.Title,
                    Count = r.Items.Count,
                    SizeText = Util.Human(r.TotalSize),
                    State = string.IsNullOrEmpty(r.Error) ? "Kalan öğeler" : r.Error
                }).ToList();
                SummaryTb.Text = $"Kalan: {report.RemainingResults.Sum(x => x.Items.Count)} öğe • toplam {Util.Human(report.RemainingResults.Sum(x => x.TotalSize))} (Kazanılan: {Util.Human(freed)})";
            }
            else
            {
                ResultsLst.ItemsSource = Array.Empty<ResRow>();
                SummaryTb.Text = "Tüm öğeler temizlendi • Kazanılan: " + Util.Human(freed);
            }

            // A cancelled clean still returns a report here, so the partial results shown above
            // are kept.
            Nav.SetStatus(report.WasCancelled ? "Temizlik durduruldu" : "Temizlik tamamlandı");
        }
        catch (OperationCanceledException)
        {
            try { progressDlg.Close(); } catch { }
            SummaryTb.Text = "Temizlik durduruldu";
            Nav.SetStatus("Temizlik durduruldu");
        }
        catch (Exception ex)
        {
            try { progressDlg.Close(); } catch { }
            ModernMessage.ShowError("Temizlik işlemi sırasında bir hata oluştu: " + ex.Message, "Temizlik Hatası", Window.GetWindow(this));
        }
        finally
        {
            try { progressDlg.Close(); } catch { }
            Bar.Visibility = Visibility.Collapsed;
            SetBusy(false);
        }
    }




    private void BtnAll_Click(object sender, RoutedEventArgs e)
    {
        // Select-all skips the advanced browser-cleaning category; those rules have to be checked
        // one by one.
        foreach (var r in AllRows().Where(r => r.Rule.Category != "Gelişmiş Tarayıcı Temizliği")) r.Checked = true;
        RefreshRules();
    }
    private void BtnNone_Click(object sender, RoutedEventArgs e)
    {
        foreach (var r in AllRows()) r.Checked = false;
        RefreshRules();
    }
}
