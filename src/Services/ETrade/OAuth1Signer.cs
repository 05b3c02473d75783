using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MelriVel.Services.ETrade
{
    /// <summary>OAuth 1.0a request signing (HMAC-SHA1) for the E*TRADE API.</summary>
    public static class OAuth1Signer
    {
        /// <summary>
        /// Builds the "OAuth ..." Authorization header value for one request. The url is the bare URL;
        /// queryParams (unescaped) and the OAuth parameters enter the signature base string.
        /// nonce and timestamp are generated when not given.
        /// </summary>
        public static string BuildAuthorizationHeader(
            string method,
            string url,
            IDictionary<string, string>? queryParams = null,
            string? consumerKey = null,
            string? consumerSecret = null,
            string? token = null,
            string? tokenSecret = null,
            Dictionary<string, string>? extraOAuthParams = null,
            string? nonce = null,
            string? timestamp = null)
        {
            var oauth = new Dictionary<string, string>
            {
                ["oauth_consumer_key"] = consumerKey ?? string.Empty,
                ["oauth_nonce"] = nonce ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
                ["oauth_signature_method"] = "HMAC-SHA1",
                ["oauth_timestamp"] = timestamp ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(),
                ["oauth_version"] = "1.0",
            };
            if (!string.IsNullOrEmpty(token)) oauth["oauth_token"] = token;
            if (extraOAuthParams != null)
                foreach (var kv in extraOAuthParams) oauth[kv.Key] = kv.Value;

            // Parameters are encoded, then sorted by name and value (RFC 5849 3.4.1.3.2).
            var all = oauth.Concat(queryParams ?? new Dictionary<string, string>())
                .Select(kv => (K: Encode(kv.Key), V: Encode(kv.Value ?? string.Empty)))
                .OrderBy(p => p.K, StringComparer.Ordinal).ThenBy(p => p.V, StringComparer.Ordinal);
            string paramString = string.Join("&", all.Select(p => p.K + "=" + p.V));
            string baseString = method.ToUpperInvariant() + "&" + Encode(url.Split('?')[0]) + "&" + Encode(paramString);
            string key = Encode(consumerSecret ?? string.Empty) + "&" + Encode(tokenSecret ?? string.Empty);
            oauth["oauth_signature"] = Convert.ToBase64String(
                HMACSHA1.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(baseString)));

            return "OAuth realm=\"\"," + string.Join(",", oauth.Select(kv => Encode(kv.Key) + "=\"" + Encode(kv.Value) + "\""));
        }

        /// <summary>RFC 3986 percent-encoding, as OAuth 1.0a requires.</summary>
        private static string Encode(string value) => Uri.EscapeDataString(value);
    }
}
