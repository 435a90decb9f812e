/*
 * Plain result of an update check, with no serializer attributes. The example downloads only when
 * HasUpdate is set, passing YeniSurum, IndirmeJetonu and Sha256Hash.
 */
namespace PELRALIX.Client.Sdk.Models
{
    public class PelralixUpdateCheckResult
    {
        public bool HasUpdate { get; set; }
        public string MevcutSurum { get; set; }
        public string YeniSurum { get; set; }
        public int SurumSirasi { get; set; }
        public long DosyaBoyutuBayt { get; set; }
        public string Sha256Hash { get; set; }
        public string SurumNotlari { get; set; }
        public bool ZorunluMu { get; set; }
        public string IndirmeJetonu { get; set; }
        public string IndirmeUrl { get; set; }
    }
}
