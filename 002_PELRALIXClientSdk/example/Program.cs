// SDK example: runs the status check, licence check, update check and download, and sponsor fetch
// against a portal address (e.g. the stand-in in stubs/portal) and prints what came back.
// Usage: mono PELRALIX.Client.Sdk.Example.exe http://127.0.0.1:PORT [KEY]
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using PELRALIX.Client.Sdk.License;
using PELRALIX.Client.Sdk.Sponsor;
using PELRALIX.Client.Sdk.Status;
using PELRALIX.Client.Sdk.Update;

namespace PELRALIX.Client.Sdk.Example
{
    /// <summary>
    /// Calls each SDK client once against the given portal, in a fixed order, and prints each
    /// result. The licence result feeds the sponsor call through IsPro.
    /// </summary>
    internal static class Program
    {
        // A code of its own, so the example's licence and sponsor files stay apart from the program's.
        private const string UygulamaKodu = "WINFRESH-ORNEK";
        /// <summary>
        /// Version reported to the status, licence and update checks.
        /// </summary>
        private const string MevcutSurum = "1.1.0";

        private static int Main(string[] args)
        {
            // Accepts the portal address and an optional licence key. Any other argument count
            // prints usage and exits with 1.
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("Kullanım: PELRALIX.Client.Sdk.Example.exe http://127.0.0.1:PORT [LISANS-ANAHTARI]");
                return 1;
            }
            // UTF-8 without a byte-order mark, so the non-ASCII characters in the printed messages
            // come out intact.
            Console.OutputEncoding = new UTF8Encoding(false);
            // Blocks on the async run because Main is synchronous. When no key is given, a fixed
            // sample key is used.
            RunAsync(args[0], args.Length > 1 ? args[1] : "ORNEK-ANAHTAR").GetAwaiter().GetResult();
            return 0;
        }

        private static async Task RunAsync(string portal, string anahtar)
        {
            var status = await new PelralixAppStatusClient(portal).KontrolEtAsync(UygulamaKodu, MevcutSurum, "Windows");
            Console.WriteLine($"Durum: {status.Durum} (AktifMi={status.AktifMi}, KapatilsinMi={status.KapatilsinMi}, ZorunluGuncellemeMi={status.ZorunluGuncellemeMi}, Mesaj={status.Mesaj})");

            var lisans = await new PelralixLicenseClient(portal).DogrulaAsync(UygulamaKodu, MevcutSurum, anahtar);
            Console.WriteLine($"Lisans: IsValid={lisans.IsValid}, Status={lisans.Status}, LisansTuru={lisans.LisansTuru}, Message={lisans.Message}");

            var updateClient = new PelralixUpdateClient(portal);
            var update = await updateClient.GuncellemeKontrolEtAsync(UygulamaKodu, MevcutSurum);
            Console.WriteLine($"Güncelleme: HasUpdate={update.HasUpdate}, MevcutSurum={update.MevcutSurum}, YeniSurum={update.YeniSurum}, DosyaBoyutuBayt={update.DosyaBoyutuBayt}, ZorunluMu={update.ZorunluMu}");
            // Downloads only when the check reports an update, passing along the new version,
            // download token and expected hash from that same check.
            if (update.HasUpdate)
            {
                var yol = await updateClient.SessizIndirAsync(UygulamaKodu, update.YeniSurum, update.IndirmeJetonu, update.Sha256Hash);
                // A null path means the download did not complete.
                if (yol == null)
                {
                    Console.WriteLine("İndirme: başarısız");
                }
                else
                {
                    // The file hash is recomputed here and compared ignoring case, because Sha256
                    // returns lower-case hex.
                    var hesaplanan = Sha256(yol);
                    var eslesiyor = string.Equals(hesaplanan, update.Sha256Hash, StringComparison.OrdinalIgnoreCase);
                    Console.WriteLine($"İndirme: {yol} ({new FileInfo(yol).Length} bayt)");
                    Console.WriteLine($"SHA-256: {hesaplanan} beklenen {update.Sha256Hash} -> {(eslesiyor ? "eşleşiyor" : "EŞLEŞMİYOR")}");
                }
            }

            // Null means there is no active campaign.
            var sponsor = await new PelralixSponsorClient(portal).GetirAktifSponsorAsync(UygulamaKodu, lisans.IsPro);
            Console.WriteLine(sponsor == null
                ? "Sponsor: kampanya yok"
                : $"Sponsor: KampanyaId={sponsor.KampanyaId}, GosterimSuresi={sponsor.GosterimSuresi}, HedefBaglanti={sponsor.HedefBaglanti}, YerelGorselYolu={sponsor.YerelGorselYolu}");
        }

        private static string Sha256(string yol)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(yol))
            {
                // BitConverter gives pairs such as "AB-CD". Dropping the dashes and lowering the
                // case gives 64 lower-case hex characters.
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
