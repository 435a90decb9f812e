/*
 * Fetches the active sponsor campaign for non-Pro installs, keeps it usable offline, and reports
 * ad clicks. GetirAktifSponsorAsync first loads the last cached campaign JSON from
 * LocalApplicationData\{code}\Cache. It then asks the portal for fresh data, writes landscape and
 * portrait images to disk through SyncVisualAsync, and saves the JSON unencrypted. If the server
 * reports no campaign, the cache is deleted. If the request fails or times out, the cached
 * campaign is returned, but only when it still has something to show. The parsing reuses
 * PelralixTokenStorage.DeserializeObject.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using PELRALIX.Client.Sdk.Models;
using PELRALIX.Client.Sdk.Security;

namespace PELRALIX.Client.Sdk.Sponsor
{
    public class PelralixSponsorClient
    {
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Portal web sitesi temel adresi.
        /// </summary>
        public string BaseApiUrl { get; set; } = "https://portal.example";

        /// <summary>
        /// Trimming the trailing slash keeps the URLs built later from getting a double slash. An
        /// injected HttpClient is used as given, with its own timeout. Otherwise a new client with
        /// a 10-second timeout is created.
        /// </summary>
        public PelralixSponsorClient(string baseApiUrl = null, HttpClient httpClient = null)
        {
            if (!string.IsNullOrWhiteSpace(baseApiUrl))
            {
                BaseApiUrl = baseApiUrl.TrimEnd('/');
            }
            _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        }

        /// <summary>
        /// Yerel kampanya önbellek dizin yolunu alır/oluşturur.
        /// </summary>
        private static string GetCacheDirPath(string uygulamaKodu)
        {
            // Every cache path getter goes through here, so asking for any path also creates the
            // folder.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), uygulamaKodu, "Cache");
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            return folder;
        }

        /// <summary>
        /// Yerel JSON kampanya önbellek dosya yolu.
        /// </summary>
        private static string GetCacheFilePath(string uygulamaKodu)
        {
            return Path.Combine(GetCacheDirPath(uygulamaKodu), "sponsor.dat");
        }

        private static string GetCacheImagePath(string uygulamaKodu)
        {
            return Path.Combine(GetCacheDirPath(uygulamaKodu), "sponsor_16x9.jpg");
        }

        private static string GetCachePortraitImagePath(string uygulamaKodu)
        {
            return Path.Combine(GetCacheDirPath(uygulamaKodu), "sponsor_9x16.jpg");
        }

        /// <summary>
        /// Standalone/Portable çalışması için Base64 veya Url olarak verilen görseli/medyayı diske senkronize eder.
        /// </summary>
        private async Task<string> SyncVisualAsync(string base64, string mediaUrl, string targetPath, bool isVideo)
        {
            // Inline Base64 wins over the URL. If it decodes and writes, the URL is never fetched,
            // and a bad Base64 string falls through to the URL.
            if (!string.IsNullOrWhiteSpace(base64))
            {
                try
                {
                    var base64Trimmed = base64;
                    // A data-URI prefix is stripped, so "data:image/jpeg;base64,XYZ" decodes only
                    // "XYZ".
                    int commaIdx = base64Trimmed.IndexOf(',');
                    if (commaIdx >= 0)
                    {
                        base64Trimmed = base64Trimmed.Substring(commaIdx + 1);
                    }
                    byte[] imageBytes = Convert.FromBase64String(base64Trimmed.Trim());
                    File.WriteAllBytes(targetPath, imageBytes);
                    return targetPath;
                }
                catch (Exception) { }
            }

            // Video URLs are never downloaded. For a video without Base64, the method can only
            // reuse an existing file or return null.
            if (!isVideo && !string.IsNullOrWhiteSpace(mediaUrl))
            {
                try
                {
                    byte[] imageBytes = await _httpClient.GetByteArrayAsync(mediaUrl).ConfigureAwait(false);
                    if (imageBytes != null && imageBytes.Length > 0)
                    {
                        File.WriteAllBytes(targetPath, imageBytes);
                        return targetPath;
                    }
                }
                catch (Exception) { }
            }

            // If both sources fail, a file already at the path is reused. The caller deletes the
            // files of another campaign first, so only this campaign's earlier image is reused.
            if (File.Exists(targetPath))
            {
                return targetPath;
            }

            return null;
        }

        /// <summary>
        /// Standart lisanslı uygulamalar için aktif sponsor medyasını getirir.
        /// PRO lisanslılar bu fonksiyonu çağırmadan panelden muaf tutulur.
        /// İnternet erişimi veya API hatalarında son başarılı JSON önbellekten (cache) yüklenir.
        /// Görseller diske fiziksel jpg olarak kaydedildiği için çevrimdışı boyutsuz gösterilemez riski sıfırlanmıştır.
        /// </summary>
        public async Task<PelralixSponsorData> GetirAktifSponsorAsync(string uygulamaKodu, bool proLisansMi)
        {
            // Pro callers get null before any disk or network access, so their cache is neither
            // read nor cleaned.
            if (proLisansMi)
            {
                return null; // PRO/Kurumsal lisanslılar için reklam alanı yok
            }

            var cachePath = GetCacheFilePath(uygulamaKodu);
            var localImgPath = GetCacheImagePath(uygulamaKodu);
            var localPortraitPath = GetCachePortraitImagePath(uygulamaKodu);
            PelralixSponsorData cachedData = null;

            // 1. Önbelleği (cache) yükle
            if (File.Exists(cachePath))
            {
                try
                {
                    var oldJson = File.ReadAllText(cachePath);
                    cachedData = PelralixTokenStorage.DeserializeObject<PelralixSponsorData>(oldJson);
                    if (cachedData != null)
                    {
                        if (File.Exists(localImgPath))
                        {
                            cachedData.YerelGorselYolu = localImgPath;
                        }
                        if (File.Exists(localPortraitPath))
                        {
                            cachedData.YerelMobilDikeyGorselYolu = localPortraitPath;
                        }
                    }
                }
                catch { }
            }

            // 2. İnternetten taze veriyi çekmeyi dene
            try
            {
                // Six seconds caps the request even if the HttpClient timeout is longer.
                // Cancellation throws into the outer catch and leads to the cache fallback.
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(6)))
                {
                    var url = $"{BaseApiUrl}/api/v1/uygulamalar/{uygulamaKodu}/sponsor-kampanya";
                    var response = await _httpClient.GetAsync(url, cts.Token).ConfigureAwait(false);
                    
                    if (response.IsSuccessStatusCode)
                    {
                        var jsonString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var freshData = PelralixTokenStorage.DeserializeObject<PelralixSponsorData>(jsonString);
                        
                        // Fresh data counts only if it is active and has at least one of the four
                        // media sources. Any other successful reply falls to the else branch,
                        // which clears the cache. A non-success status skips both branches and
                        // goes to the cache fallback.
                        if (freshData != null && freshData.AktifKampanyaVarMi &&
                            (!string.IsNullOrWhiteSpace(freshData.MedyaUrl) || !string.IsNullOrWhiteSpace(freshData.GorselBase64) ||
                             !string.IsNullOrWhiteSpace(freshData.MobilDikeyMedyaUrl) || !string.IsNullOrWhiteSpace(freshData.MobilDikeyGorselBase64)))
                        {
                            // The stamp is set before serialization, so the saved JSON records
                            // when this sync happened.
                            freshData.SonSenkronizasyonUtc = DateTime.UtcNow;

                            // Another campaign's images must not stand in for this one's media.
                            if (cachedData == null || !string.Equals(cachedData.KampanyaId?.ToString(), freshData.KampanyaId?.ToString(), StringComparison.Ordinal))
                            {
                                try { File.Delete(localImgPath); File.Delete(localPortraitPath); } catch { }
                            }

                            // Görsel Senkronizasyonu (16:9 Yatay PC Görseli)
                            bool landscapeNeedsDownload = cachedData == null || 
                                                          !string.Equals(cachedData.KampanyaId?.ToString(), freshData.KampanyaId?.ToString(), StringComparison.Ordinal) || 
                                                          !string.Equals(cachedData.MedyaUrl, freshData.MedyaUrl, StringComparison.Ordinal) || 
                                                          !string.Equals(cachedData.GorselBase64, freshData.GorselBase64, StringComparison.Ordinal) || 
                                                          !File.Exists(localImgPath);

                            if (landscapeNeedsDownload)
                            {
                                // SyncVisualAsync can return null, for example for a video with no
                                // Base64 and no earlier file. The null is stored and cached as it
                                // is.
                                freshData.YerelGorselYolu = await SyncVisualAsync(freshData.GorselBase64, freshData.MedyaUrl, localImgPath, freshData.VideoMu).ConfigureAwait(false);
                            }
                            else
                            {
                                freshData.YerelGorselYolu = localImgPath;
                            }

                            // Görsel Senkronizasyonu (9:16 Dikey Mobil Görseli)
                            bool needsDownload = cachedData == null || 
                                                 !string.Equals(cachedData.KampanyaId?.ToString(), freshData.KampanyaId?.ToString(), StringComparison.Ordinal) || 
                                                 !string.Equals(cachedData.MobilDikeyMedyaUrl, freshData.MobilDikeyMedyaUrl, StringComparison.Ordinal) || 
                                                 !string.Equals(cachedData.MobilDikeyGorselBase64, freshData.MobilDikeyGorselBase64, StringComparison.Ordinal) || 
                                                 !File.Exists(localPortraitPath);

                            // A portrait image is synced only when the server sends a portrait
                            // source. Otherwise a leftover portrait file is removed so it cannot
                            // be shown.
                            if (!string.IsNullOrWhiteSpace(freshData.MobilDikeyMedyaUrl) || !string.IsNullOrWhiteSpace(freshData.MobilDikeyGorselBase64))
                            {
                                if (needsDownload)
                                {
                                    freshData.YerelMobilDikeyGorselYolu = await SyncVisualAsync(freshData.MobilDikeyGorselBase64, freshData.MobilDikeyMedyaUrl, localPortraitPath, false).ConfigureAwait(false);
                                }
                                else
                                {
                                    freshData.YerelMobilDikeyGorselYolu = localPortraitPath;
                                }
                            }
                            else if (File.Exists(localPortraitPath))
                            {
                                // Sunucu artık dikey görsel dönmüyorsa cache'teki dikey görseli sil
                                try { File.Delete(localPortraitPath); } catch { }
                            }

                            // Tazelenmiş güncel datayı JSON önbellek dosyasına şifresiz kaydet
                            var newJson = PelralixTokenStorage.SerializeObject(freshData);
                            // This write sits outside any inner try. An I/O failure here jumps to
                            // the outer catch, skips the return below, and the method then serves
                            // the older cachedData.
                            File.WriteAllText(cachePath, newJson);

                            return freshData;
                        }
                        else
                        {
                            // Sunucu artık aktif kampanya göndermiyorsa eski cache'i temizle
                            if (File.Exists(cachePath))
                            {
                                try { File.Delete(cachePath); } catch { }
                            }
                            if (File.Exists(localImgPath))
                            {
                                try { File.Delete(localImgPath); } catch { }
                            }
                            if (File.Exists(localPortraitPath))
                            {
                                try { File.Delete(localPortraitPath); } catch { }
                            }
                            // The server answered with no usable campaign, so null is returned
                            // with no fallback to the old cache, which was just deleted.
                            return null;
                        }
                    }
                }
            }
            catch (Exception) { }

            // 3. İnternet yoksa veya sunucuya ulaşılamıyorsa önbellekte (cache) geçerli veri varsa ONU GÖSTER
            if (cachedData != null && cachedData.AktifKampanyaVarMi)
            {
                // The check is repeated because step 2 may have deleted files before an exception
                // moved control here.
                if (File.Exists(localImgPath))
                {
                    cachedData.YerelGorselYolu = localImgPath;
                }
                if (File.Exists(localPortraitPath))
                {
                    cachedData.YerelMobilDikeyGorselYolu = localPortraitPath;
                }

                if (!string.IsNullOrWhiteSpace(cachedData.YerelGorselYolu) ||
                    !string.IsNullOrWhiteSpace(cachedData.YerelMobilDikeyGorselYolu) ||
                    (cachedData.VideoMu && !string.IsNullOrWhiteSpace(cachedData.MedyaUrl)))
                {
                    return cachedData;
                }
            }

            return null;
        }

        /// <summary>
        /// Kullanıcı reklamın üzerine tıkladığında veya detaylar butonuna bastığında tıklama sayacını artırır (CTR).
        /// İnternetsiz durumlarda sessizce yutulur.
        /// </summary>
        public async Task BildirTiklamaAsync(string kampanyaId)
        {
            // A blank id sends no request.
            if (string.IsNullOrWhiteSpace(kampanyaId)) return;

            try
            {
                // The post has a 4-second cap and an empty body. The response is not inspected,
                // and every failure is swallowed.
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(4)))
                {
                    var url = $"{BaseApiUrl}/api/v1/uygulamalar/sponsor-kampanya/{kampanyaId}/tikla";
                    await _httpClient.PostAsync(url, null, cts.Token).ConfigureAwait(false);
                }
            }
            catch { }
        }
    }
}
