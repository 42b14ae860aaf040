/*
 * Sends one payload to each tracked live client in turn, awaiting each send. Any client whose send
 * throws is removed from _clients and disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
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
        private async Task BroadcastAsync(object payload)
        {
            // ToList takes a snapshot, so removing clients inside the loop leaves the enumeration
            // untouched.
            foreach (var client in _clients.Values.ToList())
            {
                try { await client.SendAsync(payload); }
                catch { _clients.TryRemove(client.DeviceId, out _); client.Dispose(); }
            }
        }
    }
}
