/*
 * Code-behind for a confirmation dialog. The constructor fills the headline, the summary and a
 * numbered list of paths with their sizes, sets the permanent-delete checkbox and focuses OK.
 * After the dialog closes, the caller reads Approved and Permanent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WinFreshPro.Core;

namespace WinFreshPro.Views;

public partial class ConfirmWindow
{
    private sealed class Row
    {
        public string No { get; set; } = "";
        public string SizeText { get; set; } = "";
        public string PathText { get; set; } = "";
    }

    public bool Approved { get; private set; }
    /// <summary>
    /// Reads the checkbox directly, so it still reflects the user's final choice after ShowDialog
    /// returns.
    /// </summary>
    public bool Permanent => ChkPermanent.IsChecked == true;

    public ConfirmWindow(string headline, string summary, IEnumerable<(string Path, long? Size)> items, bool permanentDefault)
    {
        InitializeComponent();
        Headline.Text = headline;
        SummaryTb.Text = summary;
        ChkPermanent.IsChecked = permanentDefault;
        // Rows are numbered from 1 by position, and a null or zero size shows as "-". For example,
        // items (C:\a, 2048) and (C:\b, null) become rows 1 and 2, and row 2 shows "-".
        var rows = items.Select((it, i) => new Row
        {
            No = (i + 1).ToString(),
            SizeText = it.Size is > 0 ? Util.Human(it.Size.Value) : "-",
            PathText = it.Path
        }).ToList();
        ItemsLst.ItemsSource = rows;
        // Sets the destination text to match the starting checkbox state.
        UpdateDest();
        BtnOk.Focus();
    }
    private void UpdateDest() =>
        DestTb.Text = ChkPermanent.IsChecked == true ? "Kalıcı silinecek" : "Geri Dönüşüm Kutusu'na taşınacak";
    /// <summary>
    /// Wired to both Checked and Unchecked, so the destination text follows every toggle.
    /// </summary>
    private void ChkPermanent_Checked(object sender, RoutedEventArgs e) => UpdateDest();
    /// <summary>
    /// Approved is set before DialogResult, and setting DialogResult on a window shown with
    /// ShowDialog ends the dialog.
    /// </summary>
    private void BtnOk_Click(object sender, RoutedEventArgs e) { Approved = true; DialogResult = true; Close(); }
    private void BtnCancel_Click(object sender, RoutedEventArgs e) { Approved = false; DialogResult = false; Close(); }
}
