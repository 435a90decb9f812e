/*
 * Shows the outcome of a cleaning run from a CleanReport. It displays the deleted-file count and
 * the freed space, then shows either a list of failed items or a success panel, depending on
 * whether any file failed. All the work happens once, in the constructor.
 */
using System.Linq;
using System.Windows;
using WinFreshPro.Core;
using static WinFreshPro.Core.JunkEngine;

namespace WinFreshPro.Views
{
    public partial class CleanResultWindow : Window
    {
        public CleanResultWindow(CleanReport report)
        {
            InitializeComponent();

            TxtDeletedFiles.Text = $"{report.TotalDeletedFiles:N0} Dosya";
            TxtFreedSpace.Text = $"Kazanılan: {Util.Human(report.TotalFreedBytes)}";

            // Only a positive failure count shows the failure list. Otherwise the list and its
            // header are hidden and the success panel is shown, so exactly one of the two views is
            // visible.
            if (report.TotalFailedFiles > 0)
            {
                TxtFailedFiles.Text = $"{report.TotalFailedFiles:N0} Dosya";
                TxtFailedSub.Text = "Kilitli veya yetki gerekli";
                TxtFailedHeader.Visibility = Visibility.Visible;
                FailedLst.Visibility = Visibility.Visible;
                AllSuccessPanel.Visibility = Visibility.Collapsed;

                // Each failed item becomes a FailedRow whose size is already formatted by
                // Util.Human. ToList builds a new list for the control to bind to.
                var rows = report.FailedItems.Select(f => new FailedRow
                {
                    RuleTitle = f.RuleTitle,
                    DisplayPath = f.DisplayPath,
                    SizeText = Util.Human(f.Size),
                    Reason = f.Reason
                }).ToList();
                FailedLst.ItemsSource = rows;
            }
            else
            {
                TxtFailedFiles.Text = "0 Dosya";
                TxtFailedSub.Text = "Tüm öğeler temizlendi";
                TxtFailedHeader.Visibility = Visibility.Collapsed;
                FailedLst.Visibility = Visibility.Collapsed;
                AllSuccessPanel.Visibility = Visibility.Visible;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult only works if the window was opened with ShowDialog, which then
            // returns true to the caller.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// A display-only row for the failed list; all four strings must be set when it is created
        /// and cannot change afterwards.
        /// </summary>
        public sealed class FailedRow
        {
            public required string RuleTitle { get; init; }
            public required string DisplayPath { get; init; }
            public required string SizeText { get; init; }
            public required string Reason { get; init; }
        }
    }
}
