/*
 * Asks a server whether a newer version of an app exists, downloads the package into a per-app
 * temp folder, verifies it and hands it to msiexec. GuncellemeKontrolEtAsync turns the JSON reply
 * into a PelralixUpdateCheckResult and reports no update on any HTTP or parse failure. Its
 * YeniSurum, IndirmeJetonu and Sha256Hash values are what SessizIndirAsync takes. SessizIndirAsync
 * streams the file, reports percent progress, checks the SHA-256 and returns the path, or null
 * after sending telemetry. SessizKurulumuBaslat then runs that path and can end the process. All
 * calls share one HttpClient and BaseApiUrl.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Runtime.Serialization.Json;
using PELRALIX.Client.Sdk.Models;
using PELRALIX.Client.Sdk.Security;

namespace PELRALIX.Client.Sdk.Update
{
    public class PelralixUpdateClient
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Expected without a trailing slash, because endpoint paths starting with "/api" are
        /// appended directly; changing it after construction affects later calls.
        /// </summary>
        public string BaseApiUrl { get; set; } = "https://api.example";

        public PelralixUpdateClient(string? baseApiUrl = null, HttpClient? httpClient = null)
        {
            if (baseApiUrl != null && !string.IsNullOrWhiteSpace(baseApiUrl))
            {
                // A null or blank argument keeps the default; trimming makes "x/" and "x" build
                // the same URLs.
                BaseApiUrl = baseApiUrl.TrimEnd('/');
            }
            // Without an injected client, a new one is created with a five-minute timeout.
            _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        }

        /// <summary>
        /// Never throws: a non-success status, a null DTO, both flags false or any exception all
        /// give HasUpdate false with mevcutSurum echoed back.
        /// </summary>
        public async Task<PelralixUpdateCheckResult> GuncellemeKontrolEtAsync(string uygulamaKodu, string mevcutSurum)
        {
            try
            {
                // e.g. code APP and version 1.2.0 give BaseApiUrl +
                // "/api/v1/uygulamalar/APP/guncelleme-kontrol?mevcutSurum=1.2.0".
                var url = BaseApiUrl + "/api/v1/uygulamalar/" + uygulamaKodu + "/guncelleme-kontrol?mevcutSurum=" + Uri.EscapeDataString(mevcutSurum);
                var response = await _httpClient.GetAsync(url);

                if (!response.IsSuccessStatusCode)
                {
                    return new PelralixUpdateCheckResult { HasUpdate = false, MevcutSurum = mevcutSurum };
                }

                var jsonString = await response.Content.ReadAsStringAsync();

                var dto = PelralixTokenStorage.DeserializeObject<UpdateApiDto>(jsonString);

                // Either flag name marks an update, so a reply carrying only guncellemeVarMi as
                // true is accepted.
                if (dto == null || (!dto.guncellemeVar && !dto.guncellemeVarMi))
                {
                    return new PelralixUpdateCheckResult { HasUpdate = false, MevcutSurum = mevcutSurum };
                }

                // Missing text fields become empty strings and missing numbers become zero, so
                // callers get no nulls here.
                return new PelralixUpdateCheckResult
                {
                    HasUpdate = true,
                    MevcutSurum = mevcutSurum,
                    YeniSurum = dto?.yeniSurum ?? string.Empty,
                    SurumSirasi = dto?.surumSirasi ?? 0,
                    DosyaBoyutuBayt = dto?.dosyaBoyutuBayt ?? 0,
                    Sha256Hash = dto?.sha256 ?? string.Empty,
                    SurumNotlari = dto?.surumNotlari ?? string.Empty,
                    ZorunluMu = dto?.zorunluMu ?? false,
                    IndirmeJetonu = dto?.indirmeJetonu ?? string.Empty,
                    IndirmeUrl = dto?.indirmeUrl ?? string.Empty
                };
            }
            catch (Exception)
            {
                return new PelralixUpdateCheckResult { HasUpdate = false, MevcutSurum = mevcutSurum };
            }
        }

        /// <summary>
        /// Returns the saved path only when the download completes and, if a hash was given,
        /// matches it; a blank beklenenSha256 skips the check. Every other failure returns null
        /// after a telemetry report, and only caller cancellation propagates.
        /// </summary>
        public async Task<string?> SessizIndirAsync(
            string uygulamaKodu, 
            string yeniSurum, 
            string indirmeJetonu, 
            string beklenenSha256, 
            IProgress<int>? ilerleme = null, 
            CancellationToken ct = default)
        {
            // Backslashes and double quotes are removed so the version can sit inside the
            // hand-built JSON strings sent with telemetry.
            var safeSurum = (yeniSurum ?? "").Replace("\\", "").Replace("\"", "");
            try
            {
                var downloadUrl = BaseApiUrl + "/api/v1/uygulamalar/" + uygulamaKodu + "/indir?surum=" + Uri.EscapeDataString(yeniSurum ?? "") + "&jeton=" + Uri.EscapeDataString(indirmeJetonu ?? "");

#pragma warning disable CA1416
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed to
                // disk rather than buffered in memory.
                using (var response = await _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var httpCode = (int)response.StatusCode;
                        await PELRALIX.Client.Sdk.Telemetry.PelralixTelemetryClient.HataBildirAsync(
                            new HttpRequestException($"[UPDT-HTTP-{httpCode}] Güncelleme paketi indirilemedi ({uygulamaKodu} v{yeniSurum}) - HTTP {httpCode} {response.ReasonPhrase}"), 
                            $"PelralixUpdateClient:UPDT-HTTP-{httpCode}", 
                            $"{{\"hataKodu\":\"UPDT-HTTP-{httpCode}\",\"hedefSurum\":\"{safeSurum}\",\"httpDurum\":{httpCode}}}").ConfigureAwait(false);
                        return null;
                    }

                    // -1 marks an unknown length, in which case progress is never reported.
                    var totalBytes = response.Content.Headers.ContentLength ?? -1L;

                    var updatesRootDir = Path.Combine(Path.GetTempPath(), "PELRALIX_Updates", uygulamaKodu);
                    if (!Directory.Exists(updatesRootDir))
                    {
                        Directory.CreateDirectory(updatesRootDir);
                    }

                    // The same code and version always map to the same file, and FileMode.Create
                    // overwrites an earlier download of it.
                    var targetMsiPath = Path.Combine(updatesRootDir, $"{uygulamaKodu}-{yeniSurum}.msi");

                    using (var contentStream = await response.Content.ReadAsStreamAsync())
                    using (var fileStream = new FileStream(targetMsiPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                    {
                        var buffer = new byte[81920];
                        long totalRead = 0L;
                        int bytesRead;

                        while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead, ct);
                            totalRead += bytesRead;

                            if (totalBytes > 0 && ilerleme != null)
                            {
                                // Multiplying before dividing keeps integer precision: 40,960 of
                                // 81,920 bytes gives 4,096,000 / 81,920 = 50.
                                var yuzde = (int)((totalRead * 100L) / totalBytes);
                                ilerleme.Report(yuzde);
                            }
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(beklenenSha256))
                    {
                        using (var sha256 = SHA256.Create())
                        using (var fileStream = File.OpenRead(targetMsiPath))
                        {
                            // Rendered as lowercase hex, two characters per byte and 64 in all,
                            // then compared ignoring case so an uppercase expected value also
                            // matches.
                            var hashBytes = sha256.ComputeHash(fileStream);
                            var sb = new StringBuilder(hashBytes.Length * 2);
                            foreach (var b in hashBytes)
                            {
                                sb.Append(b.ToString("x2"));
                            }
                            var computedHash = sb.ToString();

                            if (!string.Equals(computedHash, beklenenSha256, StringComparison.OrdinalIgnoreCase))
                            {
                                // The mismatched file is removed before reporting, so the path no
                                // longer holds unverified data; a failed delete is ignored.
                                try { File.Delete(targetMsiPath); } catch { }
                                await PELRALIX.Client.Sdk.Telemetry.PelralixTelemetryClient.HataBildirAsync(
                                    new CryptographicException($"[UPDT-SHA256-MISMATCH] Güncelleme paketi SHA-256 doğrulama hatası ({uygulamaKodu} v{yeniSurum}). Beklenen: {beklenenSha256}, Hesaplanan: {computedHash}"), 
                                    "PelralixUpdateClient:UPDT-SHA256-MISMATCH", 
                                    $"{{\"hataKodu\":\"UPDT-SHA256-MISMATCH\",\"hedefSurum\":\"{safeSurum}\"}}").ConfigureAwait(false);
                                return null;
                            }
                        }
                    }
#pragma warning restore CA1416

                    return targetMsiPath;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation requested through ct is rethrown; other
                // OperationCanceledExceptions, such as an HttpClient timeout, reach the general
                // handler and return null.
                throw;
            }
            catch (Exception ex)
            {
                await PELRALIX.Client.Sdk.Telemetry.PelralixTelemetryClient.HataBildirAsync(
                    new InvalidOperationException($"[UPDT-DOWNLOAD-ERR] Güncelleme indirme hatası ({uygulamaKodu} v{yeniSurum}): {ex.Message}", ex),
                    "PelralixUpdateClient:UPDT-DOWNLOAD-ERR",
                    $"{{\"hataKodu\":\"UPDT-DOWNLOAD-ERR\",\"hedefSurum\":\"{safeSurum}\"}}").ConfigureAwait(false);
                return null;
            }
        }

        /// <summary>
        /// Runs msiexec with /i on the file, /qb for a basic progress UI and REBOOT=ReallySuppress
        /// so the installer does not restart the machine. With uygulamayiKapat true the process
        /// exits with code 0 right after launch, so true is returned only when it stays open. A
        /// missing file gives false.
        /// </summary>
        public bool SessizKurulumuBaslat(string msiDosyaYolu, bool uygulamayiKapat = true)
        {
            try
            {
                if (!File.Exists(msiDosyaYolu))
                {
                    return false;
                }

                var psi = new ProcessStartInfo
                {
                    FileName = "msiexec.exe",
                    Arguments = "/i \"" + msiDosyaYolu + "\" /qb REBOOT=ReallySuppress",
                    UseShellExecute = true
                };

                Process.Start(psi);

                if (uygulamayiKapat)
                {
                    Environment.Exit(0);
                }

                return true;
            }
            catch (Exception ex)
            {
                // The telemetry task is not awaited because this method is synchronous; false is
                // returned without waiting for the report.
                PELRALIX.Client.Sdk.Telemetry.PelralixTelemetryClient.HataBildirAsync(
                    new InvalidOperationException($"[UPDT-MSIEXEC-ERR] MSI kurulum başlatma hatası: {ex.Message}", ex),
                    "PelralixUpdateClient:UPDT-MSIEXEC-ERR",
                    "{\"hataKodu\":\"UPDT-MSIEXEC-ERR\"}");
                return false;
            }
        }

        /// <summary>
        /// The DataMember names are the JSON keys of the check reply; guncellemeVar and
        /// guncellemeVarMi both exist because either one may signal an update.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        private sealed class UpdateApiDto
        {
            [System.Runtime.Serialization.DataMember(Name = "guncellemeVar")]
            public bool guncellemeVar { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "guncellemeVarMi")]
            public bool guncellemeVarMi { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "yeniSurum")]
            public string? yeniSurum { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "surumSirasi")]
            public int surumSirasi { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "dosyaBoyutuBayt")]
            public long dosyaBoyutuBayt { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "sha256")]
            public string? sha256 { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "surumNotlari")]
            public string? surumNotlari { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "zorunluMu")]
            public bool zorunluMu { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "indirmeJetonu")]
            public string? indirmeJetonu { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "indirmeUrl")]
            public string? indirmeUrl { get; set; }
        }
    }
}
