/*
 * Shows a themed modal message with an icon glyph, a theme brush and one or two buttons.
 * ModernMessage wraps it in one-call helpers. The primary button sets Result and DialogResult to
 * true. The secondary button or Escape sets them to false. Show returns true only when ShowDialog
 * returned true, so closing any other way also counts as false.
 */
using System.Windows;
using System.Windows.Controls;
using WinFreshPro.Core;

namespace WinFreshPro.Views;

public partial class ModernMessageBoxWindow : Window
{
    /// <summary>
    /// Defaults to false, so any close other than the primary button leaves it false.
    /// </summary>
    public bool Result { get; private set; }

    public ModernMessageBoxWindow(string message, string title = "WinFresh Pro", ModernMessageIcon icon = ModernMessageIcon.Info, ModernMessageButtons buttons = ModernMessageButtons.Ok)
    {
        InitializeComponent();

        // A blank title falls back to the product name, as does the default argument.
        TxtTitle.Text = string.IsNullOrWhiteSpace(title) ? "WinFresh Pro" : title;
        TxtMessage.Text = message;
        ConfigureIcon(icon);
        ConfigureButtons(buttons);

        // Escape tuşu pencereyi iptal sonucuyla kapatır
        this.PreviewKeyDown += (s, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Result = false;
                DialogResult = false;
                Close();
            }
        };
    }

    private void ConfigureIcon(ModernMessageIcon icon)
    {
        switch (icon)
        {
            case ModernMessageIcon.Warning:
                TxtIcon.Text = "!";
                // SetResourceReference binds the brush by key dynamically, so a swapped theme
                // dictionary recolours the glyph.
                TxtIcon.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Warn");
                break;
            case ModernMessageIcon.Error:
                TxtIcon.Text = "✕";
                TxtIcon.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Danger");
                break;
            case ModernMessageIcon.Success:
                TxtIcon.Text = "✓";
                TxtIcon.SetResourceReference(TextBlock.ForegroundProperty, "Brush.OK");
                break;
            case ModernMessageIcon.Question:
                TxtIcon.Text = "?";
                TxtIcon.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Accent");
                break;
            case ModernMessageIcon.Info:
            // Info and any unlisted enum value share the same glyph and accent brush.
            default:
                TxtIcon.Text = "ℹ";
                TxtIcon.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Accent");
                break;
        }
    }

    private void ConfigureButtons(ModernMessageButtons buttons)
    {
        switch (buttons)
        {
            case ModernMessageButtons.OkCancel:
                BtnSecondary.Visibility = Visibility.Visible;
                BtnSecondary.Content = "İptal";
                BtnPrimary.Content = "Tamam";
                break;
            case ModernMessageButtons.YesNo:
                BtnSecondary.Visibility = Visibility.Visible;
                BtnSecondary.Content = "Hayır";
                BtnPrimary.Content = "Evet";
                break;
            case ModernMessageButtons.Ok:
            default:
                // With Ok only the primary button stays visible, so Escape is the only way to get
                // a false result.
                BtnSecondary.Visibility = Visibility.Collapsed;
                BtnPrimary.Content = "Tamam";
                break;
        }
        // Focus starts on the primary button whatever the button set.
        BtnPrimary.Focus();
    }

    private void BtnPrimary_Click(object sender, RoutedEventArgs e)
    {
        Result = true;
        DialogResult = true;
        Close();
    }

    private void BtnSecondary_Click(object sender, RoutedEventArgs e)
    {
        Result = false;
        DialogResult = false;
        Close();
    }
}

public static class ModernMessage
{
    public static bool Show(string message, string title = "WinFresh Pro", ModernMessageIcon icon = ModernMessageIcon.Info, ModernMessageButtons buttons = ModernMessageButtons.Ok, Window owner = null)
    {
        var dialog = new ModernMessageBoxWindow(message, title, icon, buttons)
        {
            Owner = owner ?? System.Windows.Application.Current?.MainWindow
        };
        // ShowDialog returns a nullable bool; null, from a close without DialogResult, counts as
        // false.
        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// Info, warning and error discard the result, since they show a single OK button.
    /// </summary>
    public static void ShowInfo(string message, string title = "Bilgilendirme", Window owner = null) => 
        Show(message, title, ModernMessageIcon.Info, ModernMessageButtons.Ok, owner);

    public static void ShowWarning(string message, string title = "Uyarı", Window owner = null) => 
        Show(message, title, ModernMessageIcon.Warning, ModernMessageButtons.Ok, owner);

    public static void ShowError(string message, string title = "Hata", Window owner = null) => 
        Show(message, title, ModernMessageIcon.Error, ModernMessageButtons.Ok, owner);

    /// <summary>
    /// Yes/No buttons; returns true only when the user picks Yes.
    /// </summary>
    public static bool ShowQuestion(string message, string title = "Onay", Window owner = null) => 
        Show(message, title, ModernMessageIcon.Question, ModernMessageButtons.YesNo, owner);
}
