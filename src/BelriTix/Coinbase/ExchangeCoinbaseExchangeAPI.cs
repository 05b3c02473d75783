using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BelriTix.Coinbase
{
    /// <summary>
    /// A sealed class that represents a Coinbase Exchange API client.
    /// </summary>
    public sealed class ExchangeCoinbaseExchangeAPI : ExchangeCoinbaseAPI
    {

        protected override async Task ProcessRequestAsync(IHttpWebRequest request, Dictionary<string, object> payload)
        {
            if (CanMakeAuthenticatedRequest(payload))
            {
                string nonce = CryptoUtility.ToStringInvariant(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                string form = CryptoUtility.GetJsonForPayload(payload);
                // Every URL signs the path with its query string, so the signed text matches what
                // this API expects.
                string pathToSign = request.RequestUri.PathAndQuery;
#pragma warning disable CA5350 // Do Not Use Weak Cryptographic Algorithms
                // The signed text is timestamp + upper-case method + path + JSON body, in that
                // order. The same nonce goes in CB-ACCESS-TIMESTAMP, so both must come from one
                // value.
                string signature = CryptoUtility.SHA256Sign(nonce + request.Method.ToUpperInvariant() + pathToSign + form, CryptoUtility.ToUnsecureString(PrivateApiKey));
#pragma warning restore CA5350 // Do Not Use Weak Cryptographic Algorithms

                request.AddHeader("CB-ACCESS-KEY", CryptoUtility.ToUnsecureString(PublicApiKey));
                request.AddHeader("CB-ACCESS-SIGN", signature);
                request.AddHeader("CB-ACCESS-TIMESTAMP", nonce);

                if (request.Method == "POST")
                {
                    // Only POST sends a body. For other methods the form is still part of the
                    // signature but is not written out.
                    await CryptoUtility.WriteToRequestAsync(request, form);
                }
            }
        }
    }
}
