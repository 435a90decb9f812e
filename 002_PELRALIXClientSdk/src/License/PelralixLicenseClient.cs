/*
 * Verifies a licence key with the portal and keeps approved results in per-application storage
 * through PelralixTokenStorage. DogrulaAsync uses the typed key or else the stored one, and posts
 * it with the hardware id and any stored device token. Server errors, exceptions and unreadable
 * bodies fall back to CevrimdisiSonuc, which honours the stored licence until its offline expiry.
 * A refusal clears storage only when the stored key itself was refused, and an approval overwrites
 * storage with fresh data.
 */
using System;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PELRALIX.Client.Sdk.Hardware;
using PELRALIX.Client.Sdk.Models;
using PELRALIX.Client.Sdk.Security;

namespace PELRALIX.Client.Sdk.License
{
    /// <summary>
    /// Lisansı portal sunucusunda doğrular. Yalnızca sunucunun onayladığı lisans geçerli sayılır ve
    /// DPAPI ile saklanır; sunucuya ulaşılamazsa saklı lisans OfflineGecerlilikBitisUtc'ye kadar geçerlidir.
    /// </summary>
    public class PelralixLicenseClient
    {
        /// <summary>
        /// Shared by all calls. It is either supplied by the caller or a new client with a
        /// 10-second timeout.
        /// </summary>
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Portal web sitesi temel adresi.
        /// </summary>
        public string BaseApiUrl { get; set; } = "https://portal.example";

        public PelralixLicenseClient(string baseApiUrl = null, HttpClient httpClient = null)
        {
            if (!string.IsNullOrWhiteSpace(baseApiUrl))
            {
                // Trailing slashes are dropped so the route joins with a single slash. A blank
                // argument keeps the default address.
                BaseApiUrl = baseApiUrl.TrimEnd('/');
            }
            _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        }

