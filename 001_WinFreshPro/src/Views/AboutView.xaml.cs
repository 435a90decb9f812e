/*
 * Fills the About panel each time it loads. It shows the version badge and then picks one of three
 * layouts: beta (expiry line, with the licensing and portable panels hidden), portable (info panel
 * only), or installed (licensing panel with hardware ID and license status). Activation sends the
 * trimmed key, app code and current version to the license client. It stores the result in
 * App.CurrentLicense and redraws the status through GuncelleLisansGorunumu, which Fill also uses,
 * so both paths render the license the same way.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WinFreshPro.Core;

namespace WinFreshPro.Views
{
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
            // Fill runs on every Loaded event, not just once, so a view that is unloaded and shown
            // again re-reads the beta and license state.
            Loaded += (_, _) => Fill();
        }

        private void Fill()
        {
            TxtAboutVersion.Text = AppInfo.VersionBadge;

            // The beta check comes before the portable check, so a build that is both beta and
            // portable gets the beta layout.
            if (Core.Beta.IsBeta)
            {
                BetaTxt.Visibility = Visibility.Visible;
                // The expiry line takes one of two suffixes: if the beta has expired it ends with
                // an expired note, otherwise with Beta.RemainingDays as the days left.
                BetaTxt.Text = Core.Beta.ExpiredNow
                    ? $"Beta bitiş: {Core.Beta.ExpiryText} • Süre doldu"
                    : $"Beta bitiş: {Core.Beta.ExpiryText} • Kalan {Core.Beta.RemainingDays} gün";
                
                PnlLisanslama.Visibility = Visibility.Collapsed;
                PnlPortableBilgi.Visibility = Visibility.Collapsed;
            }
            else
            {
                BetaTxt.Visibility = Visibility.Collapsed;

                if (AppInfo.IsPortable)
                {
                    PnlLisanslama.Visibility = Visibility.Collapsed;
                    PnlPortableBilgi.Visibility = Visibility.Visible;
                }
                else
                {
                    PnlPortableBilgi.Visibility = Visibility.Collapsed;
                    PnlLisanslama.Visibility = Visibility.Visible;

                    // The hardware ID read and the license rendering share one try. If either
                    // throws, the status line shows the exception message instead of the license
                    // state.
                    try
                    {
                        TxtHwid.Text = PELRALIX.Client.Sdk.Hardware.PelralixHwidProvider.GetHwid();
                        GuncelleLisansGorunumu();
                    }
                    catch (Exception ex)
                    {
                        TxtLisansDurumu.Text = "Lisans bilgisi okunamadı: " + ex.Message;
                    }
                }
            }
        }

        private void GuncelleLisansGorunumu()
        {
            if (App.CurrentLicense.IsValid)
            {
                // A null GuncellemeHakkiBitis gives the fixed unlimited text instead of a
                // dd.MM.yyyy date.
                string sonGuncellemeTarihi = App.CurrentLicense.GuncellemeHakkiBitis?.ToString("dd.MM.yyyy") ?? "Süresiz";
                TxtLisansDurumu.Text = $"✓ {App.CurrentLicense.LisansTuru} Lisans Aktif • Güncelleme Bitiş: {sonGuncellemeTarihi} ({App.CurrentLicense.Message})";
                // SetResourceReference binds to the brush resource rather than copying it, so a
                // later change to Brush.OK or Brush.Warn recolours the text.
                TxtLisansDurumu.SetResourceReference(TextBlock.ForegroundProperty, "Brush.OK");
            }
            else
            {
                TxtLisansDurumu.Text = "ℹ\uFE0F Ücretsiz Sürüm • Ürünümüz ücretsiz olarak kullanıma sunulmuştur.";
                TxtLisansDurumu.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Warn");
            }
        }

        private void BtnKopyalaHwid_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies whatever TxtHwid currently holds; a clipboard exception turns into a
                // warning dialog instead of escaping the handler.
                Clipboard.SetText(TxtHwid.Text);
                ModernMessage.ShowInfo("Cihaz Donanım Kimliği (HWID) panoya kopyalandı.", "WinFresh Pro");
            }
            catch (Exception ex)
            {
                ModernMessage.ShowWarning("Kopyalama başarısız: " + ex.Message, "Hata");
            }
        }

        private async void BtnLisansEtkinlestir_Click(object sender, RoutedEventArgs e)
        {
            // The guards run in order (portable, then beta, then empty key), so portable and beta
            // builds never reach the license server.
            if (AppInfo.IsPortable)
            {
                ModernMessage.ShowInfo("Taşınabilir (portable) sürümlerde lisanslama sistemi bulunmaz. Bu sürüm sponsorlu olarak ücretsiz çalışır.", "WinFresh Pro");
                return;
            }

            if (Core.Beta.IsBeta)
            {
                ModernMessage.ShowInfo("Beta sürümleri lisanslanamaz. Bu sürüm belirtilen kullanım süresi boyunca geçerlidir.", "Bilgi");
                return;
            }

            // Text?.Trim() gives null when Text is null, and IsNullOrWhiteSpace rejects that as
            // well as an empty or blank key.
            string anahtar = TxtLisansAnahtari.Text?.Trim();
            if (string.IsNullOrWhiteSpace(anahtar))
            {
                ModernMessage.ShowWarning("Lütfen geçerli bir lisans anahtarı giriniz.", "Uyarı");
                return;
            }

            // The button stays disabled while the server call is awaited; finally re-enables it on
            // success, rejection and exception alike.
            BtnLisansEtkinlestir.IsEnabled = false;
            TxtLisansDurumu.Text = "Lisans sunucuda doğrulanıyor...";

            try
            {
                var client = new PELRALIX.Client.Sdk.License.PelralixLicenseClient();
                var result = await client.DogrulaAsync(App.UygulamaKodu, App.MevcutSurum, anahtar);

                // The result is stored app-wide whether or not it is valid, so a rejected key
                // replaces any license held before.
                App.CurrentLicense = result;
                GuncelleLisansGorunumu();

                if (result.IsValid)
                {
                    MessageBox.Show($"Tebrikler! WinFresh Pro {result.LisansTuru} lisansı başarıyla etkinleştirildi.", "Lisans Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
                    // The key box is cleared only on success, so a rejected key stays in place for
                    // editing.
                    TxtLisansAnahtari.Clear();
                }
                else
                {
                    MessageBox.Show($"Lisans etkinleştirilemedi:\n{result.Message}", "Lisans Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // On an exception App.CurrentLicense is left unchanged, and only the status text
                // switches to the failure message.
                MessageBox.Show($"Sunucu bağlantı hatası:\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                TxtLisansDurumu.Text = "Doğrulama başarısız oldu.";
            }
            finally
            {
                BtnLisansEtkinlestir.IsEnabled = true;
            }
        }

        private void HlnSite_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the shell open the URI with its default handler; any launch
            // error is ignored, and Handled stops the hyperlink from navigating on its own.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
            catch { }
            e.Handled = true;
        }
    }
}
