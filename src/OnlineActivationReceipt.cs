/*
 * Parses a JSON activation reply and returns its signature only when the reply carries the
 * expected schema marker and a success status. Its payload must also name the requested product,
 * license id and machine; otherwise InvalidOperationException is thrown. Nested values are read
 * through helpers that return null for missing keys, null parents or values of another type, so a
 * malformed reply fails the comparison instead of throwing a cast error.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GardeVel.Silhouette2027CN.Installer
{
    internal static class OnlineActivationReceipt
    {
        /// <summary>The product that an activation request names and its reply must name.</summary>
        internal const string Product = "silhouette-2027-cn-installer";

        private static string Field(Dictionary<string, object> values, string name)
        {
            object value;
            if (values == null || !values.TryGetValue(name, out value)) return null;
            return value as string;
        }

        private static Dictionary<string, object> ObjectField(Dictionary<string, object> values, string name)
        {
            object value;
            if (values == null || !values.TryGetValue(name, out value)) return null;
            return value as Dictionary<string, object>;
        }

        public static string ReadSignature(string json, string key, string machine)
        {
            var serializer = new JavaScriptSerializer();
            var response = serializer.Deserialize<Dictionary<string, object>>(json);
            // The schema check runs first, so a reply without this schema gets its own message
            // rather than the generic mismatch one.
            if (Field(response, "activation_schema") != "silhouette-year-v1")
                throw new System.InvalidOperationException("服务器的 2027 年度激活服务暂未启用，请联系发卡方。");

            var license = ObjectField(response, "license_data");
            var data = ObjectField(license, "payload");
            var signature = Field(license, "signature");
            // Comparisons are exact ordinal string matches with no normalization, so machine must
            // be in the same form the server echoes back.
            if (Field(response, "status") != "success" ||
                Field(data, "product") != Product ||
                Field(data, "license_id") != key ||
                Field(data, "machine") != machine ||
                string.IsNullOrWhiteSpace(signature))
            {
                throw new System.InvalidOperationException("服务器返回的激活凭据与本次请求不匹配。");
            }
            return signature;
        }
    }
}
