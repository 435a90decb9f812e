/*
 * Checks the feedback form, saves it as a timestamped UTF-8 text file in a feedback folder under
 * the app folder, logs it, then opens the default mail handler through a mailto link with the
 * subject and body filled in. A failure in any of these steps shows an error, leaves the form as
 * it was and skips the clearing.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using WinFreshPro.Core;

namespace WinFreshPro.Views
{
    public partial class FeedbackView : System.Windows.Controls.UserControl
    {
        // Hedef e-posta
        private const string DestMail = "geribildirim@winfresh.example";

        public FeedbackView()
        {
            InitializeComponent();
        }

        private void TbMsg_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Recomputed on every edit; the handler only reports the length against 4000 and does
            // not cut the text.
            CounterTb.Text = $"{TbMsg.Text.Length} / 4000";
        }

        private void BtnSend_Click(object sender, RoutedEventArgs e)
        {
            string name  = TbName.Text.Trim();
            string mail  = TbMail.Text.Trim();
            // Falls back to a default type when nothing is selected or the item has no content.
            string type  = (CmbType.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Öneri";
            string msg   = TbMsg.Text.Trim();

            // Doğrulama
            if (string.IsNullOrWhiteSpace(mail) || !mail.Contains('@') || mail.Length < 5)
            {
                System.Windows.MessageBox.Show("Lütfen geçerli bir e-posta adresi girin.", "Geri Bildirim", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(msg))
            {
                System.Windows.MessageBox.Show("Mesaj alanı boş olamaz.", "Geri Bildirim", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 1) GeriBildirim klasörüne kaydet
            try
            {
                string klasor = System.IO.Path.Combine(Util.AppFolder, "GeriBildirim");
                Directory.CreateDirectory(klasor);
                // The name has one-second resolution and WriteAllText replaces an existing file,
                // so two sends within the same second share one file.
                string dosyaAdi  = $"geribildirim_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
                string dosyaYolu = System.IO.Path.Combine(klasor, dosyaAdi);
                File.WriteAllText(dosyaYolu,
                    $"WinFresh Pro Geri Bildirim\n" +
                    $"Tarih: {DateTime.Now:dd.MM.yyyy HH:mm}\n" +
                    $"Ad: {name}\n" +
                    $"E-posta: {mail}\n" +
                    $"Tür: {type}\n\n" +
                    $"{msg}\n",
                    System.Text.Encoding.UTF8);

                Util.Log("GERIBILDIRIM", $"{type} — {mail} (yerel kayıt: {dosyaAdi})");

                // 2) mailto ile gönder
                string subject = Uri.EscapeDataString($"WinFresh Pro Geri Bildirim — {type}");
                // EscapeDataString percent-encodes newlines, spaces, '&' and '?' so the form text
                // cannot break the mailto query.
                string body    = Uri.EscapeDataString(
                    $"Ad: {name}\nE-posta: {mail}\nTür: {type}\n\n{msg}");
                string mailto  = $"mailto:{DestMail}?subject={subject}&body={body}";

                // UseShellExecute lets the shell hand the mailto scheme to the registered mail app
                // instead of trying to run it as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName        = mailto,
                    UseShellExecute = true
                });

                System.Windows.MessageBox.Show(
                    $"Geri bildiriminiz kaydedildi ve e-posta uygulamanızda hazırlandı.\n" +
                    $"Lütfen açılan e-posta penceresinden gönderin.\n\n" +
                    $"Yerel kayıt: {klasor}",
                    "Geri Bildirim", MessageBoxButton.OK, MessageBoxImage.Information);

                // Formu temizle (isteğe bağlı: mailto her zaman çalışmayabilir)
                TbMsg.Text = "";
                Nav.SetStatus("Geri bildirim hazırlandı — yerel kopya kaydedildi");
            }
            catch (Exception ex)
            {
                // Any failure in creating the folder, writing, logging or launching the mail app
                // ends here.
                System.Windows.MessageBox.Show("Gönderim hatası: " + ex.Message, "Geri Bildirim", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
