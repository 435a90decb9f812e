/*
 * Switches the user interface language at run time. A requested key is first reduced to one of
 * three supported keys. The matching culture is then set on the current thread and as the default
 * for threads started later. The matching string dictionary replaces any earlier one among the
 * application's merged dictionaries, and LanguageChanged is raised. T reads a string from
 * whichever dictionary Apply merged last, for code that cannot use a DynamicResource binding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace WinFreshPro.Core
{
    /// <summary>
    /// Çalışma zamanı dil desteği (Turkish / English / Deutsch).
    /// XAML içindeki tüm Türkçe metinler StringResources.{lang}.xaml sözlüklerindeki
    /// anahtarlarla {DynamicResource Key} olarak bağlanır; bu sınıf sözlüğü değiştirerek
    /// tüm arayüzü yeniden üretir.
    /// </summary>
    public static class Loc
    {
        public static string CurrentLanguage { get; private set; } = "tr";
        public static CultureInfo CurrentCulture { get; private set; } = new CultureInfo("tr-TR");

        /// <summary>Geçerli diller (ComboBox'ta gösterilir).</summary>
        public static readonly IReadOnlyList<LangItem> Languages = new List<LangItem>
        {
            new("tr", "tr-TR", "🇹🇷 Türkçe"),
            new("en", "en-US", "🇬🇧 English"),
            new("de", "de-DE", "🇩🇪 Deutsch"),
        };

        public record LangItem(string Key, string CultureCode, string Label);

        /// <summary>
        /// Matches by prefix after trimming and lowercasing. For example " EN-gb " gives "en" and
        /// "deu" gives "de", while null, blank or an unmatched code such as "fr" falls back to
        /// "tr".
        /// </summary>
        public static string Normalize(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return "tr";
            key = key.Trim().ToLowerInvariant();
            if (key.StartsWith("en")) return "en";
            if (key.StartsWith("de")) return "de";
            return "tr";
        }

        /// <summary>
        /// Normalizes first, so a raw tag such as "de-AT" still yields "de-DE" and anything
        /// unrecognized yields "tr-TR".
        /// </summary>
        public static string GetCultureCode(string key) => Normalize(key) switch
        {
            "en" => "en-US",
            "de" => "de-DE",
            _ => "tr-TR",
        };

        public static event Action<string>? LanguageChanged;

        public static void Apply(string langKey)
        {
            string key = Normalize(langKey);
            string cultureCode = GetCultureCode(key);
            // Set before the culture and dictionary are loaded, so it already holds the new key
            // even if the dictionary load below fails and the method returns early.
            CurrentLanguage = key;

            // ÖNEMLİ: Arayüz dilini (WPF Language) ve .NET kültürünü paralel olarak ayarla
            try
            {
                var ci = new CultureInfo(cultureCode);
                CurrentCulture = ci;
                CultureInfo.CurrentCulture = ci;
                CultureInfo.CurrentUICulture = ci;
                // The default-thread settings make threads created afterwards start with the same
                // culture as the current one.
                CultureInfo.DefaultThreadCurrentCulture = ci;
                CultureInfo.DefaultThreadCurrentUICulture = ci;
                System.Threading.Thread.CurrentThread.CurrentCulture = ci;
                System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
            }
            catch (Exception ex)
            {
                Util.Log("DIL", "CultureInfo ayarlanamadı (" + cultureCode + "): " + ex.Message);
            }

            // Statik yüklenmeyen xaml dosyası durumunda URI hatası fırlatabilir,
            // bu yüzden try-catch ile yalıtıyoruz
            var uri = new Uri($"/WinFreshPro;component/Resources/Languages/StringResources.{key}.xaml", UriKind.RelativeOrAbsolute);
            ResourceDictionary? dict = null;
            try
            {
                // Assigning Source loads the XAML at once. A missing or malformed dictionary
                // throws here, and the return leaves the old strings in place even though the
                // culture has already changed.
                dict = new ResourceDictionary { Source = uri };
            }
            catch (Exception ex)
            {
                Util.Log("DIL", "Dil sözlüğü yüklenemedi (" + key + "): " + ex.Message);
                return;
            }

            var app = Application.Current;
            // With no running Application the method stops after setting the culture and does not
            // raise LanguageChanged.
            if (app == null) return;

            // Önceki dili kaldır
            foreach (var old in app.Resources.MergedDictionaries
                .Where(d => d.Source != null && d.Source.OriginalString.Contains("/StringResources."))
                .ToList())
            {
                // The matches are copied with ToList before removal because the collection cannot
                // be changed while it is being enumerated. Any dictionary whose Source contains
                // "/StringResources." is removed, so only one language dictionary remains after
                // the Add.
                app.Resources.MergedDictionaries.Remove(old);
            }
            app.Resources.MergedDictionaries.Add(dict);

            // Arayüz dilini (FlowDirection ve dil ayarlı bağlamalar) anında güncelle
            try
            {
                // Only the main window's Language is updated here; its failure is ignored because
                // the dictionary swap has already taken effect.
                if (app.MainWindow != null)
                    app.MainWindow.Language = System.Windows.Markup.XmlLanguage.GetLanguage(CurrentCulture.IetfLanguageTag);
            }
            catch { }

            Util.Log("DIL", "Uygulama dili ve CultureInfo.CurrentUICulture değiştirildi: " + key + " (" + cultureCode + ")");
            // Subscribers receive the normalized key ("tr", "en" or "de"), not the raw argument.
            LanguageChanged?.Invoke(key);
        }

        /// <summary>Kod tarafında (ör. ViewModel) çeviri için.</summary>
        public static string T(string key, string? fallback = null)
        {
            // Without a running Application no lookup happens, so fallback or the key itself is
            // returned.
            if (Application.Current != null)
            {
                // A resource that exists but is not a string becomes null through the cast and
                // falls through. With no fallback, a missing key such as "Btn_Save" is returned
                // unchanged as "Btn_Save".
                var res = Application.Current.TryFindResource(key) as string;
                if (res != null) return res;
            }
            return fallback ?? key;
        }
    }
}
