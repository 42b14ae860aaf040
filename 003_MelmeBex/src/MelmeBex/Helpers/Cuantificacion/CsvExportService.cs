/*
 * Writes a quantity takeoff into a folder as CSV files. There is one file per category that has
 * rows, a 00_RESUMEN.csv covering every category, and 01_TUBERIAS_POR_SISTEMA.csv when pipe
 * lengths exist. Exportar validates the request, creates the folder, loops over disciplines and
 * categories, and counts the files written. Each writer builds its text in a StringBuilder and
 * writes it in one call as UTF-8 with BOM. Numbers pass through UnidadesPais.Valor with their
 * magnitude and are printed in invariant culture, so the decimal point never clashes with the
 * comma separator.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Helpers.Cuantificacion
{
    /// <summary>
    /// Exportación CSV para compatibilidad y revisión en hojas de cálculo.
    /// UTF-8 CON BOM porque Excel abre los acentos bien asi.
    /// Separador coma y decimal punto. Solo exporta lo ya normalizado.
    /// </summary>
    public class CsvExportService
    {
        private readonly ILogService _logger;

        public CsvExportService(ILogService logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Genera un CSV por cada categoría con filas, abriendo con la PARTIDA
        /// como identidad, más un resumen y, si hay, las tuberías por sistema.
        /// </summary>
        public Result<string> Exportar(FullExportRequest request)
        {
            // Input errors are returned as failures before anything touches the disk; RutaArchivo
            // is treated as a folder, not a file path.
            if (request == null) return Result<string>.Failure("La solicitud de exportacion no puede ser nula.");
            if (string.IsNullOrWhiteSpace(request.RutaArchivo)) return Result<string>.Failure("La carpeta de destino no puede estar vacia.");

            try
            {
                string dir = request.RutaArchivo;
                // Missing folders, including intermediate ones, are created; an existing folder is
                // reused and same-named files in it are overwritten.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                int generados = 0;
                foreach (var disc in request.Disciplinas)
                {
                    foreach (var cat in disc.Categorias ?? Enumerable.Empty<CategoriaExportData>())
                    {
                        // Categories without rows get no file of their own but still appear in the
                        // summary, which loops over every category.
                        if (cat.Filas.Count == 0) continue;
                        EscribirCategoria(dir, request, disc, cat);
                        generados++;
                    }
                }

                // The summary is written and counted even when no category had rows, so generados
                // is at least 1 on success; two tables with rows plus some pipes give 4.
                EscribirResumen(dir, request);
                generados++;

                if (request.Tuberias.Count > 0)
                {
                    EscribirTuberias(dir, request);
                    generados++;
                }

                _logger.Info($"Exportacion CSV completada: {generados} archivos en {dir}");
                return Result<string>.Success($"{generados} archivos CSV generados en {dir}");
            }
            catch (IOException ex)
            {
                // A file held open by another program raises IOException, hence the message asking
                // to close the CSVs; files written before the error stay on disk.
                _logger.Error("Error de E/S durante la exportacion CSV", ex);
                return Result<string>.Failure("No se pudo escribir. Cierre los CSV si estan abiertos e intente de nuevo.");
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.Error("Sin permisos para escribir los CSV", ex);
                return Result<string>.Failure("Sin permisos de escritura en la carpeta de destino.");
            }
            catch (Exception ex)
            {
                // Any other exception is returned as a failure carrying its message instead of
                // propagating to the caller.
                _logger.Error("Error durante la exportacion CSV", ex);
                return Result<string>.Failure("Error durante la exportacion: " + ex.Message);
            }
        }

        private void EscribirCategoria(string dir, FullExportRequest request,
            DisciplinaExportData disc, CategoriaExportData cat)
        {
            var part = cat.Partida();
            var sb = new StringBuilder();

            // Identidad de la tabla. Arriba la partida normativa completa.
            sb.AppendLine(Csv("PROYECTO", request.NombreProyecto));
            sb.AppendLine(Csv("CLIENTE", request.Cliente));
            sb.AppendLine(Csv("DISCIPLINA", disc.Nombre));
            sb.AppendLine(Csv("PARTIDA", part.DisplayCompleto));
            sb.AppendLine(Csv("UNIDAD", UnidadesPais.Unidad(part.Unidad)));
            sb.AppendLine(Csv("ALCANCE", string.IsNullOrWhiteSpace(request.NivelFiltro)
                ? "Modelo completo" : $"Nivel: {request.NivelFiltro}"));
            // MODO appears only in summary mode, so the header block is one line longer there and
            // the column headings do not start at a fixed line.
            if (request.Resumen) sb.AppendLine(Csv("MODO", "Resumen por tipo y nivel"));
            sb.AppendLine(Csv("FASE", request.FaseProyecto));
            sb.AppendLine(Csv("NORMA", request.NormaMedicion));
            sb.AppendLine(Csv("FECHA", request.Fecha.ToString("yyyy-MM-dd")));
            sb.AppendLine(Csv("REVISION", request.Revision));
            sb.AppendLine();

            sb.AppendLine(string.Join(",", cat.Encabezados.Select(Escape)));
            foreach (var fila in cat.Filas)
            {
                sb.AppendLine(string.Join(",", fila.Select(Formatear)));
            }

            // Subtotal: suma solo las columnas totalizables.
            var totales = new string[cat.Encabezados.Count];
            for (int i = 0; i < totales.Length; i++)
            {
                // A column is totaled only if its field config exists and is totalizable; headings
                // beyond CamposConfig are treated as text. Column 0 carries the SUBTOTAL label
                // only while it is not totalizable.
                if (i >= cat.CamposConfig.Count || !cat.CamposConfig[i].EsTotalizable)
                {
                    totales[i] = i == 0 ? Escape("SUBTOTAL " + cat.Nombre) : string.Empty;
                }
                else
                {
                    // Rows shorter than the heading and text cells are skipped for this column,
                    // and each value is converted before summing. For example, converted lengths
                    // 3.5 and 2.25 give 5.75, printed without trailing zeros and with at most six
                    // decimals.
                    double total = cat.Filas
                        .Where(f => i < f.Count && f[i].EsNumero)
                        .Sum(f => UnidadesPais.Valor(f[i].Numero.Value, f[i].Magnitud));
                    totales[i] = total.ToString("0.######", CultureInfo.InvariantCulture);
                }
            }
            sb.AppendLine(string.Join(",", totales));

            // Names follow code_discipline_category, with _RESUMEN added in summary mode so both
            // modes can share one folder.
            string nombreArchivo = SanitizeFileName(part.Codigo + "_" + disc.Nombre + "_" +
                cat.Nombre + (request.Resumen ? "_RESUMEN" : string.Empty));
            File.WriteAllText(Path.Combine(dir, nombreArchivo + ".csv"), sb.ToString(), new UTF8Encoding(true));
        }

        private void EscribirResumen(string dir, FullExportRequest request)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Disciplina,Partida,Categoria,Unidad,Elementos,Tipos,Metrado,Nota");

            foreach (var disc in request.Disciplinas)
            {
                foreach (var cat in disc.Categorias ?? Enumerable.Empty<CategoriaExportData>())
                {
                    var part = cat.Partida();
                    // Metrado stays blank when MetradoPartida.Calcular returns no value, while
                    // Nota is written either way; Elementos and Tipos are plain invariant
                    // integers.
                    var m = MetradoPartida.Calcular(cat);
                    sb.AppendLine(string.Join(",",
                        Escape(disc.Nombre),
                        Escape(part.Codigo),
                        Escape(cat.Nombre),
                        Escape(UnidadesPais.Unidad(part.Unidad)),
                        cat.TotalElementos.ToString(CultureInfo.InvariantCulture),
                        cat.TotalTipos.ToString(CultureInfo.InvariantCulture),
                        // Metrado en la unidad del país.
                        m.Valor.HasValue
                            ? UnidadesPais.Metrado(m.Valor.Value, part.Unidad).ToString("0.###", CultureInfo.InvariantCulture)
                            : string.Empty,
                        Escape(m.Nota)));
                }
            }

            File.WriteAllText(Path.Combine(dir, "00_RESUMEN.csv"), sb.ToString(), new UTF8Encoding(true));
        }

        private static void EscribirTuberias(string dir, FullExportRequest request)
        {
            // La columna se rotula con la unidad del país.
            string colLong = "Longitud_" + UnidadesPais.Simbolo(MagnitudTipo.Longitud);
            // Values go through the same UnidadesPais.Valor call as table cells but are rounded to
            // three decimals, so 12.3456 becomes 12.346.
            var sb = new StringBuilder();
            sb.AppendLine("Sistema,Categoria,Diametro,Nivel,Elementos," + colLong + ",Partida,Riesgo");
            foreach (var l in request.Tuberias)
            {
                sb.AppendLine(string.Join(",",
                    Escape(l.Sistema), Escape(l.Categoria), Escape(l.Diametro), Escape(l.Nivel),
                    l.Elementos.ToString(CultureInfo.InvariantCulture),
                    UnidadesPais.Valor(l.Longitud, MagnitudTipo.Longitud).ToString("0.###", CultureInfo.InvariantCulture),
                    Escape(l.Partida), Escape(l.Riesgo)));
            }
            File.WriteAllText(Path.Combine(dir, "01_TUBERIAS_POR_SISTEMA.csv"), sb.ToString(), new UTF8Encoding(true));
        }

        // ---- Formato ----

        /// <summary>Formatea una celda respetando su magnitud y la normalización del país.</summary>
        private static string Formatear(CeldaExport celda)
        {
            // Numeric cells read Numero.Value, so EsNumero is expected to mean Numero is set.
            if (!celda.EsNumero) return Escape(celda.Texto);
            double valor = UnidadesPais.Valor(celda.Numero.Value, celda.Magnitud);
            return valor.ToString("0.######", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null value becomes an empty cell, so optional header fields such as Cliente still
        /// produce their label.
        /// </summary>
        private static string Csv(string etiqueta, string valor) => Escape(etiqueta) + "," + Escape(valor ?? string.Empty);

        private static string Escape(string field)
        {
            if (string.IsNullOrEmpty(field)) return string.Empty;
            // Fields with a comma, quote or line break are quoted with inner quotes doubled, so
            // a,"b" becomes "a,""b"""; other fields pass through untouched.
            if (field.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
                return "\"" + field.Replace("\"", "\"\"") + "\"";
            return field;
        }

        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "tabla";
            char[] invalid = Path.GetInvalidFileNameChars();
            // Characters the platform forbids in file names become underscores, so 11.02.01_A/B
            // gives 11.02.01_A_B; the result is trimmed and cut to 120 characters.
            string clean = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
            return clean.Length > 120 ? clean.Substring(0, 120) : clean;
        }
    }
}
