/*
 * Decides which country the regional settings use and keeps that choice in a small JSON settings
 * file. DetectAsync tries, in order, a saved manual override, an HTTP geolocation lookup, the
 * operating system region and finally a fixed default. Any IP or OS result is written back to the
 * file with ManualOverride false. SetManualOverride writes a flagged entry and switches the active
 * region profile, while ClearOverride deletes the file so the next detection starts again from the
 * IP step.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Diagnostics2;

namespace MelmeBex.Models.Metrados.Regional
{
    /// <summary>
    /// Resultado de la detección de país con el perfil de región resultante.
    /// </summary>
    public sealed class CountryDetection
    {
        public string CountryCode { get; set; } = "PE";
        /// <summary>
        /// Records which detection step produced the code, one of the four listed strings; an
        /// instance with nothing set reports PE from default.
        /// </summary>
        public string Source { get; set; } = "default";   // ip | override | os | default

        /// <summary>Perfil derivado del <see cref="CountryCode"/>.</summary>
        public IRegionProfile Profile => RegionProfileRegistry.GetForCountry(CountryCode);
    }

    /// <summary>
    /// Detección de país por IP + fallback configurable + override manual.
    /// La preferencia del usuario se persiste en
    /// %APPDATA%\Evvilin\Metrados\region.json.
    /// </summary>
    public static class CountryDetectionService
    {
        private const string DefaultCountry = "PE";
        // Proveedor IP: ip-api.com (JSON mínimo, sin necesidad de clave API).
        private const string GeoEndpoint = "http://ip-api.com/json/?fields=status,countryCode";

        private static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Evvilin", "Metrados", "region.json");

        // --- Override manual ---

        public static void SetManualOverride(string countryCode)
        {
            if (string.IsNullOrWhiteSpace(countryCode)) throw new ArgumentException(nameof(countryCode));
            // Codes are stored trimmed and uppercased, so " co " is saved as CO; the code is not
            // checked against any list of countries.
            var cc = countryCode.Trim().ToUpperInvariant();
            // SaveSettings logs write failures instead of throwing, so the active profile below
            // changes even when the choice could not be saved.
            SaveSettings(new RegionSettings { CountryCode = cc, ManualOverride = true });
            // Actualiza también el contexto de región activo
            RegionProfileContext.SetActive(RegionProfileRegistry.GetForCountry(cc));
        }

        public static void ClearOverride()
        {
            // Deleting the file removes both a manual override and any cached detected code.
            try { if (File.Exists(SettingsPath)) File.Delete(SettingsPath); }
            catch (Exception ex) { ErrorLogger.LogException("Regional", "CountryDetectionService.ClearOverride", ex); }
        }

        // --- Análisis puro (unit-testeable) ---

        /// <summary>
        /// Extrae el código ISO-3166-1 de la respuesta de un geo-proxy.
        /// Acepta el contrato de ip-api.com ({"status":"success","countryCode":"MX"}).
        /// Devuelve null si no hay datos utilizables.
        /// </summary>
        public static string ParseGeoResponse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                // Malformed JSON, or a status or countryCode value that is neither a string nor
                // null (GetString then throws), is caught below, logged and reported as null.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // ip-api.com: status=="fail" indica error
                if (root.TryGetProperty("status", out var s) &&
                    !string.Equals(s.GetString(), "success", StringComparison.OrdinalIgnoreCase))
                    return null; // respuesta de error explícito
                if (root.TryGetProperty("countryCode", out var cc))
                {
                    var code = cc.GetString();
                    // Only codes of exactly two characters after trimming are accepted:
                    // {"status":"success","countryCode":" mx "} gives "MX", while "MEX" gives
                    // null. A body without a status property is still read.
                    if (!string.IsNullOrWhiteSpace(code) && code.Trim().Length == 2) return code.Trim().ToUpperInvariant();
                }
            }
            catch (Exception ex) { ErrorLogger.LogException("Regional", "CountryDetectionService.ParseGeoResponse", ex); }
            return null;
        }

        // --- Detección ---

        /// <summary>
        /// Prioridad: 1) override manual guardado · 2) proxy GEO por IP · 3) RegionInfo del SO · 4) PE.
        /// Los fallos externos producen fallback.
        /// </summary>
        public static async Task<CountryDetection> DetectAsync(CancellationToken ct = default)
        {
            // Only a saved entry flagged ManualOverride stops detection here; a code cached
            // earlier from IP or OS is ignored, and detection runs again.
            var saved = LoadSettings();
            if (saved != null && saved.ManualOverride && !string.IsNullOrWhiteSpace(saved.CountryCode))
                return new CountryDetection { CountryCode = saved.CountryCode, Source = "override" };

            var byIp = await TryDetectByIpAsync(ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(byIp))
            {
                // Caching overwrites the file, but because ManualOverride is false the saved code
                // never blocks later detection.
                SaveSettings(new RegionSettings { CountryCode = byIp, ManualOverride = false });
                return new CountryDetection { CountryCode = byIp, Source = "ip" };
            }

            var byOs = TryDetectByOs();
            if (!string.IsNullOrWhiteSpace(byOs))
            {
                SaveSettings(new RegionSettings { CountryCode = byOs, ManualOverride = false });
                return new CountryDetection { CountryCode = byOs, Source = "os" };
            }

            return new CountryDetection { CountryCode = DefaultCountry, Source = "default" };
        }

        private static async Task<string> TryDetectByIpAsync(CancellationToken ct)
        {
            try
            {
                // A 2.5 second timeout bounds the wait. Timeouts, network errors and non-success
                // HTTP statuses all throw and end as null, which sends DetectAsync on to the OS
                // region.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2.5) };
                using var response = await http.GetAsync(GeoEndpoint, ct).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return ParseGeoResponse(json);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                return null;
            }
        }

        private static string TryDetectByOs()
        {
            try
            {
                var region = System.Globalization.RegionInfo.CurrentRegion?.TwoLetterISORegionName;
                return string.IsNullOrWhiteSpace(region) ? null : region.ToUpperInvariant();
            }
            catch { return null; }
        }

        // --- Settings (JSON) ---

        public static RegionSettings LoadSettings()
        {
            try
            {
                // A missing, unreadable or malformed file returns null without logging, and
                // DetectAsync treats that as no override.
                if (!File.Exists(SettingsPath)) return null;
                // Default serializer options are used both here and in SaveSettings, so the
                // PascalCase property names written there match on read.
                return JsonSerializer.Deserialize<RegionSettings>(File.ReadAllText(SettingsPath));
            }
            catch { return null; }
        }

        private static void SaveSettings(RegionSettings s)
        {
            try
            {
                var folder = Path.GetDirectoryName(SettingsPath);
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder)) Directory.CreateDirectory(folder);
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(s));
            }
            catch (Exception ex) { ErrorLogger.LogException("Regional", "CountryDetectionService.SaveSettings", ex); }
        }
    }

    /// <summary>
    /// Stored choice: the country code, and whether the user set it by hand (true) or it came from
    /// detection (false).
    /// </summary>
    public sealed class RegionSettings
    {
        public string CountryCode { get; set; }
        public bool ManualOverride { get; set; }
    }
}
