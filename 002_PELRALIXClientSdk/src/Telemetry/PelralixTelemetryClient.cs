/*
 * Reports crashes and installs for a WPF app to the portal's telemetry endpoints. Baslat stores
 * app identity in static fields once and subscribes to the Dispatcher, AppDomain and TaskScheduler
 * exception events. Each handler sends its report through HataGonderCore, which runs
 * HataBildirAsync on the thread pool. HataBildirAsync builds a TelemetryErrorPayload from those
 * fields plus process, OS and network details, and posts it as DataContract JSON.
 * KurulumBildirAsync posts a separate install payload and returns whether the server accepted it.
 * Reports sent before Baslat use the field defaults below.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PELRALIX.Client.Sdk.Security;

namespace PELRALIX.Client.Sdk.Telemetry
{
    public static class PelralixTelemetryClient
    {
        /// <summary>
        /// These defaults apply to any report sent before Baslat, for example one from a direct
        /// HataBildirAsync call.
        /// </summary>
        private static string _uygulamaKodu = "UNKNOWN";
        private static string _uygulamaAdi;
        private static string _uygulamaTuru;
        private static string _cihazTuru;
        private static string _ozelIsletimSistemi;
        private static string _mevcutSurum = "1.0.0.0";
        private static string _surumKodu;
        private static string _baseUrl = "https://portal.example";
        /// <summary>
        /// One static client serves all posts. Its 10-second timeout also limits how long a
        /// terminating process waits in OnAppDomainUnhandledException.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Once set, later Baslat calls return at once, ignore their arguments, and never subscribe
        /// the handlers twice, so each exception is reported once per event.
        /// </summary>
        private static bool _isInitialized = false;

        /// <summary>
        /// SDK'yı başlatır ve global hata dinleyicilerini aktif eder.
        /// Uygulamanın WPF Giriş noktasından (App.xaml.cs) bir kez çağrılmalıdır.
        /// </summary>
        public static void Baslat(string uygulamaKodu, string mevcutSurum, string surumKodu = null, string baseUrl = "https://portal.example", string uygulamaAdi = null, string uygulamaTuru = null, string cihazTuru = null, string isletimSistemi = null)
        {
            if (_isInitialized) return;

            _uygulamaKodu = uygulamaKodu;
            _uygulamaAdi = uygulamaAdi ?? uygulamaKodu;
            _uygulamaTuru = uygulamaTuru ?? "Masaüstü";
            _cihazTuru = cihazTuru ?? "Masaüstü";
            _ozelIsletimSistemi = isletimSistemi;
            _mevcutSurum = mevcutSurum;
            _surumKodu = surumKodu;
            // baseUrl must be non-null, because TrimEnd is called on it directly.
            _baseUrl = baseUrl.TrimEnd('/');

            _isInitialized = true;

            // WPF Dispatcher ve AppDomain global exception dinleyicileri
            if (Application.Current != null)
            {
                Application.Current.DispatcherUnhandledException += OnDispatcherUnhandledException;
            }
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        /// <summary>
        /// The report is started without waiting, and e.Handled is left unchanged, so WPF's normal
        /// handling of the exception continues.
        /// </summary>
        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                HataGonderCore(e.Exception, "WPF-UI-Dispatcher", true);
            }
            catch { }
        }

        private static void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                if (e.ExceptionObject is Exception ex)
                {
                    // A terminating process waits for the post (bounded by the client timeout),
                    // or the crash report would be lost with the process.
                    var gonderim = HataGonderCore(ex, "AppDomain-Unhandled", e.IsTerminating);
                    if (e.IsTerminating) gonderim.Wait();
                }
            }
            catch { }
        }

        /// <summary>
        /// This event fires when a faulted task whose exception was never observed is finalized.
        /// The handler only reports and does not call SetObserved.
        /// </summary>
        private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                HataGonderCore(e.Exception, "TaskScheduler-Unobserved", false);
            }
            catch { }
        }

        /// <summary>
        /// Dışarıdan hata bildirmek istendiğinde kullanılır.
        /// </summary>
        public static async Task HataBildirAsync(Exception ex, string modulAdi = null, string ekBilgiJson = null)
        {
            // Everything, including payload building and serialization, is inside the try.
            // Awaiting this method never throws, and the HTTP response is ignored.
            try
            {
                var payload = OlusturHataPaketi(ex, modulAdi, ekBilgiJson);
                var jsonStr = PelralixTokenStorage.SerializeObject(payload);
                var content = new StringContent(jsonStr, Encoding.UTF8, "application/json");
                var url = $"{_baseUrl}/api/v1/telemetri/hata-bildir";

                await _httpClient.PostAsync(url, content).ConfigureAwait(false);
            }
            catch { }
        }

        /// <summary>
        /// Runs on the thread pool, so the event handler returns at once unless it waits on the
        /// returned task. isTerminating travels only as fixed JSON text in EkBilgiJson.
        /// </summary>
        private static Task HataGonderCore(Exception ex, string modulAdi, bool isTerminating)
        {
            return Task.Run(async () =>
            {
                await HataBildirAsync(ex, modulAdi, isTerminating ? "{\"isTerminating\":true}" : "{\"isTerminating\":false}");
            });
        }

        private static TelemetryErrorPayload OlusturHataPaketi(Exception ex, string modulAdi, string ekBilgiJson)
        {
            // If reading the process fails, the value stays 0.
            int bellekMb = 0;
            try
            {
                using (var p = System.Diagnostics.Process.GetCurrentProcess())
                {
                    // Working set bytes are divided down to whole megabytes, so 157286400 bytes
                    // gives 150.
                    bellekMb = (int)(p.WorkingSet64 / 1024 / 1024);
                }
            }
            catch { }

            // IcHata holds only the first inner exception, as "Type: message" followed by its
            // stack trace. IsletimSistemi uses the custom string if Baslat was given one.
            // Otherwise it is the OS version plus X64 or X86, taken from the OS bitness rather
            // than the process bitness.
            return new TelemetryErrorPayload
            {
                UygulamaKodu = _uygulamaKodu,
                UygulamaAdi = _uygulamaAdi,
                UygulamaTuru = _uygulamaTuru,
                CihazTuru = _cihazTuru,
                SurumNumarasi = _mevcutSurum,
                SurumKodu = _surumKodu,
                Hwid = Hardware.PelralixHwidProvider.GetHwid(),
                MacAdresi = GetMacAdresi(),
                IsletimSistemi = _ozelIsletimSistemi ?? $"{Environment.OSVersion.VersionString} ({(Environment.Is64BitOperatingSystem ? "X64" : "X86")})",
                HataTuru = ex.GetType().FullName ?? ex.GetType().Name,
                HataMesaji = ex.Message,
                YiginIzi = ex.StackTrace,
                IcHata = ex.InnerException != null ? $"{ex.InnerException.GetType().Name}: {ex.InnerException.Message}\n{ex.InnerException.StackTrace}" : null,
                ModulAdi = modulAdi,
                BellekMB = bellekMb,
                EkBilgiJson = ekBilgiJson
            };
        }

        /// <summary>
        /// Uygulama kurulumu/aktivasyonu gerçekleştiğinde senkronizasyon yapar.
        /// </summary>
        public static async Task<bool> KurulumBildirAsync(string kurulumTuru = null)
        {
            // The result is true only for a success status. A non-success reply or any exception
            // gives false.
            try
            {
                var payload = new TelemetryInstallPayload
                {
                    UygulamaKodu = _uygulamaKodu,
                    UygulamaAdi = _uygulamaAdi,
                    UygulamaTuru = _uygulamaTuru,
                    CihazTuru = _cihazTuru,
                    SurumNumarasi = _mevcutSurum,
                    Hwid = Hardware.PelralixHwidProvider.GetHwid(),
                    CihazAdi = Environment.MachineName,
                    IsletimSistemi = _ozelIsletimSistemi ?? $"{Environment.OSVersion.VersionString} ({(Environment.Is64BitOperatingSystem ? "X64" : "X86")})",
                    KurulumTuru = kurulumTuru
                };

                var jsonStr = PelralixTokenStorage.SerializeObject(payload);
                var content = new StringContent(jsonStr, Encoding.UTF8, "application/json");
                var url = $"{_baseUrl}/api/v1/telemetri/kurulum-bildir";

                var resp = await _httpClient.PostAsync(url, content).ConfigureAwait(false);
                return resp.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        private static string GetMacAdresi()
        {
            try
            {
                // The first interface in enumeration order that is up and is neither loopback nor
                // tunnel is used, so the choice can change with adapter order or state.
                var nic = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                                         n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback &&
                                         n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Tunnel);
                if (nic != null)
                {
                    var bytes = nic.GetPhysicalAddress().GetAddressBytes();
                    // Each address byte becomes two uppercase hex digits joined by colons, so
                    // bytes 0x0A and 0x1B give "0A:1B". An interface with an empty physical
                    // address yields an empty string.
                    return string.Join(":", bytes.Select(b => b.ToString("X2")));
                }
            }
            catch { }
            // This fixed string is returned when no interface matches or enumeration throws.
            return "00:00:00:00:00:00";
        }

        #region Özel Data Kontratları (DataContract)
        /// <summary>
        /// Explicit camelCase names set the JSON keys the endpoint receives, independent of the
        /// property names. Renaming a Name value changes the wire format.
        /// </summary>
        [DataContract]
        private sealed class TelemetryErrorPayload
        {
            [DataMember(Name = "uygulamaKodu")] public string UygulamaKodu { get; set; }
            [DataMember(Name = "surumNumarasi")] public string SurumNumarasi { get; set; }
            [DataMember(Name = "surumKodu")] public string SurumKodu { get; set; }
            [DataMember(Name = "hwid")] public string Hwid { get; set; }
            [DataMember(Name = "macAdresi")] public string MacAdresi { get; set; }
            [DataMember(Name = "isletimSistemi")] public string IsletimSistemi { get; set; }
            [DataMember(Name = "cihazTuru")] public string CihazTuru { get; set; }
            [DataMember(Name = "uygulamaAdi")] public string UygulamaAdi { get; set; }
            [DataMember(Name = "uygulamaTuru")] public string UygulamaTuru { get; set; }
            [DataMember(Name = "hataTuru")] public string HataTuru { get; set; }
            [DataMember(Name = "hataMesaji")] public string HataMesaji { get; set; }
            [DataMember(Name = "yiginIzi")] public string YiginIzi { get; set; }
            [DataMember(Name = "icHata")] public string IcHata { get; set; }
            [DataMember(Name = "modulAdi")] public string ModulAdi { get; set; }
            [DataMember(Name = "bellekMB")] public int BellekMB { get; set; }
            [DataMember(Name = "ekBilgiJson")] public string EkBilgiJson { get; set; }
        }

        [DataContract]
        private sealed class TelemetryInstallPayload
        {
            [DataMember(Name = "uygulamaKodu")] public string UygulamaKodu { get; set; }
            [DataMember(Name = "surumNumarasi")] public string SurumNumarasi { get; set; }
            [DataMember(Name = "hwid")] public string Hwid { get; set; }
            [DataMember(Name = "cihazAdi")] public string CihazAdi { get; set; }
            [DataMember(Name = "isletimSistemi")] public string IsletimSistemi { get; set; }
            [DataMember(Name = "cihazTuru")] public string CihazTuru { get; set; }
            [DataMember(Name = "uygulamaAdi")] public string UygulamaAdi { get; set; }
            [DataMember(Name = "uygulamaTuru")] public string UygulamaTuru { get; set; }
            [DataMember(Name = "kurulumTuru")] public string KurulumTuru { get; set; }
        }
        #endregion
    }
}
