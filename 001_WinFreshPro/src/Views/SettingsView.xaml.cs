/*
 * Loads the saved settings into the controls each time the view is shown, and writes them back as
 * the user edits. The permanent-delete checkbox saves at once. The default-folder box saves
 * through a 450 ms timer that restarts on every keystroke. Exclusions are added and removed
 * case-insensitively and saved immediately, and a language change is applied, saved and logged.
 * Every handler changes and saves the same `_s` object, which `Load` replaces with a freshly
 * loaded copy each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WinFreshPro.Core;

namespace WinFreshPro.Views;

public partial class SettingsView : UserControl
{
  private Util.Settings _s = new();
  /// <summary>
  /// Set after the first `Load` so these handlers are attached only once, because `Loaded` can fire
  /// again and a second subscription would save twice per change.
  /// </summary>
  private bool _wired;
  private readonly DispatcherTimer _folderSaveTimer = new()
  {
    Interval = TimeSpan.FromMilliseconds(450)
  };

  public SettingsView()
  {
    this.InitializeComponent();
    Loaded += (_, _) => Load();
  }

  private void Load()
  {
    _s = Util.LoadSettings();
    if (!_wired)
    {
      // Toggle derhal yazılsın.
      ChkPermanent.Checked += (_, _) => Save();
      ChkPermanent.Unchecked += (_, _) => Save();

      // Metinde her harf için dosya yazma; kısa gecikmeyle tek sefer kaydet.
      _folderSaveTimer.Tick += (_, _) =>
      {
        _folderSaveTimer.Stop();
        Save();
      };
      // Calling `Stop` then `Start` resets the interval, so five keystrokes typed 100 ms apart
      // produce one save, about 450 ms after the last one.
      TxtDefaultFolder.TextChanged += (_, _) =>
      {
        _folderSaveTimer.Stop();
        _folderSaveTimer.Start();
      };
      _wired = true;
    }

    // The folder box is filled first: checking the box saves, and would save an empty folder.
    TxtDefaultFolder.Text = _s.VarsayilanKlasor;
    ChkPermanent.IsChecked = _s.KaliciSil;
    // A new list instance is assigned each time, so `ItemsSource` receives a different value and
    // the list redraws.
    LstEx.ItemsSource = new List<string>(_s.Istisnalar);
    GainTxt.Text = Util.Human(_s.ToplamKazancaBayt);
    LastCleanTxt.Text = "Son temizlik: " + (_s.SonTemizlik ?? "—");
    LstLog.ItemsSource = Util.ReadLogTail(120);
    CmbSettingsDil.ItemsSource = Loc.Languages;
    CmbSettingsDil.SelectedValuePath = "Key";
    // Setting `SelectedValue` may raise `SelectionChanged`, and the handler below returns early
    // because the key equals the stored language.
    CmbSettingsDil.SelectedValue = Loc.Normalize(_s.Dil);
  }

  private void CmbSettingsDil_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    var key = CmbSettingsDil?.SelectedValue as string;
    if (key == null) return;
    // Skips a selection that matches the current setting, such as the one made by `Load`, so
    // nothing is applied, saved or logged again.
    if (Loc.Normalize(_s.Dil) == key) return;
    Loc.Apply(key);
    _s.Dil = key;
    Util.SaveSettings(_s);
    Util.Log("AYAR", "Dil değiştirildi (ayarlar): " + key);
  }

  private void Save()
  {
    // Both values are read from the controls, so a save triggered by either control writes the
    // current state of both.
    _s.KaliciSil = ChkPermanent.IsChecked == true;
    _s.VarsayilanKlasor = TxtDefaultFolder.Text.Trim();
    Util.SaveSettings(_s);
  }

  private void LstEx_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
  }

  private void BtnAdd_Click(object sender, RoutedEventArgs e)
  {
    string value = TbExclude.Text.Trim();
    if (string.IsNullOrWhiteSpace(value))
      return;
    // Surrounding quotes are removed, so a pasted `"C:\Temp"` is stored as `C:\Temp`, and an entry
    // that differs only in case is rejected.
    value = value.Trim('"');
    if (_s.Istisnalar.Contains(value, StringComparer.OrdinalIgnoreCase))
      return;
    _s.Istisnalar.Add(value);
    Util.SaveSettings(_s);
    TbExclude.Text = "";
    LstEx.ItemsSource = new List<string>(_s.Istisnalar);
    Util.Log("AYAR", "İstisna eklendi: " + value);
  }

  private void BtnRemove_Click(object sender, RoutedEventArgs e)
  {
    if (LstEx.SelectedItem is not string sel)
      return;
    // Removes every entry equal to the selection regardless of case, not just the first.
    _s.Istisnalar.RemoveAll(x => x.Equals(sel, StringComparison.OrdinalIgnoreCase));
    Util.SaveSettings(_s);
    LstEx.ItemsSource = new List<string>(_s.Istisnalar);
    Util.Log("AYAR", "İstisna kaldırıldı: " + sel);
  }

  private void BtnAdmin_Click(object sender, RoutedEventArgs e)
  {
    Util.ReAsAdmin();
  }

  private void BtnBackupDir_Click(object sender, RoutedEventArgs e)
  {
    Util.OpenFolder(Util.BackupDir);
  }

  private void BtnLogDir_Click(object sender, RoutedEventArgs e)
  {
    Util.OpenFolder(Util.LogFile);
  }

  private void BtnOpenDefaultFolder_Click(object sender, RoutedEventArgs e)
  {
    string? path = TxtDefaultFolder.Text.Trim();
    // An empty box falls back to the user's Documents folder.
    if (string.IsNullOrWhiteSpace(path))
      path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
    Util.OpenFolder(path);
  }
}
