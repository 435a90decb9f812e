/*
 * Persists objects as JSON encrypted with Windows DPAPI in a per-application file under
 * LocalApplicationData, and exposes the JSON helpers the other SDK clients reuse. SaveEncrypted
 * serializes, encrypts and writes the file, and LoadDecrypted reverses those steps. Both use the
 * same entropy bytes and the CurrentUser scope, so data saved by one Windows user can be read back
 * only by that user. Every public method swallows exceptions: a failed save or clear is silent,
 * and a failed load returns null.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using PELRALIX.Client.Sdk.Models;

namespace PELRALIX.Client.Sdk.Security
{
    /// <summary>
    /// Lisans verilerini Windows DPAPI (ProtectedData) ile şifreleyerek güvenli saklar.
    /// Windows oturum kullanıcısına bağlı şifreleme sunar.
    /// </summary>
    public static class PelralixTokenStorage
    {
        /// <summary>
        /// Unprotect needs the same entropy bytes that Protect used, so changing this value makes
        /// every existing file unreadable, and loads then return null.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DPAPI_ENTROPY_PLACEHOLDER");

        internal static string SerializeObject<T>(T data)
        {
            var ser = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                ser.WriteObject(ms, data);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Blank or whitespace input returns null without parsing. A result that cannot be cast to
        /// T also comes back as null.
        /// </summary>
        internal static T DeserializeObject<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json)) return null;

            // DataContractJsonSerializer does not read ISO 8601 text into DateTime. Any quoted
            // value of the form yyyy-MM-ddTHH:mm:ss, with an optional fraction and an optional Z
            // or ±hh:mm offset, is rewritten as "\/Date(ms)\/", where ms is Unix milliseconds in
            // UTC. An offset is folded into ms, so +03:00 moves the instant back three hours. Text
            // that fails TryParse stays unchanged.
            string normalized = System.Text.RegularExpressions.Regex.Replace(
                json,
                "\"(\\d{4}-\\d{2}-\\d{2}T\\d{2}:\\d{2}:\\d{2}(?:\\.\\d+)?(?:Z|[+-]\\d{2}:\\d{2})?)\"",
                m =>
                {
                    if (DateTimeOffset.TryParse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var dto))
                    {
                        return $"\"\\/Date({dto.ToUnixTimeMilliseconds()})\\/\"";
                    }
                    return m.Value;
                });

            var ser = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(normalized)))
            {
                return ser.ReadObject(ms) as T;
            }
        }

        /// <summary>
        /// Creating the folder on demand means a save works on first run, and it also means even
        /// Load and Clear create the folder.
        /// </summary>
        private static string GetStoragePath(string uygulamaKodu)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), uygulamaKodu);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            return Path.Combine(folder, "pelralix_device.dat");
        }

        /// <summary>
        /// C# nesnesini JSON'a çevirip şifreleyerek dosyaya kaydeder.
        /// </summary>
        public static void SaveEncrypted<T>(string uygulamaKodu, T data) where T : class
        {
            try
            {
                var path = GetStoragePath(uygulamaKodu);
                var json = SerializeObject(data);
                var plainBytes = Encoding.UTF8.GetBytes(json);
                // CurrentUser scope ties the ciphertext to the Windows account. If the folder,
                // serialization or write fails, the exception is swallowed and the earlier file,
                // if any, is left in place.
                var encryptedBytes = ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(path, encryptedBytes);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Dosyadaki şifreli veriyi çözüp JSON'dan C# nesnesine geri çevirir.
        /// </summary>
        public static T LoadDecrypted<T>(string uygulamaKodu) where T : class
        {
            try
            {
                var path = GetStoragePath(uygulamaKodu);
                if (!File.Exists(path)) 
                {
                    return null;
                }

                var encryptedBytes = File.ReadAllBytes(path);
                // A file written by another user, a corrupt file, or JSON that does not
                // deserialize all end in the catch below and return null, the same result as a
                // missing file.
                var plainBytes = ProtectedData.Unprotect(encryptedBytes, Entropy, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(plainBytes);
                return DeserializeObject<T>(json);
            }
            catch (Exception) { 
                return null;
            }
        }

        /// <summary>
        /// Şifreli lisans verisini yerel diskten siler.
        /// </summary>
        public static void Clear(string uygulamaKodu)
        {
            try
            {
                var path = GetStoragePath(uygulamaKodu);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch { }
        }
    }
}
