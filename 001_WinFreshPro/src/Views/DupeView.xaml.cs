/*
 * Scans a chosen folder for duplicate files at or above a chosen minimum size, lists the duplicate
 * groups, and deletes the copies the user marks after a confirmation dialog. A scan hands the root
 * folder and size threshold to DuplicateFinder.FindAsync and stores the result in _groups, from
 * which the group list is built. Selecting a group fills the file list and marks every file except
 * one kept path. Deleting re-checks that at least one file stays, runs the deletion off the UI
 * thread, then trims _groups and rebuilds both lists from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using WinFreshPro.Core;

namespace WinFreshPro.Views
{
    public partial class DupeView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Starting a new scan cancels the previous source's token before replacing it; the token
        /// is what lets FindAsync stop with OperationCanceledException.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Last scan result, edited in place after deletions; the group list is always rebuilt from
        /// it, so it must stay in step with what the user sees.
        /// </summary>
        private List<DupeGroup> _groups = new List<DupeGroup>();

        public DupeView()
        {
            InitializeComponent();
            // Loaded can fire again when the control re-enters the visual tree, so InitDefaults
            // guards against filling the combo box twice.
            Loaded += (_, _) => InitDefaults();
        }

        private void InitDefaults()
        {
            if (CmbMin.Items.Count == 0)
            {
                (string Text, long MB)[] opts = { ("1 MB", 1), ("10 MB", 10), ("100 MB", 100), ("1 GB", 1024) };
                foreach (var o in opts)
                {
                    var item = new ComboBoxItem { Content = o.Text, Tag = o.MB };
                    CmbMin.Items.Add(item);
                }
                CmbMin.SelectedIndex = 0;
            }
            if (string.IsNullOrEmpty(TbRoot.Text))
                TbRoot.Text = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        private static long MinSize(ComboBox cmb)
        {
            long mb = 1;
            // Falls back to 1 MB when nothing is selected or the Tag is not a long, e.g. "1 GB"
            // gives 1024 × 1024 × 1024 = 1,073,741,824 bytes.
            if (cmb.SelectedItem is ComboBoxItem cbi && cbi.Tag is long l) mb = l;
            return mb * 1024L * 1024L;
        }

        // ---------------- Tara ----------------

        private async void BtnScan_Click(object sender, RoutedEventArgs e)
        {
            _cts?.Cancel();
            _cts = new CancellationTokenSource();

            // Strips surrounding quotes and then whitespace, so a path pasted in quotes still
            // passes the Directory.Exists check.
            string root = TbRoot.Text.Trim('"').Trim();
            if (string.IsNullOrEmpty(root) || !System.IO.Directory.Exists(root))
            {
                System.Windows.MessageBox.Show("Geçerli bir klasör seçin.", "Kopya Bulucu", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            long minBytes = MinSize(CmbMin);

            SetBusy(true, "Taranıyor…");
            try
            {
                // Progress was created on the UI thread, so its callback runs there and may set
                // State.Text; the current path in the tuple is ignored.
                var prog = new Progress<(int files, string cur)>(t =>
                {
                    State.Text = $"Taranan dosya: {t.files:N0}";
                });

                var groups = await DuplicateFinder.FindAsync(root, minBytes, prog, _cts.Token);
                _groups = groups;

                // Files[0] is read without a check, so every group returned must hold at least one
                // file.
                LstGroups.ItemsSource = groups.Select(g => new GroupRow
                {
                    Group = g,
                    FileCount = g.FileCount,
                    GroupSizeText = WinFreshPro.Core.Util.Human(g.GroupSize),
                    FirstPathText = Trunc(g.Files[0].Path, 90)
                }).ToList();

                LstFiles.ItemsSource = new List<FileRow>();
                BtnDelete.IsEnabled = false;

                int totalGroups = groups.Count;
                long totalReclaim = groups.Sum(g => g.GroupSize);
                State.Text = totalGroups == 0
                    ? "Kopya bulunamadı"
                    : $"{totalGroups} grup • kazanılabilir: {WinFreshPro.Core.Util.Human(totalReclaim)}";
            }
            catch (OperationCanceledException)
            {
                State.Text = "İptal edildi";
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Tarama hatası: " + ex.Message, "Kopya Bulucu", MessageBoxButton.OK, MessageBoxImage.Error);
                State.Text = "Hata";
            }
            finally
            {
                // Passing State.Text back keeps whichever message the success or catch branch set,
                // while re-enabling Scan and hiding the bar.
                SetBusy(false, State.Text);
            }
        }

        // ---------------- Grup seçimi ----------------

        private void LstGroups_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(LstGroups.SelectedItem is GroupRow row))
            {
                LstFiles.ItemsSource = null;
                BtnDelete.IsEnabled = false;
                return;
            }

            var files = row.Group.Files;
            // The keeper is the first path in case-insensitive ordinal order, e.g. "D:\b.txt" and
            // "C:\a.txt" keep "C:\a.txt".
            string keeper = files.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase).First().Path;

            // Sorting on the boolean puts the keeper (true) first; the sort is stable, so the rest
            // keep their group order.
            var rows = files
                .OrderByDescending(f => f.Path.Equals(keeper, StringComparison.OrdinalIgnoreCase))
                .Select(f => new FileRow { Path = f.Path })
                .ToList();

            LstFiles.ItemsSource = rows;

            // Korunan dosya dışındakileri seçili yap — kullanıcı hangilerini silmek istediğini değiştirebilir.
            LstFiles.SelectedItems.Clear();
            foreach (var r in rows.Where(x => !x.Path.Equals(keeper, StringComparison.OrdinalIgnoreCase)))
                LstFiles.SelectedItems.Add(r);

            // A group of one file offers nothing to delete, so the button stays off.
            BtnDelete.IsEnabled = files.Count > 1;
        }

        // ---------------- Sil ----------------

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            var group = (LstGroups.SelectedItem as GroupRow)?.Group;
            if (group == null || group.Files.Count < 2) return;

            var selected = LstFiles.SelectedItems.Cast<FileRow>().ToList();
            if (selected.Count == 0)
            {
                System.Windows.MessageBox.Show("Lütfen silmek istediğiniz kopya dosyaları seçin (en az bir dosya korunmalıdır).", "Kopya Bulucu", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Rejecting a selection that covers every file guarantees at least one copy survives.
            if (selected.Count >= group.Files.Count)
            {
                System.Windows.MessageBox.Show("Tüm kopyaları aynı anda silemezsiniz! Lütfen en az bir dosyayı seçili bırakmayarak koruyun.", "Kopya Bulucu", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The set matches paths case-insensitively, like the keeper logic, so victims and
            // keepers split the group with no overlap.
            var selectedPaths = new HashSet<string>(selected.Select(r => r.Path), StringComparer.OrdinalIgnoreCase);
            var victims = group.Files.Where(f => selectedPaths.Contains(f.Path)).ToList();
            var keepers = group.Files.Where(f => !selectedPaths.Contains(f.Path)).Select(f => f.Path).ToList();

            var dlg = new ConfirmWindow(
                "Kopya dosyalar siliniyor",
                $"Korunan: {keepers.FirstOrDefault()}\nSilinecek: {victims.Count} dosya • {WinFreshPro.Core.Util.Human(victims.Sum(v => v.Size))}",
                victims.Select(v => (v.Path, (long?)v.Size)),
                WinFreshPro.Core.Util.LoadSettings().KaliciSil)
            { Height = 560 };
            // The dialog's Permanent value, which starts from the saved setting, is read only
            // after it returns true.
            dlg.Owner = System.Windows.Window.GetWindow(this);
            if (dlg.ShowDialog() != true) return;

            var paths = victims.Select(v => v.Path).ToList();
            // The out error cannot leave the lambda directly, so it is packed into the returned
            // tuple.
            var (success, error) = await System.Threading.Tasks.Task.Run(() =>
            {
                bool ok = WinFreshPro.Core.Util.DeletePaths(paths, dlg.Permanent, out string err);
                return (ok, err);
            });

            WinFreshPro.Core.Util.Log("DUPE", success ? $"{paths.Count} kopya dosya silindi" : "Silme hatası: " + error);
            System.Windows.MessageBox.Show(success ? $"{paths.Count} dosya silindi." : "Silme hatası: " + error,
                "Kopya Bulucu", MessageBoxButton.OK, success ? MessageBoxImage.Information : MessageBoxImage.Warning);

            // Listeyi yerel olarak güncelle
            group.Files.RemoveAll(f => selectedPaths.Contains(f.Path) && !System.IO.File.Exists(f.Path));
            // A group left with fewer than two files no longer holds duplicates and is dropped.
            if (group.Files.Count < 2) _groups.Remove(group);

            LstGroups.ItemsSource = _groups.Select(gr => new GroupRow
            {
                Group = gr,
                FileCount = gr.FileCount,
                GroupSizeText = WinFreshPro.Core.Util.Human(gr.GroupSize),
                FirstPathText = Trunc(gr.Files[0].Path, 90)
            }).ToList();
            // The rebuilt list loses its selection, so the file list and Delete button are reset
            // to match.
            LstFiles.ItemsSource = null;
            BtnDelete.IsEnabled = false;

            State.Text = _groups.Count == 0
                ? "Kopya kalmadı"
                : $"{_groups.Count} grup • kazanılabilir: {WinFreshPro.Core.Util.Human(_groups.Sum(x => x.GroupSize))}";
        }

        // ---------------- yardımcılar ----------------

        private static string Trunc(string s, int n) => s.Length > n ? "…" + s.Substring(s.Length - n) : s;

        /// <summary>
        /// Disables Scan while busy so a second scan cannot start over a running one.
        /// </summary>
        private void SetBusy(bool busy, string msg)
        {
            BtnScan.IsEnabled = !busy;
            Bar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            State.Text = msg;
        }

        // satır modelleri
        public sealed class GroupRow
        {
            /// <summary>
            /// The required init properties force every row to be built with all four values set.
            /// </summary>
            public required int FileCount { get; init; }
            public required string GroupSizeText { get; init; }
            public required string FirstPathText { get; init; }
            public required DupeGroup Group { get; init; }
        }

        private sealed class FileRow
        {
            public required string Path { get; init; }
            /// <summary>
            /// ToString returns the path, so the row shows its path wherever it is rendered as
            /// plain text.
            /// </summary>
            public override string ToString() => Path;
        }
    }
}
