/*
 * Sends recorded WAV bytes to the Azure Speech REST recognition endpoint for the configured
 * region, asking for Spanish (es-ES), and returns the recognized DisplayText. Initialize must
 * succeed first, because it stores the key and region that every request reads.
 * TranscribirBufferAsync is the public entry point and forwards to RecognizeSpeechAsync. Failures
 * are logged and produce an empty string, and only Initialize also raises SpeechError. The
 * instance owns one HttpClient with a 30-second timeout and releases it in Dispose.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using MelmeBex.Services;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// REST API-based Azure Speech service for Speech-to-Text.
    /// Uses HTTP POST to/from Azure Speech endpoints instead of SDK.
    /// </summary>
    public class AzureSpeechRestService : IDisposable
    {
        /// <summary>
        /// Key and region are set only by a successful Initialize, and RecognizeSpeechAsync reads
        /// them to build the URL and the key header.
        /// </summary>
        private string _subscriptionKey = null!;
        private string _region = null!;
        private string _voiceName = null!;
        private bool _isInitialized;
        private readonly HttpClient _httpClient;

        // MCI (Media Control Interface) API for Windows audio playback
        [System.Runtime.InteropServices.DllImport("winmm.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int mciSendString(string command, System.Text.StringBuilder? buffer, int bufferSize, IntPtr hwndCallback);

        public event EventHandler<string>? SpeechError;

        public bool IsInitialized => _isInitialized;

        public AzureSpeechRestService()
        {
            // One HttpClient serves every request for the instance's lifetime.
            _httpClient = new HttpClient();
            _httpClient.Timeout = TimeSpan.FromSeconds(30); // Add timeout for cloud calls
        }

        public bool Initialize(string subscriptionKey, string region, string voiceName = "es-MX-DaliaNeural")
        {
            try
            {
                // A blank key or region returns false without changing any state or raising
                // SpeechError, so IsInitialized keeps its previous value.
                if (string.IsNullOrWhiteSpace(subscriptionKey) || string.IsNullOrWhiteSpace(region)) return false;

                _subscriptionKey = subscriptionKey;
                _region = region;
                _voiceName = voiceName;

                // Set headers for all requests
                _httpClient.DefaultRequestHeaders.Clear();
                // The Clear just before this makes repeated Initialize calls replace the key
                // header instead of adding a second one.
                _httpClient.DefaultRequestHeaders.Add("Ocp-Apim-Subscription-Key", _subscriptionKey);

                _isInitialized = true;
                return true;
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Chat", "AzureSpeechRestService.Initialize", $"[AzureREST] Error: {ex.Message}", ex);
                SpeechError?.Invoke(this, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns an empty string instead of throwing when recognition fails or finds nothing.
        /// </summary>
        public Task<string> TranscribirBufferAsync(byte[] audioWav) => RecognizeSpeechAsync(audioWav);

        public void Dispose()
        {
            _httpClient?.Dispose();
        }

        /// <summary>
        /// Recognizes speech from audio buffer using Azure Speech Services REST API.
        /// </summary>
        private async Task<string> RecognizeSpeechAsync(byte[] audioData)
        {
            try
            {
                // Azure Speech REST API endpoint
                string apiUrl = $"https://{_region}.stt.speech.microsoft.com/speech/recognition/conversation/cognitiveservices/v1?language=es-ES";

                using var content = new ByteArrayContent(audioData);
                content.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");

                using var request = new HttpRequestMessage(HttpMethod.Post, apiUrl);
                request.Headers.Add("Ocp-Apim-Subscription-Key", _subscriptionKey);
                request.Content = content;

                // A timeout or network failure throws here, and the catch turns it into empty
                // text.
                var response = await _httpClient.SendAsync(request);

                if (response.IsSuccessStatusCode)
                {
                    var responseBody = await response.Content.ReadAsStringAsync();

                    // Parse the DisplayText from successful response
                    if (responseBody.Contains("\"DisplayText\""))
                    {
                        // Adding 15 skips the searched marker's 15 characters, so start lands on
                        // the first character of the value; if the marker is absent, IndexOf gives
                        // -1 and start becomes 14.
                        var start = responseBody.IndexOf("\"DisplayText\":\"") + 15;
                        var end = responseBody.IndexOf("\"", start);
                        // start > 14 rejects the missing-marker case and end > start rejects an
                        // empty value; for {"DisplayText":"Hola"} the marker is at 1, start is 16,
                        // end is 20, and the substring of length 4 is Hola.
                        if (start > 14 && end > start)
                        {
                            return responseBody.Substring(start, end - start);
                        }
                    }
                }
                else
                {
                    // A non-success status is logged and falls through to empty text.
                    var errorText = await response.Content.ReadAsStringAsync();
                    var statusMessage = $"[AzureREST-STT] Status {(int)response.StatusCode}: {errorText}";
                    Diagnostics2.ErrorLogger.LogException("Chat", "AzureSpeechRestService.RecognizeSpeechAsync", statusMessage, new HttpRequestException(statusMessage));
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                // Exceptions here are logged only; SpeechError is not raised.
                Diagnostics2.ErrorLogger.LogException("Chat", "AzureSpeechRestService.RecognizeSpeechAsync", $"[AzureREST-STT] Exception: {ex.Message}", ex);
            }
            return string.Empty;
        }
    }
}
