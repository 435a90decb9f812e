/*
 * Lets the user scan and clean privacy traces using a subset of the junk-cleaning rules, and flush
 * the DNS cache. The rule list is built once when the control loads. A scan stores its results in
 * _last, and a later clean acts only on those stored results. SetBusy reads _last to decide
 * whether cleaning is possible, so scan and clean must update _last before their finally blocks
 * run.
 */
using System.Windows.Controls;
using WinFreshPro.Core;
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using System;

namespace WinFreshPro.Views;

public partial class PrivacyView : UserControl
{
    public PrivacyView()
    {
        InitializeComponent();
        // WPF can raise Loaded more than once, for example when the control is re-added to the
        // visual tree, so loading goes through a guard.
        Loaded += (_, _) => LoadRulesOnce();
    }

    /// <summary>
    /// A rule is shown if its category is in this list or its id is in the id list below, so either
    /// match is enough.
    /// </summary>
    private static readonly string[] PrivacyCategories = ["Tarayıcılar"];
    private static readonly string[] PrivacyRuleIds = ["wer_user"];

    private void LoadRulesOnce()
    {
        // A non-null ItemsSource means the rules are already loaded; rebuilding them would reset
        // the user's checkboxes.
        if (RulesHost.ItemsSource != null) return;
        var rules = JunkEngine.BuildRules()
            .Where(r => PrivacyCategories.Contains(r.Category) || PrivacyRuleIds.Contains(r.Id))
            .Select(r => new RuleRow { Rule = r, Checked = true })
            .ToList();
        RulesHost.ItemsSource = rules;
        SummaryTb.Text = $"{rules.Count} kural";
    }

    /// <summary>
    /// Wraps a rule with a mutable Checked flag for the list's checkbox binding; Title and Desc
    /// just forward to the rule.
    /// </summary>
    public sealed class RuleRow
    {
        public required CleanRule Rule { get; init; }
        public bool Checked { get; set; }
        public string Title => Rule.Title;
        public string Desc => Rule.Desc;
    }

    /// <summary>
    /// Falls back to an empty list before loading, so CheckedRules yields nothing instead of
    /// throwing.
    /// </summary>
    private List<RuleRow> Rows()
        => RulesHost.ItemsSource as List<RuleRow> ?? new();

    private List<CleanRule> CheckedRules()
        => Rows().Where(r => r.Checked).Select(r => r.Rule).ToList();

    private async void BtnScan_Click(object sender, RoutedEventArgs e)
    {
        var rules = CheckedRules();
        if (rules.Count == 0) { MessageBox.Show("En az bir kural seçin."); return; }
        SetBusy(true);
        try
        {
            // Progress reports are discarded.
            var progress = new Progress<(string Category, string Status)>(_ => { });
            var results = await JunkEngine.ScanAllAsync(
                rules,
                () => Util.IsAdministrator,
                progress,
                System.Threading.CancellationToken.None);
            // Kept for BtnClean_Click; SetBusy in the finally block enables Clean only once this
            // is set.
            _last = results;
            ResultsLst.ItemsSource = results.Select(r => new ResRow
            {
                RuleName = r.Rule.Title,
                Count    = r.Items.Count,
                SizeText = Util.Human(r.TotalSize)
            }).ToList();
            SummaryTb.Text = $"{results.Sum(x => x.Items.Count)} öğe • {Util.Human(results.Sum(x => x.TotalSize))}";
            Nav.Go("privacy");
        }
        catch (Exception ex) { MessageBox.Show("Hata: " + ex.Message); }
        finally { SetBusy(false); }
    }

    private async void BtnClean_Click(object sender, RoutedEventArgs e)
    {
        if (_last == null) return;
        // Results are re-filtered by the rules checked now, so unchecking a rule after a scan
        // drops its results, and rules checked after the scan have no results to clean.
        var selectedIds = CheckedRules().Select(r => r.Id).ToHashSet();
        var selectedResults = _last.Where(r => selectedIds.Contains(r.Rule.Id) && r.Items.Count > 0).ToList();
        if (selectedResults.Count == 0) return;
        var allItems = selectedResults.SelectMany(t => t.Items.Select(i => (i.DisplayPath, (long?)i.Size))).ToList();
        var dlg = new ConfirmWindow("Gizlilik izleri siliniyor",
            $"{allItems.Count} öğe • {Util.Human(selectedResults.Sum(t => t.TotalSize))}", allItems, Util.LoadSettings().KaliciSil);
        dlg.Owner = Window.GetWindow(this);
        if (dlg.ShowDialog() != true) return;
        SetBusy(true);
        try
        {
            var cleaned = await JunkEngine.CleanResultsAsync(selectedResults, dlg.Permanent, _ => { }, System.Threading.CancellationToken.None);
            // Settings are reloaded after the clean rather than reusing the instance read for the
            // dialog.
            var s = Util.LoadSettings();
            s.ToplamKazancaBayt += cleaned;
            s.SonTemizlik = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            Util.SaveSettings(s);
            Util.Log("PRIVACY", "Temizlik: " + Util.Human(cleaned));
            MessageBox.Show("Gizlilik temizliği tamam • " + Util.Human(cleaned) + " boşaltıldı.");
            // Cleared before finally runs so that SetBusy leaves Clean disabled until the next
            // scan.
            _last = null;
            ResultsLst.ItemsSource = Array.Empty<ResRow>();
            SummaryTb.Text = "temizlik tamam";
        }
        finally { SetBusy(false); }
    }

    private async void BtnDns_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while flushing so that repeated clicks cannot start overlapping flushes.
        BtnDns.IsEnabled = false;
        var (ok, msg) = await Util.FlushDnsAsync();
        BtnDns.IsEnabled = true;
        Nav.SetStatus("DNS: " + (ok ? "temizlendi" : "hata: " + msg));
    }

    public sealed class ResRow
    {
        public required string RuleName { get; init; }
        public int Count { get; init; }
        public required string SizeText { get; init; }
    }

    private void SetBusy(bool busy)
    {
        BtnScan.IsEnabled = !busy;
        BtnClean.IsEnabled = !busy && _last != null;
    }

    private List<RuleScanResult>? _last;
}
