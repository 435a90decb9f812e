/*
 * Window showing the beta's expiry moment as dd.MM.yyyy HH:mm, with a button that only closes it.
 */
using System.Windows;
using WinFreshPro.Core;

namespace WinFreshPro.Views
{
    public partial class BetaExpiredWindow : Window
    {
        public BetaExpiredWindow()
        {
            InitializeComponent();
            SubTb.Text = $"Son kullanma: {Beta.ExpiryMoment:dd.MM.yyyy HH:mm}";
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
