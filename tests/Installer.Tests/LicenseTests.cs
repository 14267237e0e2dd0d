using System;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace GardeVel.Silhouette2027CN.Installer.Tests
{
    public class LicenseTests
    {
        /// <summary>
        /// Six groups of four upper-case hex digits, the form NormalizeMachine produces.
        /// </summary>
        private const string Machine = "1A2B-3C4D-5E6F-7A8B-9C0D-1E2F";

        [Theory]
        [InlineData("  ", "请输入授权码。")]
        [InlineData("a.b.c", "授权码格式不正确。")]
        [InlineData("a*b.c", "授权验证异常：")]
        public void VerifyRefusesMalformedLicences(string license, string expected)
        {
            string message;
            Assert.False(LicenseVerifier.Verify(license, Machine, out message));
            Assert.StartsWith(expected, message);
        }

        [Fact]
        public void VerifyRefusesASignatureThatDoesNotVerify()
        {
            var payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("product=GardeVel.Silhouette2026CN|machine=" + Machine));
            // 256 identical bytes have a plausible length but are not a valid signature.
            var signature = Convert.ToBase64String(Enumerable.Repeat((byte)7, 256).ToArray());
            string message;
            // The payload and signature are in base64url form: padding dropped and '+' and '/'
            // replaced.
            Assert.False(LicenseVerifier.Verify(payload.TrimEnd('=') + "." + signature.Replace('+', '-').Replace('/', '_'), Machine, out message));
            Assert.Equal("授权码签名无效。", message);
        }

        [Fact]
        public void NormalizeMachineGroupsTheFirst24HexDigits()
        {
            // Spaces and dashes are dropped, letters upper-cased and hex digits after the 24th
            // ignored.
            Assert.Equal(Machine, MachineIdentity.NormalizeMachine(" 1a2b3c4d-5e6f 7a8b9c0d1e2f99 "));
            // Only 23 hex digits, so the result is empty.
            Assert.Equal("", MachineIdentity.NormalizeMachine("1A2B-3C4D-5E6F-7A8B-9C0D-1E2"));
            Assert.Equal("", MachineIdentity.NormalizeMachine(null));
        }

        [Fact]
        public void GetMachineCodeHashesTheMachineGuidWhenWmiGivesNothing()
        {
            TestRegistry.Clear();
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                key.SetValue("MachineGuid", " 3f2504e0-4f89-11d3-9a0c-0305e82c3301 ");
            }
            // Pins the hash of this GUID; any change to how GetMachineCode reads or hashes it
            // changes this value.
            Assert.Equal("960C-259D-6142-36E7-AA9B-9BF6", MachineIdentity.GetMachineCode());
        }

        private static string Reply(string schema, string key, string machine)
        {
            return "{\"activation_schema\":\"" + schema + "\",\"status\":\"success\",\"license_data\":{\"signature\":\"p.s\",\"payload\":" +
                "{\"product\":\"silhouette-2027-cn-installer\",\"license_id\":\"" + key + "\",\"machine\":\"" + machine + "\"}}}";
        }

        [Fact]
        public void ReadSignatureReturnsTheSignatureOnlyForThisRequest()
        {
            // Only the silhouette-year-v1 schema and a reply echoing this key and machine yield
            // the signature.
            Assert.Equal("p.s", OnlineActivationReceipt.ReadSignature(Reply("silhouette-year-v1", "K1", Machine), "K1", Machine));
            var schema = Assert.Throws<InvalidOperationException>(delegate { OnlineActivationReceipt.ReadSignature(Reply("v0", "K1", Machine), "K1", Machine); });
            Assert.Contains("暂未启用", schema.Message);
            var other = Assert.Throws<InvalidOperationException>(delegate { OnlineActivationReceipt.ReadSignature(Reply("silhouette-year-v1", "K2", Machine), "K1", Machine); });
            Assert.Contains("不匹配", other.Message);
        }
    }
}
