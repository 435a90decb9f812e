/*
 * Update prompt dialog built from a check result. On Update it disables both buttons, shows a
 * progress panel and downloads the package through PelralixUpdateClient, reporting percentages; if
 * an existing file comes back, it starts the silent install. Cancel, window close and disposal all
 * cancel the shared CancellationTokenSource, which ends a running download with
 * OperationCanceledException. A failed download or any other error re-enables the buttons so the
 * user can retry.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PELRALIX.Client.Sdk.Models;
using PELRALIX.Client.Sdk.Telemetry;
using PELRALIX.Client.Sdk.Update;

namespace WinFreshPro.Views
{
    public partial class UpdatePromptWindow : Window, IDisposable
    {
        private readonly PelralixUpdateCheckResult _updateResult;
        /// <summary>
        /// Shared by Cancel, Dispose and the download call; Dispose disposes it, so it is unusable
        /// after the window closes.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private bool _disposed = false;

        public UpdatePromptWindow(PelralixUpdateCheckResult updateResult)
        {
            InitializeComponent();
            // A null result is rejected here; an empty YeniSurum leaves the label's designer text
            // unchanged.
            _updateResult = updateResult ?? throw new ArgumentNullException(nameof(updateResult));
            
            if (!string.IsNullOrWhiteSpace(_updateResult.YeniSurum))
            {
                TxtYeniSurum.Text = $"V {_updateResult.YeniSurum}";
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the state check.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void Iptal_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling first makes a running download throw; Guncelle_Click's catch then treats
            // that as declined.
            _cts.Cancel();
            this.DialogResult = false;
            this.Close();
        }

        private async void Guncelle_Click(object sender, RoutedEventArgs e)
        {
            // With Cancel disabled, closing the window is the only way to stop the download.
            BtnGuncelle.IsEnabled = false;
            BtnIptal.IsEnabled = false;
            PnlIlerleme.Visibility = Visibility.Visible;
            TxtIlerlemeDurum.Text = "Güncelleme paketi indiriliyor...";

            // A Progress created on the UI thread posts its reports back to it, so the bar and
            // label are set directly.
            var progress = new Progress<int>(pct =>
            {
                PbIndirme.Value = pct;
                TxtIlerlemeYuzde.Text = $"%{pct}";
            });

            try
            {
                var updateClient = new PelralixUpdateClient(null, null);
                string msiPath = await updateClient.SessizIndirAsync(
                    App.UygulamaKodu,
                    _updateResult.YeniSurum,
                    _updateResult.IndirmeJetonu,
                    _updateResult.Sha256Hash,
                    progress,
                    _cts.Token
                );

                // A null, empty or missing path counts as a failed download.
                if (!string.IsNullOrEmpty(msiPath) && System.IO.File.Exists(msiPath))
                {
                    TxtIlerlemeDurum.Text = "Kurulum başlatılıyor...";
                    await Task.Delay(500);
                    updateClient.SessizKurulumuBaslat(msiPath, true);
                }
                else
                {
                    MessageBox.Show("Güncelleme paketi indirilemedi veya doğrulanamadı. Lütfen internet bağlantınızı kontrol edip tekrar deneyiniz.", 
                                    "Güncelleme Hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
                    ResetButtons();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the dialog as declined instead of showing an error; the ✕ has
                // already closed it (OnClosed disposes).
                if (!_disposed)
                {
                    this.DialogResult = false;
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                // The telemetry call is not awaited, so the message box shows without waiting for
                // the report.
                PelralixTelemetryClient.HataBildirAsync(ex, "WinFreshPro_UpdatePrompt", null);
                MessageBox.Show($"Güncelleme sırasında bir hata oluştu:\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                ResetButtons();
            }
        }

        /// <summary>
        /// Restores the pre-download state; the progress bar keeps its last value until the next
        /// report.
        /// </summary>
        private void ResetButtons()
        {
            BtnGuncelle.IsEnabled = true;
            BtnIptal.IsEnabled = true;
            PnlIlerleme.Visibility = Visibility.Collapsed;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // _disposed turns repeated calls into no-ops, and it tells the cancel handler that the
            // window is already closed.
            if (!_disposed)
            {
                if (disposing)
                {
                    _cts.Cancel();
                    _cts.Dispose();
                }
                _disposed = true;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Every close disposes, which cancels any download still running.
            this.Dispose();
        }
    }
}
