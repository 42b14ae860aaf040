/*
 * Chooses the active country profile once per process. EnsureInitialized loads local country
 * packs, then uses a saved two-letter code or a detection capped at three seconds. It activates
 * the matching profile and records the outcome in Last. Any failure falls back to the PE profile
 * with Source "fallback".
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Resources;
using MelmeBex.Models.Metrados.Regional;
using Diagnostics2;

namespace Addin.BrickPlacement
{
    public static class RegionDetector
    {
        private static volatile bool _done;

        public static string PacksFolder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Evvilin", "Metrados", "Packs");
            }
        }

        public static void EnsureInitialized()
        {
            // The check outside the lock lets later calls return without locking. The second check
            // inside the lock stops two threads from both initializing.
            if (_done) return;
            lock (_lock)
            {
                if (_done) return;
                // _done is set once the work has run, even if it failed, so a failed attempt is never retried.
                try
                {
                    // Cargar packs de pais locales.
                    try { RegionProfileRegistry.LoadPacksFrom(PacksFolder); }
                    catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.GetString4942(), ex); }

                    // Pais guardado en la configuracion; si no hay, deteccion con tope de 3s.
                    var saved = CountryDetectionService.LoadSettings();
                    CountryDetection det;
                    var code = saved != null ? saved.CountryCode : null;
                    // Only a code of exactly two characters is used. Source is "config" for a
                    // manual override and "cache" otherwise.
                    if (code != null && code.Length == 2)
                        det = new CountryDetection
                            {
                                CountryCode = code,
                                Source = saved.ManualOverride ? "config" : "cache"
                            };
                    else
                        det = WaitDetect(TimeSpan.FromSeconds(3));
                    // An exception from here on, such as one from a null Profile, lands in the
                    // catch below and activates the Peru profile.
                    RegionProfileContext.SetActive(det.Profile);
                    Last = det;
                    AppLogger.LogInfo(
                        "Region activa: " + det.Profile.DisplayName + " (" + det.CountryCode + ", " + det.Source + ").");
                }
                catch (Exception ex)
                {
                    AppLogger.LogWarning("Fallback Peru por error de region: " + ex.Message);
                    RegionProfileContext.ResetToPeru();
                    Last = new CountryDetection { CountryCode = "PE", Source = "fallback" };
                }
                finally
                {
                    _done = true;
                }
            }
        }

        /// <summary>
        /// Runs detection on a thread-pool task and blocks for up to the timeout. On timeout the
        /// task keeps running, but its result is discarded. A faulted task throws from Wait and is
        /// logged. Both cases return the PE fallback.
        /// </summary>
        private static CountryDetection WaitDetect(TimeSpan timeout)
        {
            try
            {
                var task = Task.Run(() => CountryDetectionService.DetectAsync(default(CancellationToken)));
                if (task.Wait(timeout)) return task.Result;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.GetString4950(), ex);
            }
            return new CountryDetection { CountryCode = "PE", Source = "fallback" };
        }

        // Ultimo resultado de deteccion (puede ser null).
        public static MelmeBex.Models.Metrados.Regional.CountryDetection Last { get; private set; }

        /// <summary>
        /// Shared by both checks in EnsureInitialized.
        /// </summary>
        private static readonly object _lock = new object();
    }
}
