/*
 * Writes one JSON Lines entry per tool call when McpPoliticas.Auditoria is on, into a file named
 * after the current UTC date inside the audit folder. Registrar builds the whole line in memory
 * with Utf8JsonWriter, then appends it under a shared lock. While it holds that lock, Podar
 * deletes .jsonl files last written more than 90 days ago, at most once every 24 hours per
 * process. Only IO, access and JSON exceptions are caught; any other exception still reaches the
 * caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace MelmeBex.Mcp
{
    /// <summary>
    /// Registro de auditoría: toda llamada a una tool queda anotada.
    ///
    /// Formato JSON Lines (una línea = una entrada): appendable, parseable en streaming y
    /// fácil de ingerir. Nunca bloquea una llamada: los errores de disco se tragan.
    /// </summary>
    public static class McpAuditoria
    {
        /// <summary>
        /// The retention period is in days, and the argument limit counts UTF-16 characters, not
        /// bytes.
        /// </summary>
        private const int DiasDeRetencion = 90;
        private const int MaxArgumentos = 4000;
        private static readonly object Candado = new object();
        /// <summary>
        /// _ultimaPoda starts at MinValue, so the first logged call of each process prunes. It is
        /// only read and written inside the lock.
        /// </summary>
        private static DateTime _ultimaPoda = DateTime.MinValue;

        /// <summary>Carpeta de las bitácoras.</summary>
        public static string Carpeta
        {
            get { return Path.Combine(McpStorage.Carpeta, "auditoria"); }
        }

        /// <param name="cliente">Quién llama.</param>
        public static void Registrar(string cliente, ToolDefinition herramienta, JsonElement argumentos, ToolResult resultado, long milisegundos)
        {
            if (!McpPoliticas.Auditoria) return;

            try
            {
                // Se serializan en bruto, sin deserializar a objetos: un argumento con
                // tipo imprevisto no puede tumbar la auditoría.
                string rawArgs = argumentos.ValueKind == JsonValueKind.Undefined ? "{}" : argumentos.GetRawText();

                string linea;
                using (var buffer = new MemoryStream())
                {
                    using (var w = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                    {
                        w.WriteStartObject();
                        // The "o" format gives an ISO 8601 UTC timestamp that sorts as plain text.
                        w.WriteString("fecha", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                        w.WriteString("usuario", Environment.UserName);
                        w.WriteString("cliente", cliente);
                        w.WriteString("herramienta", herramienta.Name);
                        // The entry records whether the tool can modify the model, as the inverse
                        // of ReadOnly.
                        w.WriteBoolean("modifica", !herramienta.ReadOnly);
                        w.WriteBoolean("ok", !resultado.IsError);
                        w.WriteNumber("ms", milisegundos);

                        // Recortamos argumentos enormes: guardamos el inicio, que es donde suele estar el parámetro.
                        if (rawArgs.Length <= MaxArgumentos)
                        {
                            // Short arguments are parsed again and nested as real JSON. Longer
                            // ones are stored as a string of their first 4000 characters, which
                            // may cut through a token, so argumentos_recortados is text rather
                            // than JSON.
                            w.WritePropertyName("argumentos");
                            using (var doc = JsonDocument.Parse(rawArgs)) doc.RootElement.WriteTo(w);
                        }
                        else
                        {
                            w.WriteString("argumentos_recortados", rawArgs.Substring(0, MaxArgumentos));
                        }

                        // Error text is cut to 500 characters, so a 620-character error keeps its
                        // first 500.
                        if (resultado.IsError) w.WriteString("error", Recortar(resultado.Text, 500));
                        w.WriteEndObject();
                    }

                    // Disposing the writer has already flushed it, so the buffer is complete here.
                    // Control characters inside strings are always escaped, so the added newline
                    // is the only line break in the entry.
                    linea = Encoding.UTF8.GetString(buffer.ToArray()) + "\n";
                }

                // Una línea por entrada, escrita de una vez: varias llamadas a la vez
                // no se mezclan dentro de una misma línea.
                lock (Candado)
                {
                    // The folder is created on every write, so a deleted folder comes back; the
                    // call does nothing if the folder exists.
                    Directory.CreateDirectory(Carpeta);
                    // The date in the file name is read again here rather than taken from "fecha".
                    // An entry written across midnight UTC can carry the previous day's timestamp
                    // in the next day's file.
                    File.AppendAllText(Path.Combine(Carpeta, DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".jsonl"),
                                       linea, new UTF8Encoding(false));
                    // Pruning runs inside the lock, so two calls cannot both pass the 24-hour
                    // check or delete files while an append is in progress.
                    Podar();
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                // La auditoría no puede tumbar la herramienta: la llamada sigue su curso.
            }
        }

        /// <summary>
        /// Returns the whole text when it is at most max characters long, and otherwise its first
        /// max characters.
        /// </summary>
        private static string Recortar(string texto, int max)
        {
            return texto.Length <= max ? texto : texto.Substring(0, max);
        }

        private static void Podar()
        {
            // The timestamp is set before the scan. A scan that throws (the exception goes to
            // Registrar's catch) is therefore not retried until a day later.
            if ((DateTime.UtcNow - _ultimaPoda).TotalHours < 24) return;
            _ultimaPoda = DateTime.UtcNow;

            foreach (var ficha in new DirectoryInfo(Carpeta).GetFiles("*.jsonl"))
            {
                // Age is judged by the last write time. Today's file has just been appended to, so
                // it is always kept.
                if (ficha.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-DiasDeRetencion))
                {
                    // A file that cannot be deleted is skipped, so the remaining old files are
                    // still removed.
                    try { ficha.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
        }
    }
}
