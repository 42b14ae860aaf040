/*
 * Writes a complete HTTP/1.1 response by hand: the status line, optional permissive CORS headers,
 * the content type, the length and Connection: close, then the body and a flush.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Diagnostics2;

namespace MelmeBex.Services.SoffIA
{
    public sealed partial class SoffIABridgeServer
    {
        private static async Task WriteResponseAsync(Stream s, int status,
            string contentType, byte[] body, bool cors = true)
        {
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(status).Append(' ').Append(StatusText(status)).Append("\r\n");
            if (cors)
            {
                sb.Append("Access-Control-Allow-Origin: *\r\n");
                sb.Append("Access-Control-Allow-Headers: *\r\n");
                sb.Append("Access-Control-Allow-Methods: GET,POST,OPTIONS\r\n");
            }
            if (contentType != null) sb.Append("Content-Type: ").Append(contentType).Append("\r\n");
            // Content-Length is always sent, as 0 for a null or empty body, so a 204 preflight
            // reply reads Content-Length: 0.
            sb.Append("Content-Length: ").Append(body?.Length ?? 0).Append("\r\n");
            // Connection: close matches the one-request-per-connection handling, and the blank
            // line ends the headers.
            sb.Append("Connection: close\r\n\r\n");
            // Headers are encoded as ASCII, so any non-ASCII character in a header value becomes a
            // question mark.
            var headerBytes = Encoding.ASCII.GetBytes(sb.ToString());
            await s.WriteAsync(headerBytes, 0, headerBytes.Length).ConfigureAwait(false);
            if (body != null && body.Length > 0)
                await s.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
            await s.FlushAsync().ConfigureAwait(false);
        }
    }
}
