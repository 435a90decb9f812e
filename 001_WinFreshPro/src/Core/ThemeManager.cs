using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace WinFreshPro.Core
{
    /// <summary>
    /// Uygulama teması (Açık / Koyu / Turuncu). Görünümler renkleri {DynamicResource Brush.*}
    /// ile bağlar; Apply bu anahtarları uygulama kaynaklarında değiştirir.
    /// </summary>
    public static class ThemeManager
    {
        public static readonly IReadOnlyList<ThemeItem> List = new List<ThemeItem>
        {
            new("Light", "Açık"),
            new("Dark", "Koyu"),
            new("Orange", "Turuncu"),
        };

        public record ThemeItem(string Key, string Value);

        /// <summary>Boş ya da bilinmeyen anahtar "Light" olur; büyük/küçük harf önemsizdir.</summary>
        public static string Normalize(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return "Light";
            key = key.Trim().ToLowerInvariant();
            if (key == "dark") return "Dark";
            if (key == "orange") return "Orange";
            return "Light";
        }

        public static void Apply(string themeKey)
        {
            string key = Normalize(themeKey);
            var app = Application.Current;
            if (app == null) return;

            var colors = key switch
            {
                "Dark" => new Dictionary<string, string>
                {
                    ["Brush.Card"] = "#9AA1AD",
                    ["Brush.Text"] = "#262B35",
                    ["Brush.Subtle"] = "#9AA3B2",
                    ["Brush.Badge"] = "#3A4150",
                    ["Brush.Accent"] = "#5B9CFF",
                    ["Brush.OK"] = "#34C77B",
                    ["Brush.Warn"] = "#F2B33D",
                    ["Brush.Danger"] = "#F05252",
                },
                "Orange" => new Dictionary<string, string>
                {
                    ["Brush.Card"] = "#FFF1E3",
                    ["Brush.Text"] = "#3A2414",
                    ["Brush.Subtle"] = "#8A5A3B",
                    ["Brush.Badge"] = "#FBD3AE",
                    ["Brush.Accent"] = "#F57C00",
                    ["Brush.OK"] = "#2E9D5B",
                    ["Brush.Warn"] = "#C77800",
                    ["Brush.Danger"] = "#D64541",
                },
                _ => new Dictionary<string, string>
                {
                    ["Brush.Card"] = "#F4F6F9",
                    ["Brush.Text"] = "#1E2530",
                    ["Brush.Subtle"] = "#6B7483",
                    ["Brush.Badge"] = "#DDE2EA",
                    ["Brush.Accent"] = "#2B6CDE",
                    ["Brush.OK"] = "#22A05A",
                    ["Brush.Warn"] = "#D98A00",
                    ["Brush.Danger"] = "#D93A3A",
                },
            };

            // Aynı anahtarlara yazmak önceki temanın fırçalarını değiştirir; DynamicResource bağları güncellenir.
            foreach (var c in colors)
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(c.Value));
                brush.Freeze();
                app.Resources[c.Key] = brush;
            }

            Util.Log("TEMA", "Tema uygulandı: " + key);
        }
    }
}
