/*
 * Hosts the app shell. A side list picks pages, each created on first use and then reused. Other
 * pages switch tabs or set the status text through the static Nav events. The top bar shows user,
 * role, any Microsoft account and either version or beta info, with theme and language pickers
 * that save and apply choices at once. A selection is treated as programmatic when it matches the
 * saved value, so it is not saved again.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WinFreshPro.Core;
using WinFreshPro.Views;

namespace WinFreshPro;

public partial class MainWindow : Window
{
    // Sayfalar ilk istendiklerinde bir kez yaratılır ve önbellekte tutulur;
    // sekmeler arasında geçişte aynı örnek yeniden gösterilir.
    private UserControl? _dash, _clean, _disk, _start, _dupe, _apps, _priv, _reg, _themeBg, _settings, _fb, _about;

    public MainWindow()
    {
        InitializeComponent();
        // Nav_Go only changes the side-list selection, and SideNav_SelectionChanged then loads the
        // page, so both routes share one path.
        Nav.Navigate += Nav_Go;
        Nav.StatusRequested += t => StatusTxt.Text = t;
        // Pencere yüklendiğinde içerik yoksa seçili (yoksa ana) sayfa gösterilir.
        Loaded += (_, _) => Host.Content ??= PageOf(((SideNav.SelectedItem as ListBoxItem)?.Tag as string) ?? "dash");

        // Ayarları oku: kayıtlı tema ve dili seçili göster (programatik atama
        // SelectionChanged içinde ayarla karşılaştırılarak yok sayılır).
        var s = Util.LoadSettings();
        CmbTema.ItemsSource = ThemeManager.List;
        CmbTema.SelectedValuePath = "Key";
        CmbTema.SelectedValue = ThemeManager.Normalize(s.Tema);
        CmbDil.ItemsSource = Loc.Languages;
        CmbDil.SelectedValuePath = "Key";
        CmbDil.SelectedValue = Loc.Normalize(s.Dil);
        UpdateUserAndRoleInfo();
        // Any language change, including one made outside the top bar, re-renders the localized
        // role text and syncs the combo. The inequality check avoids a redundant selection.
        Loc.LanguageChanged += lang =>
        {
            UpdateUserAndRoleInfo();
            if (CmbDil.SelectedValue as string != lang) CmbDil.SelectedValue = lang;
        };
    }

    // ---- Kullanıcı / rol / sürüm bilgisi (üst çubuk) ----
    private async void UpdateUserAndRoleInfo()
    {
        // Name and role show at once. The email lookup runs on the thread pool and is appended
        // when it returns, and the remove-account button stays hidden unless an email is found.
        string roleText = Util.IsAdministrator ? Loc.T("Loc.RoleAdmin", "Yönetici") : Loc.T("Loc.RoleStandard", "Standart");
        UserInfoTb.Text = $"[{Environment.UserName} - {roleText}]";
        BtnRemoveMsAccount.Visibility = Visibility.Collapsed;

        string msEmail = await System.Threading.Tasks.Task.Run(() => Util.GetMicrosoftAccountEmail());
        if (!string.IsNullOrWhiteSpace(msEmail))
        {
            UserInfoTb.Text = $"[{Environment.UserName} - {roleText} • {msEmail}]";
            BtnRemoveMsAccount.Visibility = Visibility.Visible;
        }

        if (Util.IsAdministrator)
        {
            AdminBadgeTb.Text = Loc.T("Loc.RoleAdmin", "Yönetici");
            // Resource references rather than fixed brushes, so the badge colors follow later
            // theme switches.
            AdminBadge.SetResourceReference(Border.BackgroundProperty, "Brush.OK");
            AdminBadgeTb.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Card");
        }
        else
        {
            AdminBadgeTb.Text = Loc.T("Loc.RoleStandard", "Standart");
        }

        // Beta sürümde bitiş tarihi ve kalan gün (ya da süre doldu) gösterilir;
        // diğer sürümlerde sürüm rozeti yazılır.
        var s = Util.LoadSettings();
        if (Beta.IsBeta)
        {
            BetaExpiryHeaderTb.Visibility = Visibility.Visible;
            // Beta shows the expiry and either "expired" or the remaining days, for example
            // "expiry • Kalan 12 gün". Other builds show a badge such as "V 1.2.3 (Pro)".
            BetaTb.Text = Beta.ShouldBlock(s)
                ? $"{Beta.ExpiryText} • {Loc.T("Loc.BetaExpired", "Süre doldu")}"
                : $"{Beta.ExpiryText} • {Loc.T("Loc.BetaRemaining", "Kalan")} {Beta.RemainingDays} {Loc.T("Loc.BetaDays", "gün")}";
        }
        else
        {
            BetaExpiryHeaderTb.Visibility = Visibility.Collapsed;
            BetaTb.Text = AppInfo.VersionBadge;
        }
    }

    // ---- Tema / Dil seçimi (üst çubuk) ----
    private void CmbDil_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var key = CmbDil?.SelectedValue as string;
        if (key == null) return;
        var s = Util.LoadSettings();
        // A selection equal to the saved language is treated as programmatic and ignored, so
        // reselecting the current language does nothing.
        if (Loc.Normalize(s.Dil) == key) return; // programatik atama
        Loc.Apply(key);
        s.Dil = key;
        Util.SaveSettings(s);
        Util.Log("AYAR", "Dil değiştirildi (üst çubuk): " + key);
        StatusTxt.Text = Loc.T("Loc.Ready", "Hazır");
    }

    private void CmbTema_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var key = CmbTema?.SelectedValue as string;
        if (key == null) return;
        var s = Util.LoadSettings();
        // Same guard as the language picker. The status label names Light and Dark, and any other
        // key is reported as the orange theme.
        if (ThemeManager.Normalize(s.Tema) == key) return; // programatik atama
        ThemeManager.Apply(key);
        s.Tema = key;
        Util.SaveSettings(s);
        Util.Log("AYAR", "Tema değiştirildi (üst çubuk): " + key);
        StatusTxt.Text = "Tema uygulandı: " + (key == "Light" ? "Açık" : key == "Dark" ? "Koyu" : "Turuncu");
    }

    /// <summary>Üst çubuk menüdeki Ayarlar düğmesi — Ayarlar sayfasına geçirir.</summary>
    private void BtnSettings_Click(object sender, RoutedEventArgs e)
    {
        // Selecting the list item routes through SideNav_SelectionChanged. If no item carries the
        // settings tag, the page is shown directly without changing the selection.
        if (SideNav.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag as string == "settings") is ListBoxItem item) item.IsSelected = true;
        else Host.Content = PageOf("settings");
    }

    // =================== Sayfa yaşam döngüsü ===================
    /// <summary>İçten istenen sayfayı hazır önbellekten döndürür; yoksa bir kez yaratır.</summary>
    private UserControl PageOf(string key) => key switch
    {
        "clean" // önbellekte varsa olduğu gibi gösterilir
            => _clean ??= new CleanView(),
        "disk"
            => _disk ??= new DiskView(),
        "startup"
            => _start ??= new StartupView(),
        "dupe"
            => _dupe ??= new DupeView(),
        "apps"
            => _apps ??= new AppView(),
        "privacy"
            => _priv ??= new PrivacyView(),
        "reg"
            => _reg ??= new RegView(),
        "theme_bg"
            => _themeBg ??= new ThemeBgView(),
        "settings"
            => _settings ??= new SettingsView(),
        "feedback"
            => _fb ??= new FeedbackView(),
        "about"
            => _about ??= new AboutView(),
        _ => _dash ??= new DashboardView(),
    };

    // =================== Navigasyon ===================
    // Sol menüde seçilen sekmenin sayfası ana içerik alanında gösterilir.
    private void SideNav_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guards against the event firing before Host has been created.
        if (Host == null) return;
        // Any string tag reaches PageOf, where unknown keys, including "dash", fall back to the
        // dashboard page.
        if (SideNav.SelectedItem is ListBoxItem item && item.Tag is string key)
            Host.Content = PageOf(key);
    }

    /// <summary>Diğer sayfalardan sayfa anahtarına göre geçiş yapar.</summary>
    private void Nav_Go(string key)
    {
        // Only a matching tag changes the selection. Unknown keys are ignored silently, and an
        // already selected item is not reselected.
        foreach (var it in SideNav.Items.OfType<ListBoxItem>())
            if (it.Tag as string == key)
            {
                if (SideNav.SelectedItem != it) SideNav.SelectedItem = it;
                break;
            }
    }

    // =================== Pencere butonları ===================
    private void BtnMin_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void BtnMax_Click(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void BtnRemoveMsAccount_Click(object sender, RoutedEventArgs e)
    {
        // The email is read again here rather than taken from the top-bar text, and an empty
        // result gives a generic account wording.
        string msEmail = Util.GetMicrosoftAccountEmail();
        string msg = (string.IsNullOrWhiteSpace(msEmail) ? "Microsoft" : "'" + msEmail + "'")
            + " hesabınızı kaldırıp yerel kullanıcı hesabına geçmek istiyor musunuz?";

        // Answering Yes changes no account itself. It only opens the Windows account settings page
        // through the ms-settings URI and shows guidance.
        if (MessageBox.Show(msg, "Microsoft Hesabını Kaldır", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            try
            {
                // Windows Hesap Bilgileri (Ayarlar) sayfasını açarak kullanıcıya kolay geçiş yaptırır
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "ms-settings:yourinfo", UseShellExecute = true });
                MessageBox.Show(
                    "Windows 'Hesap Bilgileriniz' ayar sayfası açıldı.\n\nAçılan ekranda yer alan 'Bunun yerine bir yerel hesapla oturum açın' seçeneğine tıklayarak kendi yerel parolanızı belirleyebilir ve Microsoft hesabınızı güvenle kaldırabilirsiniz.",
                    "Yerel Hesaba Geçiş Rehberi", MessageBoxButton.OK, MessageBoxImage.Information);
                Nav.SetStatus("Windows Hesap Bilgileri sayfası açıldı.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ayarlar sayfası açılamadı: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
