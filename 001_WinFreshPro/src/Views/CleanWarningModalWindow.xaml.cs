/*
 * Modal confirmation shown before cleaning. Yes sets DialogResult to true and No sets it to false,
 * and the caller continues only on true.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using WinFreshPro.Core;

namespace WinFreshPro.Views;

public partial class CleanWarningModalWindow
{
    public CleanWarningModalWindow(List<CleanRule>? rules = null)
    {
        InitializeComponent();
    }

    private void BtnYes_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
    private void BtnNo_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
