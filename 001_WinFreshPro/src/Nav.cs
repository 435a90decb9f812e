namespace WinFreshPro;
using System;

/// <summary>Bir sayfadan diğerine geçiş / durum çubuğu isteği olayları.</summary>
public static class Nav
{
    public static event Action<string>? Navigate;    // sayfa anahtarı: clean, disk...
    public static event Action<string>? StatusRequested;

    /// <summary>
    /// Does nothing when no handler is attached; handlers run synchronously on the caller's thread.
    /// </summary>
    public static void Go(string page) => Navigate?.Invoke(page);
    public static void SetStatus(string text) => StatusRequested?.Invoke(text);
}
