using System.Security.Cryptography;
using System.Text;

namespace PelneLin
{
    public static class Licensing
    {
        /// <summary>
        /// The public half of the key that signs licence keys. Its private half is kept nowhere, so
        /// no key passes the check.
        /// </summary>
        private const string PUBLIC_KEY = @"-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAvInkOaOwXFg6Su1fd6GB
YYpU8taJ+PEBLZkSiAy2F89Pg38bVxL30vAPpcTLl2r/VJYyXHBvGSfFgUYvggjg
tTJxj1spoymbmrl820yPV2UPjzFm+rOI3Zd3vaahNVvuNis70obnYU3Pcqt6Zjjc
oq6wxTVfHU18X4l2SIBIhW/9uJn5KdU8sZWOSeCnlY5wMJEwy7+BhxStdUBY8SJm
xo7XOXwXR6qt4CMSQE/Dk2w8gawO6KN69W/wQrpDbT4Teidg0i3ELx9RLYJjphPk
/bIbtBO1ireTCAfROkWnve9CHbTlQQT8zDlfATja4gn0aUZDAqvYSeezutK+WlIn
lQIDAQAB
-----END PUBLIC KEY-----";

        /// <summary>
        /// Checks a key "&lt;name&gt;|&lt;serial&gt;|&lt;base64 signature&gt;", the signature being
        /// RSA (SHA-256, PKCS#1) over "&lt;name&gt;|&lt;serial&gt;". On success gives the name and
        /// serial; otherwise errorMsg says why, and is empty for an empty key.
        /// </summary>
        public static bool readLicense(string key, ref string licenseName, ref string licenseSerial, ref string errorMsg)
        {
            key = (key ?? "").Trim();
            errorMsg = "";
            if (key == "")
                return false;
            string[] parts = key.Split('|');
            byte[] signature = new byte[key.Length];
            int length = 0;
            if (parts.Length != 3 || parts[0].Trim() == "" || parts[1].Trim() == ""
                || !Convert.TryFromBase64String(parts[2].Trim(), signature, out length))
            {
                errorMsg = "The license key is not in the right format: it should be your name, the serial number and the signature, separated by |.";
                return false;
            }
            using RSA rsa = RSA.Create();
            rsa.ImportFromPem(PUBLIC_KEY);
            byte[] signed = Encoding.UTF8.GetBytes(parts[0] + "|" + parts[1]);
            if (!rsa.VerifyData(signed, signature.AsSpan(0, length), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                errorMsg = "The license key is not valid: its signature does not match. Please check that it was copied in full.";
                return false;
            }
            licenseName = parts[0];
            licenseSerial = parts[1];
            return true;
        }
    }
}
