/*
 * Exchanges the configured password for a fresh random token. The token is registered in the token
 * store against the device id sent by the client, or against a new 32-character GUID when none is
 * given.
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
        private async Task HandleAuthAsync(Stream s, HttpRequest req)
        {
            var body = JsonDeserializeBody<AuthRequest>(req);
            var esperada = Options.Password ?? "";
            // An empty configured password rejects every login. A missing body, or a body that
            // fails to parse, is also rejected. The comparison runs over UTF-8 bytes.
            if (body == null || esperada.Length == 0 || !ConstantTimeEquals(body.Password ?? "", esperada))
            {
                await JsonAsync(s, 401, D("ok", false, "error", "invalid_password"));
                return;
            }

            var token = GenerateToken();
            _tokens.Emitir(token, body.DeviceId ?? Guid.NewGuid().ToString("N"));

            await JsonAsync(s, 200, D(
                "ok", true,
                "token", token,
                "deviceName", body.DeviceName ?? "device",
                "expiresInSeconds", (int)SoffIATokenStore.Inactividad.TotalSeconds));
        }
    }
}
