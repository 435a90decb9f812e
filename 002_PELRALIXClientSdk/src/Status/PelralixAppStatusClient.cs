using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PELRALIX.Client.Sdk.Models;
using PELRALIX.Client.Sdk.Security;

namespace PELRALIX.Client.Sdk.Status
{
    /// <summary>
    /// Fails open. Every error path reports the app as active and never asks it to close.
    /// </summary>
    public class PelralixAppStatusClient
    {
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Portal web sitesi temel adresi.
        /// </summary>
        public string BaseApiUrl { get; set; } = "https://portal.example";

        /// <summary>
        /// Client SDK sınıfını yapılandırır ve başlatır.
        /// </summary>
        /// <param name="baseApiUrl">Portal web adresi (boş girilirse varsayılan adres kullanılır).</param>
        /// <param name="httpClient">İstege özel HttpClient (opsiyonel).</param>
        public PelralixAppStatusClient(string baseApiUrl = null, HttpClient httpClient = null)
        {
            // A null or whitespace URL keeps the default. The trailing slash is trimmed before
            // paths are appended.
            if (!string.IsNullOrWhiteSpace(baseApiUrl))
            {
                BaseApiUrl = baseApiUrl.TrimEnd('/');
            }
            // An injected client keeps its own timeout, but the 5-second token below still cancels
            // the request.
            _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        }

        /// <summary>
        /// Uygulama başlangıcında portal sunucusuna hafif GET isteği atar.
        /// Zaman aşımı 5 saniye ile sınırlandırılmıştır. Bağlantı hatalarında 'aktif' sayıp uygulamayı açar (Fail-Safe).
        /// </summary>
        public async Task<PelralixAppStatusResult> KontrolEtAsync(string uygulamaKodu, string mevcutSurum, string platform = "Masaüstü")
        {
            try
            {
                // Hızlı timeout koruması (5 sn)
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                {
                    // A null version or platform is sent as an empty query value.
                    var url = $"{BaseApiUrl}/api/v1/uygulamalar/{Uri.EscapeDataString(uygulamaKodu)}/durum-kontrol?mevcutSurum={Uri.EscapeDataString(mevcutSurum ?? "")}&platform={Uri.EscapeDataString(platform ?? "")}";
                    var response = await _httpClient.GetAsync(url, cts.Token).ConfigureAwait(false);
                    
                    // A non-success status counts as "offline" but active.
                    if (!response.IsSuccessStatusCode)
                    {
                        return new PelralixAppStatusResult
                        {
                            AktifMi = true,
                            Durum = "offline",
                            KapatilsinMi = false
                        };
                    }

                    var jsonString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var result = PelralixTokenStorage.DeserializeObject<PelralixAppStatusResult>(jsonString);
                    
                    // An empty body or a body of another shape yields an active result. Malformed
                    // JSON throws and lands in the catch instead.
                    return result ?? new PelralixAppStatusResult
                    {
                        AktifMi = true,
                        Durum = "aktif",
                        KapatilsinMi = false
                    };
                }
            }
            catch
            {
                // Timeout veya sunucu bulunamadı
                return new PelralixAppStatusResult
                {
                    AktifMi = true,
                    Durum = "offline",
                    KapatilsinMi = false
                };
            }
        }
    }
}
