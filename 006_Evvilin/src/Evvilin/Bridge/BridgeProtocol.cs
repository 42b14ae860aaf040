/*
 * Lets separate processes exchange status, commands and results through JSON files in a Bridge
 * folder under the user's roaming application-data profile. Each host writes its state to
 * hosts/<app>.json with PublishState, and other hosts poll it with ReadState or ReadLiveState. A
 * sender drops a command into commands/ with Send. The target claims its own files with Receive
 * and answers with PublishResult, and the sender polls for that answer with ReadResult by command
 * id. Writes go through a temp file that is then swapped in, reads use shared access, and public
 * methods swallow I/O errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Evvilin.Bridge
{
 // Resumen del host publicado en %AppData%\EVVILIN\Bridge\hosts\<app>.json.
 public sealed class BridgeHostState
 {
 public BridgeApp App { get; set; }
 public string HostVersion { get; set; } = string.Empty;
 public int ProcessId { get; set; }
 public string ModelPath { get; set; } = string.Empty;
 public bool LiveSyncEnabled { get; set; }
 public string LiveSyncTargets { get; set; } = string.Empty;

 /// <summary>
 /// True when this host should live-sync with app. An empty target list falls back to
 /// LiveSyncEnabled. Otherwise each comma-separated name is trimmed and compared with the enum name
 /// ignoring case, so " x ,Y" would match enum names x or y in any case, and LiveSyncEnabled is
 /// then ignored.
 /// </summary>
 public bool LiveSyncPara(BridgeApp app)
 {
 if (string.IsNullOrEmpty(LiveSyncTargets)) return LiveSyncEnabled;
 foreach (string t in LiveSyncTargets.Split(','))
 if (string.Equals(t.Trim(), app.ToString(), StringComparison.OrdinalIgnoreCase)) return true;
 return false;
 }
 public int PendingChanges { get; set; }
 public int MappedElements { get; set; }
 public bool ModelLocked { get; set; }
 public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
 public string StatusText { get; set; } = string.Empty;
 /// <summary>
 /// A state whose date failed to parse carries DateTime.MinValue and is never alive. Example: a
 /// state updated 31 s ago, checked with maxAge 30 s, gives false.
 /// </summary>
 public bool IsAlive(TimeSpan maxAge) { return DateTime.UtcNow - UpdatedUtc <= maxAge; }
 }

 // Comando que una app envia a otra. El destino lo recoge con BridgeChannel.Receive
 // y deja su resultado con BridgeChannel.PublishResult.
 public sealed class BridgeCommand
 {
 /// <summary>
 /// The 32-hex-digit id, without dashes, names both the command file and its result file.
 /// </summary>
 public string Id { get; set; } = Guid.NewGuid().ToString("N");
 public BridgeApp Target { get; set; }
 public BridgeApp Source { get; set; }
 public BridgeVerb Verb { get; set; }
 /// <summary>
 /// Send overwrites this with the send time, so the expiry in Receive counts from when the file was
 /// written.
 /// </summary>
 public DateTime IssuedUtc { get; set; } = DateTime.UtcNow;
 /// <summary>
 /// Travels as a flat JSON object of string pairs.
 /// </summary>
 public Dictionary<string, string> Payload { get; set; } = new Dictionary<string, string>();
 }

 // Resultado que deja el host al terminar de ejecutar el comando.
 public sealed class BridgeCommandResult
 {
 /// <summary>
 /// Must match the command's Id, because it names the file that ReadResult looks for.
 /// </summary>
 public string CommandId { get; set; } = string.Empty;
 public bool Success { get; set; }
 public string Message { get; set; } = string.Empty;
 public int ItemsAffected { get; set; }
 public DateTime CompletedUtc { get; set; } = DateTime.UtcNow;
 }

 // Canal de comunicacion por archivos JSON con lectura compartida:
 // estado de cada host en hosts/, comandos en commands/ y resultados en results/.
 public static class BridgeChannel
 {
 /// <summary>
 /// Hosts must republish their state more often than this, or ReadLiveState treats them as gone.
 /// </summary>
 public static readonly TimeSpan HostTimeout = TimeSpan.FromSeconds(30);
 /// <summary>
 /// Receive drops commands older than this, and Cleanup deletes command and result files last
 /// written before it.
 /// </summary>
 public static readonly TimeSpan CommandTimeout = TimeSpan.FromMinutes(5);

 /// <summary>
 /// Fixed UTC format with milliseconds and a Z suffix, written with the invariant culture so every
 /// host parses it the same way.
 /// </summary>
 private const string IsoFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";

 public static string RootFolder
 {
 // Resolves under the current user's roaming profile, so only processes of the same user share the
 // channel.
 get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EVVILIN", "Bridge"); }
 }
 private static string HostsFolder
 {
 get { return Path.Combine(RootFolder, "hosts"); }
 }
 private static string CommandsFolder
 {
 get { return Path.Combine(RootFolder, "commands"); }
 }
 private static string ResultsFolder
 {
 get { return Path.Combine(RootFolder, "results"); }
 }

 /// <summary>
 /// CreateDirectory does nothing for folders that already exist, so every writer calls this first.
 /// </summary>
 public static void EnsureFolders()
 {
 Directory.CreateDirectory(HostsFolder);
 Directory.CreateDirectory(CommandsFolder);
 Directory.CreateDirectory(ResultsFolder);
 }

 //-----------------------------------------------------
 // ESTADO DEL HOST
 //-----------------------------------------------------
 public static void PublishState(BridgeHostState state)
 {
 if (state == null) return;
 try
 {
 EnsureFolders();
 // Stamps the publish time, so a host stays alive to readers only while it keeps calling this
 // within HostTimeout.
 state.UpdatedUtc = DateTime.UtcNow;
 // One file per app: each publish overwrites the previous state.
 string p = Path.Combine(HostsFolder, state.App.ToString() + ".json");
 WriteAtomic(p, SerializeState(state));
 }
 catch { }
 }

 public static BridgeHostState ReadState(BridgeApp app)
 {
 try
 {
 string p = Path.Combine(HostsFolder, app.ToString() + ".json");
 if (!File.Exists(p)) return null;
 string j = ReadAllTextShared(p);
 // A missing or blank file means no state; null is also returned when reading or parsing throws.
 if (string.IsNullOrWhiteSpace(j)) return null;
 return DeserializeState(j);
 }
 catch { return null; }
 }

 public static BridgeHostState ReadLiveState(BridgeApp app)
 {
 BridgeHostState state = ReadState(app);
 // Null both when there is no state and when its UpdatedUtc is older than HostTimeout.
 return state != null && state.IsAlive(HostTimeout) ? state : null;
 }

 public static void ClearState(BridgeApp app)
 {
 try
 {
 string p = Path.Combine(HostsFolder, app.ToString() + ".json");
 // Removes the state at once, so readers do not have to wait for the timeout.
 if (File.Exists(p)) File.Delete(p);
 }
 catch { }
 }

 //-----------------------------------------------------
 // COMANDOS
 //-----------------------------------------------------
 public static string Send(BridgeCommand command)
 {
 if (command == null) return string.Empty;
 try
 {
 EnsureFolders();
 if (string.IsNullOrEmpty(command.Id)) command.Id = Guid.NewGuid().ToString("N");
 command.IssuedUtc = DateTime.UtcNow;
 // The name is <Target>__yyyyMMddHHmmssfff__<Id>.json. The target prefix lets Receive select its
 // own files by pattern, and the fixed-width timestamp makes ordinal name order follow issue
 // order.
 string name = string.Format(CultureInfo.InvariantCulture, "{0}__{1:yyyyMMddHHmmssfff}__{2}.json", command.Target, command.IssuedUtc, command.Id);
 WriteAtomic(Path.Combine(CommandsFolder, name), SerializeCommand(command));
 // Callers poll ReadResult with this id; an empty string means the command was not written.
 return command.Id;
 }
 catch { return string.Empty; }
 }

 public static System.Collections.Generic.List<BridgeCommand> Receive(BridgeApp app)
 {
 var list = new System.Collections.Generic.List<BridgeCommand>();
 try
 {
 EnsureFolders();
 string[] files = Directory.GetFiles(CommandsFolder, app.ToString() + "__*.json");
 // Processes commands oldest first; commands issued in the same millisecond fall back to id order.
 Array.Sort(files, StringComparer.Ordinal);
 foreach (string file in files)
 {
 string json;
 // A file that cannot be read yet is skipped and tried again on a later call.
 try { json = ReadAllTextShared(file); }
 catch { continue; }
 string taken = file + ".taken";
 // Renaming claims the file. If another receiver already moved or deleted it, Move throws and this
 // copy is skipped.
 try { File.Move(file, taken); }
 catch { continue; }
 // The command text is already in memory. A failed delete leaves a .taken file, which Cleanup
 // later removes by age.
 try { File.Delete(taken); }
 catch { }
 // Blank, unparsable and expired commands are consumed without any result being written.
 if (string.IsNullOrWhiteSpace(json)) continue;
 BridgeCommand cmd = DeserializeCommand(json);
 if (cmd == null) continue;
 // A missing date parses to MinValue, so such a command is always dropped as expired.
 if (DateTime.UtcNow - cmd.IssuedUtc > CommandTimeout) continue;
 list.Add(cmd);
 }
 }
 catch { }
 // An error while listing returns whatever was collected so far, possibly an empty list.
 return list;
 }

 //-----------------------------------------------------
 // RESULTADOS
 //-----------------------------------------------------
 public static void PublishResult(BridgeCommandResult result)
 {
 if (result == null || string.IsNullOrEmpty(result.CommandId)) return;
 try
 {
 EnsureFolders();
 // Publishing twice for one id keeps only the last result.
 string p = Path.Combine(ResultsFolder, result.CommandId + ".json");
 WriteAtomic(p, SerializeResult(result));
 }
 catch { }
 }

 public static BridgeCommandResult ReadResult(string commandId)
 {
 try
 {
 if (string.IsNullOrEmpty(commandId)) return null;
 string p = Path.Combine(ResultsFolder, commandId + ".json");
 // No file yet means the command is pending, expired or lost; callers keep polling.
 if (!File.Exists(p)) return null;
 string json = ReadAllTextShared(p);
 if (string.IsNullOrWhiteSpace(json)) return null;
 return DeserializeResult(json);
 }
 catch { return null; }
 }

 // Limpia archivos antiguos de todo el canal.
 public static void Cleanup()
 {
 try
 {
 EnsureFolders();
 // Uses the same window as command expiry, measured on file last-write times.
 DateTime limite = DateTime.UtcNow - CommandTimeout;
 foreach (string folder in new[] { CommandsFolder, ResultsFolder })
 {
 // Removes every old file in commands and results, including leftover .taken and .tmp files.
 foreach (string file in Directory.GetFiles(folder))
 {
 try { if (File.GetLastWriteTimeUtc(file) < limite) File.Delete(file); }
 catch { }
 }
 }
 // In hosts only temp files are aged out. State files stay until ClearState, and ReadLiveState
 // judges their age instead.
 foreach (string file in Directory.GetFiles(HostsFolder, "*.tmp"))
 {
 try { if (File.GetLastWriteTimeUtc(file) < limite) File.Delete(file); }
 catch { }
 }
 }
 catch { }
 }

 //-----------------------------------------------------
 // Escribe un archivo temporal y lo mueve o reemplaza sobre el destino.
 // Asi nadie lee un archivo a medio escribir.
 //-----------------------------------------------------
 private static void WriteAtomic(string path, string content)
 {
 // A random 8-hex-digit suffix keeps concurrent writers of the same target from sharing a temp
 // file.
 string tmp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
 File.WriteAllText(tmp, content);
 try
 {
 // File.Replace needs an existing destination, so the first write uses Move instead.
 if (File.Exists(path)) File.Replace(tmp, path, null);
 else File.Move(tmp, path);
 }
 catch
 {
 // Fallback when the swap throws: copy over the target, then remove the temp file.
 try { File.Copy(tmp, path, true); }
 catch { }
 try { File.Delete(tmp); }
 catch { }
 }
 }

 // Lee un archivo compartido sin bloquear a quien lo este escribiendo.
 private static string ReadAllTextShared(string path)
 {
 // FileShare.ReadWrite lets the read open even while another process holds the file open for
 // writing.
 using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
 using (var sr = new StreamReader(fs))
 {
 return sr.ReadToEnd();
 }
 }

 //-----------------------------------------------------
 // SERIALIZACION MANUAL JSON, SIN DEPENDENCIAS
 //-----------------------------------------------------
 private static string Esc(string s)
 {
 if (string.IsNullOrEmpty(s)) return string.Empty;
 // Backslash is escaped first, so backslashes added for quotes and control characters are not
 // doubled. Example: a"b becomes a\"b.
 return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
 }

 private static string Unesc(string s)
 {
 if (string.IsNullOrEmpty(s)) return s;
 if (s.IndexOf('\\') < 0) return s;
 var sb = new System.Text.StringBuilder(s.Length);
 for (int i = 0; i < s.Length; i++)
 {
 // A lone trailing backslash is copied as a literal character.
 if (s[i] != '\\' || i == s.Length - 1) { sb.Append(s[i]); continue; }
 char ch = s[++i];
 switch (ch)
 {
 case 'n': sb.Append('\n'); break;
 case 'r': sb.Append('\r'); break;
 case 't': sb.Append('\t'); break;
 case '\\': sb.Append('\\'); break;
 case '"': sb.Append('"'); break;
 case '/': sb.Append('/'); break;
 default: sb.Append('\\').Append(ch); break;
 }
 }
 return sb.ToString();
 }

 private static string SerializeState(BridgeHostState s)
 {
 // Emits a fixed set of fields, one per line. Enums are written by name and booleans in lower
 // case, as GetBool expects.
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

 private static BridgeHostState DeserializeState(string json)
 {
 // Missing or malformed fields fall back to empty strings, 0, false, MinValue for the date and
 // BridgeApp.Unknown for the app.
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

 private static string SerializeCommand(BridgeCommand c)
 {
 // Each payload pair goes on its own line, which DeserializeCommand relies on when splitting the
 // payload body.
 string pl = string.Join(",\n", c.Payload.Select(kv => "    \"" + Esc(kv.Key) + "\": \"" + Esc(kv.Value) + "\"").ToArray());
 return "{\n" +
 "  \"id\": \"" + Esc(c.Id) + "\",\n" +
 "  \"target\": \"" + c.Target + "\",\n" +
 "  \"source\": \"" + c.Source + "\",\n" +
 "  \"verb\": \"" + c.Verb + "\",\n" +
 "  \"issuedUtc\": \"" + c.IssuedUtc.ToUniversalTime().ToString(IsoFormat, CultureInfo.InvariantCulture) + "\",\n" +
 "  \"payload\": {\n" + pl + "\n  }\n" +
 "}";
 }

 private static BridgeCommand DeserializeCommand(string json)
 {
 try
 {
 var c = new BridgeCommand
 {
 Id = GetString(json, "id"),
 Target = ParseEnum(GetString(json, "target"), BridgeApp.Unknown),
 Source = ParseEnum(GetString(json, "source"), BridgeApp.Unknown),
 Verb = ParseEnum(GetString(json, "verb"), BridgeVerb.Ping),
 IssuedUtc = GetDate(json, "issuedUtc")
 };
 // The payload is parsed separately because GetRaw returns only scalar values.
 int p = json.IndexOf("\"payload\"", StringComparison.Ordinal);
 if (p >= 0)
 {
 int lb = json.IndexOf('{', p);
 // Takes the text up to the first closing brace outside a quoted string, treating the payload as a
 // flat object.
 int rb = lb >= 0 ? IndexOfOutside(json, new[] { '}' }, lb + 1) : -1;
 if (lb >= 0 && rb > lb)
 {
 string body = json.Substring(lb + 1, rb - lb - 1);
 // Example: the line "k": "v" is split at the first ": and has its quotes and spaces trimmed,
 // giving key k and value v.
 foreach (string pair in SplitOutside(body, new[] { ',', '\n', '\r' }))
 {
 string[] kv = pair.Split(new[] { "\":" }, 2, StringSplitOptions.None);
 if (kv.Length != 2) continue;
 string key = Unesc(Unquote(kv[0] + "\""));
 string value = Unesc(Unquote(kv[1]));
 // A later duplicate key overwrites the earlier one, and pairs with an empty key are dropped.
 if (!string.IsNullOrEmpty(key)) c.Payload[key] = value;
 }
 }
 }
 return c;
 }
 catch { return null; }
 }

 private static string SerializeResult(BridgeCommandResult r)
 {
 return "{\n" +
 "  \"commandId\": \"" + Esc(r.CommandId) + "\",\n" +
 "  \"success\": " + (r.Success ? "true" : "false") + ",\n" +
 "  \"message\": \"" + Esc(r.Message) + "\",\n" +
 "  \"itemsAffected\": " + r.ItemsAffected + ",\n" +
 "  \"completedUtc\": \"" + r.CompletedUtc.ToUniversalTime().ToString(IsoFormat, CultureInfo.InvariantCulture) + "\"\n" +
 "}";
 }

 private static BridgeCommandResult DeserializeResult(string json)
 {
 return new BridgeCommandResult
 {
 CommandId = GetString(json, "commandId"),
 Success = GetBool(json, "success"),
 Message = GetString(json, "message"),
 ItemsAffected = GetInt(json, "itemsAffected"),
 CompletedUtc = GetDate(json, "completedUtc")
 };
 }

 /// <summary>
 /// Returns the raw text after the first occurrence of "key": anywhere in json. Example:
 /// "processId": 42, skips the spaces after the colon and stops at the comma, giving 42. A quoted
 /// value returns the text between the quotes, with its escapes still in place.
 /// </summary>
 private static string GetRaw(string json, string key)
 {
 string needle = "\"" + key + "\"";
 int k = json.IndexOf(needle, StringComparison.Ordinal);
 if (k < 0) return string.Empty;
 int colon = json.IndexOf(':', k + needle.Length);
 if (colon < 0) return string.Empty;
 int start = colon + 1;
 while (start < json.Length && (json[start] == ' ' || json[start] == '\t')) start++;
 if (start >= json.Length) return string.Empty;
 if (json[start] == '"')
 {
 int end = start + 1;
 while (end < json.Length)
 {
 // A backslash escapes the next character, so an escaped quote does not end the string.
 if (json[end] == '\\') { end += 2; continue; }
 if (json[end] == '"') break;
 end++;
 }
 if (end > json.Length) return string.Empty;
 return json.Substring(start + 1, end - start - 1);
 }
 // Unquoted values end at a comma, line break or closing brace; without one they run to the end of
 // the text.
 int stop = json.IndexOfAny(new[] { ',', '\n', '\r', '}' }, start);
 if (stop < 0) stop = json.Length;
 return json.Substring(start, stop - start).Trim();
 }

 // Index of the first of chars at or after start that lies outside a quoted string, or -1.
 private static int IndexOfOutside(string s, char[] chars, int start)
 {
 bool inStr = false;
 for (int i = start; i < s.Length; i++)
 {
 if (inStr && s[i] == '\\') { i++; continue; }
 if (s[i] == '"') inStr = !inStr;
 else if (!inStr && Array.IndexOf(chars, s[i]) >= 0) return i;
 }
 return -1;
 }

 // Splits s at separators that lie outside quoted strings.
 private static List<string> SplitOutside(string s, char[] seps)
 {
 var parts = new List<string>();
 int from = 0, at;
 while ((at = IndexOfOutside(s, seps, from)) >= 0) { parts.Add(s.Substring(from, at - from)); from = at + 1; }
 parts.Add(s.Substring(from));
 return parts;
 }

 // Trims the spaces around s, then drops one opening quote and one closing quote that is not escaped.
 private static string Unquote(string s)
 {
 string t = s.Trim();
 if (t.StartsWith("\"", StringComparison.Ordinal)) t = t.Substring(1);
 int n = 0;
 while (n < t.Length - 1 && t[t.Length - 2 - n] == '\\') n++;
 if (t.EndsWith("\"", StringComparison.Ordinal) && n % 2 == 0) t = t.Substring(0, t.Length - 1);
 return t;
 }

 private static string GetString(string json, string key) { return Unesc(GetRaw(json, key)); }
 private static int GetInt(string json, string key)
 {
 int v;
 // Missing or malformed values read as 0.
 return int.TryParse(GetRaw(json, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
 }
 private static bool GetBool(string json, string key)
 {
 // Only the text true, in any case, counts; anything else, including a missing key, is false.
 return string.Equals(GetRaw(json, key), "true", StringComparison.OrdinalIgnoreCase);
 }
 private static DateTime GetDate(string json, string key)
 {
 DateTime d;
 // AssumeUniversal with AdjustToUniversal yields a UTC value; failure gives DateTime.MinValue.
 return DateTime.TryParse(GetRaw(json, key), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d)
 ? d : DateTime.MinValue;
 }
 private static T ParseEnum<T>(string value, T fallback) where T : struct
 {
 // Matches enum names ignoring case; an empty or unknown name gives fallback.
 T v; return Enum.TryParse(value, true, out v) ? v : fallback;
 }
 }
}
