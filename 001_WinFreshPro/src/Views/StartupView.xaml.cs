/*
 * Shows the startup entries returned by `StartupEngine` as display rows, and toggles or deletes
 * the selected entry on a worker thread before rebuilding the list. `_items` holds the engine's
 * objects from the last refresh. Each row keeps its engine object, so a selected row leads back to
 * the object the engine acts on. A refresh error is shown in a message box, while a failed toggle
 * or delete is logged and shown as a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WinFreshPro.Core;

namespace WinFreshPro.Views;

public partial class StartupView : UserControl
{
  private List<StartupItem> _items = [];

  public StartupView()
  {
    this.InitializeComponent();
    Loaded += (_, _) => Refresh();
  }

  private void Refresh()
  {
    try
    {
      _items = StartupEngine.ListAll();
      // Unnamed entries show a placeholder, and commands longer than 90 characters are cut, so a
      // 120-character command shows its first 90 followed by an ellipsis.
      Lst.ItemsSource = _items.Select(i => new RowView
      {
        Item = i,
        State = i.Enabled ? "Aktif" : "Kapalı",
        Name = string.IsNullOrWhiteSpace(i.Name) ? "(bilinmiyor)" : i.Name,
        Command = i.Command.Length > 90 ? i.Command.Substring(0, 90) + "…" : i.Command,
        Source = i.SrcText
      }).ToList();
      // With 12 items of which 5 are enabled, this reads "12 öğe • 5 aktif".
      CountTb.Text = $"{_items.Count} öğe • {_items.Count(i => i.Enabled)} aktif";
    }
    catch (Exception ex)
    {
      System.Windows.MessageBox.Show("Yenileme hatası: " + ex.Message, "Başlangıç", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
    }
  }

  /// <summary>
  /// Returns null when nothing is selected or the selection isn't a `RowView`.
  /// </summary>
  private StartupItem? SelectedItem() => (Lst.SelectedItem as RowView)?.Item;

  private async void BtnToggle_Click(object sender, RoutedEventArgs e)
  {
    var it = SelectedItem();
    if (it == null)
      return;
    (bool ok, string msg) = await Task.Run(() =>
    {
      bool o = StartupEngine.Toggle(it, out string? m);
      return (o, m ?? "");
    });
    Util.Log("STARTUP", $"Toggle {it.Name}: {(ok ? "ok" : msg)}");
    if (!ok)
      System.Windows.MessageBox.Show(msg, "Başlangıç", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
    Refresh();
    // The state reported here comes from the list reloaded by `Refresh`, found by the first entry
    // with the same name, rather than from `it`.
    Nav.SetStatus("Başlangıç: " + it.Name + " " + (ok ? "→ " + (_items.FirstOrDefault(x => x.Name == it.Name)?.Enabled == true ? "aktif" : "kapalı") : "değiştirilemedi"));
  }

  private async void BtnDelete_Click(object sender, RoutedEventArgs e)
  {
    var it = SelectedItem();
    if (it == null)
      return;
    // No is the default button, and any answer other than Yes cancels the delete.
    if (System.Windows.MessageBox.Show($"\"{it.Name}\" başlangıç öğesi silinsin mi?\n\nSilme öncesi kayıt defteri yedeklemesi otomatik yapılır (.reg).", "Onay", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
      return;
    (bool ok, string msg) = await Task.Run(() =>
    {
      bool o = StartupEngine.DeleteEntry(it, out string? m);
      return (o, m ?? "");
    });
    Util.Log("STARTUP", $"Sil {it.Name}: {(ok ? "ok" : msg)}");
    if (!ok)
      System.Windows.MessageBox.Show(msg, "Başlangıç", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
    Refresh();
  }

  private void BtnRefresh_Click(object sender, RoutedEventArgs e)
  {
    Refresh();
  }

  /// <summary>
  /// An immutable row whose required init-only properties must all be set. `Item` carries the
  /// engine object that the toggle and delete actions use.
  /// </summary>
  public sealed class RowView
  {
    public required string State
    {
      get;
      init;
    }

    public required string Name
    {
      get;
      init;
    }

    public required string Command
    {
      get;
      init;
    }

    public required string Source
    {
      get;
      init;
    }

    public required StartupItem Item
    {
      get;
      init;
    }
  }
}
