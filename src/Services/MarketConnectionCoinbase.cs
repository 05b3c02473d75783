/*
 * Binds the shared exchange connection to Coinbase with USD as idle and quote asset, and narrows
 * the candle intervals it reports. The API secret hook unquotes and unescapes a pasted key, then
 * parses it as PEM with BouncyCastle and rejects anything but an EC private key. Profit-taking is
 * turned into a no-op that only logs and returns a fixed string.
 */
using MelriVel.Data;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.OpenSsl;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace MelriVel.Services
{
    public class MarketConnectionCoinbase : MarketConnectionMelriVelExchange
    {
        /// <summary>
        /// Used as the start of the validation exception, with the parsed key type appended after
        /// it.
        /// </summary>
        public const string EcdsaPrivateKeyRequiredMessage =
            "Coinbase Advanced Trade requires an ECDSA (P-256/ES256) CDP private key PEM. Ed25519, RSA and legacy Coinbase API keys are not supported.";

        protected override string ExchangeNameId => "Coinbase";

        protected override string IdleSymbol => "USD";

        protected override string[] QuoteAssetFilters => ["USD"];

        public MarketConnectionCoinbase(Microsoft.Extensions.Logging.ILogger logger)
            : base(MarketConnection.Markets.Coinbase, logger)
        {
        }

        public override IReadOnlyList<int> GetSupportedCandleIntervalsMinutes()
        {
            // Minutes per candle, so 360 is six hours and 1440 is one day.
            return [1, 5, 15, 30, 60, 360, 1440];
        }

        protected override string NormalizeApiSecret(string secret)
        {
            string normalized = NormalizeCoinbasePrivateKeyPem(secret);

            // A blank secret skips validation and comes back as an empty string instead of
            // throwing.
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                ValidateCoinbasePrivateKeyPem(normalized);
            }

            return normalized;
        }

        /// <summary>
        /// Public and static so callers can clean a secret outside a connection instance; null
        /// becomes empty rather than failing.
        /// </summary>
        public static string NormalizeCoinbasePrivateKeyPem(string secret)
        {
            string normalized = (secret ?? string.Empty).Trim();

            // The length check keeps a lone quote character, which both starts and ends with a
            // quote, from reaching Substring(1, -1) and throwing.
            if (normalized.Length >= 2 &&
                ((normalized.StartsWith("\"") && normalized.EndsWith("\"")) ||
                 (normalized.StartsWith("'") && normalized.EndsWith("'"))))
            {
                normalized = normalized.Substring(1, normalized.Length - 2);
            }

            // Literal backslash escapes are replaced before real line breaks, and the
            // two-character "\r\n" pair first, so a pasted "\r\n" yields one newline, not two.
            return normalized
                .Replace("\\r\\n", "\n")
                .Replace("\\n", "\n")
                .Replace("\\r", "\n")
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Trim();
        }

        public static void ValidateCoinbasePrivateKeyPem(string secret)
        {
            // Normalizes again, so raw user input can be passed in directly.
            using var reader = new StringReader(NormalizeCoinbasePrivateKeyPem(secret));
            object pemObject = new PemReader(reader).ReadObject();

            // Accepts either a parsed key pair whose private half is EC, or bare EC private key
            // parameters.
            if (pemObject is Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair keyPair &&
                keyPair.Private is Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters)
            {
                return;
            }

            if (pemObject is Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters)
            {
                return;
            }

            // Names what was found for the error: "empty PEM" when no PEM object could be read,
            // otherwise the private key's type name.
            string parsedType = pemObject switch
            {
                null => "empty PEM",
                Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair parsedKeyPair => parsedKeyPair.Private?.GetType().Name ?? parsedKeyPair.GetType().Name,
                _ => pemObject.GetType().Name
            };

            throw new InvalidOperationException($"{EcdsaPrivateKeyRequiredMessage} Parsed key type: {parsedType}.");
        }

        /// <summary>
        /// Ignores its arguments and makes no withdrawal.
        /// </summary>
        public override Task<string> TakeProfit(string symbol, decimal amt, MelriVelSettings settings)
        {
            logger.LogDebug("Coinbase profit-share withdrawals are disabled until Coinbase withdrawal support is verified.");
            logger.LogDebug("MelriVel doesn't want to take a cut, enjoy!");

            return Task.FromResult("Free!");
        }
    }
}
