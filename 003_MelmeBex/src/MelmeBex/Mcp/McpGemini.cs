/*
 * Registers the add-in's bridge executable as an MCP server named revit-evvilin in the agent's
 * user-level JSON configuration files, and launches the agent in a working folder. Asegurar sends
 * each config path through Escribir, which reads the file, asks an update function for new text
 * (or null for no change), makes a one-time backup and replaces the file. Both update entry points
 * share one private Actualizar. They differ only in the timeout key and its unit: milliseconds in
 * settings.json, seconds in mcp_config.json. Abrir prefers the desktop app, falls back to a CLI,
 * and writes any missing guidance files before starting either.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelmeBex.Mcp
{
    /// <summary>
    /// Conecta Gemini (Antigravity) con Revit: se edita su configuración MCP y se abre
    /// en la carpeta de trabajo. La CLI es `agy`; también responde al antiguo `gemini`.
    /// </summary>
    public static class McpGemini
    {
        // Instalador de una línea de Antigravity, que trae la CLI `agy`.
        public const string ComandoDeInstalacion = "irm https://antigravity.google/cli/install.ps1 | iex";

        /// <summary>
        /// The per-tool timeout every config is raised to. settings.json stores it as is; the
        /// seconds-based files get it divided by 1000, which is 1860.
        /// </summary>
        public const int MilisegundosPorHerramienta = 1_860_000; // 31 minutos

        // Instrucciones guía que se dejan en la carpeta de trabajo (GEMINI.md y AGENTS.md).
        private const string Guia =
            "# Revit con Evvilin\n\n"
            + "Estás conectado a Autodesk Revit por el servidor MCP revit-evvilin (herramientas revit_*). "
            + "Trabaja sobre el modelo abierto con esas herramientas y no inventes datos del modelo.\n\n"
            + "- Llama a las herramientas revit_* directamente; no uses la terminal ni listes carpetas para conocerlas. "
            + "Si necesitas los parámetros de una, lee su ficha con read_file.\n"
            + "- Para renders, imágenes, perspectivas o ver cómo se ve el modelo o un piso, llama a revit_render sin preguntar "
            + "y describe lo que se ve: street=true para verlo desde la calle, rooms=[número o nombre] para fotos interiores, "
            + "level para cortar un piso. No crees vistas ni cámaras para eso.\n"
            + "- Antes de modificar, consulta con las herramientas de lectura (revit_project_info, revit_list_levels, revit_find_elements...).\n"
            + "- Lo que no tenga herramienta propia se hace con revit_execute_code (C# de la API de Revit); "
            + "los trabajos grandes van en un solo script con bucles o en revit_run_batch.\n"
            + "- Si una herramienta dice que la escritura está desactivada, pide al usuario que active "
            + "\"Permitir que la IA modifique el modelo\" en el panel Evvilin IA.\n"
            + "- Las longitudes van en metros.\n";

        /// <summary>
        /// Indented so the files stay readable by hand. The relaxed encoder leaves non-ASCII
        /// letters and characters such as + or &lt; unescaped, so accented folder names in paths
        /// stay legible.
        /// </summary>
        private static readonly JsonSerializerOptions Formato = new()
        {
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        // settings.json admite comentarios y comas finales aunque el estándar no,
        // así que la lectura es tolerante: una configuración MAL FORMADA detiene
        // la instalación con un aviso en vez de reemplazarse por una vacía (eso
        // borraría al resto de los servidores MCP del usuario).
        private static readonly JsonDocumentOptions Lectura = new()
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        /// <summary>Rutas de las configuraciones que se editan.</summary>
        public static string RutaConfig { get; set; }
            = Path.Combine(CarpetaGemini, "settings.json");
        /// <summary>
        /// The seconds-based config. Asegurar always writes it, and Escribir creates its folder if
        /// it is missing.
        /// </summary>
        public static string RutaAntigravity { get; set; }
            = Path.Combine(CarpetaGemini, "config", "mcp_config.json");
        /// <summary>
        /// An older location of the same file. Asegurar updates it only when its folder already
        /// exists, so it is never created from nothing.
        /// </summary>
        public static string RutaAntigravityAnterior { get; set; }
            = Path.Combine(CarpetaGemini, "antigravity", "mcp_config.json");

        /// <summary>
        /// Computed from the user profile on each access; the three path defaults above take their
        /// values from it once, when the class is first used.
        /// </summary>
        private static string CarpetaGemini
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gemini");

        /// <summary>Carpeta de trabajo y de las instrucciones guía; aquí se crean.</summary>
        public static string CarpetaDeTrabajo { get; set; }
            = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Evvilin IA");

        /// <summary>
        /// The config folder alone counts, even with no executable present, so this can be true
        /// while Abrir returns false.
        /// </summary>
        public static bool Instalado
            => Directory.Exists(CarpetaGemini) || BuscarApp() != null || BuscarAgente() != null;

        /// <summary>Abre la app en la carpeta de trabajo o, si no está, la CLI en una consola;
        /// antes deja allí las instrucciones guía que falten. Devuelve false si no hay ninguna.</summary>
        public static bool Abrir()
        {
            string app = BuscarApp();
            // The CLI is searched only when the app is missing. With neither found, Abrir returns
            // before touching the disk.
            string agente = app == null ? BuscarAgente() : null;
            if (app == null && agente == null) return false;

            Directory.CreateDirectory(CarpetaDeTrabajo);
            // Existing guidance files are never overwritten, so a user's edits survive. New ones
            // are written as UTF-8 without a byte order mark.
            foreach (var nombre in new[] { "GEMINI.md", "AGENTS.md" })
            {
                string ruta = Path.Combine(CarpetaDeTrabajo, nombre);
                if (!File.Exists(ruta)) File.WriteAllText(ruta, Guia, new UTF8Encoding(false));
            }

            if (app != null)
            {
                // The folder is quoted so a path with spaces, such as the default ending in
                // "Evvilin IA", arrives as a single argument.
                Process.Start(new ProcessStartInfo(app, "\"" + CarpetaDeTrabajo + "\"") { UseShellExecute = true });
            }
            else
            {
                // /k keeps the console open after the CLI exits, and & chains the title command to
                // the CLI call. The working directory makes the CLI start next to the guidance
                // files.
                Process.Start(new ProcessStartInfo("cmd.exe", "/k \"title Gemini para Revit & \"" + agente + "\"\"")
                {
                    WorkingDirectory = CarpetaDeTrabajo,
                    UseShellExecute = true,
                });
            }
            return true;
        }

        /// <summary>La app de escritorio de Antigravity, instalada para el usuario o para todos.</summary>
        public static string BuscarApp()
        {
            // The per-user install is checked first and wins if both exist. Under ProgramFiles the
            // extra segment is an empty string, which Path.Combine skips.
            foreach (var carpeta in new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ProgramFiles })
            {
                string ruta = Path.Combine(Environment.GetFolderPath(carpeta),
                    carpeta == Environment.SpecialFolder.LocalApplicationData ? "Programs" : string.Empty,
                    "Antigravity", "Antigravity.exe");
                if (File.Exists(ruta)) return ruta;
            }
            return null;
        }

        /// <summary>La CLI: primero `agy` y después el antiguo `gemini`, en su carpeta propia,
        /// en el PATH y en la de npm.</summary>
        public static string BuscarAgente()
        {
            // Search order is the CLI's own bin folder, then each PATH entry in order, then the
            // npm global folder. A missing PATH variable becomes one empty entry.
            string propia = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "agy", "bin");
            string npm = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm");
            var carpetas = new List<string> { propia };
            carpetas.AddRange((Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator));
            carpetas.Add(npm);

            // The outer loop runs over name groups, so `agy` anywhere in the folders beats a
            // legacy name in an earlier folder. Within a group, the names are tried in the listed
            // order for each folder.
            foreach (var nombres in new[] { new[] { "agy.exe", "agy.cmd" }, new[] { "gemini.cmd", "gemini.exe" } })
            {
                foreach (var carpeta in carpetas)
                {
                    // PATH can hold empty or padded entries (for example from ";;"), hence the
                    // skip here and the Trim below.
                    if (string.IsNullOrWhiteSpace(carpeta)) continue;
                    foreach (var nombre in nombres)
                    {
                        try
                        {
                            string ruta = Path.Combine(carpeta.Trim(), nombre);
                            if (File.Exists(ruta)) return ruta;
                        }
                        catch (ArgumentException)
                        {
                            // Entrada del PATH con caracteres no válidos.
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The entry shape shared by new entries and Bloque: a local command, an empty argument
        /// list and an integer timeout under the caller's key.
        /// </summary>
        private static JsonObject Servidor(string rutaPuente, string claveDeTiempo, int tiempo) => new JsonObject
        {
            ["command"] = rutaPuente,
            ["args"] = new JsonArray(),
            [claveDeTiempo] = tiempo,
        };

        /// <summary>El bloque mcpServers con solo este servidor, con el plazo en segundos.</summary>
        public static string Bloque(string rutaPuente)
        {
            // Built without reading any file, so it always holds only this server, with
            // timeoutSeconds 1860.
            JsonNode bloque = new JsonObject();
            bloque["mcpServers"] = new JsonObject
            {
                ["revit-evvilin"] = Servidor(rutaPuente, "timeoutSeconds", MilisegundosPorHerramienta / 1000),
            };
            return bloque.ToJsonString(Formato);
        }

        /// <summary>settings.json de Gemini: el plazo va en milisegundos.</summary>
        /// <returns>El texto nuevo, o null si no hacía falta cambiar nada.</returns>
        public static string Actualizar(string texto, string rutaPuente)
            => Actualizar(texto, rutaPuente, "timeout", "timeoutSeconds", MilisegundosPorHerramienta);

        /// <summary>mcp_config.json de Antigravity: el plazo va en segundos.</summary>
        /// <returns>El texto nuevo, o null si no hacía falta cambiar nada.</returns>
        public static string ActualizarAntigravity(string texto, string rutaPuente)
            => Actualizar(texto, rutaPuente, "timeoutSeconds", "timeout", MilisegundosPorHerramienta / 1000);

        /// <summary>
        /// minimo is the timeout in this file's unit. claveAjena is the other format's timeout key,
        /// which is removed so the entry carries only one. Returns the whole file's new text, or
        /// null when nothing differed.
        /// </summary>
        private static string Actualizar(string texto, string rutaPuente, string claveDeTiempo, string claveAjena, int minimo)
        {
            JsonObject raiz;
            // An empty or whitespace-only text, which is also what Escribir passes for a missing
            // file, starts from an empty object.
            if (string.IsNullOrWhiteSpace(texto))
            {
                raiz = new JsonObject();
            }
            else
            {
                try
                {
                    // Valid JSON that is not an object, such as an array or a number, is treated
                    // like a parse error. Throwing here stops Escribir before anything is backed
                    // up or written.
                    raiz = JsonNode.Parse(texto, documentOptions: Lectura) as JsonObject ?? throw new JsonException();
                }
                catch (JsonException)
                {
                    throw new InvalidOperationException("La configuración de Gemini no es un JSON válido; no se tocó.");
                }
            }

            // A missing mcpServers key, or one whose value is not an object, gives null here and
            // is replaced by an empty object.
            var servidores = raiz["mcpServers"] as JsonObject;
            if (servidores == null)
            {
                servidores = new JsonObject();
                raiz["mcpServers"] = servidores;
            }

            // A new entry is always a change, so the text is returned without the field-by-field
            // checks below.
            var nuestro = servidores["revit-evvilin"] as JsonObject;
            if (nuestro == null)
            {
                servidores["revit-evvilin"] = Servidor(rutaPuente, claveDeTiempo, minimo);
                return raiz.ToJsonString(Formato);
            }

            // Se respeta lo que el usuario haya puesto y solo se corrige lo necesario.
            bool cambio = false;
            // The command counts only if it is a string; a number or object reads as null and is
            // rewritten. The comparison ignores case, so a path differing only in letter case is
            // kept as the user wrote it.
            string comando = nuestro["command"] is JsonValue valorComando && valorComando.TryGetValue(out string leido)
                ? leido
                : null;
            if (!string.Equals(comando, rutaPuente, StringComparison.OrdinalIgnoreCase))
            {
                nuestro["command"] = rutaPuente;
                cambio = true;
            }
            // args is replaced only when it is not an array; arguments the user added are kept.
            if (!(nuestro["args"] is JsonArray))
            {
                nuestro["args"] = new JsonArray();
                cambio = true;
            }
            // Removing the URL keys keeps the entry a local command server rather than a remote
            // one.
            foreach (var clave in new[] { "url", "httpUrl", "serverUrl", claveAjena })
            {
                if (nuestro.ContainsKey(clave))
                {
                    nuestro.Remove(clave);
                    cambio = true;
                }
            }
            // A missing or non-numeric timeout reads as 0 and is raised. Example: 600 in
            // settings.json becomes 1860000, while 3600 in a seconds file is kept. Negative values
            // fall outside the range and are left alone.
            double tiempo = nuestro[claveDeTiempo] is JsonValue valorTiempo && valorTiempo.TryGetValue(out double numero)
                ? numero
                : 0d;
            if (tiempo >= 0d && tiempo < minimo)
            {
                nuestro[claveDeTiempo] = minimo;
                cambio = true;
            }
            // Null tells Escribir to leave the file, and its backup, untouched.
            return cambio ? raiz.ToJsonString(Formato) : null;
        }

        /// <summary>Deja el servidor en las configuraciones de Gemini y Antigravity.</summary>
        /// <param name="copia">La primera copia de seguridad creada, o null si no se creó ninguna.</param>
        /// <returns>true si se cambió alguna configuración.</returns>
        public static bool Asegurar(string rutaPuente, out string copia)
        {
            // copia reports only the first backup made across all files. The files run in a fixed
            // order: settings.json, then the current config, then the older one. An invalid file
            // throws and stops the files after it.
            copia = null;
            bool cambio = Escribir(RutaConfig, texto => Actualizar(texto, rutaPuente), ref copia);
            // The non-short-circuit |= makes every file get processed even after an earlier one
            // changed.
            cambio |= Escribir(RutaAntigravity, texto => ActualizarAntigravity(texto, rutaPuente), ref copia);
            if (Directory.Exists(Path.GetDirectoryName(RutaAntigravityAnterior)))
                cambio |= Escribir(RutaAntigravityAnterior, texto => ActualizarAntigravity(texto, rutaPuente), ref copia);
            return cambio;
        }

        private static bool Escribir(string ruta, Func<string, string> actualizar, ref string copia)
        {
            // The folder is created even when no change follows.
            Directory.CreateDirectory(Path.GetDirectoryName(ruta));
            // A missing file reads as empty, which Actualizar turns into a new object.
            string actual = File.Exists(ruta) ? File.ReadAllText(ruta, Encoding.UTF8) : string.Empty;
            string nuevo = actualizar(actual);
            if (nuevo == null) return false;

            if (File.Exists(ruta))
            {
                // La copia guarda el original; no se pisa en instalaciones posteriores.
                string respaldo = ruta + ".evvilin.bak";
                // The backup is made only once, so it keeps the contents from before this code
                // first changed the file. A file that did not exist gets no backup.
                if (!File.Exists(respaldo))
                {
                    File.Copy(ruta, respaldo);
                    if (copia == null) copia = respaldo;
                }
            }

            // The new text goes to a side file first and is then copied over the target, so a
            // failed write of the text leaves the original file as it was.
            string temporal = ruta + ".evvilin.tmp";
            File.WriteAllText(temporal, nuevo, new UTF8Encoding(false));
            File.Copy(temporal, ruta, true);
            File.Delete(temporal);
            return true;
        }
    }
}
