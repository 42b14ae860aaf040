/*
 * Serves /api/apikey behind a bearer token. GET reports the key status from OnApiKeyGet. POST
 * either clears the key through OnApiKeyClear when the key is empty, or stores it through
 * OnApiKeySet. Each answer carries configured, provider and masked, with nulls sent as empty
 * strings. Other methods get 405.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Diagnostics2;

namespace MelmeBex.Services.SoffIA
{
    public sealed partial class SoffIABridgeServer
    {
        private async Task HandleApiKeyAsync(Stream s, HttpRequest req)
        {
            if (!RequireToken(req)) { await JsonAsync(s, 401, D("error", "unauthorized")); return; }

            if (req.Method.Equals("GET", StringComparison.OrdinalIgnoreCase))
            {
                // With no callback wired, a default ApiKeyStatus is returned and configured reads
                // false.
                var info = OnApiKeyGet?.Invoke() ?? new ApiKeyStatus();
                await JsonAsync(s, 200, D(
                    "ok", true,
                    "configured", info.Configured,
                    "provider", info.Provider ?? "",
                    "masked", info.Masked ?? ""));
                return;
            }
            if (!req.Method.Equals("POST", StringComparison.OrdinalIgnoreCase))
            { await JsonAsync(s, 405, D("error", "method_not_allowed")); return; }

            var body = JsonDeserializeBody<ApiKeySetRequest>(req);
            if (body == null) { await JsonAsync(s, 400, D("error", "invalid_body")); return; }

            // A key of only whitespace trims to empty and so counts as a clear request.
            string apiKey = (body.ApiKey ?? "").Trim();
            // The provider is trimmed and lowercased, so " MyProv " becomes "myprov". A blank
            // provider becomes null and is passed to the callbacks as such.
            string provider = string.IsNullOrWhiteSpace(body.Provider) ? null : body.Provider.Trim().ToLowerInvariant();

            if (string.IsNullOrEmpty(apiKey))
            {
                // Borrado.
                var cleared = OnApiKeyClear?.Invoke(provider) ?? new ApiKeyStatus();
                await JsonAsync(s, 200, D("ok", true, "cleared", true,
                    "configured", cleared.Configured,
                    "provider", cleared.Provider ?? "",
                    "masked", cleared.Masked ?? ""));
                return;
            }

            // Clearing works without a setter, but saving needs one, which is why only this path
            // can answer 503.
            if (OnApiKeySet == null)
            { await JsonAsync(s, 503, D("error", "set_not_supported")); return; }

            try
            {
                var saved = OnApiKeySet(provider, apiKey);
                await JsonAsync(s, 200, D("ok", true, "saved", true,
                    "configured", saved.Configured,
                    "provider", saved.Provider ?? "",
                    "masked", saved.Masked ?? ""));
            }
            catch (Exception ex)
            {
                // The exception message is logged here and also returned to the client in the 500
                // body.
                Log?.Invoke("ApiKey set ERR: " + ex.Message);
                await JsonAsync(s, 500, D("ok", false, "error", ex.Message));
            }
        }
    }
}
