/*
 * Sponsor campaign record used both as the server's answer and as the cached copy. Remote media
 * addresses and inline base64 images sit beside local file paths, each for a landscape image and a
 * portrait mobile image.
 */
using System;
using System.Runtime.Serialization;

namespace PELRALIX.Client.Sdk.Models
{
    /// <summary>
    /// Sponsor kampanyası: sunucudan okunur, aynı serileştirici ile sponsor.dat önbelleğine yazılır.
    /// </summary>
    [DataContract]
    public class PelralixSponsorData
    {
        [DataMember(Name = "aktifKampanyaVarMi")] public bool AktifKampanyaVarMi { get; set; }
        [DataMember(Name = "kampanyaId")] public string KampanyaId { get; set; }
        [DataMember(Name = "medyaUrl")] public string MedyaUrl { get; set; }
        [DataMember(Name = "gorselBase64")] public string GorselBase64 { get; set; }
        [DataMember(Name = "mobilDikeyMedyaUrl")] public string MobilDikeyMedyaUrl { get; set; }
        [DataMember(Name = "mobilDikeyGorselBase64")] public string MobilDikeyGorselBase64 { get; set; }
        /// <summary>
        /// Local image path, which the example prints when a campaign is found.
        /// </summary>
        [DataMember(Name = "yerelGorselYolu")] public string YerelGorselYolu { get; set; }
        [DataMember(Name = "yerelMobilDikeyGorselYolu")] public string YerelMobilDikeyGorselYolu { get; set; }
        /// <summary>
        /// Nullable, so a record without a sync time stays distinct from one that has a real time.
        /// </summary>
        [DataMember(Name = "sonSenkronizasyonUtc")] public DateTime? SonSenkronizasyonUtc { get; set; }
        [DataMember(Name = "videoMu")] public bool VideoMu { get; set; }
        /// <summary>Açılış penceresinin ekranda kaldığı saniye.</summary>
        [DataMember(Name = "gosterimSuresi")] public int GosterimSuresi { get; set; }
        /// <summary>
        /// Link target, which the example prints next to the display time.
        /// </summary>
        [DataMember(Name = "hedefBaglanti")] public string HedefBaglanti { get; set; }
    }
}
