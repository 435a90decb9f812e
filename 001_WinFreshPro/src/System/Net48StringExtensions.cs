namespace System;

/// <summary>
/// .NET Standard 2.0 / .NET Framework 4.7–4.8 için ortak uzantı yardımcıları.
/// .NET Core 2.1+ içinde String.Contains(string, StringComparison) zaten gömlüdür.
/// </summary>
internal static class Net48StringExtensions
{
    /// <summary>
    /// An empty value matches at index 0, so this returns true for it.
    /// </summary>
    public static bool Contains(this string s, string value, StringComparison comparison)
        => s.IndexOf(value, comparison) >= 0;

    public static bool Contains(this string s, char value)
        => s.IndexOf(value) >= 0;
}
