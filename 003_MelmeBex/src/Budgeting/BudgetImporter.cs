/*
 * Imports a cost budget either from a delimited text file, through ReadBudget, or from the first
 * worksheet of a workbook, through ImportExcel. Both paths turn numeric dotted codes into a tree
 * of headings (Titulo) and priced items (Partida) inside one Presupuesto. They share EnsureTitulo,
 * which builds each heading's missing ancestors through a per-import dictionary keyed
 * case-insensitively by code. The text path returns null on any failure. The workbook path
 * collects error messages and a record count in an ImportResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using App.Resources;
using ClosedXML.Excel;
using MelmeBex.Models.Costos;


#region Services - Persistencia

namespace Budgeting
{
    public class BudgetImporter
    {
        private readonly string _dataPath;

        /// <summary>
        /// Creates the folder under the user's application-data directory on construction;
        /// CreateDirectory does nothing if the folder already exists.
        /// </summary>
        public BudgetImporter()
        {
            _dataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MelmeBex", "CostosApu", "Proyectos");
            Directory.CreateDirectory(_dataPath);
        }

        // --- CSV ---
        public Presupuesto? ReadBudget(string ruta)
        {
            // Any failure while reading or parsing is swallowed, and the caller gets null, the
            // same as for a missing file.
            try
            {
                if (!File.Exists(ruta)) return null;
                var p = new Presupuesto { Nombre = Path.GetFileNameWithoutExtension(ruta), FechaCreacion = DateTime.Now, FechaModificacion = DateTime.Now };
                var lines = File.ReadAllLines(ruta);
                var titulosDict = new Dictionary<string, MelmeBex.Models.Costos.Titulo>(StringComparer.OrdinalIgnoreCase);
                // Items need at least one dotted segment ("01.02", "01.02.03"); headings also
                // accept a bare number ("01").
                var regexPartida = new Regex(@"^\d+(\.\d+)+$");
                var regexTitulo = new Regex(@"^(\d+(\.\d+)*)$");
                var inv = System.Globalization.CultureInfo.InvariantCulture;

                foreach (var rawLine in lines)
                {
                    var line = rawLine?.Trim();
                    if (string.IsNullOrEmpty(line)) continue;
                    if (line.StartsWith("#") || line.StartsWith("//")) continue; // comentario
                    // The separator is chosen per line, in the order semicolon, then tab, then
                    // comma, so one file may mix separators line by line.
                    var unquoted = Regex.Replace(line, "\"[^\"]*\"", string.Empty);
                    char sep = unquoted.Contains(';') ? ';' : unquoted.Contains('\t') ? '\t' : ',';
                    var cols = SplitCsvLine(line, sep).Select(c => c.Trim().Trim('"')).ToArray();
                    if (cols.Length == 0) continue;

                    // Metadata keys are compared in upper case, so "nombre" and "NOMBRE" both
                    // match.
                    string first = cols[0].ToUpperInvariant();
                    // Metadatos
                    if (cols.Length >= 2)
                    {
                        // Each metadata key sets one budget field and skips to the next line.
                        // Numbers use the invariant culture, and a value that fails to parse
                        // leaves the field unchanged. Other spellings of the same keys come from
                        // StringTable lookups.
                        switch (first)
                        {
                            case "NOMBRE": case "OBRA": p.Nombre = cols[1]; continue;
                            case "CLIENTE": case var _ when first == StringTable.GetStringSlot2841(): p.Cliente = cols[1]; continue;
                            case "UBICACION": case var _ when first == StringTable.GetStringSlot2842() || first == StringTable.GetStringSlot2843(): p.Ubicacion = cols[1]; continue;
                            case "FECHA": case var _ when first == StringTable.GetStringSlot2844(): if (DateTime.TryParse(cols[1], out var fecha)) p.FechaCreacion = fecha; continue;
                            case "GG": case var _ when first == StringTable.GetStringSlot2846(): if (decimal.TryParse(cols[1], System.Globalization.NumberStyles.Any, inv, out var gg)) p.GastosGenerales = gg; continue;
                            case "UTILIDAD": if (decimal.TryParse(cols[1], System.Globalization.NumberStyles.Any, inv, out var ut)) p.Utilidad = ut; continue;
                            case "IGV": case var _ when first == StringTable.GetStringSlot2849(): if (decimal.TryParse(cols[1], System.Globalization.NumberStyles.Any, inv, out var igv)) p.IGV = igv; continue;
                        }
                    }
                    // Rows whose first column equals any of these StringTable strings are skipped
                    // before code matching.
                    if (first == StringTable.GetString2748() || first == StringTable.GetString2752() || first == StringTable.GetStringSlot2851()
                        || first == StringTable.GetString2696() || first == StringTable.GetString2566() || first == StringTable.GetString2742()
                        || first == StringTable.GetString2718()) continue;

                    var codigo = cols[0];
                    // A dotted code with fewer than five columns falls through to the heading
                    // branch. A code matching neither pattern is ignored without an error.
                    if (regexPartida.IsMatch(codigo) && cols.Length >= 5)
                    {
                        // The item is attached to the heading named by its first two segments; for
                        // example, "01.02.03" goes under "01.02". That heading and "01" are
                        // created on demand if no earlier row defined them.
                        var parent = string.Join(".", codigo.Split('.').Take(2));
                        if (!titulosDict.TryGetValue(parent, out var tit)) tit = EnsureTitulo(p, titulosDict, parent, parent);
                        var partida = new Partida
                        {
                            Codigo = codigo,
                            Descripcion = cols[1],
                            Unidad = cols[2],
                            Metrado = ParseDecimal(cols[3]),
                            PrecioUnitario = ParseDecimal(cols[4]),
                            Orden = tit.Partidas.Count + 1
                        };
                        tit.Partidas.Add(partida);
                    }
                    else if (regexTitulo.IsMatch(codigo) && cols.Length >= 2)
                    {
                        EnsureTitulo(p, titulosDict, codigo, cols[1]);
                    }
                }
                p.FechaModificacion = DateTime.Now;
                return p;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the heading for a code, creating it and any missing ancestors. If a code is
        /// already cached, the existing entry is returned unchanged, so the first description
        /// recorded for that code stays. Ancestors created here get their own code as description.
        /// Orden is the 1-based position among siblings at the moment of insertion.
        /// </summary>
        private static MelmeBex.Models.Costos.Titulo EnsureTitulo(Presupuesto presupuesto, Dictionary<string, MelmeBex.Models.Costos.Titulo> cache, string codigo, string descripcion)
        {
            if (cache.TryGetValue(codigo, out var t)) return t;
            var titulo = new MelmeBex.Models.Costos.Titulo { Codigo = codigo, Descripcion = descripcion };
            cache[codigo] = titulo;
            var partes = codigo.Split('.');
            // A single-segment code is a top-level heading of the budget.
            if (partes.Length == 1)
            {
                titulo.Orden = presupuesto.Titulos.Count + 1;
                presupuesto.Titulos.Add(titulo);
            }
            else
            {
                // The parent code drops the last segment, for example "01.02.03" gives "01.02".
                // The recursion ends at a single segment.
                var padreCodigo = string.Join(".", partes.Take(partes.Length - 1));
                if (!cache.TryGetValue(padreCodigo, out var padre))
                    padre = EnsureTitulo(presupuesto, cache, padreCodigo, padreCodigo);
                titulo.Orden = padre.SubTitulos.Count + 1;
                padre.SubTitulos.Add(titulo);
            }
            return titulo;
        }
        private static string[] SplitCsvLine(string line, char sep)
        {
            var cols = new List<string>();
            var sb = new System.Text.StringBuilder();
            bool quoted = false;
            foreach (var ch in line)
            {
                // A quote opens a quoted field only at the start of a field, so an inch mark such
                // as 1/2" inside a description is kept as text.
                if (ch == '"' && (quoted || sb.ToString().Trim().Length == 0)) quoted = !quoted;
                else if (ch == sep && !quoted) { cols.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(ch);
            }
            cols.Add(sb.ToString());
            return cols.ToArray();
        }
        // --- FIN CSV ---

        // --- EXCEL ---
        public ImportResult ImportExcel(string ruta)
        {
            var resultado = new ImportResult();
            try
            {
                // Failures are reported through Errores; PresupuestoImportado is set only when the
                // whole sheet was read.
                if (!File.Exists(ruta)) { resultado.Errores.Add("Archivo inexistente."); return resultado; }
                using var wb = new XLWorkbook(ruta);
                var ws = wb.Worksheets.FirstOrDefault();
                if (ws is null) { resultado.Errores.Add("No hay hojas."); return resultado; }

                var presupuesto = new Presupuesto { Nombre = Path.GetFileNameWithoutExtension(ruta), FechaCreacion = DateTime.Now, FechaModificacion = DateTime.Now };
                // The first used row is treated as the header row, and data starts on the next
                // used row.
                var headerRow = ws.FirstRowUsed();
                if (headerRow is null) { resultado.Errores.Add("Datos vacíos."); return resultado; }

                int colCodigo = 0, colDescripcion = 0, colUnidad = 0, colMetrado = 0, colPU = 0;
                var headers = new List<string>();
                foreach (var cell in headerRow.CellsUsed())
                {
                    var raw = cell.GetString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(raw)) headers.Add(raw.Trim());
                    // Matching is done on the normalized key, so accents, case, spaces and dots in
                    // the header do not matter.
                    var h = NormalizeKey(raw);
                    if (h.Length == 0) continue;

                    bool esCodigoHeader = h.StartsWith("cod") || h == "item" || h == "codigo." || h == "codigo";
                    bool esDescripcionHeader = h.StartsWith("desc") || h.StartsWith(StringTable.GetStringSlot2858()) || h.StartsWith(StringTable.GetStringSlot2859()) || h == "descripcion" || h == "partida" || h == "detalle";
                    bool esUnidadHeader = h.StartsWith("und") || h == "unidad" || h == "unid" || h == "u.m." || h == "um";
                    bool esMetradoHeader = h.StartsWith("met") || h == "metrado" || h == "cant" || h.StartsWith(StringTable.GetStringSlot2868());
                    bool esPUHeader = h.StartsWith("pu") || h == "p.u." || h == "precio" || h.StartsWith(StringTable.GetCachedString917()) || h == "unitario" || h.StartsWith(StringTable.GetStringSlot2872());

                    // Each header cell is assigned to at most one column, checked in the order
                    // code, description, unit, quantity, price. Only the first matching cell for
                    // each role is kept. Column numbers are 1-based, so zero means not found.
                    if (colCodigo == 0 && esCodigoHeader) colCodigo = cell.Address.ColumnNumber;
                    else if (colDescripcion == 0 && esDescripcionHeader) colDescripcion = cell.Address.ColumnNumber;
                    else if (colUnidad == 0 && esUnidadHeader) colUnidad = cell.Address.ColumnNumber;
                    else if (colMetrado == 0 && esMetradoHeader) colMetrado = cell.Address.ColumnNumber;
                    else if (colPU == 0 && esPUHeader) colPU = cell.Address.ColumnNumber;
                }
                // Code and description are mandatory. Unit, quantity and price fall back to empty
                // or zero when their columns are missing.
                if (colCodigo == 0 || colDescripcion == 0)
                {
                    var headerInfo = headers.Count > 0 ? string.Join(", ", headers) : "(sin encabezados)";
                    resultado.Errores.Add($"Estructura de columnas inválida. Debe contener columnas de Código y Descripción. Encabezados encontrados: {headerInfo}{StringTable.GetStringSlot2873()}");
                    return resultado;
                }

                var titulosDict = new Dictionary<string, MelmeBex.Models.Costos.Titulo>(StringComparer.OrdinalIgnoreCase);
                var regexP = new Regex(@"^\d+(\.\d+)+$"); var regexT = new Regex(@"^(\d+(\.\d+)*)$");
                int total = 0;
                // Rows with an empty code are skipped. Codes matching neither pattern are skipped
                // without an error.
                foreach (var row in ws.RowsUsed().Skip(1))
                {
                    var codigo = row.Cell(colCodigo).GetString().Trim();
                    var descripcion = row.Cell(colDescripcion).GetString().Trim();
                    if (string.IsNullOrWhiteSpace(codigo)) continue;
                    // A dotted code with neither unit nor price, where the sheet has either column,
                    // is a sub-heading; an item with a unit and no price yet stays an item.
                    bool sinDatos = (colUnidad > 0 || colPU > 0)
                        && (colUnidad == 0 || string.IsNullOrWhiteSpace(row.Cell(colUnidad).GetString()))
                        && (colPU == 0 || string.IsNullOrWhiteSpace(row.Cell(colPU).GetString()));
                    if (regexP.IsMatch(codigo) && !sinDatos)
                    {
                        // Same rule as the text path: the item goes under the heading made of its
                        // first two code segments.
                        var parent = string.Join(".", codigo.Split('.').Take(2));
                        if (!titulosDict.TryGetValue(parent, out var tit)) tit = EnsureTitulo(presupuesto, titulosDict, parent, parent);
                        var partida = new Partida
                        {
                            Codigo = codigo,
                            Descripcion = descripcion,
                            Unidad = colUnidad > 0 ? row.Cell(colUnidad).GetString().Trim() : string.Empty,
                            Metrado = colMetrado > 0 ? ParseDecimal(row.Cell(colMetrado).GetString()) : 0m,
                            PrecioUnitario = colPU > 0 ? ParseDecimal(row.Cell(colPU).GetString()) : 0m,
                            Orden = tit.Partidas.Count + 1
                        };
                        tit.Partidas.Add(partida); total++;
                    }
                    else if (regexT.IsMatch(codigo))
                    {
                        // Headings count toward the total as well as items, so RegistrosImportados
                        // counts both.
                        EnsureTitulo(presupuesto, titulosDict, codigo, descripcion); total++;
                    }
                }
                presupuesto.FechaModificacion = DateTime.Now;
                resultado.RegistrosImportados = total;
                resultado.PresupuestoImportado = presupuesto;
            }
            catch (Exception ex) { resultado.Errores.Add("Error al leer el archivo Excel: " + ex.Message); }
            return resultado;
        }

        // Helpers de importación Excel -----------------------------------------
        private static decimal ParseDecimal(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return 0m;
            value = value.Replace(" ", string.Empty).Replace("S/", string.Empty).Replace("$", string.Empty);
            var cc = System.Globalization.CultureInfo.CurrentCulture;
            if (cc.NumberFormat.NumberDecimalSeparator == "," && value.Contains(',') && decimal.TryParse(value, System.Globalization.NumberStyles.Any, cc, out var loc)) return loc;
            if (decimal.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var inv)) return inv;
            if (decimal.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var cur)) return cur;
            return 0m;
        }

        // Normalización de encabezados (remueve acentos y separadores)
        internal static string NormalizeKey(string? s)
        {
            var t = (s ?? string.Empty).Trim().ToLowerInvariant();
                        var norm = t.Normalize(System.Text.NormalizationForm.FormD);
                        var sb = new System.Text.StringBuilder(norm.Length);
            foreach (var c in norm)
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(c);
                        return sb.ToString().Replace(".", string.Empty).Replace(" ", string.Empty);
        }
        // --- FIN EXCEL ---

        public class ImportResult
        {
            public int RegistrosImportados { get; set; }
            public List<string> Errores { get; set; } = new();
            public Presupuesto? PresupuestoImportado { get; set; }
        }
    }
}
#endregion
