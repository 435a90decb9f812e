// Stand-in for Windows reg.exe, for running the program's registry backups under Mono.
// Only the verb Util.ExportRegBackup uses: reg export "HIVE\Path" "file" [/y]
// It reads the registry it runs against (Mono's ~/.mono/registry) and writes the key, its values
// and subkeys as a .reg file (UTF-16LE with BOM, CRLF, as Windows writes it). Exit 0 on success,
// 1 for a missing key or wrong usage. Mono starts it from PATH when it has its run bit
// (chmod +x) and is started without shell execute.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace RegStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var rest = args.Where(a => !string.Equals(a, "/y", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (rest.Length != 3 || !string.Equals(rest[0], "export", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("ERROR: Invalid syntax.\nUsage: REG EXPORT KeyName FileName [/y]");
                return 1;
            }

            var keyName = rest[1].TrimEnd('\\');
            var sep = keyName.IndexOf('\\');
            var root = OpenRoot(sep < 0 ? keyName : keyName.Substring(0, sep));
            if (root == null)
            {
                Console.Error.WriteLine("ERROR: Invalid key name.");
                return 1;
            }

            var subPath = sep < 0 ? null : keyName.Substring(sep + 1);
            // Mono's registry has a single view: what the program opens in the 32-bit view of
            // HKLM, exported on 64-bit Windows as Software\Wow6432Node\..., sits under Software\...
            const string wow = @"Software\Wow6432Node\";
            if (subPath != null && root == Registry.LocalMachine && subPath.StartsWith(wow, StringComparison.OrdinalIgnoreCase) && !Exists(root, subPath))
            {
                subPath = @"Software\" + subPath.Substring(wow.Length);
            }

            using (var key = subPath == null ? root : root.OpenSubKey(subPath))
            {
                if (key == null)
                {
                    Console.Error.WriteLine("ERROR: The system was unable to find the specified registry key or value.");
                    return 1;
                }
                var sb = new StringBuilder("Windows Registry Editor Version 5.00\r\n");
                // Exported under the full hive name, whichever spelling was given.
                WriteKey(sb, key, root.Name + (sep < 0 ? "" : keyName.Substring(sep)));
                sb.Append("\r\n");
                File.WriteAllText(rest[2], sb.ToString(), Encoding.Unicode);
            }
            Console.WriteLine("The operation completed successfully.");
            return 0;
        }

        private static bool Exists(RegistryKey root, string path)
        {
            using (var key = root.OpenSubKey(path)) return key != null;
        }

        private static RegistryKey OpenRoot(string hive)
        {
            switch (hive.ToUpperInvariant())
            {
                case "HKEY_CURRENT_USER": case "HKCU": return Registry.CurrentUser;
                case "HKEY_LOCAL_MACHINE": case "HKLM": return Registry.LocalMachine;
                case "HKEY_CLASSES_ROOT": case "HKCR": return Registry.ClassesRoot;
                case "HKEY_USERS": case "HKU": return Registry.Users;
                default: return null;
            }
        }

        private static void WriteKey(StringBuilder sb, RegistryKey key, string path)
        {
            sb.Append("\r\n[").Append(path).Append("]\r\n");
            foreach (var name in key.GetValueNames())
            {
                sb.Append(name.Length == 0 ? "@" : Quote(name)).Append('=');
                var value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                switch (key.GetValueKind(name))
                {
                    case RegistryValueKind.String: sb.Append(Quote((string)value)); break;
                    case RegistryValueKind.DWord: sb.AppendFormat("dword:{0:x8}", unchecked((uint)(int)value)); break;
                    case RegistryValueKind.QWord: sb.Append("hex(b):").Append(Hex(BitConverter.GetBytes((long)value))); break;
                    case RegistryValueKind.ExpandString: sb.Append("hex(2):").Append(Hex(Encoding.Unicode.GetBytes((string)value + "\0"))); break;
                    case RegistryValueKind.MultiString:
                        var text = string.Concat(((string[])value).Select(s => s + "\0")) + "\0";
                        sb.Append("hex(7):").Append(Hex(Encoding.Unicode.GetBytes(text)));
                        break;
                    default: sb.Append("hex:").Append(Hex(value as byte[] ?? new byte[0])); break;
                }
                sb.Append("\r\n");
            }
            foreach (var sub in key.GetSubKeyNames())
            {
                using (var child = key.OpenSubKey(sub))
                {
                    if (child != null) WriteKey(sb, child, path + "\\" + sub);
                }
            }
        }

        private static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        private static string Hex(byte[] bytes) => string.Join(",", bytes.Select(b => b.ToString("x2")));
    }
}
