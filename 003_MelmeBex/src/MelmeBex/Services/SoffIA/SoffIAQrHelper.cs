/*
 * Turns the pairing details into a scannable image. BuildPairingPayload serializes the host, port,
 * password, certificate fingerprint and related fields to a JSON object. Generate encodes any
 * string as a PNG QR code and loads it into a frozen WPF bitmap. The caller passes the JSON from
 * the first method into the second.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows.Media.Imaging;
using QRCoder;

namespace MelmeBex.Services.SoffIA;

/// <summary>
/// Helper to generate QR codes for the bridge pairing payload.
/// </summary>
public static class SoffIAQrHelper
{
    /// <summary>
    /// Generates a crisp WPF BitmapImage containing the QR string.
    /// </summary>
    public static BitmapImage Generate(string payload, int pixelsPerModule = 8)
    {
        using (QRCodeGenerator generator = new QRCodeGenerator())
        using (QRCodeData data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M))
        using (PngByteQRCode png = new PngByteQRCode(data))
        {
            // Each QR module is drawn pixelsPerModule pixels wide, and a blank quiet-zone border
            // is added around the code.
            byte[] bytes = png.GetGraphic(pixelsPerModule, drawQuietZones: true);
            BitmapImage bmp = new BitmapImage();
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                bmp.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the stream can be disposed
                // when the using block ends. Freeze then makes the bitmap usable from other
                // threads.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
        }
    }

    /// <summary>
    /// Builds the pairing payload JSON string logic.
    /// </summary>
    public static string BuildPairingPayload(string ip, int port, string password, string user = "", string assistantName = "SoffIA", string app = "SoffIA", string certFingerprint = "", bool tls = true)
    {
        var payloadObj = new Dictionary<string, object>
        {
            { "app", app },
            { "v", 2 },
            { "name", assistantName },
            { "user", user },
            { "host", ip },
            { "port", port },
            { "pwd", password },
            // Tells the mobile app whether the bridge uses HTTPS; the app pins
            // the certificate fingerprint instead of trusting a CA.
            { "tls", tls },
            { "fp", certFingerprint },
            { "url", string.Format("{0}://{1}:{2}", tls ? "https" : "http", ip, port) }
        };
        // Values are written by their runtime types, so v and port become JSON numbers and tls a
        // boolean. An empty certFingerprint is sent as an empty string.
        return JsonSerializer.Serialize(payloadObj);
    }
}
