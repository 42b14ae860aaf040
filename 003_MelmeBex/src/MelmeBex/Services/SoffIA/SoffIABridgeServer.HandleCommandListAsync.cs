/*
 * Lists the commands a client may send. These are a fixed set of 15 native Revit-handler names
 * plus the string map returned by OnEngineCommandList, which is empty when no callback is wired.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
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
        private async Task HandleCommandListAsync(Stream s, HttpRequest req)
        {
            if (!RequireToken(req)) { await JsonAsync(s, 401, D("error", "unauthorized")); return; }
            var native = new[]
            {
                "info", "levels", "views", "activate_view", "create_wall", "save", "zoom_fit",
                "schedules", "schedule", "sheets", "rooms", "element", "selection", "select",
                "view_image"
            };
            // The total adds both counts, so three engine entries give 15 + 3 = 18.
            var engine = OnEngineCommandList?.Invoke() ?? new Dictionary<string, string>();
            await JsonAsync(s, 200, D(
                "ok", true,
                "native", native,
                "engine", engine,
                "total", native.Length + engine.Count));
        }
    }
}
