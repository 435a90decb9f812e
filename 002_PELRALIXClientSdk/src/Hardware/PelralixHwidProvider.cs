/*
 * Builds a device identifier by hashing the registry MachineGuid joined to the machine name with
 * "|". The same machine gives the same value on every call.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace PELRALIX.Client.Sdk.Hardware
{
    /// <summary>
    /// Cihazın kalıcı donanım kimliği: kayıt defterindeki MachineGuid ile makine adının SHA-256 özeti.
    /// </summary>
    public static class PelralixHwidProvider
    {
        public static string GetHwid()
        {
            // Stays empty if the key or value is missing or if reading fails, so the hash then
            // depends on the machine name alone.
            string machineGuid = "";
            try
            {
                // Opens the 64-bit registry view, so a 32-bit process reads the same key.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    machineGuid = key?.GetValue("MachineGuid") as string ?? "";
                }
            }
            catch { }

            using (var sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(machineGuid + "|" + Environment.MachineName));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    // "X2" gives two upper-case hex digits per byte, 64 characters in all.
                    sb.Append(b.ToString("X2"));
                }
                return sb.ToString();
            }
        }
    }
}
