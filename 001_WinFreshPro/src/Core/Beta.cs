using System;

namespace WinFreshPro.Core
{
    /// <summary>
    /// Beta sürüm süresi. Yalnızca BETA derleme simgesiyle derlenen sürüm betadır;
    /// bitiş tarihi koda sabittir.
    /// </summary>
    public static class Beta
    {
#if BETA
        public static bool IsBeta => true;
#else
        public static bool IsBeta => false;
#endif

        /// <summary>Beta bitiş günü (bu gün boyunca kullanılabilir).</summary>
        public static readonly DateTime Expiry = new DateTime(2027, 3, 31);

        /// <summary>Kilidin devreye girdiği an: bitiş gününün sonu.</summary>
        public static DateTime ExpiryMoment => Expiry.Date.AddDays(1).AddMinutes(-1);

        public static string ExpiryText => Expiry.ToString("dd.MM.yyyy");

        /// <summary>Kalan gün (başlamış gün tam sayılır); süre dolunca 0.</summary>
        public static int RemainingDays => Math.Max(0, (int)Math.Ceiling((ExpiryMoment - DateTime.Now).TotalDays));

        public static bool ExpiredNow => DateTime.Now > ExpiryMoment;

        /// <summary>Süre şimdi dolmuşsa ya da daha önce dolduğu kalıcı işaretlenmişse true.</summary>
        public static bool ShouldBlock(Util.Settings s) => ExpiredNow || s.BetaSuresiDoldu;
    }
}
