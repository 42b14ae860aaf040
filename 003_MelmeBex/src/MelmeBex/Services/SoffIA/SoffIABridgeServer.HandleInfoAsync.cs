/*
 * Returns the Revit handler's GetInfo result to an authenticated client, always with status 200
 * whatever that result contains.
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
        private async Task HandleInfoAsync(Stream s, HttpRequest req)
        {
            if (!RequireToken(req)) { await JsonAsync(s, 401, D("error", "unauthorized")); return; }
            var result = await _revitHandler.RequestAsync(SoffIARevitHandler.OpKind.GetInfo, null, 15000);
            await JsonAsync(s, 200, result);
        }
    }
}
