/*
 * Data contract for the portal's status answer, filled by deserializing JSON whose keys are the
 * DataMember names. The example prints every field except the redirect address.
 */
using System.Runtime.Serialization;

namespace PELRALIX.Client.Sdk.Models
{
    /// <summary>
    /// Portalın durum-kontrol yanıtı. JSON anahtarları DataMember Name değerleridir.
    /// </summary>
    [DataContract]
    public class PelralixAppStatusResult
    {
        [DataMember(Name = "aktifMi")] public bool AktifMi { get; set; }
        [DataMember(Name = "durum")] public string Durum { get; set; }
        [DataMember(Name = "kapatilsinMi")] public bool KapatilsinMi { get; set; }
        [DataMember(Name = "zorunluGuncellemeMi")] public bool ZorunluGuncellemeMi { get; set; }
        [DataMember(Name = "mesaj")] public string Mesaj { get; set; }
        [DataMember(Name = "yonlendirmeUrl")] public string YonlendirmeUrl { get; set; }
    }
}
