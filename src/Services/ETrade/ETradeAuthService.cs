/*
 * Runs the broker's three-legged OAuth 1.0a flow and then manages the stored session for the
 * market key. StartAuthorizationAsync gets a request token and keeps it in static fields shared by
 * every instance in the process. CompleteAuthorizationAsync then trades that token and the user's
 * verifier for an access token, saves it through MarketAuthToken and clears the pending fields, so
 * Start must run first in the same process. Later calls read the saved token by market key.
 * GetStatus and IsExpired treat the token as dead from the first Eastern midnight after it was
 * obtained. RenewIfIdleAsync, GetAccountsAsync and the health-check items all build on that stored
 * token.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using MelriVel.Data;

namespace MelriVel.Services.ETrade
{
    /// <summary>OAuth 1.0a for the <c>etrade</c> market: token lifecycle and session management.</summary>
    public class ETradeAuthService
    {
        /// <summary>
        /// Snapshot returned by GetStatus and CompleteAuthorizationAsync; ExpiresAtUtc stays null
        /// only in the NotConnected case.
        /// </summary>
        public sealed class AuthStatus
        {
            public AuthState State { get; set; }
            public DateTime? ExpiresAtUtc { get; set; }
            public string AccountIdKey { get; set; } = string.Empty;
        }

        /// <summary>
        /// Expired means a token is still stored but the Eastern midnight after it was obtained has
        /// passed.
        /// </summary>
        public enum AuthState { NotConnected, Connected, Expired }

        /// <summary>
        /// Key under which the access token is saved, read and cleared by every store call in this
        /// class.
        /// </summary>
        public const string MARKET_KEY = "etrade";
        public const string SANDBOX_BASE_URL = "https://apisb.etrade.com";
        public const string PRODUCTION_BASE_URL = "https://api.etrade.com";
        /// <summary>
        /// {0} takes the consumer key and {1} the request token, both URI-escaped in
        /// StartAuthorizationAsync.
        /// </summary>
        public const string AUTHORIZE_URL_FORMAT = "https://us.etrade.com/e/t/etws/authorize?key={0}&token={1}";

        /// <summary>Renew an otherwise untouched session once it has idled this long.</summary>
        private static readonly TimeSpan IdleRenewThreshold = TimeSpan.FromMinutes(90);

        /// <summary>
        /// Fallback used when no client is injected; the 30-second timeout bounds each OAuth and
        /// accounts call.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Static, so one pending authorization exists per process: a second Start overwrites it,
        /// and only the latest authorize URL can then be completed.
        /// </summary>
        private static string pendingRequestToken;
        private static string pendingRequestTokenSecret;

        private readonly MelriVelSettings settings;
        private readonly string dbConnectionString;
        private readonly HttpClient http;

        public ETradeAuthService(MelriVelSettings settings, string dbConnectionString, HttpClient httpClient = null)
        {
            this.settings = settings;
            this.dbConnectionString = dbConnectionString;
            // With no injected client, all instances send through the one static client.
            http = httpClient ?? SharedHttpClient;
        }

        public static bool UseSandbox
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("MELRIVEL_ETRADE_SANDBOX");
                // Only "true" in any letter case or "1" turn the sandbox on; unset or any other
                // value means production.
                return string.Equals(env, "true", StringComparison.OrdinalIgnoreCase) || env == "1";
            }
        }

        /// <summary>
        /// An explicit URL override wins over the sandbox flag; both variables are read on each
        /// access, so a change applies to the next call.
        /// </summary>
        public static string BaseUrl => Environment.GetEnvironmentVariable("MELRIVEL_ETRADE_URL") ?? (UseSandbox ? SANDBOX_BASE_URL : PRODUCTION_BASE_URL);

        /// <summary>Steps 1-2: obtain a request token and the URL the user must visit to approve access.</summary>
        public async Task<(string AuthorizeUrl, string RequestToken)> StartAuthorizationAsync()
        {
            string url = BaseUrl + "/oauth/request_token";
            // Signed with consumer credentials only, since no token exists yet; "oob" asks for an
            // out-of-band verifier the user copies by hand.
            string header = OAuth1Signer.BuildAuthorizationHeader(
                "GET",
                url,
                consumerKey: settings.MarketAPI,
                consumerSecret: settings.MarketAPISec,
                extraOAuthParams: new Dictionary<string, string> { { "oauth_callback", "oob" } });

            Dictionary<string, string> form = await GetFormAsync(url, header);
            // A missing token aborts the flow, but a missing secret is kept as empty and later
            // passed to the signer as the token secret.
            pendingRequestToken = form.GetValueOrDefault("oauth_token")
                ?? throw new InvalidOperationException("E*TRADE did not return a request token.");
            pendingRequestTokenSecret = form.GetValueOrDefault("oauth_token_secret") ?? string.Empty;

            string authorizeUrl = string.Format(
                AUTHORIZE_URL_FORMAT,
                Uri.EscapeDataString(settings.MarketAPI),
                Uri.EscapeDataString(pendingRequestToken));
            return (authorizeUrl, pendingRequestToken);
        }

        /// <summary>Step 3: exchange the out-of-band verifier code the user copied from the browser.</summary>
        public async Task<AuthStatus> CompleteAuthorizationAsync(string verifier)
        {
            // The pending check runs first, so calling without a prior Start fails even when the
            // verifier is valid.
            if (string.IsNullOrWhiteSpace(pendingRequestToken))
                throw new InvalidOperationException("No authorization is in progress. Start the connection again.");
            if (string.IsNullOrWhiteSpace(verifier))
                throw new ArgumentException("The verification code is required.", nameof(verifier));

            string url = BaseUrl + "/oauth/access_token";
            // Signed with the request token and its secret plus the trimmed verifier, which the
            // access-token step requires.
            string header = OAuth1Signer.BuildAuthorizationHeader(
                "GET",
                url,
                consumerKey: settings.MarketAPI,
                consumerSecret: settings.MarketAPISec,
                token: pendingRequestToken,
                tokenSecret: pendingRequestTokenSecret,
                extraOAuthParams: new Dictionary<string, string> { { "oauth_verifier", verifier.Trim() } });

            Dictionary<string, string> form = await GetFormAsync(url, header);
            string accessToken = form.GetValueOrDefault("oauth_token")
                ?? throw new InvalidOperationException("E*TRADE did not return an access token. Check the verification code and try again.");
            string accessSecret = form.GetValueOrDefault("oauth_token_secret") ?? string.Empty;

            // Obtained and last-used are both set to now, so expiry counts from this exchange and
            // the idle clock starts fresh.
            MarketAuthToken.Save(new MarketAuthToken
            {
                MarketKey = MARKET_KEY,
                Token = accessToken,
                TokenSecret = accessSecret,
                ObtainedAtUtcTicks = DateTime.UtcNow.Ticks,
                LastUsedUtcTicks = DateTime.UtcNow.Ticks
            }, dbConnectionString);

            // Clearing the pending token makes a repeat Complete fail the pending check until
            // Start runs again.
            pendingRequestToken = null;
            pendingRequestTokenSecret = null;
            return GetStatus();
        }

        /// <summary>
        /// Renews an idle session when the app is about to use it. No-op if there is no live session
        /// or it was used recently.
        /// </summary>
        public async Task RenewIfIdleAsync()
        {
            // Nothing stored or already past Eastern midnight means no renew request is sent.
            MarketAuthToken token = MarketAuthToken.GetByMarket(MARKET_KEY, dbConnectionString);
            if (token == null || IsExpired(token, DateTime.UtcNow))
                return;

            // Example: last used 60 minutes ago is under the 90-minute threshold, so it returns;
            // at 100 minutes a renew request goes out.
            if (DateTime.UtcNow - token.GetLastUsedUtc() < IdleRenewThreshold)
                return;

            string url = BaseUrl + "/oauth/renew_access_token";
            string header = OAuth1Signer.BuildAuthorizationHeader(
                "GET",
                url,
                consumerKey: settings.MarketAPI,
                consumerSecret: settings.MarketAPISec,
                token: token.Token,
                tokenSecret: token.TokenSecret);

            // The parsed body is ignored; a non-success status throws here, so Touch below only
            // records successful renewals.
            await GetFormAsync(url, header);
            MarketAuthToken.Touch(token, dbConnectionString);
        }

        public AuthStatus GetStatus()
        {
            MarketAuthToken token = MarketAuthToken.GetByMarket(MARKET_KEY, dbConnectionString);
            // A row with an empty token counts as not connected and carries no expiry.
            if (token == null || string.IsNullOrEmpty(token.Token))
                return new AuthStatus { State = AuthState.NotConnected };

            // Example: obtained at 15:00 Eastern gives an expiry of 00:00 Eastern the next day,
            // returned in UTC.
            DateTime expiresAt = NextMidnightEasternUtc(token.GetObtainedAtUtc());
            // The >= comparison makes the exact midnight instant Expired, the same rule IsExpired
            // uses.
            if (DateTime.UtcNow >= expiresAt)
                return new AuthStatus { State = AuthState.Expired, ExpiresAtUtc = expiresAt, AccountIdKey = token.AccountIdKey };

            return new AuthStatus { State = AuthState.Connected, ExpiresAtUtc = expiresAt, AccountIdKey = token.AccountIdKey };
        }

        public void SelectAccount(string accountIdKey)
        {
            MarketAuthToken token = MarketAuthToken.GetByMarket(MARKET_KEY, dbConnectionString);
            // Only a stored row is required; an expired session still lets an account be chosen.
            if (token == null)
                throw new InvalidOperationException("Connect E*TRADE before selecting an account.");

            // Stored as given with no validation; the health check treats null or empty as no
            // account chosen.
            token.AccountIdKey = accountIdKey;
            MarketAuthToken.Save(token, dbConnectionString);
        }

        public void Disconnect()
        {
            MarketAuthToken.Clear(MARKET_KEY, dbConnectionString);
            pendingRequestToken = null;
            pendingRequestTokenSecret = null;
        }

        public sealed class ETradeAccountInfo
        {
            public string AccountIdKey { get; set; } = string.Empty;
            public string AccountDesc { get; set; } = string.Empty;
            public string AccountId { get; set; } = string.Empty;
        }

        public async Task<List<ETradeAccountInfo>> GetAccountsAsync()
        {
            MarketAuthToken token = MarketAuthToken.GetByMarket(MARKET_KEY, dbConnectionString);
            // No stored token gives an empty list without a request; expiry is not checked before
            // the call.
            if (token == null)
                return new List<ETradeAccountInfo>();

            string url = BaseUrl + "/v1/accounts/list.json";
            string header = OAuth1Signer.BuildAuthorizationHeader(
                "GET",
                url,
                consumerKey: settings.MarketAPI,
                consumerSecret: settings.MarketAPISec,
                token: token.Token,
                tokenSecret: token.TokenSecret);

            using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url);
            // The signed header is added as built, without header-value parsing.
            req.Headers.TryAddWithoutValidation("Authorization", header);
            using HttpResponseMessage resp = await http.SendAsync(req);
            string body = await resp.Content.ReadAsStringAsync();
            // Unlike GetFormAsync, the error message here leaves out the response body.
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"E*TRADE accounts list returned {(int)resp.StatusCode}.");

            // The session is marked used once the status succeeds, before parsing, so a later
            // parse error still counts as use.
            MarketAuthToken.Touch(token, dbConnectionString);
            List<ETradeAccountInfo> result = new List<ETradeAccountInfo>();
            using JsonDocument doc = JsonDocument.Parse(body);
            // Any missing level of the nesting yields an empty list rather than an error.
            if (doc.RootElement.TryGetProperty("AccountListResponse", out JsonElement list) &&
                list.TryGetProperty("Accounts", out JsonElement accounts) &&
                accounts.TryGetProperty("Account", out JsonElement accountArray))
            {
                foreach (JsonElement account in accountArray.EnumerateArray())
                {
                    // Each missing or null field becomes an empty string.
                    result.Add(new ETradeAccountInfo
                    {
                        AccountIdKey = account.TryGetProperty("accountIdKey", out JsonElement key) ? key.GetString() ?? "" : "",
                        AccountDesc = account.TryGetProperty("accountDesc", out JsonElement desc) ? desc.GetString() ?? "" : "",
                        AccountId = account.TryGetProperty("accountId", out JsonElement id) ? id.GetString() ?? "" : ""
                    });
                }
            }
            return result;
        }

        /// <summary>E*TRADE sessions end at midnight Eastern following the time they were granted.</summary>
        internal static DateTime NextMidnightEasternUtc(DateTime obtainedAtUtc)
        {
            TimeZoneInfo eastern = MarketConnectionAlpaca.GetEasternTimeZone();
            // SpecifyKind makes the stored ticks count as UTC whatever Kind they carried.
            DateTime easternWall = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(obtainedAtUtc, DateTimeKind.Utc), eastern);
            // Date drops the time and AddDays(1) moves to the next wall-clock midnight; at exactly
            // 00:00 Eastern this gives a full 24 hours later.
            DateTime nextMidnightWall = easternWall.Date.AddDays(1);
            // Unspecified Kind makes the conversion read the value as Eastern wall time, with that
            // zone's daylight-saving offset applied.
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(nextMidnightWall, DateTimeKind.Unspecified), eastern);
        }

        internal static bool IsExpired(MarketAuthToken token, DateTime nowUtc)
        {
            return nowUtc >= NextMidnightEasternUtc(token.GetObtainedAtUtc());
        }

        /// <summary>
        /// Static so it runs without an instance; it always returns three items in a fixed order.
        /// </summary>
        public static List<PreLiveHealthCheckService.HealthCheckItem> GetHealthCheckItems(
            MelriVelSettings settings,
            string dbConnectionString)
        {
            List<PreLiveHealthCheckService.HealthCheckItem> items = new List<PreLiveHealthCheckService.HealthCheckItem>();

            MarketAuthToken token = MarketAuthToken.GetByMarket(MARKET_KEY, dbConnectionString);
            // Connected needs a non-empty token that has not passed its Eastern midnight.
            bool connected = token != null && !string.IsNullOrEmpty(token.Token) && !IsExpired(token, DateTime.UtcNow);
            items.Add(new PreLiveHealthCheckService.HealthCheckItem(
                "ETradeToken",
                connected,
                connected
                    ? "E*TRADE session is connected."
                    : "Connect E*TRADE in Settings (sessions expire nightly at midnight ET)."));

            // The account check depends on the session, so an expired session fails both items.
            bool accountChosen = connected && !string.IsNullOrEmpty(token.AccountIdKey);
            items.Add(new PreLiveHealthCheckService.HealthCheckItem(
                "ETradeAccount",
                accountChosen,
                accountChosen ? "Brokerage account selected." : "Select a brokerage account in Settings."));

            // Market-data keys are checked independently of the broker session.
            bool dataKeysPresent = settings != null &&
                                   !string.IsNullOrEmpty(settings.DataAPI) &&
                                   !string.IsNullOrEmpty(settings.DataAPISec);
            items.Add(new PreLiveHealthCheckService.HealthCheckItem(
                "EquityDataKeys",
                dataKeysPresent,
                dataKeysPresent
                    ? "Market-data keys configured."
                    : "Enter Alpaca market-data keys in Settings — E*TRADE provides no chart history."));

            return items;
        }

        /// <summary>Issues a GET and parses the form-encoded response body E*TRADE's OAuth endpoints return.</summary>
        private async Task<Dictionary<string, string>> GetFormAsync(string url, string authorizationHeader)
        {
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("Authorization", authorizationHeader);
            using HttpResponseMessage response = await http.SendAsync(request);
            string body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"E*TRADE OAuth call {url.Split('?')[0]} returned {(int)response.StatusCode}: {(body.Length > 200 ? body.Substring(0, 200) : body)}");

            return ParseForm(body);
        }

        internal static Dictionary<string, string> ParseForm(string body)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            // A null body gives an empty dictionary, and empty segments such as "a=1&&b=2" are
            // dropped.
            string[] pairs = (body ?? string.Empty).Split('&', StringSplitOptions.RemoveEmptyEntries);
            foreach (string pair in pairs)
            {
                int separator = pair.IndexOf('=');
                // Pairs with no '=' or an empty key are skipped; "a=" is kept with an empty value.
                if (separator <= 0) continue;
                // UnescapeDataString decodes percent escapes but leaves '+' as a literal plus.
                string key = Uri.UnescapeDataString(pair.Substring(0, separator));
                string value = Uri.UnescapeDataString(pair.Substring(separator + 1));
                // A duplicate key keeps its last value: "k=1&k=2" yields k = "2".
                result[key] = value;
            }
            return result;
        }
    }

}
