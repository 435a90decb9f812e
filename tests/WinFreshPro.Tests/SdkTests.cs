/*
 * Drives the SDK's status, licence, update and sponsor clients against a PortalStandIn, and checks
 * its encrypted token storage. Each test uses its own app code, so stored licences and caches kept
 * under the local application data folder, keyed by that code, do not collide between tests.
 * Several tests keep the portal's URL after disposing it, so a second call to the same address
 * exercises the offline path: the status client fails open and the sponsor client serves its
 * cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using PELRALIX.Client.Sdk.License;
using PELRALIX.Client.Sdk.Models;
using PELRALIX.Client.Sdk.Security;
using PELRALIX.Client.Sdk.Sponsor;
using PELRALIX.Client.Sdk.Status;
using PELRALIX.Client.Sdk.Update;
using Xunit;

namespace WinFreshPro.Tests
{
    public class SdkTests : TempHomeTest
    {
        /// <summary>
        /// Root under which the SDK keeps per-app-code folders, as the cache and token paths below
        /// show.
        /// </summary>
        static readonly string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        /// <summary>
        /// Returns the file's SHA-256 as lowercase hex without dashes, the form compared against
        /// the portal's hash.
        /// </summary>
        static string Sha256(string file)
        {
            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Keeps every progress value in arrival order so the test can check the last one and that
        /// the values never go down.
        /// </summary>
        sealed class Recorder : IProgress<int>
        {
            public readonly List<int> Values = new();
            public void Report(int value) => Values.Add(value);
        }

        [Fact]
        public async Task Status_follows_portal_and_fails_open_when_unreachable()
        {
            const string kod = "WINFRESH-TEST-DURUM";
            string url;
            using (var portal = new PortalStandIn())
            {
                // The URL is kept so the same address can be called after the portal stops.
                url = portal.BaseUrl;
                var client = new PelralixAppStatusClient(url);

                // Version 1.1.0 is active; the tuple compares status, active flag and close flag
                // at once.
                var aktif = await client.KontrolEtAsync(kod, "1.1.0", "Windows");
                Assert.Equal(("aktif", true, false), (aktif.Durum, aktif.AktifMi, aktif.KapatilsinMi));

                // An older version gets a forced update that closes the app and carries a message
                // and a redirect URL.
                var zorunlu = await client.KontrolEtAsync(kod, "0.9.0", "Windows");
                Assert.Equal(("zorunlu_guncelleme", true, true), (zorunlu.Durum, zorunlu.KapatilsinMi, zorunlu.ZorunluGuncellemeMi));
                Assert.StartsWith("Bu sürüm artık desteklenmiyor.", zorunlu.Mesaj);
                Assert.Equal("https://portal.example/indir", zorunlu.YonlendirmeUrl);

                // Version 1.0.5 is a discontinued release: it closes the app but is not a forced
                // update.
                var biten = await client.KontrolEtAsync(kod, "1.0.5", "Windows");
                Assert.Equal(("surum_sonlandirildi", true, false), (biten.Durum, biten.KapatilsinMi, biten.ZorunluGuncellemeMi));
            }

            // With the portal stopped the call still returns, as offline, active and not closing,
            // so a network failure does not shut the app.
            var offline = await new PelralixAppStatusClient(url).KontrolEtAsync(kod, "1.1.0", "Windows");
            Assert.Equal(("offline", true, false), (offline.Durum, offline.AktifMi, offline.KapatilsinMi));
        }

        [Fact]
        public async Task Refused_key_is_invalid_and_clears_only_the_stored_licence()
        {
            const string kod = "WINFRESH-TEST-LIC";
            // A licence is stored first so the test can tell which refusals clear it.
            PelralixTokenStorage.SaveEncrypted(kod, new PelralixLicenseInfo { LisansAnahtari = "ESKI-ANAHTAR", LisansTuru = "Pro" });
            Assert.NotNull(PelralixTokenStorage.LoadDecrypted<PelralixLicenseInfo>(kod));

            using var portal = new PortalStandIn();
            var client = new PelralixLicenseClient(portal.BaseUrl);
            // A key typed in is checked instead of the stored one.
            var red = await client.DogrulaAsync(kod, "1.1.0", "TEST-KEY");
            Assert.Equal((false, PelralixLicenseStatus.Reddedildi), (red.IsValid, red.Status));
            Assert.Equal("Bu test sunucusu lisans doğrulamaz: anahtar reddedildi.", red.Message);
            // A wrong key typed in leaves the stored licence; the refused stored key clears it.
            Assert.Equal("ESKI-ANAHTAR", PelralixTokenStorage.LoadDecrypted<PelralixLicenseInfo>(kod)?.LisansAnahtari);
            // Without a key the stored licence is sent, and its refusal deletes it.
            Assert.Equal(PelralixLicenseStatus.Reddedildi, (await client.DogrulaAsync(kod, "1.1.0")).Status);
            Assert.Null(PelralixTokenStorage.LoadDecrypted<PelralixLicenseInfo>(kod));

            // Nothing is stored now, so the client reports not found rather than refused.
            var yok = await client.DogrulaAsync(kod, "1.1.0");
            Assert.Equal((false, PelralixLicenseStatus.Bulunamadi), (yok.IsValid, yok.Status));
        }

        [Fact]
        public async Task Update_is_found_downloaded_and_hash_checked()
        {
            const string kod = "WINFRESH-TEST-UPD";
            var paket = Path.Combine(PortalStandIn.PortalDir, "paket-1.2.0.msi");
            // Download folder the client uses under the system temp path, removed in finally so
            // reruns start empty.
            var indirmeDir = Path.Combine(Path.GetTempPath(), "PELRALIX_Updates", kod);
            try
            {
                using var portal = new PortalStandIn();
                var client = new PelralixUpdateClient(portal.BaseUrl);

                var check = await client.GuncellemeKontrolEtAsync(kod, "1.1.0");
                // From 1.1.0 the portal offers 1.2.0 with version order 120.
                Assert.Equal((true, "1.2.0", 120), (check.HasUpdate, check.YeniSurum, check.SurumSirasi));
                Assert.Equal(Sha256(paket), check.Sha256Hash);

                var ilerleme = new Recorder();
                // The token and hash from the check are passed straight back to the download.
                var msi = await client.SessizIndirAsync(kod, check.YeniSurum, check.IndirmeJetonu, check.Sha256Hash, ilerleme);
                Assert.Equal(Sha256(paket), Sha256(msi!));
                Assert.Equal(100, ilerleme.Values.Last());
                // Sorting the values leaves them unchanged, so progress never decreases.
                Assert.Equal(ilerleme.Values.OrderBy(v => v), ilerleme.Values);

                // A hash that does not match the package makes the download return null.
                Assert.Null(await client.SessizIndirAsync(kod, check.YeniSurum, check.IndirmeJetonu, new string('0', 64)));
                // After the mismatch, no file is left at the path the first download returned.
                Assert.False(File.Exists(msi));

                // At the offered version there is nothing newer.
                Assert.False((await client.GuncellemeKontrolEtAsync(kod, "1.2.0")).HasUpdate);
            }
            finally
            {
                if (Directory.Exists(indirmeDir)) Directory.Delete(indirmeDir, true);
            }
        }

        [Fact]
        public async Task Sponsor_is_cached_served_offline_skipped_for_pro_and_cleared_without_campaign()
        {
            const string kod = "WINFRESH-TEST-SPONSOR";
            var cache = Path.Combine(LocalAppData, kod, "Cache");
            string dat = Path.Combine(cache, "sponsor.dat"), gorsel = Path.Combine(cache, "sponsor_16x9.jpg");
            string url;
            using (var portal = new PortalStandIn())
            {
                url = portal.BaseUrl;
                // False as the last argument fetches the campaign. Its image is written to the
                // cache path, and its bytes match the Base64 payload.
                var taze = await new PelralixSponsorClient(url).GetirAktifSponsorAsync(kod, false);
                Assert.Equal(("ornek-kampanya-1", gorsel), (taze.KampanyaId, taze.YerelGorselYolu));
                Assert.Equal(Convert.FromBase64String(taze.GorselBase64), File.ReadAllBytes(gorsel));
                Assert.True(File.Exists(dat));

                // With true as the last argument no sponsor is returned, even though the portal
                // has a campaign.
                Assert.Null(await new PelralixSponsorClient(url).GetirAktifSponsorAsync(kod, true));
            }

            // The portal is gone, so this result comes from sponsor.dat and the cached image.
            var onbellek = await new PelralixSponsorClient(url).GetirAktifSponsorAsync(kod, false);
            Assert.Equal(("ornek-kampanya-1", gorsel, 5), (onbellek.KampanyaId, onbellek.YerelGorselYolu, onbellek.GosterimSuresi));

            // A new video campaign has no image of its own, so the previous campaign's is not shown.
            using (var video = new PortalStandIn("{\"sonSurum\": {\"paketDosyasi\": \"paket-1.2.0.msi\"}, \"kampanya\": {\"kampanyaId\": \"video-1\", " +
                "\"videoMu\": true, \"medyaUrl\": \"https://portal.example/tanitim.mp4\", \"gosterimSuresi\": 5, \"hedefBaglanti\": \"https://portal.example/sponsor\"}}"))
            {
                var yeni = await new PelralixSponsorClient(video.BaseUrl).GetirAktifSponsorAsync(kod, false);
                Assert.Equal(("video-1", null), (yeni.KampanyaId, yeni.YerelGorselYolu));
            }

            // A portal with no campaign makes the client return null and delete both cache files.
            using (var bos = new PortalStandIn("{\"sonSurum\": {\"paketDosyasi\": \"paket-1.2.0.msi\"}, \"kampanya\": null}"))
                Assert.Null(await new PelralixSponsorClient(bos.BaseUrl).GetirAktifSponsorAsync(kod, false));
            Assert.False(File.Exists(dat) || File.Exists(gorsel));
        }

        [Fact]
        public void Token_storage_encrypts_round_trips_and_clears()
        {
            const string kod = "WINFRESH-TEST-TOKEN";
            // Stored as UTC so the comparison after loading can convert back with ToUniversalTime.
            var bitis = new DateTime(2027, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            PelralixTokenStorage.SaveEncrypted(kod, new PelralixLicenseInfo
            {
                LisansAnahtari = "GIZLI-ANAHTAR-123", LisansTuru = "Pro", OfflineGecerlilikBitisUtc = bitis, GuncellemeHakkiBitis = bitis, HakliMaksSurumSirasi = 120
            });
            var dosya = Path.Combine(LocalAppData, kod, "pelralix_device.dat");
            // The key must not appear as plain UTF-8 in the file, showing that the content is
            // encrypted.
            Assert.DoesNotContain("GIZLI-ANAHTAR-123", Encoding.UTF8.GetString(File.ReadAllBytes(dosya)));

            var geri = PelralixTokenStorage.LoadDecrypted<PelralixLicenseInfo>(kod);
            Assert.Equal(("GIZLI-ANAHTAR-123", "Pro", 120), (geri.LisansAnahtari, geri.LisansTuru, geri.HakliMaksSurumSirasi));
            // Loaded dates may come back in another kind, so both are compared as UTC.
            Assert.Equal(bitis, geri.OfflineGecerlilikBitisUtc.ToUniversalTime());
            Assert.Equal(bitis, geri.GuncellemeHakkiBitis!.Value.ToUniversalTime());

            // Clear removes the device file, after which loading yields null.
            PelralixTokenStorage.Clear(kod);
            Assert.False(File.Exists(dosya));
            Assert.Null(PelralixTokenStorage.LoadDecrypted<PelralixLicenseInfo>(kod));
        }

        [Fact]
        public async Task Iso_dates_in_stored_json_are_read()
        {
            // The sponsor cache is read through DeserializeObject, which rewrites ISO 8601 dates.
            const string kod = "WINFRESH-TEST-ISO";
            var cache = Path.Combine(LocalAppData, kod, "Cache");
            // The cache is planted by hand, with a one-byte image beside the record, matching the
            // two files the sponsor client keeps.
            Directory.CreateDirectory(cache);
            File.WriteAllBytes(Path.Combine(cache, "sponsor_16x9.jpg"), new byte[] { 1 });
            File.WriteAllText(Path.Combine(cache, "sponsor.dat"),
                "{\"aktifKampanyaVarMi\":true,\"kampanyaId\":\"iso\",\"sonSenkronizasyonUtc\":\"2026-05-06T07:08:09.5+03:00\"}");

            // ClosedUrl makes the network call fail, so the client falls back to the planted
            // cache.
            var data = await new PelralixSponsorClient(PortalStandIn.ClosedUrl()).GetirAktifSponsorAsync(kod, false);
            Assert.Equal("iso", data.KampanyaId);
            // 07:08:09.5 at +03:00 is 04:08:09.500 UTC, so the offset must survive reading.
            Assert.Equal(new DateTime(2026, 5, 6, 4, 8, 9, 500, DateTimeKind.Utc), data.SonSenkronizasyonUtc!.Value.ToUniversalTime());
        }
    }
}