        public async Task<PelralixLicenseCheckResult> DogrulaAsync(string uygulamaKodu, string mevcutSurum, string lisansAnahtari = null)
        {
            // Loaded first because its key, device token and offline expiry are needed on every
            // path below.
            var kayitli = PelralixTokenStorage.LoadDecrypted<PelralixLicenseInfo>(uygulamaKodu);
            // A typed key takes precedence over the stored one and is trimmed, so " ABC " becomes
            // "ABC".
            var anahtar = !string.IsNullOrWhiteSpace(lisansAnahtari) ? lisansAnahtari.Trim() : kayitli?.LisansAnahtari;
            // With no key anywhere, returns Bulunamadi without contacting the server.
            if (string.IsNullOrWhiteSpace(anahtar))
            {
                return new PelralixLicenseCheckResult { IsValid = false, Status = PelralixLicenseStatus.Bulunamadi, LisansTuru = "Ucretsiz", Message = "Lisans bulunamadı." };
            }

            var hwid = PelralixHwidProvider.GetHwid();
            LicenseApiDto dto;
            try
            {
                var istek = new LicenseRequestDto
                {
                    UygulamaKodu = uygulamaKodu,
                    MevcutSurum = mevcutSurum,
                    LisansAnahtari = anahtar,
                    Hwid = hwid,
                    DeviceToken = kayitli?.DeviceToken
                };
                // Serialized with the same helper the storage uses, so the DataMember names become
                // the JSON keys.
                var content = new StringContent(PelralixTokenStorage.SerializeObject(istek), Encoding.UTF8, "application/json");
                // A separate 10-second cancellation covers the post. If it fires, the exception
                // reaches the outer catch and the stored licence is tried offline.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                {
                    var url = $"{BaseApiUrl}/api/v1/uygulamalar/{Uri.EscapeDataString(uygulamaKodu)}/lisans-dogrula";
                    var response = await _httpClient.PostAsync(url, content, cts.Token).ConfigureAwait(false);
                    // A server error counts as unreachable; any other answer is the server's word.
                    if ((int)response.StatusCode >= 500)
                    {
                        return CevrimdisiSonuc(kayitli);
                    }
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // An answer that can't be read (a proxy's error page) counts as unreachable too.
                    try { dto = PelralixTokenStorage.DeserializeObject<LicenseApiDto>(json); }
                    catch { dto = null; }
                    if (dto == null)
                    {
                        return CevrimdisiSonuc(kayitli);
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, including a network failure or a cancelled post, is treated as an
                // unreachable server.
                return CevrimdisiSonuc(kayitli);
            }

            // From here on the server has given a readable answer.
            if (!dto.GecerliMi)
            {
                // A refused stored key leaves no licence behind that could count offline; a wrong
                // key typed in leaves the stored licence alone.
                if (anahtar == kayitli?.LisansAnahtari)
                {
                    PelralixTokenStorage.Clear(uygulamaKodu);
                }
                // A refusal always reports Ucretsiz, and uses the server's message when one is
                // present.
                return new PelralixLicenseCheckResult
                {
                    IsValid = false,
                    Status = PelralixLicenseStatus.Reddedildi,
                    LisansTuru = "Ucretsiz",
                    Message = !string.IsNullOrWhiteSpace(dto.Mesaj) ? dto.Mesaj : "Lisans sunucu tarafından reddedildi."
                };
            }

            // The stored record is rebuilt from this answer. A missing device token keeps the old
            // one and otherwise becomes empty, and a blank licence type becomes Standart.
            var info = new PelralixLicenseInfo
            {
                DeviceToken = dto.DeviceToken ?? kayitli?.DeviceToken ?? string.Empty,
                LisansAnahtari = anahtar,
                LisansTuru = string.IsNullOrWhiteSpace(dto.LisansTuru) ? "Standart" : dto.LisansTuru,
                Hwid = hwid,
                SonKontrolUtc = DateTime.UtcNow,
                GuncellemeHakkiBitis = dto.GuncellemeHakkiBitis,
                HakliMaksSurumSirasi = dto.HakliMaksSurumSirasi,
                ImzaliBelgeBase64 = dto.ImzaliBelgeBase64
            };
            // Converted to UTC before saving, so the offline check compares it against UtcNow on
            // one time scale.
            if (dto.OfflineGecerlilikBitisUtc.HasValue)
            {
                info.OfflineGecerlilikBitisUtc = dto.OfflineGecerlilikBitisUtc.Value.ToUniversalTime();
            }
            // Saved only after an approval, so the only licence stored here is one the server
            // accepted.
            PelralixTokenStorage.SaveEncrypted(uygulamaKodu, info);

            // KalanGun comes straight from the server here, whereas the offline path computes it
            // locally.
            return new PelralixLicenseCheckResult
            {
                IsValid = true,
                Status = PelralixLicenseStatus.Ok,
                Message = dto.Mesaj ?? string.Empty,
                LisansTuru = info.LisansTuru,
                GuncellemeHakkiBitis = dto.GuncellemeHakkiBitis,
                HakliMaksSurumSirasi = dto.HakliMaksSurumSirasi,
                KalanGun = dto.KalanGun
            };
        }

        /// <summary>
        /// Sunucuya ulaşılamadığında saklı lisans yalnızca çevrimdışı geçerlilik süresi içinde sayılır.
        /// </summary>
        private static PelralixLicenseCheckResult CevrimdisiSonuc(PelralixLicenseInfo kayitli)
        {
            // A missing record, or an expiry at or before now, means there is no offline grace.
            if (kayitli != null && DateTime.UtcNow < kayitli.OfflineGecerlilikBitisUtc.ToUniversalTime())
            {
                // Days left are whole days truncated toward zero, so 2.9 days remaining reports 2.
                return new PelralixLicenseCheckResult
                {
                    IsValid = true,
                    Status = PelralixLicenseStatus.Cevrimdisi,
                    LisansTuru = kayitli.LisansTuru,
                    Message = "Çevrimdışı doğrulama",
                    GuncellemeHakkiBitis = kayitli.GuncellemeHakkiBitis,
                    HakliMaksSurumSirasi = kayitli.HakliMaksSurumSirasi,
                    KalanGun = (int)(kayitli.OfflineGecerlilikBitisUtc.ToUniversalTime() - DateTime.UtcNow).TotalDays
                };
            }
            // Same Cevrimdisi status but not valid, so callers can tell an unreachable server
            // apart from a refusal.
            return new PelralixLicenseCheckResult { IsValid = false, Status = PelralixLicenseStatus.Cevrimdisi, LisansTuru = "Ucretsiz", Message = "Lisans sunucusuna ulaşılamadı." };
        }

        /// <summary>
        /// Request body posted to lisans-dogrula; the DataMember names are its JSON keys.
        /// </summary>
        [DataContract]
        private sealed class LicenseRequestDto
        {
            [DataMember(Name = "uygulamaKodu")] public string UygulamaKodu { get; set; }
            [DataMember(Name = "mevcutSurum")] public string MevcutSurum { get; set; }
            [DataMember(Name = "lisansAnahtari")] public string LisansAnahtari { get; set; }
            [DataMember(Name = "hwid")] public string Hwid { get; set; }
            /// <summary>
            /// Sent as null when no record is stored yet.
            /// </summary>
            [DataMember(Name = "deviceToken")] public string DeviceToken { get; set; }
        }

        /// <summary>
        /// Answer body. KalanGun is not nullable, so an absent value reads as 0, while the nullable
        /// dates and version order stay null.
        /// </summary>
        [DataContract]
        private sealed class LicenseApiDto
        {
            [DataMember(Name = "gecerliMi")] public bool GecerliMi { get; set; }
            [DataMember(Name = "mesaj")] public string Mesaj { get; set; }
            [DataMember(Name = "lisansTuru")] public string LisansTuru { get; set; }
            [DataMember(Name = "deviceToken")] public string DeviceToken { get; set; }
            [DataMember(Name = "guncellemeHakkiBitis")] public DateTime? GuncellemeHakkiBitis { get; set; }
            [DataMember(Name = "hakliMaksSurumSirasi")] public int? HakliMaksSurumSirasi { get; set; }
            [DataMember(Name = "kalanGun")] public int KalanGun { get; set; }
            [DataMember(Name = "offlineGecerlilikBitisUtc")] public DateTime? OfflineGecerlilikBitisUtc { get; set; }
            [DataMember(Name = "imzaliBelgeBase64")] public string ImzaliBelgeBase64 { get; set; }
        }
    }
}
