/*
 * Defines the data shapes for licensing. PelralixLicenseInfo is a [DataContract] record of a
 * device's license and offline-validity window, and PelralixLicenseCheckResult is a plain result
 * object whose IsPro is computed from LisansTuru. The attribute type at the top only stores a name
 * string.
 */
using System;
using System.Runtime.Serialization;

namespace PELRALIX.Client.Sdk.Models
{
    /// <summary>
    /// Sistem genelinde modern .NET STJ uyumluluğu için bırakılsa da WPF sürümü DataContractJsonSerializer kullanır.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    internal sealed class JsonPropertyNameAttribute : Attribute
    {
        public string Name { get; }
        public JsonPropertyNameAttribute(string name) => Name = name;
    }

    /// <summary>
    /// With [DataContract], DataContractJsonSerializer writes only [DataMember] members, under
    /// their property names. It builds instances without running constructors or initializers, so a
    /// member missing from stored JSON comes back as null or DateTime.MinValue rather than the
    /// defaults below.
    /// </summary>
    [DataContract]
    public class PelralixLicenseInfo
    {
        [DataMember]
        public string DeviceToken { get; set; } = string.Empty;

        [DataMember]
        public string LisansAnahtari { get; set; } = string.Empty;

        [DataMember]
        public string LisansTuru { get; set; } = "Standart";

        [DataMember]
        public string Hwid { get; set; } = string.Empty;

        [DataMember]
        public DateTime SonKontrolUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// For an object created with new at UTC time T, the offline window ends at T plus 7 days,
        /// and SonKontrolUtc starts at T.
        /// </summary>
        [DataMember]
        public DateTime OfflineGecerlilikBitisUtc { get; set; } = DateTime.UtcNow.AddDays(7);

        // Yazılım güncelleme hakkı bitiş tarihi (Sunucudan döner)
        [DataMember]
        public DateTime? GuncellemeHakkiBitis { get; set; }

        // Hak sınırlandırmasından kaynaklanan muaf maksimum sürüm sırası (Sunucudan döner)
        [DataMember]
        public int? HakliMaksSurumSirasi { get; set; }

        // Sunucunun imzaladığı lisans sözleşmesi XML metni (Base64) (Sunucudan döner)
        [DataMember]
        public string ImzaliBelgeBase64 { get; set; }
    }

    public class PelralixLicenseCheckResult
    {
        public bool IsValid { get; set; }
        public PelralixLicenseStatus Status { get; set; }
        public string Message { get; set; } = string.Empty;
        public string LisansTuru { get; set; } = "Ucretsiz";
        /// <summary>
        /// The comparison ignores case, so "pro" or "KURUMSAL" gives true, while the default
        /// "Ucretsiz" or any other value gives false.
        /// </summary>
        public bool IsPro => string.Equals(LisansTuru, "Pro", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(LisansTuru, "Kurumsal", StringComparison.OrdinalIgnoreCase);
        public int KalanGun { get; set; }
        public DateTime? GuncellemeHakkiBitis { get; set; }
        public int? HakliMaksSurumSirasi { get; set; }
    }
}
