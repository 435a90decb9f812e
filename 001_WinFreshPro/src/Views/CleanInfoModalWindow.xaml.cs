/*
 * Informational window whose only behavior is closing itself when its close button is clicked.
 */
using System.Windows;

namespace WinFreshPro.Views
{
    public partial class CleanInfoModalWindow : Window
    {
        public CleanInfoModalWindow()
        {
            InitializeComponent();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
