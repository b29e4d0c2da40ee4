/*
 * Parses the semicolon-separated fields of a Service Bus style connection string once, in the
 * constructor, and keeps the endpoint, key name and key. getSaSToken then uses the key name and
 * key to sign a SharedAccessSignature token for a resource URI, so it depends on the constructor
 * having found both SharedAccessKeyName and SharedAccessKey.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Dorbelia.Droid.APNS
{
    /// <summary>
    /// Reads a Notification Hub connection string and signs SAS tokens with its key.
    /// </summary>
    public class ConnectionStringUtility
    {
        public ConnectionStringUtility(string connectionString)
        {
            foreach (var part in connectionString.Split(';'))
            {
                // Splitting at the first '=' keeps base64 padding inside the value, so
                // "SharedAccessKey=abc=" yields "abc="; parts without any '=' are skipped.
                int separator = part.IndexOf('=');
                if (separator < 0)
                    continue;
                var name = part.Substring(0, separator).Trim();
                var value = part.Substring(separator + 1).Trim();
                if (name == "Endpoint")
                    Endpoint = value.StartsWith("sb://") ? "https://" + value.Substring(5) : value;
                else if (name == "SharedAccessKeyName")
                    SasKeyName = value;
                else if (name == "SharedAccessKey")
                    SasKeyValue = value;
            }
        }

        public string Endpoint { get; private set; }
        public string SasKeyName { get; private set; }
        public string SasKeyValue { get; private set; }

        public string getSaSToken(string uri, int minutes)
        {
            var resource = Uri.EscapeDataString(uri.ToLowerInvariant());
            // Expiry is in Unix seconds: with minutes = 60 it is the current time plus 3600.
            var expiry = (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + minutes * 60).ToString();
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(SasKeyValue)))
            {
                // The HMAC covers the escaped, lower-cased resource, a newline and the expiry
                // string, and uses the key's UTF-8 bytes as the secret.
                var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(resource + "\n" + expiry)));
                return "SharedAccessSignature sr=" + resource + "&sig=" + Uri.EscapeDataString(signature) + "&se=" + expiry + "&skn=" + SasKeyName;
            }
        }
    }
}
