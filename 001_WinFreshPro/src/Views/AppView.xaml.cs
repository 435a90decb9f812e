/*
 * Lists installed applications for removal and cleanup. Load runs AppEngine.ListInstalled on a
 * worker thread and maps each AppEntry into an AppRow with a formatted size, guarded by _loading
 * against overlapping scans. The selected row's Entry drives every action: launching the app's own
 * uninstaller and reloading once it exits, scanning leftovers for that app, or scanning orphan
 * leftovers system-wide when nothing is selected, and opening the install folder. Leftover rows
 * feed the delete handler, which confirms through ConfirmWindow and removes paths with
 * Util.DeletePaths. Progress goes to Nav.SetStatus and outcomes to Util.Log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WinFreshPro.Core;

namespace WinFreshPro.Views
{
    public partial class AppView : UserControl
    {
        public AppView()
        {
            InitializeComponent();
            // Every Loaded event starts a fresh registry scan; _loading keeps these from stacking.
            Loaded += (_, _) => Load();
        }

        /// <summary>
        /// Re-entrancy flag for Load. It is set before the first await and cleared in finally, all
        /// on the UI thread, so a Load call during a running scan returns at once.
        /// </summary>
        private bool _loading;

        // Liste satırı (görünüm modeli)
        public sealed class AppRow
        {
            /// <summary>
            /// Each row keeps display-ready strings plus the original Entry, which Selected hands
            /// back to the action handlers.
            /// </summary>
            public required string DisplayName { get; init; }
            public required string Version { get; init; }
            public required string Publisher { get; init; }
            public required string SizeText { get; init; }
            public required AppEntry Entry { get; init; }
        }

        private async void Load()
        {
            if (_loading) return;
            _loading = true;
            BtnLoad.IsEnabled = false;
            Nav.SetStatus("Uygulamalar taranıyor…");
            StartLoaderLog();
            try
            {
                // The registry scan runs on a worker thread; the continuation resumes on the UI
                // thread, where ItemsSource and the status can be set.
                List<AppEntry> apps = await Task.Run<List<AppEntry>>(AppEngine.ListInstalled);
                Util.Log("APP", $"Kayıt defteri taraması bitti: {apps.Count} uygulama");
                // EstimatedSize is multiplied by 1024 before formatting, so it is treated as
                // kilobytes: 2048 becomes 2,097,152 bytes. Zero or negative sizes show a dash.
                Lst.ItemsSource = apps.Select(a => new AppRow
                {
                    DisplayName = a.DisplayName,
                    Version = a.Version,
                    Publisher = a.Publisher,
                    SizeText = a.EstimatedSize > 0 ? Util.Human(a.EstimatedSize * 1024) : "—",
                    Entry = a,
                }).ToList();
                Nav.SetStatus($"{apps.Count} yüklü uygulama listelendi");
            }
            catch (Exception ex)
            {
                Util.Log("APP", "Listeleme HATASI: " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
                MessageBox.Show("Listeleme hatası: " + ex.Message, "Yazılım Kaldırıcı", MessageBoxButton.OK, MessageBoxImage.Error);
                Nav.SetStatus("Listeleme başarısız — ayrıntı için gecmis.log");
            }
            finally
            {
                _loading = false;
                BtnLoad.IsEnabled = true;
            }
        }

        private static void StartLoaderLog() => Util.Log("APP", $"Listeleme başlatıldı (yönetici: {Util.IsAdministrator})");

        /// <summary>
        /// Returns null when nothing is selected or the selected item is not an AppRow.
        /// </summary>
        private AppEntry? Selected() => (Lst.SelectedItem as AppRow)?.Entry;

        // Kaldır — uygulamanın resmi kaldırıcısını açar (kendi arayüzü tamamlar)
        private async void BtnUninstall_Click(object sender, RoutedEventArgs e)
        {
            AppEntry? app = Selected();
            if (app == null) return;
            // The default button is No, and any answer other than Yes aborts.
            if (MessageBox.Show(
                    $"\"{app.DisplayName}\" uygulamasının kendi kaldırıcı penceresi açılacak.\n\n" +
                    "Kaldırma tamamlanmayı kendi arayüzünde yürütür.",
                    "Onay", MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No) != MessageBoxResult.Yes) return;

            (bool ok, Process? proc, string message) = await Task.Run(() =>
            {
                // The launch runs off the UI thread; its out values are packed into a tuple so
                // they survive the await.
                return (AppEngine.LaunchUninstall(app, out Process? p, out string err), p, err);
            });

            Util.Log("APP", ok ? "Kaldırıcı başlatıldı: " + app.DisplayName :
                    "Kaldırıcı başlatılamadı: " + app.DisplayName + " — " + message);

            // On failure the error text is shown and the list is not reloaded.
            if (!ok)
            {
                MessageBox.Show(message, "Yazılım Kaldırıcı", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Kaldırıcı penceresi kendi arayüzüyle çalışır — bitmesini bekle ve
            // bitince yazılım listesini yenile
            if (proc != null)
            {
                Nav.SetStatus("\"" + app.DisplayName + "\" kaldırma penceresinin kapanması bekleniyor…");
                // WaitForExit blocks a worker thread, not the UI. Wait errors are ignored, and
                // finally always disposes the process handle.
                await Task.Run(() =>
                {
                    try { proc.WaitForExit(); }
                    catch { }
                    finally { proc.Dispose(); }
                });
            }
            // Without a process handle the list reloads at once; Load's _loading guard drops the
            // call if a scan is already running.
            Load();
        }

        // Artık Tara — seçili uygulama yoksa tüm sistemdeki kaldırılmış artıkları tara
        private async void BtnLeftover_Click(object sender, RoutedEventArgs e)
        {
            // A null selection switches the handler to the system-wide orphan scan.
            AppEntry? app = Selected();
            BtnLeftover.IsEnabled = false;
            try
            {
                if (app != null)
                {
                    Nav.SetStatus($"Artık tarama: {app.DisplayName}…");
                    var found = await Task.Run(() => AppEngine.FindLeftovers(app));
                    LstLeftover.ItemsSource = found.Select(j => new LeftRow
                    {
                        SizeText = Util.Human(j.Size),
                        PathText = j.DisplayPath,
                        Item = j,
                    }).ToList();
                    // Delete is enabled only when the scan found at least one folder.
                    BtnDeleteLeftover.IsEnabled = found.Count > 0;
                    Nav.SetStatus($"Seçili uygulama artıkları: {app.DisplayName} → {found.Count} klasör ({Util.Human(found.Sum(x => x.Size))})");
                    if (found.Count == 0)
                        MessageBox.Show($"\"{app.DisplayName}\" için diskte ek artık klasör bulunamadı.",
                            "Yazılım Kaldırıcı", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    Nav.SetStatus($"Tüm sistemdeki kaldırılmış / sahipsiz uygulama artıkları taranıyor…");
                    // Uses the entries already listed as the installed set. If the list was never
                    // filled, ListInstalled runs right here on the UI thread before the background
                    // orphan scan.
                    var installedApps = (Lst.ItemsSource as IEnumerable<AppRow>)?.Select(x => x.Entry).ToList() ?? AppEngine.ListInstalled();
                    var found = await Task.Run(() => AppEngine.FindOrphanLeftovers(installedApps));
                    LstLeftover.ItemsSource = found.Select(j => new LeftRow
                    {
                        SizeText = Util.Human(j.Size),
                        PathText = j.DisplayPath,
                        Item = j,
                    }).ToList();
                    BtnDeleteLeftover.IsEnabled = found.Count > 0;
                    Nav.SetStatus($"Genel artık tarama tamamlandı: {found.Count} sahipsiz klasör ({Util.Human(found.Sum(x => x.Size))})");
                    if (found.Count == 0)
                        MessageBox.Show("Sistemde kaldırılmış uygulamalara ait sahipsiz artık klasör bulunamadı.",
                            "Yazılım Kaldırıcı", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Artık tarama hatası: " + ex.Message, "Yazılım Kaldırıcı", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnLeftover.IsEnabled = true;
            }
        }

        // Artıkları sil — uygulama kaldırıldıktan sonra kalan klasörler
        private async void BtnDeleteLeftover_Click(object sender, RoutedEventArgs e)
        {
            // Works from the leftover list currently shown; a missing or non-LeftRow source yields
            // an empty list and an early return.
            var items = (LstLeftover.ItemsSource as IEnumerable<LeftRow> ?? Enumerable.Empty<LeftRow>())
                .Select(x => x.Item).ToList();
            if (items.Count == 0) return;

            // The dialog gets a summary, each item's display path and size, and the KaliciSil
            // setting as its permanent-delete default. Its Permanent property, read after the
            // dialog closes, decides the delete mode.
            var dlg = new ConfirmWindow(
                "Artık dosyalar siliniyor",
                $"Silinecek: {items.Count} klasör • toplam {Util.Human(items.Sum(i => i.Size))}",
                items.Select(i => (i.DisplayPath, (long?)i.Size)),
                Util.LoadSettings().KaliciSil);
            dlg.Owner = Window.GetWindow(this);
            // ShowDialog returns a nullable bool; false and null both cancel.
            if (dlg.ShowDialog() != true) return;

            // FullPath is what gets deleted; DisplayPath is used only for display.
            var paths = items.Select(i => i.FullPath).ToList();
            (bool ok, string err) = await Task.Run(() =>
            {
                string e;
                return (Util.DeletePaths(paths, dlg.Permanent, out e), e);
            });
            Util.Log("APP", "Artık silindi: " + (ok ? items.Count + " klasör" : err));
            MessageBox.Show(ok ? "Artık dosyalar silindi." : "Silme hatası: " + err, "Yazılım Kaldırıcı",
                MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);

            // Artık listesini temizle
            LstLeftover.ItemsSource = new List<LeftRow>();
            BtnDeleteLeftover.IsEnabled = false;
        }

        // Klasör — kurulum konumu
        private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            AppEntry? app = Selected();
            string? loc = app?.InstallLocation;
            // A null selection, a blank location or a folder that no longer exists all end at the
            // same message.
            if (string.IsNullOrWhiteSpace(loc) || !System.IO.Directory.Exists(loc))
            {
                MessageBox.Show("Kurulum konumu kayıtlı değil veya yok.", "Yazılım Kaldırıcı", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Util.OpenFolder(loc);
        }

        private void BtnLoad_Click(object s, RoutedEventArgs e) => Load();

        /// <summary>
        /// Pairs the formatted size and display path with the JunkItem used for deletion.
        /// </summary>
        public sealed class LeftRow
        {
            public required string SizeText { get; init; }
            public required string PathText { get; init; }
            public required JunkItem Item { get; init; }
        }
        private void Lst_SelectionChanged(object sender, SelectionChangedEventArgs e) { }
    }
}
