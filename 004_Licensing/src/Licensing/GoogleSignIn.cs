/*
 * Signs a user in through Google in the default browser and returns an id_token, or readable
 * failure text, in a SignInResult. SignInAsync builds a PKCE verifier, challenge and state, opens
 * a loopback TcpListener on a random port, and launches the authorization URL. It then waits in
 * AcceptOneCallbackAsync for the browser's redirect and trades the returned code for tokens over
 * HTTP. AcceptOneCallbackAsync reports failure as a string with a prefix rather than an exception;
 * SignInAsync checks that prefix. The listener is owned by SignInAsync and stopped in its finally
 * block, so the callback reader must run before that block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Text;

namespace Licensing;

/// <summary>
/// Runs Google's OAuth 2.0 + PKCE "loopback IP address" flow on the user's
/// real browser. Flow:
///   1. Generate a PKCE verifier / S256 challenge.
///   2. Bind a TcpListener on 127.0.0.1:0 (OS picks an ephemeral port) and
///      hand that port to the auth URL as the redirect_uri.
///   3. Open the browser to Google's authorization endpoint.
///   4. Read the one HTTP request Google sends back, parse ?code= & ?state=,
///      serve a simple HTML 200, and shut the listener down.
///   5. POST code + verifier to Google's token endpoint to trade for the
///      id_token.
/// </summary>
internal static class GoogleSignIn
{
    private const string AuthEndpoint  = "https://accounts.google.com/o/oauth2/v2/auth";
    private const string TokenEndpoint = "https://oauth2.googleapis.com/token";

    /// <summary>Outcome of one flow run.</summary>
    /// <param name="Ok">True when Google issued an authorization code.</param>
    /// <param name="IdToken">Set only when <see cref="Ok"/> is true.</param>
    /// <param name="Error">Set only when <see cref="Ok"/> is false. user-facing text.</param>
    public sealed class SignInResult
    {
        /// <summary>Whether setup completed with a token.</summary>
        public bool Ok { get; set; }

        /// <summary>Google id_token, when setup was successful.</summary>
        public string IdToken { get; set; } = StringTable.GetString170();

        /// <summary>User-facing failure reason when setup did not finish.</summary>
        public string Error { get; set; } = StringTable.GetString170();
    }

    /// <summary>
    /// Runs the full local OAuth redirect and returns the signed token. Surfaces
    /// errors as UI text instead of crashing setup.
    /// </summary>
    /// <param name="timeout">Maximum wait for callback delivery.</param>
    /// <param name="ct">Cancellation token from setup UI.</param>
    /// <returns>Structured result indicating success or failure reason.</returns>
    public static async Task<SignInResult> SignInAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        // Fails before any socket or browser work when sign-in is not configured; the finally
        // block then has no listener to stop.
        if (!AppConfig.GoogleSignInConfigured)
        {
            return new SignInResult { Error = StringTable.StringAt1061() };
        }

        TcpListener? listener = null;
        try
        {
            // 32 random bytes encode to 44 Base64 characters with one '=' pad, which
            // Base64UrlNoPad trims to 43; 16 bytes for state give 24 characters with '==', trimmed
            // to 22.
            string codeVerifier = RandomUrlSafe(32);
            string state        = RandomUrlSafe(16);
            string challenge;
            using (var sha = SHA256.Create())
            {
                // The challenge is the SHA-256 of the verifier's ASCII text, so the 32-byte hash
                // becomes a 43-character challenge; the plain verifier is sent only later, in the
                // token request.
                challenge = Base64UrlNoPad(sha.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier)));
            }

            // Port 0 -> OS picks an ephemeral port. 127.0.0.1 only, never
            // accepts an external connection.
            listener = new TcpListener(IPAddress.Loopback, 0);
            // The port must be read after Start, because only then has the OS bound port 0 to a
            // real ephemeral port.
            listener.Start();
            int redirectPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The token exchange sends this same redirectUri string, so it must be built once and
            // reused rather than rebuilt.
            string redirectUri = string.Format(StringTable.StringAt1062(), redirectPort);

            // The challenge and state are Base64url text, whose characters need no escaping, so
            // only the client id, redirect URI and scope values are escaped; StringAt536 is also
            // sent as a value in the token request.
            string authUrl = StringTable.StringAt1063() + Uri.EscapeDataString(StringTable.StringAt536())
                           + StringTable.StringAt1064() + Uri.EscapeDataString(redirectUri)
                           + StringTable.StringAt1065() + Uri.EscapeDataString(StringTable.StringAt1066())
                           + StringTable.StringAt1067() + challenge
                           + StringTable.StringAt1068() + state
                           + StringTable.StringAt1069();

            try
            {
                // UseShellExecute hands the URL to the shell, which opens it in the user's default
                // browser rather than starting it as an executable.
                Process.Start(new ProcessStartInfo(authUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Returning here still runs the finally block, so the listener opened above is
                // stopped.
                return new SignInResult { Error = StringTable.StringAt1070()  + ex.Message };
            }

            // Browser -> Google -> loopback. Blocks until the callback
            // arrives or the timeout elapses.
            string callbackResult = await AcceptOneCallbackAsync(listener, state, timeout, ct)
                .ConfigureAwait(false);

            // Failures from the callback reader carry a fixed prefix; the first six characters are
            // cut off so only the message reaches the user.
            if (callbackResult.StartsWith(StringTable.StringAt1071(), StringComparison.Ordinal))
            {
                return new SignInResult { Error = callbackResult.Substring(6) };
            }

            // Exchange the authorization code for tokens.
            using var tokenRequest = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>(StringTable.StringAt1072(), callbackResult),
                new KeyValuePair<string, string>(StringTable.StringAt1073(), StringTable.StringAt536()),
                new KeyValuePair<string, string>(StringTable.StringAt1074(), AppConfig.GoogleOAuthClientSecret),
                new KeyValuePair<string, string>(StringTable.StringAt1075(), redirectUri),
                new KeyValuePair<string, string>(StringTable.StringAt1032(), StringTable.StringAt1076()),
                new KeyValuePair<string, string>(StringTable.StringAt1077(), codeVerifier),
            });

            // A failed status is not thrown, so the body is read first and checked below.
            HttpResponseMessage tokenResponse = await FirebaseAuthClient.SharedHttp.PostAsync(StringTable.StringAt1078(), tokenRequest, ct).ConfigureAwait(false)!;
            string tokenBody = await tokenResponse.Content.ReadAsStringAsync().ConfigureAwait(false)!;
            if (!tokenResponse.IsSuccessStatusCode)
            {
                // The raw response body goes only to the log; the user gets a generic message.
                Logger.LogInfo(StringTable.StringAt1079(), StringTable.StringAt1080()  + tokenBody);
                return new SignInResult { Error = StringTable.StringAt1081() };
            }

            using JsonDocument tokenDoc = JsonDocument.Parse(tokenBody);
            // A missing or null id_token property both end as null and take the error path below.
            string? idToken = tokenDoc.RootElement.TryGetProperty(StringTable.StringAt1034(), out JsonElement idEl)
                                ? idEl.GetString() : null;
            if (string.IsNullOrEmpty(idToken))
            {
                return new SignInResult { Error = StringTable.StringAt1082() };
            }

            return new SignInResult { Ok = true, IdToken = idToken! };
        }
        catch (OperationCanceledException)
        {
            // Raised by the cancellation check inside the accept loop or by the token POST;
            // cancellation during the accept wait itself ends that loop instead.
            return new SignInResult { Error = StringTable.StringAt1083() };
        }
        catch (Exception ex)
        {
            Logger.LogInfo(StringTable.StringAt1079(), ex.Message);
            return new SignInResult { Error = StringTable.StringAt500() + ex.Message };
        }
        finally
        {
            // Runs on every exit path, including the early returns, so the port is always
            // released.
            try { listener?.Stop(); }
            catch (Exception stopEx) { Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt1084(), stopEx); }
        }
    }

    // Reads one HTTP/1.x request the browser just redirected to us, extracts
    // ?code= and ?state=, sends a tiny HTML page back so the tab does not
    // sit infinitely spinning, and returns the code.
    // Returns either the raw code (on success) or "error:<message>" on any failure.
    // Single-use: the listener is stopped in the caller's finally block.
    private static async Task<string> AcceptOneCallbackAsync(
        TcpListener listener,
        string expectedState,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // One deadline covers every connection, so favicon or prefetch requests use up the same
        // time budget as the real callback.
        DateTime deadline = DateTime.UtcNow + timeout;

        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();

            // Poll-with-deadline accept: lets us honor the overall timeout without
            // a dedicated cancellation token plumbed through TcpListener.
            Task<TcpClient> acceptTask = listener.AcceptTcpClientAsync();
            TimeSpan remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero) break;

            // The delay takes the cancellation token, so cancelling ends the wait at once.
            Task completed = await Task.WhenAny(acceptTask, Task.Delay(remaining, ct)).ConfigureAwait(false)!;
            // When the delay won or was cancelled, the loop ends and the timeout text below is
            // returned; the pending accept is left to the listener's Stop.
            if (!ReferenceEquals(completed, acceptTask)) break;

            using TcpClient client = acceptTask.Result;
            client.ReceiveTimeout = 5000;
            using NetworkStream stream = client.GetStream();

            // Read the request line (Google's loopback GET has no body). The read is bounded by
            // the receive timeout and the overall deadline; a silent connection is dropped.
            Task<string> readTask = ReadLineAsync(stream);
            TimeSpan readWait = TimeSpan.FromMilliseconds(client.ReceiveTimeout);
            TimeSpan left = deadline - DateTime.UtcNow;
            if (left < readWait) readWait = left < TimeSpan.Zero ? TimeSpan.Zero : left;
            Task readDone = await Task.WhenAny(readTask, Task.Delay(readWait, ct)).ConfigureAwait(false)!;
            if (!ReferenceEquals(readDone, readTask)) continue;
            string requestLine = await readTask.ConfigureAwait(false);

            // requestLine == "GET /?code=4/0A...&state=...  HTTP/1.1"
            Dictionary<string, string> query = ParseQueryString(requestLine);

            // An error parameter is checked before any code, so a denied or failed authorization
            // is never treated as success.
            if (!query.TryGetValue(StringTable.GetString29(), out string? authError))
            {
                authError = null;
            }

            string responseHtml;
            string result;
            if (authError != null)
            {
                responseHtml = BuildHtmlResponse(StringTable.StringAt1085(), StringTable.StringAt1086());
                // One specific error value is passed through as is; any other is prefixed with
                // general text. Both carry the failure prefix that SignInAsync tests.
                result = StringTable.StringAt1071()  + (authError == StringTable.StringAt1087() ? StringTable.StringAt1087() : StringTable.StringAt500()  + authError);
            }
            else if (query.TryGetValue(StringTable.StringAt1072(), out string? authCode) &&
                     !string.IsNullOrEmpty(authCode))
            {
                // A missing state counts the same as a wrong one, and the code is then dropped.
                if (!query.TryGetValue(StringTable.StringAt502(), out string? returnedState) || returnedState != expectedState)
                {
                    // CSRF check: the state we got must match the one we sent.
                    responseHtml = BuildHtmlResponse(StringTable.StringAt1088(), StringTable.StringAt1089());
                    result = StringTable.StringAt1090();
                }
                else
                {
                    responseHtml = BuildHtmlResponse(StringTable.StringAt594(), StringTable.StringAt1091());
                    result = authCode;
                }
            }
            else
            {
                // Some other request: probably a favicon fetch or a browser
                // prefetch. Respond, but keep waiting for the real callback.
                await WriteHttpAndCloseAsync(stream, StringTable.StringAt1092()).ConfigureAwait(false);
                // The using declarations dispose this connection before the next accept; the
                // deadline does not reset.
                continue;
            }

            // Content-Length must count UTF-8 bytes, not characters; a message with one two-byte
            // character is one byte longer than its string length.
            byte[] body = Encoding.UTF8.GetBytes(responseHtml);
            string headers =
                StringTable.StringAt1093() + string.Format(StringTable.StringAt1094(), body.Length);
            // Only the header text is written here; the body follows on the same stream.
            await WriteHttpAndCloseAsync(stream, headers).ConfigureAwait(false);
            await stream.WriteAsync(body, 0, body.Length, ct).ConfigureAwait(false);

            // Best-effort flush: if the flush fails, we still have the code.
            try { stream.Flush(); }
            catch (Exception flushEx) { Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt1095(), flushEx); }

            // The result is returned only after the page has been written, so the browser gets its
            // answer before the caller stops the listener.
            return result;
        }

        // Reached when the deadline passes, or when the wait was cancelled and the loop broke out.
        return StringTable.StringAt1096();
    }

    // ─── small helpers ───

    private static async Task<string> ReadLineAsync(Stream stream)
    {
        var sb = new StringBuilder(256);
        var one = new byte[1];
        // Reads one byte at a time so nothing past the request line is taken from the stream; the
        // 8192-character cap stops a line that never ends.
        while (sb.Length < 8192)
        {
            int read = await stream.ReadAsync(one, 0, 1).ConfigureAwait(false);
            // End of stream returns whatever was read, possibly an empty line, which then parses
            // to no parameters.
            if (read == 0) break;
            char c = (char)one[0];
            if (c == '\n') break;
            // Each byte is cast straight to a char; carriage returns are dropped, so both CRLF and
            // bare LF end the line cleanly.
            if (c != '\r') sb.Append(c);
        }
        return sb.ToString();
    }

    private static Dictionary<string, string> ParseQueryString(string requestLine)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        int qIdx = requestLine.IndexOf('?');
        // A line with no '?' gives an empty dictionary, which AcceptOneCallbackAsync treats as an
        // unrelated request.
        if (qIdx < 0) return result;
        // scan to the first space after the '?' (end of request-target)
        int spaceIdx = requestLine.IndexOf(' ', qIdx);
        // For "GET /?code=abc&state=xyz HTTP/1.1", '?' is at index 5 and the next space ends the
        // target, giving "code=abc&state=xyz".
        string query = spaceIdx > qIdx
            ? requestLine.Substring(qIdx + 1, spaceIdx - qIdx - 1)
            : requestLine.Substring(qIdx + 1);

        foreach (string pair in query.Split('&'))
        {
            int eq = pair.IndexOf('=');
            // Pairs with no '=' or an empty key are skipped.
            if (eq <= 0) continue;
            string key = Uri.UnescapeDataString(pair.Substring(0, eq));
            // '+' becomes a space before unescaping, so an encoded "%2B" still decodes to a
            // literal '+'.
            string value = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            // A repeated key keeps its last value.
            result[key] = value;
        }
        return result;
    }

    /// <summary>
    /// The title is placed twice, between three fixed pieces of markup and before the message.
    /// </summary>
    private static string BuildHtmlResponse(string title, string message) =>
        StringTable.GetString362() + title + StringTable.GetString363() + title + StringTable.GetString364() + message + StringTable.GetString365();

    private static async Task WriteHttpAndCloseAsync(Stream stream, string headers)
    {
        // Header text is encoded as ASCII, unlike the UTF-8 body.
        byte[] bytes = Encoding.ASCII.GetBytes(headers);
        await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
    }

    private static string RandomUrlSafe(int byteLen)
    {
        byte[] buf = new byte[byteLen];
        using (var rng = RandomNumberGenerator.Create())
        {
            // Bytes come from the cryptographic generator, since the verifier and state must not
            // be guessable.
            rng.GetBytes(buf);
            return Base64UrlNoPad(buf);
        }
    }

    /// <summary>
    /// Base64url swaps '+' and '/' for '-' and '_' and drops the '=' padding, so the result can go
    /// into a URL or form field without escaping.
    /// </summary>
    private static string Base64UrlNoPad(byte[] bytes) =>
        Convert.ToBase64String(bytes)
              .Replace('+', '-')
              .Replace('/', '_')
              .TrimEnd('=');
}
