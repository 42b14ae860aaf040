/*
 * Finds the price workbook through a JSON settings file in the user's roaming AppData folder and
 * reads the .xlsx zip parts directly with XmlReader, using the values cached in the cells.
 * LoadPriceBook gets the path from ReadWorkbookPath and passes it to LoadPriceBookCached, which
 * reuses the last Budget while path and UTC write time match and otherwise calls LeerXlsx.
 * LeerXlsx loads shared strings, then maps sheet names to zip entries, then reads each sheet's
 * rows. The cache fields are static and shared by all threads under Cerrojo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml;
using Evvilin.Core.Configuration;

namespace Licensing
{
    /// <summary>
    /// Lee el libro de precios (.xlsx) configurado.
    ///   - Partidas: A codigo, B descripcion, C unidad, E precio.
    ///   - Insumos : A codigo, E precio.
    /// Los datos empiezan en la fila 5. Se lee directamente el xml del
    /// paquete xlsx (sin depender de Office): se usan los valores cacheados,
    /// sin evaluar ninguna formula.
    /// </summary>
    public static class WorkbookReader
    {
        #region Hojas y columnas del formato

        public const string HojaPartidas = "Partidas";
        public const string HojaInsumos = "Insumos";
        /// <summary>
        /// Rows 1 to 4 are headers and are not returned, though row 2, column A is still read for
        /// the currency.
        /// </summary>
        public const int PrimeraFila = 5;
        /// <summary>
        /// LeerFilas stops at the first row numbered above this and ignores anything further down
        /// the sheet.
        /// </summary>
        public const int MaximoFilas = 6000;
        public const int ColCodigo = 1;       // A
        public const int ColDescripcion = 2;  // B
        public const int ColUnidad = 3;       // C
        public const int ColPrecioPartida = 5; // E
        public const int ColPrecioInsumo = 5;  // E

        #endregion

        #region Cache

        /// <summary>
        /// Guards the three cache fields so they always change together and a path is never paired
        /// with another file's Budget or date.
        /// </summary>
        private static readonly object Cerrojo = new object();
        /// <summary>
        /// Starts as the empty Budget with an empty path, so no real path matches the cache before
        /// the first successful read.
        /// </summary>
        private static Budget _cache = Budget.Vacio;
        private static string _cacheRuta = string.Empty;
        private static DateTime _cacheFecha = DateTime.MinValue;

        #endregion

        #region Configuracion

        /// <summary>Ruta absoluta al archivo de configuracion del usuario.</summary>
        public static string RutaConfig
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    AppConstants.CarpetaAppData,
                    AppConstants.SubcarpetaConfig,
                    AppConstants.ArchivoDocumentConfiguration);
            }
        }

        /// <summary>Ruta del .xlsx configurado, "" si no hay o no existe.</summary>
        public static string ReadWorkbookPath()
        {
            try
            {
                // A missing settings file means no workbook is configured, so it returns without
                // logging.
                if (!File.Exists(RutaConfig)) return string.Empty;
                // Sharing ReadWrite and Delete lets this read succeed while another process has
                // the settings file open for writing.
                using (var fs = new FileStream(RutaConfig, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (var doc = JsonDocument.Parse(fs))
                {
                    JsonElement root = doc.RootElement;
                    // Only an object root whose path property is a JSON string counts; any other
                    // shape falls through to the empty result below.
                    if (root.ValueKind == JsonValueKind.Object &&
                        root.TryGetProperty(AppConstants.CampoDocumentConfigRutaArchivo, out var ruta) &&
                        ruta.ValueKind == JsonValueKind.String)
                    {
                        string r = ruta.GetString() ?? "";
                        // The configured workbook must exist now; a stale path yields "" and
                        // LoadPriceBook then returns the empty Budget.
                        return File.Exists(r) ? r : string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                // Malformed JSON and IO errors are logged through the throttled logger and treated
                // as no workbook.
                Logger.LogThrottled(nameof(WorkbookReader), "DocumentConfiguration ilegible", ex);
            }
            return string.Empty;
        }

        /// <summary>Carga el .xlsx configurado; vacio si no hay.</summary>
        public static Budget LoadPriceBook()
        {
            string ruta = ReadWorkbookPath();
            return ruta.Length == 0 ? Budget.Vacio : LoadPriceBookCached(ruta);
        }

        /// <summary>
        /// Carga el libro de precios. Se cachea por ruta y fecha de ultima
        /// escritura; si la lectura falla se devuelve el cache de la misma
        /// ruta o uno vacio.
        /// </summary>
        public static Budget LoadPriceBookCached(string rutaArchivo)
        {
            try
            {
                // Path plus UTC last write time is the cache key, so saving the workbook forces a
                // fresh read on the next call.
                DateTime fecha = File.GetLastWriteTimeUtc(rutaArchivo);
                lock (Cerrojo)
                {
                    if (string.Equals(_cacheRuta, rutaArchivo, StringComparison.OrdinalIgnoreCase)
                        && _cacheFecha == fecha)
                        return _cache;
                }
                // Parsing runs outside the lock so a slow read does not block other callers; two
                // callers missing at once may both parse, and the later store wins.
                Budget doc = LeerXlsx(rutaArchivo);
                // Stamped with the time taken before parsing, so a save during the read leaves a
                // newer date on disk and the next call reads again.
                doc.Guardado = fecha;
                lock (Cerrojo) { _cache = doc; _cacheRuta = rutaArchivo; _cacheFecha = fecha; }
                return doc;
            }
            catch (Exception ex)
            {
                Logger.LogThrottled(nameof(WorkbookReader), "Excel de documentos ilegible", ex);
                // On failure the last good Budget for the same path is returned, even if older
                // than the file; a failure on another path returns the empty Budget and leaves the
                // cache unchanged.
                lock (Cerrojo) { return string.Equals(_cacheRuta, rutaArchivo, StringComparison.OrdinalIgnoreCase) ? _cache : Budget.Vacio; }
            }
        }

        #endregion

        #region Lectura del .xlsx

        private static Budget LeerXlsx(string rutaArchivo)
        {
            var doc = new Budget { Ruta = rutaArchivo };

            // The same sharing flags as the settings file let a workbook still open for writing
            // elsewhere be read.
            using (var fs = new FileStream(rutaArchivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
            {
                // Shared strings come first because shared-string cells hold only an index into
                // this list.
                var compartidos = LeerCompartidos(zip);
                // A sheet missing from this name map is simply skipped below, leaving its
                // dictionary empty.
                Dictionary<string, string> rels = LeerRelationships(zip);

                if (rels.TryGetValue(AppConstants.XlsxHojaPartidas, out string raizPartidas))
                {
                    string moneda;
                    // The currency comes only from row 2, column A of the work item sheet.
                    List<Dictionary<int, string>> filas = LeerFilas(zip, raizPartidas, compartidos, out moneda);
                    doc.Moneda = moneda;
                    foreach (var f in filas)
                    {
                        string codigo = Celda(f, ColCodigo);
                        // The first row with a given code wins; since the dictionary ignores case,
                        // "a1" after "A1" counts as a duplicate and is skipped.
                        if (codigo.Length == 0 || doc.Partidas.ContainsKey(codigo)) continue;
                        decimal? precio = ParseDecimal(f.TryGetValue(ColPrecioPartida, out var p) ? p : null);
                        // A missing, non-numeric or negative price drops the whole row,
                        // description and unit included.
                        if (precio == null || precio.Value < 0) continue;
                        doc.Partidas[codigo] = new PriceItem
                        {
                            Codigo = codigo,
                            Descripcion = Celda(f, ColDescripcion),
                            Unidad = Celda(f, ColUnidad),
                            Precio = precio.Value
                        };
                    }
                }

                if (rels.TryGetValue(AppConstants.XlsxHojaInsumos, out string raizInsumos))
                {
                    List<Dictionary<int, string>> filas = LeerFilas(zip, raizInsumos, compartidos, out _);
                    foreach (var f in filas)
                    {
                        string codigo = Celda(f, ColCodigo);
                        // Same first-wins and price rules as for work items, keeping only the
                        // price.
                        if (codigo.Length == 0 || doc.Insumos.ContainsKey(codigo)) continue;
                        decimal? precio = ParseDecimal(f.TryGetValue(ColPrecioInsumo, out var p) ? p : null);
                        if (precio == null || precio.Value < 0) continue;
                        doc.Insumos[codigo] = precio.Value;
                    }
                }
            }

            return doc;
        }

        private static string Celda(Dictionary<int, string> fila, int columna)
        {
            // Missing columns and null values both give "", and values are trimmed so codes with
            // stray spaces still match.
            return fila.TryGetValue(columna, out string v) ? (v ?? "").Trim() : "";
        }

        /// <summary>
        /// Lectura por streaming de las cadenas compartidas con XmlReader.
        /// Un .xlsx no lleva DTD, asi que se prohibe con
        /// DtdProcessing.Prohibit.
        /// </summary>
        private static List<string> LeerCompartidos(ZipArchive zip)
        {
            var res = new List<string>();
            ZipArchiveEntry entrada = zip.GetEntry(AppConstants.XlsxSharedStrings);
            // With no shared strings part, every shared-string cell later resolves to "".
            if (entrada == null) return res;

            // Whitespace is kept so text made only of spaces is not lost.
            using (XmlReader reader = XmlReader.Create(entrada.Open(), new XmlReaderSettings
            {
                IgnoreWhitespace = false,
                DtdProcessing = DtdProcessing.Prohibit
            }))
            {
                StringBuilder texto = null;   // <si> en curso; null = fuera de un <si>
                // Set while a non-empty phonetic run (<rPh>) is open and cleared at its end tag; a <t> is appended
                // only when an <si> is open and this is false.
                bool dentroDeT = false;

                // Positions on the first node; the loop then advances by hand because reading a
                // <t> already moves the reader past it.
                reader.Read();
                while (!reader.EOF)
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.LocalName == AppConstants.XlsxElementoT
                        && texto != null && !dentroDeT && !reader.IsEmptyElement)
                    {
                        texto.Append(reader.ReadElementContentAsString());
                    }
                    else
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.LocalName == AppConstants.XlsxElementoSi)
                            {
                                // Each <si> adds exactly one entry in document order, so list
                                // index n matches shared-string index n in the cells.
                                texto = new StringBuilder();
                                if (reader.IsEmptyElement) // <si/>
                                {
                                    // A self-closing <si/> has no end tag, so its empty entry is
                                    // added here to keep later indexes aligned.
                                    res.Add(string.Empty);
                                    texto = null;
                                }
                            }
                            else if (reader.LocalName == AppConstants.XlsxElementoR)
                                dentroDeT = !reader.IsEmptyElement;
                        }
                        else if (reader.NodeType == XmlNodeType.EndElement)
                        {
                            if (reader.LocalName == AppConstants.XlsxElementoR)
                                dentroDeT = false;
                            else if (reader.LocalName == AppConstants.XlsxElementoSi && texto != null)
                            {
                                // For example, a first <si><t>Cemento</t></si> makes index 0 hold
                                // "Cemento".
                                res.Add(texto.ToString());
                                texto = null;
                            }
                        }

                        // ReadElementContentAsString ya avanzo hasta el fin del
                        // <t>: no volver a leer o se salta una celda entera.
                        reader.Read();
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Mapa nombre de hoja -> ruta interna. Las rutas se leen de las
        /// relaciones del libro y se asocian a cada hoja por su r:id en
        /// workbook.xml.
        /// </summary>
        private static Dictionary<string, string> LeerRelationships(ZipArchive zip)
        {
            // First pass: relationship id to zip entry path, from the workbook's relationships
            // part.
            var res = new Dictionary<string, string>(StringComparer.Ordinal);
            ZipArchiveEntry entrada = zip.GetEntry(AppConstants.XlsxWorkbookRels);
            if (entrada != null)
            {
                using (XmlReader reader = XmlReader.Create(entrada.Open(),
                    new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
                {
                    while (reader.Read())
                        if (reader.NodeType == XmlNodeType.Element && reader.LocalName == AppConstants.XlsxElementoRelationship)
                        {
                            string id = reader.GetAttribute(AppConstants.XlsxAtributoRelId) ?? "";
                            string raw = reader.GetAttribute(AppConstants.XlsxAtributoRelTarget) ?? "";
                            if (id.Length == 0 || raw.Length == 0) continue;

                            // Backslashes become forward slashes; a target starting with
                            // XlsxTargetAbsoluto loses all leading slashes, any other gets
                            // XlsxPrefijoWorksheet prepended, and a repeated id keeps the last
                            // target.
                            raw = raw.Replace('\\', '/');
                            res[id] = raw.StartsWith(AppConstants.XlsxTargetAbsoluto, StringComparison.Ordinal)
                                ? raw.TrimStart('/')
                                : AppConstants.XlsxPrefijoWorksheet + raw;
                        }
                }
            }

            // Second pass: sheet name to zip path, ignoring case, so the sheet lookups in LeerXlsx
            // ignore case too.
            var res2 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ZipArchiveEntry entWorkbook = zip.GetEntry(AppConstants.XlsxWorkbook);
            // Without the workbook part no sheet can be found and the Budget stays empty.
            if (entWorkbook == null) return res2;

            using (XmlReader reader = XmlReader.Create(entWorkbook.Open(),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
            {
                while (reader.Read())
                    if (reader.NodeType == XmlNodeType.Element && reader.LocalName == AppConstants.XlsxElementoSheet)
                    {
                        string nombre = reader.GetAttribute(AppConstants.XlsxAtributoNombreSheet) ?? "";
                        string id = null;

                        // El prefijo del atributo es arbitrario: lo identificamos
                        // por el namespace de relaciones, que es el estable.
                        if (reader.MoveToFirstAttribute())
                        {
                            do
                            {
                                // Matching by a namespace substring works whatever prefix the file
                                // uses for it.
                                if (reader.LocalName == AppConstants.XlsxAtributoIdRelacion
                                    && reader.NamespaceURI.Contains(AppConstants.XlsxNamespaceRelationships))
                                    id = reader.Value;
                            } while (reader.MoveToNextAttribute());
                            // Moves the reader back from the attributes to the element so the next
                            // Read continues after it.
                            reader.MoveToElement();
                        }

                        // Sheets without a name, without a relationship id, or whose id has no
                        // target are left out; a repeated name keeps the last one.
                        if (nombre.Length > 0 && id != null && res.TryGetValue(id, out string ruta))
                            res2[nombre] = ruta;
                    }
            }
            return res2;
        }

        /// <summary>
        /// Cada fila es un diccionario columna->valor (columnas basadas en 1).
        /// "c" es la referencia tipo "B6"; las celdas vacias sin estilo no se
        /// serializan, por eso el posicionamiento por columna en vez de
        /// recorrer en orden.
        /// </summary>
        private static List<Dictionary<int, string>> LeerFilas(ZipArchive zip, string rutaRaiz,
            List<string> compartidos, out string moneda)
        {
            moneda = string.Empty;
            var res = new List<Dictionary<int, string>>();
            ZipArchiveEntry entrada = zip.GetEntry(rutaRaiz);
            // A sheet named in the relationships but absent from the zip gives no rows.
            if (entrada == null) return res;

            using (XmlReader reader = XmlReader.Create(entrada.Open(),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
            {
                // Null until the first <row>, so cells outside any row are ignored.
                Dictionary<int, string> fila = null;
                int filaActual = 0;
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element) continue;
                    if (reader.LocalName == AppConstants.XlsxElementoRow)
                    {
                        // Rows without a usable r attribute are numbered one after the previous
                        // row, so an unnumbered row after row 7 becomes 8.
                        filaActual = int.TryParse(reader.GetAttribute(AppConstants.XlsxAtributoRowR),
                            NumberStyles.Integer, CultureInfo.InvariantCulture, out int r) ? r : filaActual + 1;
                        // Leaves the loop entirely: no row after this point in the file is read,
                        // even one numbered lower.
                        if (filaActual > MaximoFilas) break; // dimension mentirosa: no recorrer el libro entero
                        // A fresh dictionary is made even for header rows so their cells can be
                        // read, which is how row 2 supplies the currency, but only rows from
                        // PrimeraFila on are returned.
                        fila = new Dictionary<int, string>();
                        if (filaActual < PrimeraFila) continue; // encabezados
                        res.Add(fila);
                    }
                    else if (reader.LocalName == AppConstants.XlsxElementoC && fila != null)
                    {
                        // The column comes from the reference, such as 2 for "B6"; its row digits
                        // are ignored in favour of filaActual.
                        int columna = ColumnaDeRef(reader.GetAttribute(AppConstants.XlsxAtributoColR));
                        // A cell without a type attribute is treated as a number, so its <v> text
                        // is returned as is.
                        string tipo = reader.GetAttribute(AppConstants.XlsxAtributoColT) ?? AppConstants.XlsxTipoNumber;
                        // The value is read before the column check, so the reader has moved past
                        // this cell's content whether or not it is kept.
                        string valor = ValorCelda(reader, tipo, compartidos);
                        if (columna <= 0) continue; // referencia ausente/no parseable: ignorar la celda
                        // A repeated column in the same row overwrites the earlier value.
                        fila[columna] = valor;
                        if (filaActual == 2 && columna == 1) // "Moneda: PEN"
                        {
                            // Takes the trimmed text after the last colon; a value without a colon
                            // leaves the currency empty.
                            int cut = valor.LastIndexOf(':');
                            if (cut >= 0) moneda = valor.Substring(cut + 1).Trim();
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Valor de la celda actual: el <v> para numeros y cadenas
        /// compartidas, el texto acumulado de <t> para inlineStr. La <f> se
        /// descarta.
        /// </summary>
        private static string ValorCelda(XmlReader reader, string tipo, List<string> compartidos)
        {
            // A self-closing <c/> has no children and no end tag, so it returns at once without
            // moving the reader.
            if (reader.IsEmptyElement) return string.Empty;
            int profundidad = reader.Depth;
            string v = string.Empty;
            var formulaOTexto = new StringBuilder();

            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element)
                {
                    if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == profundidad) break;
                    continue;
                }

                // Only <v> and the XlsxElementoInlinet element are read; a formula's <f> is passed
                // over, so formula cells give their cached result.
                if (reader.LocalName == AppConstants.XlsxElementoV && !reader.IsEmptyElement)
                    v = reader.ReadElementContentAsString();
                else if (reader.LocalName == AppConstants.XlsxElementoInlinet && !reader.IsEmptyElement)
                    formulaOTexto.Append(reader.ReadElementContentAsString());

                // ReadElementContentAsString can leave the reader on the cell's end tag; checking
                // here stops before the next Read moves into the following cell.
                if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == profundidad) break;
            }

            switch (tipo)
            {
                case AppConstants.XlsxTipoSharedString:
                    // The index must parse and fall within the list; for example "3" with only two
                    // shared strings gives "".
                    return int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx)
                        && idx >= 0 && idx < compartidos.Count ? compartidos[idx] : string.Empty;
                case AppConstants.XlsxTipoInlineStr: return formulaOTexto.ToString();
                // Other types return the <v> text unchanged, such as "1" for a true boolean.
                default: return v; // number, str, bool (0/1), error (#N/A cacheado)
            }
        }

        /// <summary>"B6" -> 2. 0 si la referencia es ausente o no parseable.</summary>
        private static int ColumnaDeRef(string r)
        {
            if (string.IsNullOrEmpty(r)) return 0;
            int col = 0;
            foreach (char ch in r)
            {
                // Letters count as base 26 with A = 1 in either case, stopping at the first other
                // character: "AB12" gives 1 * 26 + 2 = 28, and a reference starting with a digit
                // gives 0.
                if (ch >= 'A' && ch <= 'Z') col = col * 26 + (ch - 'A' + 1);
                else if (ch >= 'a' && ch <= 'z') col = col * 26 + (ch - 'a' + 1);
                else break;
            }
            return col;
        }

        /// <summary>
        /// Numero de una celda: numeros nativos, textos con punto decimal
        /// invariante o textos con coma decimal, simbolos y separadores de
        /// miles. null si no es un numero.
        /// </summary>
        public static decimal? ParseDecimal(object valor)
        {
            switch (valor)
            {
                case null: return null;
                // For a double outside decimal's range Convert.ToDecimal throws OverflowException,
                // here and below; during LeerXlsx that fails the whole read, so
                // LoadPriceBookCached falls back to the cached or empty Budget.
                case double d: return double.IsNaN(d) || double.IsInfinity(d) ? (decimal?)null : Convert.ToDecimal(d);
                case decimal m: return m;
                case int i: return i;
                case long l: return l;
            }

            string raw = (Convert.ToString(valor, CultureInfo.InvariantCulture) ?? "").Trim();
            if (raw.Length == 0) return null;

            // Plain invariant numbers go straight through: with no comma and at most one dot,
            // "12.50" gives 12.5, "1e3" gives 1000, and "1.234" gives 1.234, not 1234.
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double nativo)
                && raw.IndexOf(',') < 0 && raw.Count(c => c == '.') <= 1)
                return double.IsNaN(nativo) || double.IsInfinity(nativo) ? (decimal?)null : Convert.ToDecimal(nativo);

            // Otherwise only digits, commas, dots and minus signs are kept, so "$ 1.234,50"
            // becomes "1.234,50"; a minus left in the middle makes the final parse fail.
            string limpio = new string(raw.Where(c => c == ',' || c == '.' || c == '-' || char.IsDigit(c)).ToArray());
            if (limpio.Length == 0) return null;

            int uc = limpio.LastIndexOf(','), up = limpio.LastIndexOf('.');
            // With both separators the later one is the decimal mark: "1.234,50" and "1,234.50"
            // both become "1234.50".
            if (uc >= 0 && up >= 0) limpio = uc > up ? limpio.Replace(".", "").Replace(',', '.') : limpio.Replace(",", "");
            else if (uc >= 0) limpio = limpio.Count(c => c == ',') != 1 || (limpio.Length - uc - 1) == 3
                ? limpio.Replace(",", "") : limpio.Replace(',', '.');
            else if (limpio.Count(c => c == '.') > 1) limpio = limpio.Replace(".", "");

            // Anything still not a number, such as "-" or "--", gives null.
            return decimal.TryParse(limpio, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal dec) ? dec : (decimal?)null;
        }

        #endregion
    }
}
