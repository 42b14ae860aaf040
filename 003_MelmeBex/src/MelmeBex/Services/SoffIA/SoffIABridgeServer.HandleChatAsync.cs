/*
 * Relays a chat message from an authenticated client to OnMobileChatRequest, provided chat is
 * allowed and the text is not blank. It returns the callback's reply as JSON.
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
        private async Task HandleChatAsync(Stream s, HttpRequest req)
        {
            if (!RequireToken(req)) { await JsonAsync(s, 401, D("error", "unauthorized")); return; }
            if (!Options.AllowChat) { await JsonAsync(s, 403, D("error", "chat_disabled")); return; }

            var body = JsonDeserializeBody<MobileChatRequest>(req);
            if (body == null || string.IsNullOrWhiteSpace(body.Text))
            { await JsonAsync(s, 400, D("error", "empty")); return; }

            // Without a callback, the request is accepted and answered with the fixed reply OK.
            string reply = "OK";
            if (OnMobileChatRequest != null)
                reply = await OnMobileChatRequest(body).ConfigureAwait(false);

            await JsonAsync(s, 200, D("ok", true, "reply", reply));
        }
    }
}
