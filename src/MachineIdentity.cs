/*
 * Derives a machine code from hardware data. Six WMI properties are each normalized and labeled
 * NAME=VALUE; empty or placeholder values are dropped, and the rest are joined with '|'. The
 * joined text is SHA-256 hashed, and the first 24 hex digits are formatted as six dash-separated
 * groups of four. When fewer than two hardware values survive, the registry MachineGuid is
 * appended. NormalizeMachine brings a typed-in code into the same grouped form, so LicenseVerifier
 * can compare codes by string equality. Failures while reading WMI or the registry yield empty
 * strings rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace GardeVel.Silhouette2027CN.Installer
{
    internal static class MachineIdentity
    {
        public static string GetMachineCode()
        {
            // The order and labels of this list are part of the hashed input, so reordering or
            // renaming any entry changes every machine code.
            var parts = new List<string>
            {
                HardwarePart("CPU", WmiString("Win32_Processor", "ProcessorId")),
                HardwarePart("BASEBOARD-SERIAL", WmiString("Win32_BaseBoard", "SerialNumber")),
                HardwarePart("BASEBOARD-PRODUCT", WmiString("Win32_BaseBoard", "Product")),
                HardwarePart("BASEBOARD-MANUFACTURER", WmiString("Win32_BaseBoard", "Manufacturer")),
                HardwarePart("BIOS-SERIAL", WmiString("Win32_BIOS", "SerialNumber")),
                HardwarePart("SMBIOS-UUID", WmiString("Win32_ComputerSystemProduct", "UUID"))
            }.Select(NormalizePart).Where(part => part.Length > 0).ToList();

            // Never let a weak fallback replace hardware data. If WMI is unavailable,
            // require more distinctive registry information as well.
            if (parts.Count < 2)
            {
                var fallback = HardwarePart("MACHINEGUID-FALLBACK", RegistryString(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid"));
                fallback = NormalizePart(fallback);
                if (fallback.Length > 0) parts.Add(fallback);
            }

            // Example: if only CPU=ABC and BIOS-SERIAL=XYZ survive, the hashed text is
            // "CPU=ABC|BIOS-SERIAL=XYZ".
            var input = string.Join("|", parts.ToArray());
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
                var hex = BitConverter.ToString(hash).Replace("-", "");
                // 24 hex digits cover 12 of the 32 hash bytes and format as, for example,
                // "1A2B-3C4D-5E6F-7081-92A3-B4C5".
                return Group(hex.Substring(0, 24));
            }
        }

        public static string DisplayHardwareValue(string className, string property)
        {
            var value = NormalizePart(WmiString(className, property));
            // Shows one raw normalized value and returns a fixed placeholder text instead of an
            // empty string.
            return value.Length == 0 ? "未读取到" : value;
        }

        private static string RegistryString(string subKey, string name)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(subKey))
                {
                    return key == null ? "" : Convert.ToString(key.GetValue(name)) ?? "";
                }
            }
            catch
            {
                return "";
            }
        }

        private static string WmiString(string className, string property, string filter = null)
        {
            try
            {
                var query = "SELECT " + property + " FROM " + className + (string.IsNullOrEmpty(filter) ? "" : " WHERE " + filter);
                using (var searcher = new System.Management.ManagementObjectSearcher(query))
                {
                    // Only the first returned instance is read; further processors or boards are
                    // ignored, and a query with no results returns "".
                    foreach (System.Management.ManagementObject item in searcher.Get())
                    {
                        var value = item[property];
                        return value == null ? "" : Convert.ToString(value);
                    }
                }
            }
            catch { }
            return "";
        }

        private static string NormalizePart(string value)
        {
            // Collapses whitespace and uppercases, so the same value read with different spacing
            // or case hashes identically; common firmware placeholders and all-zero strings count
            // as missing, e.g. "  To be   filled by O.E.M. " becomes "".
            var text = (value ?? "").Trim();
            if (text.Length == 0) return "";
            text = Regex.Replace(text, @"\s+", " ").Trim();
            var lower = text.ToLowerInvariant();
            if (lower == "none" || lower == "unknown" || lower == "default string" ||
                lower == "to be filled by o.e.m." || lower == "to be filled by oem" ||
                lower == "system serial number" || lower == "base board serial number" ||
                lower == "not specified" || lower == "not available" ||
                Regex.IsMatch(lower, "^0+$"))
            {
                return "";
            }
            return text.ToUpperInvariant();
        }

        private static string HardwarePart(string name, string value)
        {
            var normalized = NormalizePart(value);
            return normalized.Length == 0 ? "" : name + "=" + normalized;
        }

        public static string NormalizeMachine(string value)
        {
            // Keeps only hex digits, uppercased, so "1a2b 3c4d..." and "1A2B3C4D..." normalize
            // alike; digits after the 24th are ignored, and fewer than 24 yield "".
            var hex = new string((value ?? "").Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());
            if (hex.Length < 24) return "";
            return Group(hex.Substring(0, 24));
        }

        private static string Group(string hex)
        {
            var groups = new List<string>();
            // Splits the text into chunks of four, leaving a shorter last chunk when the length
            // isn't a multiple of four; both callers pass exactly 24 digits.
            for (var index = 0; index < hex.Length; index += 4)
                groups.Add(hex.Substring(index, Math.Min(4, hex.Length - index)));
            return string.Join("-", groups.ToArray());
        }
    }
}
