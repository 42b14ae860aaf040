/*
 * A folder-based message bus between the suite's applications under the user's application data
 * folder. Each application writes its state to a hosts file; others read it and treat it as alive
 * while its timestamp is under 30 seconds old. A sender writes a command file named after the
 * target application. The target's Receive claims that file by renaming it, deletes it and returns
 * the command; the target then writes a result file named after the command id, which the sender
 * polls with ReadResult. The JSON is written and read by hand, with key lookups tied to the exact
 * layout the Serialize methods emit. Public calls catch their own errors and report failure only
 * as null, an empty string, an empty list or a missing file, while Cleanup removes old commands
 * and results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Evvilin.Bridge
{
    /// <summary>
    /// The snapshot one application writes to its hosts file. PublishState overwrites UpdatedUtc,
    /// so a value set by the caller is never stored.
    /// </summary>
    public sealed class BridgeHostState
    {
        public BridgeApp App { get; set; } = BridgeApp.Unknown;
        public int ProcessId { get; set; }
        public string HostVersion { get; set; } = string.Empty;
        public string ModelPath { get; set; } = string.Empty;
        public bool LiveSyncEnabled { get; set; }
        public string LiveSyncTargets { get; set; } = string.Empty; // destinos separados por comas — vacío = se usa LiveSyncEnabled
        /// <summary>
        /// Once LiveSyncTargets holds any text, LiveSyncEnabled is ignored. Entries are trimmed and
        /// compared case-insensitively with the enum name. Example: " X , Y" returns true for an
        /// app named x or Y and false for any other, even if LiveSyncEnabled is true.
        /// </summary>
        public bool LiveSyncPara(BridgeApp app)
        {
            if (string.IsNullOrEmpty(LiveSyncTargets)) return LiveSyncEnabled; // sin destinos declarados: el toggle se aplica al de siempre
            foreach (string d in LiveSyncTargets.Split(new char[] { ',' }))
                if (string.Equals(d.Trim(), app.ToString(), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        public int PendingChanges { get; set; }
        public int MappedElements { get; set; }
        public bool ModelLocked { get; set; }
        public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
        public string StatusText { get; set; } = string.Empty;

        /// <summary>
        /// Measured from UpdatedUtc. A timestamp in the future gives a negative age and counts as
        /// alive. The MinValue that GetDate returns on a parse failure never counts as alive.
        /// </summary>
        public bool IsAlive(TimeSpan maxAge)
            => DateTime.UtcNow - UpdatedUtc <= maxAge;
    }

    /// <summary>
    /// Each new instance gets a fresh 32-character hex id without dashes, which is the form Send
    /// also generates. Send overwrites IssuedUtc, so only the moment of sending counts.
    /// </summary>
    public sealed class BridgeCommand
    {
        public String Id { get; set; } = Guid.NewGuid().ToString("N");
        public BridgeApp Target { get; set; } = BridgeApp.Unknown;
        public BridgeApp Source { get; set; } = BridgeApp.Unknown;
        public BridgeVerb Verb { get; set; } = BridgeVerb.Ping;
        public DateTime IssuedUtc { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Keys and values travel as strings, and a repeated key on read keeps the last value.
        /// </summary>
        public Dictionary<string, string> Payload { get; set; }
            = new Dictionary<string, string>();
    }

    /// <summary>
    /// CommandId links a result to its command and names its file, so PublishResult writes nothing
    /// while it is empty.
    /// </summary>
    public sealed class BridgeCommandResult
    {
        public String CommandId { get; set; } = string.Empty;
        public Boolean Success { get; set; }
        public String Message { get; set; } = string.Empty;
        public Int32 ItemsAffected { get; set; }
        public DateTime CompletedUtc { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Contrato compartido del bus MelmeBex.Bridge.
    ///
    /// Es un formato de uso interno: una carpeta en %APPDATA%\EVVILIN\Bridge con tres
    /// componentes:
    ///
    ///   hosts\{APP}.json                          estado de cada aplicación viva
    ///   commands\{APP}__{tiempoUTC}__{commandId}.json  un comando dirigido a esa aplicación
    ///   results\{commandId}.json                  respuesta de la aplicación destinataria
    ///
    /// JSON escrito a mano. Los tiempos se serializan siempre en ISO con sufijo Z y se
    /// vuelven a marcar como UTC al leerlos.
    /// </summary>
    public static class BridgeChannel
    {
        /// <summary>Un host que no se ha anunciado en este tiempo se considera muerto.</summary>
        public static readonly TimeSpan HostTimeout = TimeSpan.FromSeconds(30);

        /// <summary>Un comando nunca recogido se da por perdido pasado este tiempo.</summary>
        public static readonly TimeSpan CommandTimeout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// The 'Z' is literal, so every caller converts to UTC before formatting; GetDate reads it
        /// back as UTC.
        /// </summary>
        private const string IsoFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";

        // -------------------------------------------------------------
        // RUTAS Y ARCHIVO DEL SISTEMA DE ARCHIVOS
        // -------------------------------------------------------------

        /// <summary>
        /// Carpeta raíz del bus, en los datos de aplicación del usuario.
        /// </summary>
        public static string RootFolder
        {
            get
            {
                // Every application computes the same root for the current user, which is what
                // lets them find each other's files.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "EVVILIN",
                    "Bridge");
            }
        }

        /// <summary>
        /// Recomputed on each access from RootFolder; the folders exist only after EnsureFolders.
        /// </summary>
        private static String HostsFolder     { get { return Path.Combine(RootFolder, "hosts"); } }
        private static String CommandsFolder  { get { return Path.Combine(RootFolder, "commands"); } }
        private static String ResultsFolder   { get { return Path.Combine(RootFolder, "results"); } }

        /// <summary>
        /// CreateDirectory does nothing for an existing folder, so this is called before every
        /// write. Unlike the other public members, it can throw.
        /// </summary>
        public static void EnsureFolders()
        {
            Directory.CreateDirectory(HostsFolder);
            Directory.CreateDirectory(CommandsFolder);
            Directory.CreateDirectory(ResultsFolder);
        }

        /// <summary>
        /// Anuncia el estado de una aplicación sin lanzar nunca: el bus es un canal opcional y un
        /// fallo de escritura no debe tumbar la aplicación que lo llama.
        /// </summary>
        public static void PublishState(BridgeHostState state)
        {
            // A null state is ignored and nothing is written.
            if (state == null)
                return;
            try
            {
                EnsureFolders();

                // This mutates the caller's object. To stay alive for ReadLiveState, an
                // application must publish again within HostTimeout (30 s).
                state.UpdatedUtc = DateTime.UtcNow;
                // One file per application name, so each announcement replaces the previous one.
                WriteAtomic(Path.Combine(HostsFolder, state.App + ".json"), SerializeState(state));
            }
            catch
            {
                // El bus no debe romper la aplicación.
            }
        }

        /// <summary>
        /// El último estado que haya escrito la aplicación indicada, sin mirar su antigüedad,
        /// o null si todavía no se ha anunciado nunca o el archivo no se puede leer.
        /// </summary>
        public static BridgeHostState ReadState(BridgeApp app)
        {
            try
            {
                // Built with the same name formula as PublishState, so the app value alone finds
                // the file.
                string path = Path.Combine(HostsFolder, app + ".json");
                if (!File.Exists(path))
                    return null;

                string json = ReadAllTextShared(path);
                // Blank content counts as no announcement. Missing keys fall back to defaults in
                // DeserializeState: 0, false, an empty string or MinValue.
                return string.IsNullOrWhiteSpace(json) ? null : DeserializeState(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// El estado de la aplicación indicada, o null si todavía no se ha anunciado nunca o su
        /// último anuncio ya caducó. "Viva" no implica que LiveSync esté activo ni que haya un
        /// modelo abierto.
        /// </summary>
        public static BridgeHostState ReadLiveState(BridgeApp app)
        {
            BridgeHostState state = ReadState(app);
            // Example: a state announced 20 s ago is returned; one announced 31 s ago, or one with
            // an unparseable timestamp, gives null.
            return state != null && state.IsAlive(HostTimeout) ? state : null;
        }

        /// <summary>Borra el anuncio de una aplicación.</summary>
        public static void ClearState(BridgeApp app)
        {
            try
            {
                // After this, ReadState returns null for the app until it publishes again.
                string path = Path.Combine(HostsFolder, app + ".json");
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        // -------------------------------------------------------------
        // COMANDOS
        // -------------------------------------------------------------

        /// <summary>
        /// Escribe el comando y devuelve su id, o cadena vacía si no se ha podido publicar.
        /// </summary>
        public static String Send(BridgeCommand command)
        {
            // A null command gives the empty-string failure value; nothing is written.
            if (command == null)
                return string.Empty;

            try
            {
                EnsureFolders();

                // A caller-set id is kept, so the caller can pick the id it will later pass to
                // ReadResult.
                if (string.IsNullOrEmpty(command.Id))
                    command.Id = Guid.NewGuid().ToString("N");
                // Stamped at send time; Receive measures CommandTimeout from this value.
                command.IssuedUtc = DateTime.UtcNow;

                // El tiempo va delante del id para que el listado salga en orden de envío y el
                // receptor pueda recoger los comandos en el orden real en que se produjeron.
                string fileName = string.Format(CultureInfo.InvariantCulture, "{0}__{1:yyyyMMddHHmmssfff}__{2}.json",
                    command.Target, command.IssuedUtc, command.Id);

                // The timestamp field is 17 digits, from year down to milliseconds, so an ordinal
                // sort of the names in Receive is chronological for one target.
                WriteAtomic(Path.Combine(CommandsFolder, fileName), SerializeCommand(command));
                return command.Id;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Recoge los comandos dirigidos a una aplicación y los borra del buzón. Un comando
        /// caducado o corrupto se descarta igualmente: dejarlo seria volver a aplicar una orden
        /// del pasado la próxima vez que la aplicación llame.
        /// </summary>
        public static List<BridgeCommand> Receive(BridgeApp app)
        {
            // Filled in file order, so commands come back oldest first.
            var result = new List<BridgeCommand>();

            try
            {
                EnsureFolders();

                // Only names starting with the target's name plus "__" match. A claimed file now
                // ends in ".taken" instead of ".json", so it is not listed again.
                string[] files = Directory.GetFiles(CommandsFolder, app + "__*.json");
                // The target prefix is fixed for one app, so ordinal order is the order of the
                // timestamp that follows it.
                Array.Sort(files, StringComparer.Ordinal);

                foreach (string file in files)
                {
                    string json;
                    try
                    {
                        // Reading happens before claiming. A file that cannot be read is skipped
                        // and left in place for the next call, or for Cleanup.
                        json = ReadAllTextShared(file);
                    }
                    catch
                    {
                        continue;
                    }

                    // Se reclama el comando renombrándolo a una ruta propia: si otro receptor ya
                    // lo ha movido, el Move falla y el comando se omite, así que dos receptores
                    // simultáneos nunca entregan el mismo comando.
                    string claimed = file + ".taken";
                    try
                    {
                        File.Move(file, claimed);
                    }
                    catch
                    {
                        continue; // otro receptor se nos adelantó
                    }

                    // Un fallo de borrado aquí no impide entregar el comando.
                    try { File.Delete(claimed); } catch { }

                    // The file has already been claimed and deleted, so a blank command is dropped
                    // for good.
                    if (string.IsNullOrWhiteSpace(json))
                        continue;

                    // DeserializeCommand returns null only when parsing throws; missing keys just
                    // take defaults.
                    BridgeCommand command = DeserializeCommand(json);
                    if (command == null)
                        continue;

                    // Example: a command issued 6 minutes ago is discarded. An unparseable
                    // IssuedUtc becomes MinValue and is always discarded. The target comes from
                    // the file name; the Target field inside is not checked.
                    if (DateTime.UtcNow - command.IssuedUtc > CommandTimeout)
                        continue;

                    result.Add(command);
                }
            }
            catch
            {
            }

            // An exception in the middle of the loop returns the commands collected so far; their
            // files are already deleted.
            return result;
        }

        // -------------------------------------------------------------
        // RESULTADOS
        // -------------------------------------------------------------

        public static void PublishResult(BridgeCommandResult result)
        {
            // The file is named after CommandId, so an empty id writes nothing.
            if (result == null || string.IsNullOrEmpty(result.CommandId))
                return;

            try
            {
                EnsureFolders();
                // Publishing twice for the same command overwrites the first result.
                WriteAtomic(Path.Combine(ResultsFolder, result.CommandId + ".json"), SerializeResult(result));
            }
            catch
            {
            }
        }

        /// <summary>
        /// La respuesta de un comando, o null si todavía no se ha producido o su archivo no se
        /// puede leer. El resultado no se borra aquí.
        /// </summary>
        public static BridgeCommandResult ReadResult(String commandId)
        {
            try
            {
                // ReadResult is meant for polling: a missing or unreadable file gives null, and
                // the caller simply asks again later.
                if (string.IsNullOrEmpty(commandId))
                    return null;

                string path = Path.Combine(ResultsFolder, commandId + ".json");
                if (!File.Exists(path))
                    return null;

                string json = ReadAllTextShared(path);
                // Blank content counts as no result yet.
                return string.IsNullOrWhiteSpace(json) ? null : DeserializeResult(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Elimina los comandos y resultados caducados para que las carpetas no crezcan sin control.</summary>
        public static void Cleanup()
        {
            try
            {
                EnsureFolders();
                // Commands and results share the CommandTimeout limit of 5 minutes.
                DateTime limit = DateTime.UtcNow - CommandTimeout;

                foreach (string folder in new[] { CommandsFolder, ResultsFolder })
                {
                    // Age comes from the file's last-write time, not from IssuedUtc. Any result
                    // older than 5 minutes is deleted, so a sender must read its result within
                    // that window. Leftover temp files in these folders go as well.
                    foreach (string file in Directory.GetFiles(folder))
                    {
                        try
                        {
                            // Each file is handled on its own, so one locked file does not stop
                            // the rest of the cleanup.
                            if (File.GetLastWriteTimeUtc(file) < limit)
                                File.Delete(file);
                        }
                        catch
                        {
                        }
                    }
                }

                // Los tmp huérfanos de una escritura interrumpida también se recogen aquí.
                foreach (string file in Directory.GetFiles(HostsFolder, "*.tmp"))
                {
                    try
                    {
                        // Only temp files are removed from hosts. Host files stay until
                        // ClearState, and readers rely on UpdatedUtc to ignore stale ones.
                        if (File.GetLastWriteTimeUtc(file) < limit)
                            File.Delete(file);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        // -------------------------------------------------------------
        // UTILIDADES PRIVADAS
        // -------------------------------------------------------------

        private static void WriteAtomic(String path, String content)
        {
            // Cada llamada lleva su propio tmp (nombre único por llamada), así dos escrituras
            // simultáneas al mismo destino nunca se pisan el tmp la una a la otra. Si el destino
            // existe se usa File.Replace; si no, Move; si falla, Copy + borrado del tmp como
            // último recurso.
            string temp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            // File.WriteAllText without an encoding argument writes UTF-8 without BOM, which the
            // default StreamReader in ReadAllTextShared reads back.
            File.WriteAllText(temp, content);

            try
            {
                // File.Replace needs an existing destination, hence the check; passing null means
                // no backup copy is kept.
                if (File.Exists(path))
                    File.Replace(temp, path, null);
                else
                    File.Move(temp, path);
            }
            catch
            {
                // From here WriteAtomic does not throw, so only a failure in WriteAllText reaches
                // the caller's catch.
                try { File.Copy(temp, path, true); } catch { }
                // Removes the temp file once the copy has been made or attempted.
                try { File.Delete(temp); } catch { }
            }
        }

        /// <summary>
        /// Lee con FileShare.ReadWrite: otro proceso puede estar reemplazando el archivo en ese
        /// mismo instante, y un File.ReadAllText normal lanzaría "file used by another process".
        /// </summary>
        private static String ReadAllTextShared(String path)
        {
            // The default StreamReader detects a BOM if present and otherwise reads UTF-8.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(fs))
                return reader.ReadToEnd();
        }

        private static String Esc(String s)
        {
            // Backslashes are doubled first so the ones added for quotes are not doubled again.
            // Example: a"b\c becomes a\"b\\c.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"")
                    .Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }

        private static String Unesc(String s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Strings without a backslash are returned as they are, with no copy.
            if (s.IndexOf('\\') < 0) return s; // los enums y los números no llevan barras

            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // A lone backslash at the very end is copied as it is.
                if (s[i] != '\\' || i == s.Length - 1)
                {
                    sb.Append(s[i]);
                    continue;
                }

                // Skips past the backslash and handles the escaped character.
                char c = s[++i];
                switch (c)
                {
                    case 'n':  sb.Append('\n'); break;
                    case 'r':  sb.Append('\r'); break;
                    case 't':  sb.Append('\t'); break;
                    case '\\': sb.Append('\\'); break;
                    case '"':  sb.Append('"');  break;
                    case '/':  sb.Append('/');  break;
                    default:   sb.Append('\\').Append(c); break;
                }
            }
            return sb.ToString();
        }

        // --- Host state -----------------------------------------------

        private static String SerializeState(BridgeHostState s)
        {
            // One key per line, which GetRaw relies on to end unquoted values. Enums are written
            // by name, and free text goes through Esc.
            return "{\n" +
                "  \"app\": \"" + s.App + "\",\n" +
                "  \"hostVersion\": \"" + Esc(s.HostVersion) + "\",\n" +
                "  \"processId\": " + s.ProcessId + ",\n" +
                "  \"modelPath\": \"" + Esc(s.ModelPath) + "\",\n" +
                "  \"liveSyncEnabled\": " + (s.LiveSyncEnabled ? "true" : "false") + ",\n" +
                "  \"liveSyncTargets\": \"" + Esc(s.LiveSyncTargets) + "\",\n" +
                "  \"pendingChanges\": " + s.PendingChanges + ",\n" +
                "  \"mappedElements\": " + s.MappedElements + ",\n" +
                "  \"modelLocked\": " + (s.ModelLocked ? "true" : "false") + ",\n" +
                "  \"statusText\": \"" + Esc(s.StatusText) + "\",\n" +
                "  \"updatedUtc\": \"" + s.UpdatedUtc.ToUniversalTime().ToString(IsoFormat, CultureInfo.InvariantCulture) + "\"\n" +
                "}";
        }

        private static BridgeHostState DeserializeState(String json)
        {
            // Missing or garbled keys give defaults; an unknown app name becomes
            // BridgeApp.Unknown.
            return new BridgeHostState
            {
                App = ParseEnum(GetString(json, "app"), BridgeApp.Unknown),
                HostVersion = GetString(json, "hostVersion"),
                ProcessId = GetInt(json, "processId"),
                ModelPath = GetString(json, "modelPath"),
                LiveSyncEnabled = GetBool(json, "liveSyncEnabled"),
                LiveSyncTargets = GetString(json, "liveSyncTargets"),
                PendingChanges = GetInt(json, "pendingChanges"),
                MappedElements = GetInt(json, "mappedElements"),
                ModelLocked = GetBool(json, "modelLocked"),
                StatusText = GetString(json, "statusText"),
                UpdatedUtc = GetDate(json, "updatedUtc")
            };
        }

        // --- Command ----------------------------------------------------

        private static String SerializeCommand(BridgeCommand c)
        {
            // Each pair goes on its own line, which is how DeserializeCommand splits them back
            // apart.
            var payload = string.Join(",\n", c.Payload.Select(kv =>
                "    \"" + Esc(kv.Key) + "\": \"" + Esc(kv.Value) + "\"").ToArray());

            // The payload is written last, after every fixed key, so GetRaw finds the fixed keys
            // before any payload text.
            return "{\n" +
                "  \"id\": \"" + Esc(c.Id) + "\",\n" +
                "  \"target\": \"" + c.Target + "\",\n" +
                "  \"source\": \"" + c.Source + "\",\n" +
                "  \"verb\": \"" + c.Verb + "\",\n" +
                "  \"issuedUtc\": \"" + c.IssuedUtc.ToUniversalTime().ToString(IsoFormat, CultureInfo.InvariantCulture) + "\",\n" +
                "  \"payload\": {\n" + payload + "\n  }\n" +
                "}";
        }

        private static BridgeCommand DeserializeCommand(String json)
        {
            try
            {
                // Enum names are matched case-insensitively; unknown names fall back to Unknown or
                // Ping.
                var command = new BridgeCommand
                {
                    Id = GetString(json, "id"),
                    Target = ParseEnum(GetString(json, "target"), BridgeApp.Unknown),
                    Source = ParseEnum(GetString(json, "source"), BridgeApp.Unknown),
                    Verb = ParseEnum(GetString(json, "verb"), BridgeVerb.Ping),
                    IssuedUtc = GetDate(json, "issuedUtc")
                };

                // El payload es el único objeto anidado del contrato y sus claves no se conocen de
                // antemano, así que se recorre el cuerpo entre llaves separando cada par clave/valor.
                int payloadIdx = json.IndexOf("\"payload\"", StringComparison.Ordinal);
                if (payloadIdx >= 0)
                {
                    // The payload is written last and its values may hold braces, so the last '}'
                    // before the one that closes the command ends it.
                    int open = json.IndexOf('{', payloadIdx);
                    int close = open >= 0 ? json.LastIndexOf('}', Math.Max(json.LastIndexOf('}') - 1, 0)) : -1;
                    if (open >= 0 && close > open)
                    {
                        string body = json.Substring(open + 1, close - open - 1);
                        // SerializeCommand puts each pair on its own line and Esc escapes line
                        // breaks, so splitting at line breaks keeps values with commas whole (a
                        // list of element ids like "11,12,13"); the trailing comma is trimmed below.
                        foreach (string segmento in body.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            // Splits at the first `":`, the end of the quoted key, with a limit of
                            // 2 so colons in the value stay. Example: `"ruta": "C:\\x"` gives the
                            // key part `"ruta` and the value part ` "C:\\x"`.
                            string[] par = segmento.Split(new string[] { "\":" }, 2, StringSplitOptions.None);
                            if (par.Length != 2)
                                continue;
                            // Trimming quotes and spaces from the key, and the trailing comma and
                            // one quote at each end from the value, before Unesc turns the example
                            // into key ruta and value C:\x.
                            string key = Unesc(par[0].Trim().Trim(new char[] { '"', ' ' }));
                            string val = par[1].Trim().TrimEnd(',');
                            val = Unesc(val.Length > 1 && val[0] == '"' && val[val.Length - 1] == '"' ? val.Substring(1, val.Length - 2) : val);
                            // Segments with an empty key are skipped, and a repeated key keeps its
                            // last value.
                            if (!string.IsNullOrEmpty(key))
                                command.Payload[key] = val;
                        }
                    }
                }

                return command;
            }
            catch
            {
                // Only an exception gives null, and Receive then drops the command.
                return null;
            }
        }

        // --- Result -----------------------------------------------------

        private static String SerializeResult(BridgeCommandResult r)
        {
            // Same layout rules as SerializeState: one key per line, text through Esc and the time
            // in UTC.
            return "{\n" +
                "  \"commandId\": \"" + Esc(r.CommandId) + "\",\n" +
                "  \"success\": " + (r.Success ? "true" : "false") + ",\n" +
                "  \"message\": \"" + Esc(r.Message) + "\",\n" +
                "  \"itemsAffected\": " + r.ItemsAffected + ",\n" +
                "  \"completedUtc\": \"" + r.CompletedUtc.ToUniversalTime().ToString(IsoFormat, CultureInfo.InvariantCulture) + "\"\n" +
                "}";
        }

        private static BridgeCommandResult DeserializeResult(String json)
        {
            // Missing keys give defaults: false for Success, 0 for ItemsAffected and MinValue for
            // CompletedUtc.
            return new BridgeCommandResult
            {
                CommandId = GetString(json, "commandId"),
                Success = GetBool(json, "success"),
                Message = GetString(json, "message"),
                ItemsAffected = GetInt(json, "itemsAffected"),
                CompletedUtc = GetDate(json, "completedUtc")
            };
        }

        // --- Lectura del JSON por clave ---------------------------------
        // Lectura por clave sobre el formato emitido arriba. Se busca la clave seguida de dos
        // puntos y se toma el valor hasta la siguiente coma, llave o salto de linea.

        private static String GetRaw(String json, String key)
        {
            // Matches the first occurrence of the quoted key anywhere in the text, which is why
            // the fixed keys are written before the payload.
            string quoted = "\"" + key + "\"";
            int i = json.IndexOf(quoted, StringComparison.Ordinal);
            if (i < 0)
                return string.Empty;

            // The value starts after the first colon that follows the key.
            int colon = json.IndexOf(':', i + quoted.Length);
            if (colon < 0)
                return string.Empty;

            int start = colon + 1;
            // Skips spaces and tabs, so both "key":1 and "key": 1 are read.
            while (start < json.Length && (json[start] == ' ' || json[start] == '\t'))
                start++;
            if (start >= json.Length)
                return string.Empty;

            // A quoted value runs to the next quote that is not escaped (a backslash escapes the
            // character after it); the escapes are returned raw for Unesc.
            if (json[start] == '"')
            {
                int end = start + 1;
                while (end < json.Length)
                {
                    if (json[end] == '\\')
                        end++;
                    else if (json[end] == '"')
                        break;
                    end++;
                }
                // Without a closing quote the rest of the text is returned.
                return end <= json.Length ? json.Substring(start + 1, end - start - 1) : string.Empty;
            }

            // Unquoted numbers and booleans end at a comma, line break or brace. Example:
            // `"processId": 1234,` gives "1234".
            int stop = json.IndexOfAny(new char[] { ',', '\n', '\r', '}' }, start);
            if (stop < 0)
                stop = json.Length;
            return json.Substring(start, stop - start).Trim();
        }

        /// <summary>
        /// Every string field is unescaped here, so callers never see Esc sequences.
        /// </summary>
        private static String GetString(String json, String key)
            => Unesc(GetRaw(json, key));

        /// <summary>
        /// A missing or garbled value reads as 0.
        /// </summary>
        private static Int32 GetInt(String json, String key)
        {
            int value;
            return int.TryParse(GetRaw(json, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                ? value : 0;
        }

        /// <summary>
        /// Only "true", in any case, is true; a missing key reads as false.
        /// </summary>
        private static Boolean GetBool(String json, String key)
            => string.Equals(GetRaw(json, key), "true", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Devuelve el instante ya marcado como UTC: una cadena sin sufijo se interpreta como UTC
        /// y una con offset propio se ajusta a UTC.
        /// </summary>
        private static DateTime GetDate(String json, String key)
        {
            // Failure gives MinValue, which IsAlive and Receive treat as long expired.
            DateTime value;
            return DateTime.TryParse(GetRaw(json, key), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value)
                ? value : DateTime.MinValue;
        }

        /// <summary>
        /// Matching ignores case; Enum.TryParse also accepts numeric strings, even ones with no
        /// matching member.
        /// </summary>
        private static T ParseEnum<T>(String value, T fallback) where T : struct
        {
            T parsed;
            return Enum.TryParse(value, true, out parsed) ? parsed : fallback;
        }
    }
}
