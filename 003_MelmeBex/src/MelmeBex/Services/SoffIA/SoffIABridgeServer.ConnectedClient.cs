/*
 * Wraps one live WebSocket together with the device id it is keyed by in _clients. It serializes
 * outgoing JSON so that concurrent callers, such as broadcasts and the keep-alive timer, never
 * overlap sends on the same socket.
 */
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
    public sealed partial class SoffIABridgeServer : IDisposable
    {
        private sealed class ConnectedClient : IDisposable
        {
            public string DeviceId { get; }
            public WebSocket Socket { get; }
            /// <summary>
            /// This is a single-permit gate, because a WebSocket allows only one send in progress
            /// at a time.
            /// </summary>
            private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

            public ConnectedClient(string id, WebSocket socket)
            {
                DeviceId = id;
                Socket = socket;
            }

            public void Dispose()
            {
                // Abort comes before Dispose so the connection ends at once, without a close
                // handshake. Failures are logged, so the semaphore below is still disposed.
                try { Socket.Abort(); Socket.Dispose(); }
                catch (Exception ex) { ErrorLogger.LogException("SoffIA", "SoffIABridgeServer.Dispose", ex); }
                _sendLock.Dispose();
            }

            public async Task SendAsync(object payload)
            {
                // A socket that is not open drops the payload silently instead of throwing.
                if (Socket.State != WebSocketState.Open) return;
                var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOpts);
                // Serialization happens before the lock is taken, so the gate is held only during
                // the network write.
                await _sendLock.WaitAsync();
                try
                {
                    await Socket.SendAsync(new ArraySegment<byte>(bytes),
                        WebSocketMessageType.Text, true, CancellationToken.None);
                }
                finally { _sendLock.Release(); }
            }
        }
    }
}
