/*
 * Static helpers for outgoing HTTP calls. One sets default headers on an HttpClient, one turns a
 * DateTime into Unix-millisecond text, and one returns the lowercase hex SHA-256 digest of UTF-8
 * text.
 */
using System;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace MelriVel.Services
{
    public class HttpUtilities
    {
        /// <summary>
        /// The headers go on DefaultRequestHeaders, so they apply to every later request from this
        /// client. Accept is cleared first, but User-Agent and the secret header are added each
        /// call, not replaced.
        /// </summary>
        public static void SetMelriVelRequestHeaders(System.Net.Http.HttpClient client, string apiSecret, string apiSecretHdr = "X-MBX-APIKEY", bool asJson = true)
        {
            client.DefaultRequestHeaders.Accept.Clear();
            if (asJson)
            {
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github.v3+json"));
            }
            client.DefaultRequestHeaders.Add("User-Agent", "MelriVel");
            client.DefaultRequestHeaders.Add(apiSecretHdr, apiSecret);
        }
        public static string ToUnixTimeMilliSeconds(DateTime dateTime)
        {
            // Converting to UTC first means a Local or Unspecified DateTime is read as local time
            // before the epoch offset is taken.
            var dtOffset = new DateTimeOffset(dateTime.ToUniversalTime());
            return dtOffset.ToUnixTimeMilliseconds().ToString();
        }
        public static string HexSha256(string? toSign)
        {
            byte[] hash;
            using (SHA256 sha256Hash = SHA256.Create())
            {
                hash = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(toSign));
                sha256Hash.Clear();
            }

            // Convert byte array to a string 
            StringBuilder builder = new StringBuilder(hash.Length * 2);
            foreach (var h in hash)
            {
                // "x2" writes each byte as two lowercase hex digits, so byte 10 becomes "0a" and
                // the 32-byte hash becomes 64 characters.
                builder.AppendFormat("{0:x2}", h);
            }
            return builder.ToString();
        }
    }
}
