using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Diagnostics2;

namespace MelmeBex.Services.SoffIA
{
    public sealed partial class SoffIABridgeServer
    {
        // 0x16 es el primer byte de casi todo registro TLS. Peek no consume nada.
        // Espera un instante para dar tiempo a que el cliente empiece a negociar.
        private static async Task<bool> PareceTlsAsync(TcpClient client, CancellationToken ct)
        {
            try
            {
                var sips = new byte[1];
                for (int i = 0; i < 50 && client.Available == 0; i++)   // hasta ~1 s
                {
                    if (ct.IsCancellationRequested) return false;
                    await Task.Delay(20, ct).ConfigureAwait(false);
                }
                if (client.Available == 0) return false;
                int n = client.Client.Receive(sips, 0, 1, SocketFlags.Peek);
                return n == 1 && sips[0] == 0x16;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("SoffIA", "SoffIABridgeServer.PareceTlsAsync", ex);
                return false;
            }
        }
    }
}
