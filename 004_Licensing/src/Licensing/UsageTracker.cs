/*
 * Sends usage and security events as hand-built JSON in fire-and-forget background tasks through
 * one shared HttpClient. Initialize should run first, because it stores the product and host
 * version, computes a short machine id and sends a start event; anything sent earlier carries the
 * defaults. SendEvent is gated by the opt-out file and a 60-event cap, while SendSecurityEvent has
 * its own 20-event cap and payload builder. Callers never see delivery results, and failures are
 * only logged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Text;

namespace Licensing
{
    /// <summary>
    /// Telemetría de uso. Los eventos se envían en segundo plano por HTTP,
    /// con un límite de eventos por sesión.
    /// Los eventos de seguridad tienen su propio límite y salen aunque la
    /// telemetría esté desactivada.
    /// Kill switch: fichero de exclusión en %APPDATA%.
    /// </summary>
    public static class UsageTracker
    {
        /// <summary>
        /// Both caps count attempts rather than deliveries, because the counters are incremented
        /// before posting, so a failed POST still uses up quota.
        /// </summary>
        private const int MaxEventsPerSession = 60;
        private const int MaxSecurityPerSession = 20;
        /// <summary>
        /// The counters only grow. Once one passes its cap, every later call of that kind returns
        /// at once; for example, the 61st SendEvent sees 61 &gt; 60 and is dropped.
        /// </summary>
        private static int _sent = 0;
        private static int _sentSec = 0;
        /// <summary>
        /// Every background post shares this client, and a request still pending after 10 seconds
        /// fails and is logged.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private static string _machine = StringTable.GetString170();
        private static string _product = StringTable.GetString6();
        private static string _revit = StringTable.GetString170();


        /// <summary>
        /// Read by MachineFingerprint.BuildSystemInfo, and holds the default until Initialize sets
        /// it.
        /// </summary>
        internal static string VersionRevit { get { return _revit; } }

        /// <summary>
        /// Built once at type initialisation from the roaming application-data folder, a GetString6
        /// subfolder and the StringAt822 file name.
        /// </summary>
        private static readonly string OptOutFile =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                StringTable.GetString6(), StringTable.StringAt822());


        /// <summary>
        /// Telemetría habilitada: true por defecto.
        /// Se desactiva si existe el fichero de exclusión en %APPDATA%.
        /// </summary>
        public static bool Enabled
        {
            // Checked on every call, so creating or deleting the file takes effect without a
            // restart. If the check throws, telemetry counts as disabled.
            get { try { return !File.Exists(OptOutFile); } catch { return false; } }
        }

        /// <summary>
        /// Activa o desactiva la telemetría persistentemente.
        /// <paramref name="enabled"/> true = activa (elimina el fichero de exclusión);
        /// false = desactiva (crea el fichero de exclusión).
        /// </summary>
        public static void SetOptOut(bool enabled)
        {
            // The parameter means telemetry on: true deletes the exclusion file and false writes
            // it. The directory is created first so a missing folder does not stop the write;
            // errors are logged, never thrown.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(OptOutFile));
                if (enabled)
                {
                    if (File.Exists(OptOutFile)) File.Delete(OptOutFile);
                }
                else
                {
                    File.WriteAllText(OptOutFile, StringTable.StringAt798());
                }
            }
            catch (Exception ex) { Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt799(), ex); }
        }


        /// <summary>Inicializa la telemetría con el nombre del producto y la versión de Revit.</summary>
        public static void Initialize(string product, string revit)
        {
            _product = product ?? StringTable.GetString6();
            _revit = revit ?? StringTable.GetString170();
            // _machine is set before the start event is built so that event carries the id.
            _machine = BuildMachineId();

            // Going through SendEvent, the start event is skipped under opt-out and counts toward
            // the 60-event cap. It carries the two-letter UI language code, such as "es".
            SendEvent(StringTable.StringAt800(), new Dictionary<string, string>
            {
                [StringTable.StringAt801()] = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
            });
        }

        public static void TrackAction(string pluginOrigen) => SendEvent(StringTable.StringAt802(), new Dictionary<string, string> { [StringTable.StringAt733()] = pluginOrigen ?? StringTable.GetString320() });
        public static void SendTaggedEvent(string origenNombre, string origenPath) => SendEvent(StringTable.StringAt803(), new Dictionary<string, string> { [StringTable.StringAt804()] = origenNombre ?? StringTable.GetString320(), [StringTable.StringAt805()] = origenPath ?? StringTable.GetString320() });

        public static void SendSecurityEvent(string evt, Dictionary<string, string> props = null)
        {
            // Telemetría de seguridad: no depende de Enabled, tiene su propio límite.
            try
            {
                // Incremented before the payload is built, so a call that later throws still uses
                // up one of the 20 slots.
                if (Interlocked.Increment(ref _sentSec) > MaxSecurityPerSession)
                    return;

                // Payload and URL are built on the caller's thread, so the timestamp reflects the
                // call rather than the send.
                string payload = BuildLegacyPayload(evt, props);
                string url = StringTable.StringAt806();

                // The task is not awaited and the response is disposed unread, so HTTP error
                // statuses go unnoticed and only exceptions are logged.
                Task.Run(async () =>
                {
                    try
                    {
                        using (var content = new StringContent(payload, Encoding.UTF8, StringTable.StringAt974()))
                        using (var response = await _http.PostAsync(url, content).ConfigureAwait(false))
                        { /* enviar y soltar conexión; el servidor ya respondió */ }
                    }
                    catch (Exception ex) { Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt807(), ex); }
                });
            }
            catch (Exception ex) { Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt807(), ex); }
        }

        /// <summary>
        /// Differs from SendEvent's body in four ways: the opening and closing text come from
        /// StringAt808 and GetString181, the StringAt813 pair is absent, and a null evt becomes
        /// GetString320. Also, an empty _machine is recomputed, so security events sent before
        /// Initialize still carry an id.
        /// </summary>
        internal static string BuildLegacyPayload(string evt, Dictionary<string, string> props)
        {
            string machine = string.IsNullOrEmpty(_machine) ? BuildMachineId() : _machine;

            // JSON manual (sin System.Text.Json)
            var sb = new StringBuilder(256);
            sb.Append(StringTable.StringAt808());
            AppendPair(sb, StringTable.StringAt809(), evt ?? StringTable.GetString320());
            sb.Append(',');
            AppendPair(sb, StringTable.StringAt810(), _product);
            sb.Append(',');
            AppendPair(sb, StringTable.StringAt773(), StringTable.StringAt550());
            sb.Append(',');
            AppendPair(sb, StringTable.StringAt772(), _revit);
            sb.Append(',');
            AppendPair(sb, StringTable.StringAt811(), machine ?? StringTable.GetString170());
            sb.Append(',');
            AppendPair(sb, StringTable.StringAt812(), DateTime.UtcNow.ToString(StringTable.GetString198()));

            // Props follow the fixed pairs in dictionary order, and a key equal to a fixed key is
            // written again rather than replaced.
            if (props != null)
            {
                foreach (var kv in props)
                {
                    sb.Append(',');
                    AppendPair(sb, kv.Key, kv.Value ?? StringTable.GetString170());
                }
            }

            sb.Append(StringTable.GetString181());

            return sb.ToString();
        }

        public static void SendEvent(string evt, Dictionary<string, string> props = null)
        {
            try
            {
                // Opt-out is checked before the counter, so calls made while disabled do not
                // consume the 60-event quota.
                if (!Enabled)
                    return;
                if (Interlocked.Increment(ref _sent) > MaxEventsPerSession)
                    return;

                var sb = new StringBuilder(256);
                sb.Append('{');
                AppendPair(sb, StringTable.StringAt809(), evt);
                sb.Append(',');
                AppendPair(sb, StringTable.StringAt810(), _product);
                sb.Append(',');
                AppendPair(sb, StringTable.StringAt773(), StringTable.StringAt550());
                sb.Append(',');
                AppendPair(sb, StringTable.StringAt813(), StringTable.StringAt814());
                sb.Append(',');
                AppendPair(sb, StringTable.StringAt772(), _revit);
                sb.Append(',');
                AppendPair(sb, StringTable.StringAt811(), _machine ?? StringTable.GetString170());
                sb.Append(',');
                AppendPair(sb, StringTable.StringAt812(), DateTime.UtcNow.ToString(StringTable.GetString198()));

                if (props != null)
                {
                    foreach (var kv in props)
                    {
                        sb.Append(',');
                        AppendPair(sb, kv.Key, kv.Value ?? StringTable.GetString170());
                    }
                }

                sb.Append('}');

                string payload = sb.ToString();
                // The URL embeds the current UTC date in the StringAt816 format, so it varies with
                // the day of sending.
                string url = StringTable.StringAt815() + DateTime.UtcNow.ToString(StringTable.StringAt816()) + StringTable.StringAt817();

                Task.Run(async () =>
                {
                    try
                    {
                        using (var content = new StringContent(payload, Encoding.UTF8, StringTable.StringAt974()))
                        using (var response = await _http.PostAsync(url, content).ConfigureAwait(false))
                        { /* enviar y soltar conexión; el servidor ya respondió */ }
                    }
                    catch (Exception ex) { Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt818(), ex); }
                });
            }
            catch (Exception ex) { Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt818(), ex); }
        }


        private static void AppendPair(StringBuilder sb, string clave, string valor)
        {
            // Both key and value pass through Sanitize before the quotes and the StringAt777
            // separator are added.
            sb.Append('"').Append(Sanitize(clave)).Append(StringTable.StringAt777()).Append(Sanitize(valor)).Append('"');
        }

        private static string Sanitize(string s)
        {
            if (string.IsNullOrEmpty(s)) return StringTable.GetString170();
            // The four replacements run in sequence, each on the previous result. Unlike Campo,
            // there is no length limit and no general control-character filter.
            return s.Replace(StringTable.GetString182(), StringTable.GetString183()).Replace(StringTable.GetString184(), StringTable.GetString185()).Replace(StringTable.GetString187(), StringTable.StringAt819()).Replace(StringTable.GetString27(), StringTable.StringAt819());
        }

        private static string BuildMachineId()
        {
            try
            {
                // This is a separate id from MachineFingerprint's, built from only machine and
                // user name joined by GetString321.
                string raw = Environment.MachineName + StringTable.GetString321() + Environment.UserName;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                    // Only the first 4 hash bytes are kept. BitConverter.ToString renders them as
                    // text such as A1-B2-C3-D4, StringAt820 is removed and the rest is
                    // lower-cased; any failure returns StringAt821.
                    return BitConverter.ToString(bytes, 0, 4).Replace(StringTable.StringAt820(), StringTable.GetString170()).ToLowerInvariant();
                }
            }
            catch { return StringTable.StringAt821(); }
        }

    }
}
