/*
 * Shows live cleaning progress and lets the user stop the run. The caller owns the
 * CancellationTokenSource and passes it in; this window only cancels it and never closes itself.
 */
using System.Windows;
using WinFreshPro.Core;
using static WinFreshPro.Core.JunkEngine;

namespace WinFreshPro.Views
{
    public partial class CleaningProgressWindow : Window
    {
        private readonly System.Threading.CancellationTokenSource _cts;

        public CleaningProgressWindow(System.Threading.CancellationTokenSource cts)
        {
            InitializeComponent();
            _cts = cts;
        }

        public void UpdateProgress(CleanProgressInfo info)
        {
            // Invoke runs the update on the UI thread and blocks the calling thread until it
            // finishes, so progress can be reported from a background thread.
            this.Dispatcher.Invoke(() =>
            {
                // A blank title or item keeps the previously shown text, while the counters are
                // refreshed on every call.
                if (!string.IsNullOrWhiteSpace(info.RuleTitle))
                {
                    TxtRuleTitle.Text = $"Temizleniyor: {info.RuleTitle}";
                }
                if (!string.IsNullOrWhiteSpace(info.CurrentItem))
                {
                    TxtCurrentPath.Text = info.CurrentItem;
                }
                TxtDeletedCount.Text = $"{info.TotalDeletedFiles:N0} Dosya";
                TxtFreedSpace.Text = WinFreshPro.Core.Util.Human(info.TotalFreedBytes);
            });
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled before cancelling so that stopping can be requested only once
            // from this window.
            BtnStop.IsEnabled = false;
            BtnStop.Content = "Durduruluyor…";
            TxtStatus.Text = "Temizlik durduruluyor, kalan öğeler korunuyor…";
            _cts.Cancel();
        }
    }
}
