/*
 * Loads a catalogue of standard work items from a semicolon-separated file once per process and
 * answers lookups by norm base and hierarchical code. The first access to any public member runs
 * Cargar. Cargar takes a lock and reads the first usable file from an environment variable, the
 * assembly folder or up to six parent folders, falling back to the embedded resource. Interpretar
 * turns the lines into items keyed by base and code, each with a path of ancestor descriptions.
 * Capitulo returns a chapter ordered by ComparadorCodigoNormativo, which compares code segments
 * numerically.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Diagnostics2;

namespace MelmeBex.Models.Cuantificacion
{
    /// <summary>
    /// Partida del catálogo normativo (base de la norma + código jerárquico).
    /// </summary>
    public sealed class PartidaNormativa
    {
        public string Base { get; set; } = string.Empty;
        public string Codigo { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;
        public string Unidad { get; set; } = string.Empty;
        public string[] Ruta { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Rows with an empty unit count as headings rather than measurable items.
        /// </summary>
        public bool EsTitulo => Unidad.Length == 0;

        public string CodigoCompleto => Base + "." + Codigo;

        public PartidaInfo AInfo() =>
            new PartidaInfo { Codigo = CodigoCompleto, Descripcion = Descripcion, Unidad = Unidad };
    }

    /// <summary>
    /// Catálogo de partidas leído de un CSV (externo o empotrado), cargado una sola vez.
    /// </summary>
    public static class CatalogoNormativo
    {
        private const string Recurso = "MelmeBex.Resources.partidas.csv";
        private const string VariableEntorno = "EVVILIN_PARTIDAS_CSV";
        private const string RutaRepo = "METRADOS\\src\\data\\partidas.csv";

        /// <summary>
        /// Candado guards the one-time load. _porClave stays null until loaded, and only Reiniciar
        /// resets it.
        /// </summary>
        private static readonly object Candado = new object();
        private static Dictionary<string, PartidaNormativa> _porClave;
        private static string _origen = string.Empty;

        public static string Origen
        {
            get
            {
                // Every accessor loads first, so the catalogue is read by whichever member is used
                // first.
                Cargar();
                return _origen;
            }
        }

        public static bool Disponible
        {
            get
            {
                Cargar();
                return _porClave.Count > 0;
            }
        }

        public static int Total
        {
            get
            {
                Cargar();
                return _porClave.Count;
            }
        }

        public static PartidaNormativa Buscar(string baseNorma, string codigo)
        {
            Cargar();
            // Keys join base and code with a pipe and compare without case. A miss returns null.
            return _porClave.TryGetValue(baseNorma + "|" + codigo, out PartidaNormativa partida) ? partida : null;
        }

        public static IEnumerable<PartidaNormativa> Todas()
        {
            Cargar();
            // Returns the dictionary's values directly, in no defined order.
            return _porClave.Values;
        }

        public static IEnumerable<PartidaNormativa> Capitulo(string baseNorma, string raiz)
        {
            Cargar();
            // The trailing dot keeps raiz 01.1 from also matching 01.10, while the row equal to
            // raiz is still included.
            string prefijo = raiz + ".";
            return _porClave.Values
                .Where(p => p.Base == baseNorma && (p.Codigo == raiz || p.Codigo.StartsWith(prefijo, StringComparison.Ordinal)))
                .OrderBy(p => p.Codigo, ComparadorCodigoNormativo.Instancia);
        }

        /// <summary>
        /// Clears the cache so the next access reads the sources again.
        /// </summary>
        internal static void Reiniciar()
        {
            lock (Candado)
            {
                _porClave = null;
                _origen = string.Empty;
            }
        }

        private static void Cargar()
        {
            // Checked both before and after taking the lock, so concurrent first calls load only
            // once and later calls skip the lock.
            if (_porClave != null) return;
            lock (Candado)
            {
                if (_porClave != null) return;
                // When no source can be read the result is an empty dictionary, so Disponible
                // becomes false instead of an exception reaching the caller.
                string[] lineas = LeerLineas(out string origen);
                _origen = origen;
                _porClave = Interpretar(lineas);
            }
        }

        private static string[] LeerLineas(out string origen)
        {
            origen = string.Empty;
            foreach (string ruta in Candidatas())
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta)) continue;
                    string[] lineas = File.ReadAllLines(ruta, new UTF8Encoding(false));
                    // A file with one line or none is passed over and the next candidate is tried.
                    if (lineas.Length > 1)
                    {
                        origen = ruta;
                        return lineas;
                    }
                }
                catch (Exception ex)
                {
                    // A failing candidate is logged and the search moves on.
                    ErrorLogger.LogException("MelmeBex", "CatalogoNormativo.LeerLineas",
                        "No se pudo leer el catalogo en " + ruta + ": " + ex.Message, ex);
                }
            }

            try
            {
                using (Stream stream = typeof(CatalogoNormativo).Assembly.GetManifestResourceStream(Recurso))
                {
                    if (stream != null)
                    {
                        using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
                        {
                            origen = "empotrado";
                            // Splits on newline only; a trailing carriage return is removed later
                            // by Trim in Interpretar.
                            return reader.ReadToEnd().Split('\n');
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "CatalogoNormativo.LeerLineas",
                    "No se pudo leer el catalogo empotrado: " + ex.Message, ex);
            }

            // With no source found, the origin stays empty and the catalogue is empty.
            return Array.Empty<string>();
        }

        private static IEnumerable<string> Candidatas()
        {
            // Candidates come in this order: the environment path, then Resources and the root of
            // the assembly folder, then the repository path under each of up to six parent
            // folders.
            string externa = Environment.GetEnvironmentVariable(VariableEntorno);
            if (!string.IsNullOrWhiteSpace(externa)) yield return externa;

            string dir;
            try
            {
                dir = Path.GetDirectoryName(typeof(CatalogoNormativo).Assembly.Location);
            }
            catch (Exception)
            {
                dir = null;
            }
            // Without an assembly folder, only the environment path is offered.
            if (string.IsNullOrEmpty(dir)) yield break;

            yield return Path.Combine(dir, "Resources", "partidas.csv");
            yield return Path.Combine(dir, "partidas.csv");

            string subida = dir;
            for (int i = 0; i < 6 && !string.IsNullOrEmpty(subida); i++)
            {
                subida = Path.GetDirectoryName(subida);
                if (string.IsNullOrEmpty(subida)) break;
                yield return Path.Combine(subida, RutaRepo);
            }
        }

        private static Dictionary<string, PartidaNormativa> Interpretar(string[] lineas)
        {
            var filas = new List<(string Base, string Codigo, string Descripcion, string Unidad)>();
            bool primera = true;
            foreach (string linea in lineas)
            {
                // Strips a byte order mark and surrounding whitespace; blank lines are skipped.
                string texto = linea?.TrimStart('\uFEFF').Trim();
                if (string.IsNullOrEmpty(texto)) continue;
                if (primera)
                {
                    primera = false;
                    // Only the first non-empty line can be a header, recognised by a leading BASE;
                    // in any case.
                    if (texto.StartsWith("BASE;", StringComparison.OrdinalIgnoreCase)) continue;
                }
                string[] campos = texto.Split(';');
                // Rows with fewer than four fields or an empty code are dropped, and extra fields
                // are ignored.
                if (campos.Length < 4) continue;
                string codigo = campos[1].Trim();
                if (codigo.Length == 0) continue;
                filas.Add((campos[0].Trim(), codigo, campos[2].Trim(), campos[3].Trim()));
            }

            // Maps each base and code to its description; for duplicate keys the later row wins.
            var descripciones = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var fila in filas)
                descripciones[fila.Base + "|" + fila.Codigo] = fila.Descripcion;

            var resultado = new Dictionary<string, PartidaNormativa>(StringComparer.OrdinalIgnoreCase);
            foreach (var fila in filas)
            {
                string[] niveles = fila.Codigo.Split('.');
                var ruta = new List<string>(niveles.Length);
                // Builds the path from each code prefix. For code 01.02.03, the descriptions of
                // 01, 01.02 and 01.02.03 are added in that order when they exist and are not
                // empty.
                for (int n = 1; n <= niveles.Length; n++)
                {
                    string prefijo = string.Join(".", niveles, 0, n);
                    if (descripciones.TryGetValue(fila.Base + "|" + prefijo, out string descripcion) && descripcion.Length > 0)
                        ruta.Add(descripcion);
                }
                // If no prefix has a description, the path holds only the row's own description.
                if (ruta.Count == 0) ruta.Add(fila.Descripcion);

                // A duplicate key overwrites the earlier item.
                resultado[fila.Base + "|" + fila.Codigo] = new PartidaNormativa
                {
                    Base = fila.Base,
                    Codigo = fila.Codigo,
                    Descripcion = fila.Descripcion,
                    Unidad = fila.Unidad,
                    Ruta = ruta.ToArray()
                };
            }
            return resultado;
        }
    }

    /// <summary>
    /// Ordena códigos jerárquicos por segmentos, numéricamente cuando ambos lo son.
    /// </summary>
    internal sealed class ComparadorCodigoNormativo : IComparer<string>
    {
        internal static readonly ComparadorCodigoNormativo Instancia = new ComparadorCodigoNormativo();

        public int Compare(string x, string y)
        {
            // Null compares as an empty code.
            string[] partesX = (x ?? string.Empty).Split('.');
            string[] partesY = (y ?? string.Empty).Split('.');
            // Segments are compared left to right: 2.9 sorts before 2.10 because 9 is less than
            // 10. A code that is a prefix of another sorts first, and non-numeric segments compare
            // as text ignoring case.
            for (int i = 0; i < Math.Max(partesX.Length, partesY.Length); i++)
            {
                if (i >= partesX.Length) return -1;
                if (i >= partesY.Length) return 1;
                bool esNumeroX = int.TryParse(partesX[i], out int numeroX);
                bool esNumeroY = int.TryParse(partesY[i], out int numeroY);
                int comparacion = esNumeroX && esNumeroY
                    ? numeroX.CompareTo(numeroY)
                    : string.Compare(partesX[i], partesY[i], StringComparison.OrdinalIgnoreCase);
                if (comparacion != 0) return comparacion;
            }
            return 0;
        }
    }
}
