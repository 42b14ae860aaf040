/*
 * Manages the files that the add-in and the bridge share in a per-user local application data
 * folder: the access token, the preferences JSON and one JSON record per running process. Reads
 * tolerate missing or damaged files, either by generating a new token or by falling back to
 * default preferences. Every write creates the folder first and uses UTF-8 without a BOM.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelmeBex.Mcp
{
    /// <summary>
    /// Dónde vive todo lo que el puente necesita para encontrar una sesión de Revit: la clave de
    /// acceso y un registro con el puerto de cada instancia abierta. Es un intercambio local entre
    /// archivos.
    /// </summary>
    public static class McpStorage
    {
        public const string NombreServidor = "revit-evvilin";

        /// <summary>
        /// Carpeta de estado: la que nombra EVVILIN_MCP_CARPETA, la misma que lee el puente, o la
        /// del perfil del usuario. Sustituible en las pruebas.
        /// </summary>
        public static string Carpeta { get; set; } =
            Environment.GetEnvironmentVariable("EVVILIN_MCP_CARPETA") is string c && c.Length > 0 ? c : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Evvilin", "mcp");

        /// <summary>
        /// These paths are computed from Carpeta on every access, so changing Carpeta redirects all
        /// of them at once.
        /// </summary>
        public static string RutaToken => Path.Combine(Carpeta, "token.txt");
        public static string RutaConfig => Path.Combine(Carpeta, "config.json");
        public static string CarpetaInstancias => Path.Combine(Carpeta, "instancias");

        /// <summary>La clave de acceso, generándola en el primer uso.</summary>
        public static string LeerOCrearToken()
        {
            // Created even for a read, because RenovarToken may have to write here next.
            Directory.CreateDirectory(Carpeta);
            try
            {
                if (File.Exists(RutaToken))
                {
                    var actual = File.ReadAllText(RutaToken, Encoding.UTF8).Trim();
                    // Trimmed contents shorter than 32 characters count as invalid, so an empty
                    // file produces a new token.
                    if (actual.Length >= 32) return actual;
                }
            }
            catch (IOException) { /* se regenera abajo */ }
            // Also reached after an IOException, which overwrites whatever the file held.
            return RenovarToken();
        }

        public static string RenovarToken()
        {
            Directory.CreateDirectory(Carpeta);
            // 32 random bytes encode to 44 Base64 characters with one "=" of padding; after
            // trimming that, the token has 43 characters, above the 32 that LeerOCrearToken
            // requires.
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) { rng.GetBytes(bytes); }
            // Base64 URL: apto para una cabecera y para pegarse tal cual en una configuración JSON/TOML.
            var token = Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
            // Overwrites the file. A server that is already running keeps the token it was given.
            File.WriteAllText(RutaToken, token, new UTF8Encoding(false));
            return token;
        }

        public static McpPreferencias LeerPreferencias()
        {
            try
            {
                if (File.Exists(RutaConfig))
                {
                    // A null result from the deserializer falls through to the defaults below.
                    var prefs = JsonSerializer.Deserialize<McpPreferencias>(File.ReadAllText(RutaConfig, Encoding.UTF8));
                    if (prefs != null) return prefs.Normalizada();
                }
            }
            catch (Exception e) when (e is IOException || e is JsonException || e is UnauthorizedAccessException) { }
            // Defaults apply when the file is missing, deserializes to null, or fails to read or
            // parse with the caught error types.
            return new McpPreferencias();
        }

        public static void GuardarPreferencias(McpPreferencias p)
        {
            Directory.CreateDirectory(Carpeta);
            // Normalizada mutates p itself, so the caller's object is corrected as well as the
            // saved file.
            File.WriteAllText(RutaConfig,
                JsonSerializer.Serialize(p.Normalizada(), new JsonSerializerOptions { WriteIndented = true }),
                new UTF8Encoding(false));
        }

        /// <summary>Ruta del registro de una instancia abierta, identificada por su proceso.</summary>
        public static string RutaInstancia(int pid) => Path.Combine(CarpetaInstancias, pid + ".json");

        public static void PublicarInstancia(McpInstancia i)
        {
            Directory.CreateDirectory(CarpetaInstancias);
            // One file per process id keeps several open sessions from overwriting each other;
            // publishing again for the same id replaces that file.
            File.WriteAllText(RutaInstancia(i.Pid), JsonSerializer.Serialize(i), new UTF8Encoding(false));
        }

        public static void RetirarInstancia(int pid)
        {
            // Access and IO errors are swallowed, so Detener always finishes even if the file
            // stays behind.
            try { File.Delete(RutaInstancia(pid)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
