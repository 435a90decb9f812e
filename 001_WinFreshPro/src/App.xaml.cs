/*
 * Starts the WPF application along one of two paths. A command-line flag runs a headless sponsor
 * sync and then exits. Otherwise startup sends telemetry, applies the saved theme and language,
 * and shows the main window. At idle priority it then runs the SDK sequence: app status check,
 * licensing, sponsor splash and update prompt. The license result lives in the static
 * CurrentLicense, which that sequence writes and AppInfo.Edition reads for the version badge.
 * AppInfo takes the displayed version from assembly metadata and detects portable mode from marker
 * files beside the executable.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using WinFreshPro.Core;

using PELRALIX.Client.Sdk.License;
using PELRALIX.Client.Sdk.Sponsor;
using PELRALIX.Client.Sdk.Update;
using PELRALIX.Client.Sdk.Status;
using PELRALIX.Client.Sdk.UI;
using PELRALIX.Client.Sdk.Models;
using PELRALIX.Client.Sdk.Telemetry;
namespace WinFreshPro
{
    public partial class App : Application
    {
        /// <summary>
        /// Application code passed to each SDK client call in this file that takes an app
        /// identifier: telemetry start, license, sponsor, status and update checks.
        /// </summary>
        public const string UygulamaKodu = "WINFRESH";
        public static string MevcutSurum => AppInfo.Version;
        public static string MevcutSurumKodu => AppInfo.Version;
        /// <summary>
        /// Starts as an invalid, not-found, free license so that anything reading it before the
        /// asynchronous check finishes, such as AppInfo.Edition, sees a non-Pro state.
        /// BaslatPelralixEntegrasyonu replaces it later.
        /// </summary>
        public static PelralixLicenseCheckResult CurrentLicense { get; set; } = new PelralixLicenseCheckResult { IsValid = false, Status = PelralixLicenseStatus.Bulunamadi, LisansTuru = "Ucretsiz" };

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The sponsor-sync flag short-circuits startup and no window is created. With explicit
            // shutdown mode the app stays alive until SyncSponsorSilentlyAndExitAsync calls
            // Shutdown in its finally block.
            if (e.Args.Any(a => a.Equals("--sync-sponsor", StringComparison.OrdinalIgnoreCase)))
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // The task is discarded so OnStartup can return and the dispatcher loop can run,
                // because the method's continuations and its final Dispatcher.Invoke depend on
                // that loop.
                _ = SyncSponsorSilentlyAndExitAsync();
                return;
            }

            // PELRALIX platform telemetri (sessiz, fire-and-forget)
            PelralixTelemetryClient.Baslat(
                UygulamaKodu, MevcutSurum, MevcutSurumKodu,
                "https://www.vendor.example", "WinFresh Pro",
                "Masaüstü", "Masaüstü");
            // The install report runs on a thread-pool task and is not awaited, so startup never
            // waits on the network.
            _ = Task.Run(async () => await PelralixTelemetryClient.KurulumBildirAsync());
            // Veri dizini
            Util.EnsureAppFolders();

            // Ayarlar (tema / dil uygulaması en başta; böylece ilk açılışta varsayılan tema gösterilmez)
            var s = Util.LoadSettings();
            ThemeManager.Apply(s.Tema);
            Loc.Apply(s.Dil);

            // Ana pencere
            var win = new MainWindow();
            // Setting MainWindow explicitly lets the beta dialog and the SDK windows use it as
            // their owner.
            MainWindow = win;
            win.Show();

            // ========== PELRALIX SDK INTEGRATION ==========
            BaslatPelralixEntegrasyonu();

            // -------- Beta süre kontrolü --------
            // Beta sürümde süre dolmuşsa kilit kalıcı işaretlenir ve uygulama kapatılır.
            if (Beta.IsBeta && Beta.ShouldBlock(s))
            {
                // The flag is written only on first detection, so later launches skip the save and
                // the log entry.
                if (!s.BetaSuresiDoldu)
                {
                    // İlk fark edilen an: kalıcı işaretle (saat geri alınsa bile kilit kalır).
                    s.BetaSuresiDoldu = true;
                    Util.SaveSettings(s);
                    Util.Log("BETA", "Beta süresi doldu — kalıcı kilit işaretlendi");
                }
                // The dialog is queued at Loaded priority so it opens after the main window has
                // loaded and can use it as owner. Shutdown runs only once the user closes this
                // modal dialog.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    var betaWin = new Views.BetaExpiredWindow();
                    var owner = MainWindow;
                    if (owner != null && owner.IsLoaded) betaWin.Owner = owner;
                    betaWin.ShowDialog();
                    Shutdown();
                }));
            }

            // Yakalanmamış istisnalar
            DispatcherUnhandledException += (_, args) =>
            {
                // The full type, message and stack trace go to the local log, while the user sees
                // only the message.
                Util.Log("UI", "İşlenmeyen istisna: " + args.Exception.GetType().Name + ": " +
                               args.Exception.Message + "\n" + args.Exception.StackTrace);
                _ = PelralixTelemetryClient.HataBildirAsync(args.Exception, "WinFreshPro_UI");
                MessageBox.Show(
                    "Beklenmeyen bir hata oluştu:\n" + args.Exception.Message +
                    "\n\n(Ayrıntı gecmis.log'a yazıldı)", "WinFresh Pro",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                // Marking the exception handled keeps the app running after the warning box
                // instead of letting it terminate.
                args.Handled = true;
            };
        }

        /// <summary>
        /// Waits up to five checks, three seconds apart, for a network, and proceeds even if none
        /// appears. It queries the license only on an installed non-beta build. For non-Pro users
        /// it then fetches the active sponsor. It always shuts down, whatever the outcome.
        /// </summary>
        private async Task SyncSponsorSilentlyAndExitAsync()
        {
            try
            {
                for (int i = 0; i < 5; i++)
                {
                    if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) break;
                    await Task.Delay(3000);
                }

                bool isPro = false;
                // Beta and portable builds skip the license query and count as non-Pro, matching
                // the normal startup path.
                if (!Beta.IsBeta && !AppInfo.IsPortable)
                {
                    var licCheck = await new PelralixLicenseClient().DogrulaAsync(UygulamaKodu, MevcutSurum);
                    isPro = licCheck.IsPro;
                }

                if (!isPro)
                {
                    var sponsor = new PelralixSponsorClient();
                    var syncTask = sponsor.GetirAktifSponsorAsync(UygulamaKodu, false);
                    // WhenAny caps the wait at 12 seconds. If the delay wins, the fetch is left
                    // running rather than cancelled, and shutdown follows.
                    await Task.WhenAny(syncTask, Task.Delay(12000));
                }
            }
            catch { }
            finally
            {
                // Dispatcher.Invoke runs Shutdown on the UI thread whichever thread the finally
                // block resumes on. It runs even after an exception has been swallowed.
                Dispatcher.Invoke(() => Shutdown());
            }
        }

        /// <summary>
        /// Queued at ApplicationIdle so the network calls start only after the main window and
        /// higher-priority startup work are processed. Steps run in order: a status check that can
        /// close the app, then license resolution into CurrentLicense, then an update check started
        /// in parallel. Next comes a modal sponsor splash for non-Pro users, and last the update
        /// prompt. Any exception is logged and the app keeps running.
        /// </summary>
        private void BaslatPelralixEntegrasyonu()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Func<Task>(async () =>
            {
                try
                {
                    // 1. Uygulama Durumu Kontrolü
                    var statusClient = new PelralixAppStatusClient();
                    var status = await statusClient.KontrolEtAsync(UygulamaKodu, MevcutSurum, "Windows");
                    // On a close order the title is chosen in this order: mandatory update, then
                    // the discontinued-version status, else a generic out-of-use title. An empty
                    // server message falls back to a default text.
                    if (status.KapatilsinMi)
                    {
                        string baslik = status.ZorunluGuncellemeMi ? "WinFresh Pro — Zorunlu Güncelleme" : 
                                        (string.Equals(status.Durum, "surum_sonlandirildi", StringComparison.OrdinalIgnoreCase) ? "WinFresh Pro — Sürüm Kullanımdan Kaldırıldı" : "WinFresh Pro — Kullanım Dışı");
                        string mesaj = !string.IsNullOrWhiteSpace(status.Mesaj) ? status.Mesaj : "Bu sürüm artık desteklenmemektedir.";
                        if (!string.IsNullOrWhiteSpace(status.YonlendirmeUrl))
                        {
                            var result = MessageBox.Show(mesaj + "\n\nYeni sürüm / indirme sayfasını açmak ister misiniz?", baslik, MessageBoxButton.YesNo, MessageBoxImage.Warning);
                            if (result == MessageBoxResult.Yes)
                            {
                                // Failure to open the page is ignored; the app still shuts down
                                // below. Only web addresses go to the shell, which would run a
                                // file or program link as well.
                                if (Uri.TryCreate(status.YonlendirmeUrl, UriKind.Absolute, out var sayfa) && (sayfa.Scheme == Uri.UriSchemeHttp || sayfa.Scheme == Uri.UriSchemeHttps))
                                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = status.YonlendirmeUrl, UseShellExecute = true }); } catch {}
                            }
                        }
                        else
                        {
                            MessageBox.Show(mesaj, baslik, MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        // Shutdown followed by return stops the sequence here, so a blocked
                        // version never reaches the license, sponsor or update steps.
                        Application.Current.Shutdown();
                        return;
                    }

                    // 2. Lisans Doğrulaması
                    if (Beta.IsBeta)
                    {
                        // Beta builds get a synthetic valid license of type "Beta" whose
                        // update-right end is the beta expiry. No license request is sent.
                        CurrentLicense = new PelralixLicenseCheckResult { IsValid = true, Status = PelralixLicenseStatus.Ok, LisansTuru = "Beta", Message = "Beta Sürümü (Süre Kısıtlamalı)", GuncellemeHakkiBitis = Beta.Expiry };
                        Util.Log("PELRALIX_SDK", "Beta sürüm devrede: Lisanslama sorgusu atlandı (Sponsor ve güncelleme kontrolleri aktif).");
                    }
                    else if (AppInfo.IsPortable)
                    {
                        // Portable builds get a not-found license of type "Portable", the same
                        // unlicensed shape as the default, and send no license request.
                        CurrentLicense = new PelralixLicenseCheckResult { IsValid = false, Status = PelralixLicenseStatus.Bulunamadi, LisansTuru = "Portable" };
                        Util.Log("PELRALIX_SDK", "Portable sürüm devrede: Lisanslama sistemi kesinlikle devre dışıdır (Lisanssız popup reklam gösterimi ve güncelleme kontrolleri aktiftir).");
                    }
                    else
                    {
                        var licClient = new PelralixLicenseClient();
                        // Only installed non-beta builds query the license server.
                        CurrentLicense = await licClient.DogrulaAsync(UygulamaKodu, MevcutSurum);
                        Util.Log("PELRALIX_SDK", string.Format("Lisans durumu: {0} - {1} (Geçerli: {2})", CurrentLicense.Status, CurrentLicense.LisansTuru, CurrentLicense.IsValid));
                    }
                    // 3. Güncelleme Kontrolü
                    var updateCheckTask = Task.Run(async () =>
                    {
                        try
                        {
                            var updateClient = new PelralixUpdateClient();
                            return await updateClient.GuncellemeKontrolEtAsync(UygulamaKodu, MevcutSurum);
                        }
                        catch { return null; }
                    });

                    // Non-Pro uygulamalarda reklam/sponsor penceresini HEMEN göster ve kapatılana (tamamlanana) kadar bekle
                    if (!CurrentLicense.IsPro)
                    {
                        var sponsorClient = new PelralixSponsorClient();
                        // The splash opens only when a campaign is active and at least one image
                        // source is present: media URL, local image path or Base64 image.
                        // ShowDialog blocks the sequence until the splash is closed.
                        var sponsor = await sponsorClient.GetirAktifSponsorAsync(UygulamaKodu, CurrentLicense.IsPro);
                        if (sponsor != null && sponsor.AktifKampanyaVarMi && (!string.IsNullOrWhiteSpace(sponsor.MedyaUrl) || !string.IsNullOrWhiteSpace(sponsor.YerelGorselYolu) || !string.IsNullOrWhiteSpace(sponsor.GorselBase64)))
                        {
                            var splashWin = new SponsorSplashWindow(sponsor);
                            var owner = MainWindow;
                            // The owner is set only when the main window has loaded; otherwise the
                            // dialog opens without an owner.
                            if (owner != null && owner.IsLoaded) splashWin.Owner = owner;
                            splashWin.ShowDialog();
                        }
                    }

                    // Reklam kapandıktan sonra güncelleme penceresini göster
                    try
                    {
                        // Awaited only after the splash closes, so the two modal windows never
                        // overlap.
                        var check = await updateCheckTask;
                        if (check != null && check.HasUpdate)
                        {
                            var updateWin = new WinFreshPro.Views.UpdatePromptWindow(check);
                            var owner = MainWindow;
                            if (owner != null && owner.IsLoaded) updateWin.Owner = owner;
                            updateWin.ShowDialog();
                        }
                    }
                    catch (Exception uiEx)
                    {
                        Util.Log("PELRALIX_SDK", "Güncelleme penceresi hatası: " + uiEx.Message);
                    }
                }
                catch (Exception ex)
                {
                    Util.Log("PELRALIX_SDK", "PELRALIX SDK başlatma hatası: " + ex.Message);
                }
            }));
        }
    }

    public static class AppInfo
    {
        /// <summary>
        /// Cached version string, filled on the first read of Version and reused afterwards.
        /// </summary>
        private static string? _version;

        /// <summary>
        /// Ana sürüm bilgisi. Exe file version (AssemblyInformationalVersion) olarak 
        /// yer alan sürüm string'i baz alınır (Örn: "1.0.0+sha" -> "1.0.0").
        /// </summary>
        public static string Version
        {
            get
            {
                // Resolution order: first the informational version with any "+build" suffix
                // removed, if it parses as a System.Version; then the assembly version as
                // Major.Minor.Build; else a fixed fallback. For example "2.3.1+abc" gives "2.3.1",
                // while "1.2-beta" fails to parse and falls through to the assembly version.
                if (string.IsNullOrEmpty(_version))
                {
                    try
                    {
                        var asm = typeof(AppInfo).Assembly;
                        var infoAttr = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>();
                        string? ver = infoAttr?.InformationalVersion;

                        // '+' sonrasındaki derleme bilgisi atılır
                        if (!string.IsNullOrWhiteSpace(ver))
                        {
                            var cleanVersion = ver.Split('+')[0].Trim();
                            if (System.Version.TryParse(cleanVersion, out _))
                            {
                                _version = cleanVersion;
                                return _version;
                            }
                        }

                        var v = asm.GetName().Version;
                        _version = v != null ? $"{v.Major}.{v.Minor}.{v.Build}" : "1.0.5";
                    }
                    catch 
                    { 
                        _version = "1.0.5"; 
                    }
                }
                return _version ?? "1.0.5";
            }
        }

        /// <summary>
        /// Arayüzde gösterilen görsel ve temizlenmiş sürüm etiketi: "V 1.0.3"
        /// </summary>
        public static string DisplayVersion => "V " + Version;

        /// <summary>
        /// Portable mode means any one of three marker files exists in the executable's base
        /// directory. Nothing caches the result, so the files are checked on every read.
        /// </summary>
        public static bool IsPortable
        {
            get
            {
                try
                {
                    var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                    return System.IO.File.Exists(System.IO.Path.Combine(baseDir, "portable")) ||
                           System.IO.File.Exists(System.IO.Path.Combine(baseDir, "portable.dat")) ||
                           System.IO.File.Exists(System.IO.Path.Combine(baseDir, "portable.flag"));
                }
                catch
                {
                    // Any file-system error counts as not portable.
                    return false;
                }
            }
        }

        /// <summary>Anasayfa ambleminde gösterilen edisyon: Beta / Portable / Pro / Standart.</summary>
        public static string Edition
        {
            get
            {
                // Beta and portable are checked before the license, so those builds never show
                // "Pro".
                if (Beta.IsBeta) return "Beta";
                if (IsPortable) return "Portable";
                var lic = App.CurrentLicense;
                if (lic != null && lic.IsValid && lic.IsPro) return "Pro";
                return "Standart";
            }
        }

        /// <summary>Üstteki rozette / bilgi notlarında kullanılan tam etiket: "V 1.0.3 (Standart)".</summary>
        public static string VersionBadge => Beta.IsBeta ? DisplayVersion + " Beta" : DisplayVersion + " (" + Edition + ")";
    }
}
