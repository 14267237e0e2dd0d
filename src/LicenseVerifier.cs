/*
 * Checks a license string of the form payload.signature. Both halves are base64url-decoded, and
 * the signature is checked with an RSA SHA-256 public key read from an embedded resource. The
 * payload's pipe-separated key=value fields must then name the expected product and the same
 * machine code as the caller's. An expiry date, when present and parseable, is compared by
 * calendar date with the local clock. Machine codes are compared only after both pass through
 * MachineIdentity.NormalizeMachine, so differences in case or separators don't matter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace GardeVel.Silhouette2027CN.Installer
{
    internal static class LicenseVerifier
    {
        private const string Product = "GardeVel.Silhouette2026CN";

        /// <summary>
        /// The checks run in the order format, signature, product, machine, expiry; the first
        /// failure sets message and returns false, and any exception is caught and reported the
        /// same way.
        /// </summary>
        public static bool Verify(string license, string machineCode, out string message)
        {
            message = "";
            try
            {
                if (string.IsNullOrWhiteSpace(license))
                {
                    message = "请输入授权码。";
                    return false;
                }

                // Trimming first keeps pasted whitespace out of the parts; exactly one dot is
                // required, so "a.b.c" or a string with no dot fails here.
                var parts = license.Trim().Split('.');
                if (parts.Length != 2)
                {
                    message = "授权码格式不正确。";
                    return false;
                }

                var payloadBytes = Base64UrlDecode(parts[0]);
                var signature = Base64UrlDecode(parts[1]);
                var payload = Encoding.UTF8.GetString(payloadBytes);

                using (var rsa = new RSACryptoServiceProvider())
                {
                    var publicKeyXml = ReadResourceText("GardeVel.LicensePublicKey.xml");
                    rsa.FromXmlString(publicKeyXml);
                    // The signature covers the raw decoded payload bytes, and the payload is
                    // parsed only after this check passes.
                    if (!rsa.VerifyData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"), signature))
                    {
                        message = "授权码签名无效。";
                        return false;
                    }
                }

                var values = ParsePayload(payload);
                if (!values.ContainsKey("product") || values["product"] != Product)
                {
                    message = "授权码产品不匹配。";
                    return false;
                }

                var machine = MachineIdentity.NormalizeMachine(machineCode);
                var licenseMachine = MachineIdentity.NormalizeMachine(values.ContainsKey("machine") ? values["machine"] : "");
                // An empty local code fails even when the license's machine is also empty, since
                // NormalizeMachine returns "" for anything with fewer than 24 hex digits.
                if (machine.Length == 0 || licenseMachine != machine)
                {
                    message = "授权码与本机机器码不匹配。";
                    return false;
                }

                DateTime expires;
                // A missing or unparseable expires field leaves the license without a time limit;
                // parsing uses the current culture.
                if (values.ContainsKey("expires") && DateTime.TryParse(values["expires"], out expires))
                {
                    // Comparing only dates means a license expiring today still passes until local
                    // midnight.
                    if (expires.Date < DateTime.Now.Date)
                    {
                        message = "授权码已过期。";
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                message = "授权验证异常：" + ex.Message;
                return false;
            }
        }

        private static Dictionary<string, string> ParsePayload(string payload)
        {
            // Keys match case-insensitively; a field with no '=' or starting with '=' is dropped,
            // a later duplicate key overwrites an earlier one, and only the first '=' splits, so
            // "a=b=c" maps a to "b=c".
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in payload.Split('|'))
            {
                var index = part.IndexOf('=');
                if (index > 0) result[part.Substring(0, index)] = part.Substring(index + 1);
            }
            return result;
        }

        private static byte[] Base64UrlDecode(string value)
        {
            var text = value.Replace('-', '+').Replace('_', '/');
            // Restores the padding base64url omits: length 10 (mod 4 = 2) gets "==", length 11
            // gets "="; a remainder of 1 is left unchanged, so FromBase64String throws and Verify
            // reports an exception message.
            switch (text.Length % 4)
            {
                case 2: text += "=="; break;
                case 3: text += "="; break;
            }
            return Convert.FromBase64String(text);
        }

        private static string ReadResourceText(string name)
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream(name))
            {
                // A missing resource throws here, and Verify's catch turns that into a failure
                // message.
                if (stream == null) throw new InvalidOperationException("缺少授权公钥资源。");
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
