/*
 * Holds the records of tracked elements, the index that finds them, their state and key data
 * stored on Revit elements, and the reader that loads a chosen table. ElementIndex keeps two
 * dictionaries, record by Id and Id by Revit ElementId, and every method that changes it updates
 * both together. SchemaStorage uses two Extensible Storage schemas. One has a single text field
 * that packs an id with a Mat value, and the other holds a key and a second value; each
 * lookup-or-build call reuses a schema already registered. TableReader sends Excel extensions to
 * ClosedXML and everything else through a text decoder, a delimiter guess and a quote-aware
 * parser, and returns headers, non-blank rows and a warning in SheetData.
 */
using System;
using Autodesk.Revit.DB;
using App.Resources;

namespace Budgeting
{
    // ElementRecord — Una marca gobernada por la suite, enlazada a un elemento
    //        de Revit por su ElementId.
    internal sealed class ElementRecord
    {
        public string Id = StringTable.DecodedString195();
        /// <summary>
        /// InvalidElementId marks a record that is not yet linked. ElementIndex.Add keeps such
        /// records out of the reverse map, so they can be found only by Id.
        /// </summary>
        public Autodesk.Revit.DB.ElementId ElementId = Autodesk.Revit.DB.ElementId.InvalidElementId;

        // Matriz 4x4 column-major (misma convención que TransformMath).
        public double[] Matrix;
        public string Geometry = StringTable.DecodedString195();
        public string Nombre = StringTable.DecodedString195();
        public string Categoria = StringTable.DecodedString195();
        // Si la marca vino de Sketchup.
        public bool DeSketchup;
        public string Mat;
        public string Nivel;
        public string Def;
    }

    // ElementIndex — El conjunto de marcas gobernadas, con su doble índice
    //        (id semántico ↔ ElementId de Revit).
    internal sealed class ElementIndex
    {
        /// <summary>
        /// Uses an ordinal comparer, so Ids that differ only in case are separate records.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, ElementRecord> _porId = new System.Collections.Generic.Dictionary<string, ElementRecord>(System.StringComparer.Ordinal);
        /// <summary>
        /// Reverse map that holds only valid ElementIds, each pointing at the Id of the record that
        /// last claimed it.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, string> _porElemento = new System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, string>();

        /// <summary>
        /// Both counts scan every record on each read.
        /// </summary>
        public int DeSketchup => System.Linq.Enumerable.Count(_porId.Values, a => a.DeSketchup);
        public int DeRevit => System.Linq.Enumerable.Count(_porId.Values, a => !a.DeSketchup);

        public bool TryGetById(string id, out ElementRecord marca) => _porId.TryGetValue(id, out marca);
        /// <summary>
        /// Does two lookups and returns null when the ElementId is unknown or its Id no longer has
        /// a record.
        /// </summary>
        public ElementRecord GetByElementId(Autodesk.Revit.DB.ElementId elemento) => _porElemento.TryGetValue(elemento, out string id) && _porId.TryGetValue(id, out ElementRecord marca) ? marca : null;
        public System.Collections.Generic.IEnumerable<ElementRecord> Todos => _porId.Values;

        public void Add(ElementRecord marca)
        {
            // If a record with this Id is already present but linked to another element, that old
            // element's reverse entry is dropped first if it still points here, so it stops resolving to this Id.
            if (_porId.TryGetValue(marca.Id, out ElementRecord previa) && previa.ElementId != marca.ElementId
                && _porElemento.TryGetValue(previa.ElementId, out string dueno) && dueno == marca.Id)
                _porElemento.Remove(previa.ElementId);
            _porId[marca.Id] = marca;
            // If the new ElementId was mapped to some other Id, that entry is overwritten and now
            // points here.
            if (marca.ElementId != Autodesk.Revit.DB.ElementId.InvalidElementId) _porElemento[marca.ElementId] = marca.Id;
        }

        public ElementRecord Remove(string id)
        {
            // An unknown Id returns null and changes nothing.
            if (!_porId.TryGetValue(id, out ElementRecord marca)) return null;
            _porId.Remove(id);
            // Removing an ElementId that is absent from the reverse map, such as InvalidElementId,
            // does nothing in Dictionary.Remove.
            if (_porElemento.TryGetValue(marca.ElementId, out string dueno) && dueno == id) _porElemento.Remove(marca.ElementId);
            return marca;
        }

        public ElementRecord RemoveByElementId(Autodesk.Revit.DB.ElementId elemento)
        {
            if (!_porElemento.TryGetValue(elemento, out string id)) return null;
            // The reverse entry is dropped whatever happens next.
            _porElemento.Remove(elemento);
            // The record is removed only if it still points at this element. If its Id now belongs
            // to a record linked elsewhere, that record stays and null is returned.
            if (_porId.TryGetValue(id, out ElementRecord marca) && marca.ElementId == elemento)
            {
                _porId.Remove(id);
                return marca;
            }
            return null;
        }

        public void Clear()
        {
            _porId.Clear();
            _porElemento.Clear();
        }
    }

    // SchemaStorage — Serialización del estado de la marca dentro del propio elemento.
    internal static class SchemaStorage
    {
        private static readonly Guid EsquemaGuid = new Guid(StringTable.ResourceString2376());
        private const  string Campo = "Estado";
        private const string CampoClave = "Clave";

        private static Autodesk.Revit.DB.ExtensibleStorage.Schema GetStateSchema()
        {
            // Looks up first, so the schema is built only when no schema with this GUID is
            // registered yet.
            Autodesk.Revit.DB.ExtensibleStorage.Schema existente = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(EsquemaGuid);
            if (existente != null) return existente;
            var constructor = new Autodesk.Revit.DB.ExtensibleStorage.SchemaBuilder(EsquemaGuid);
            constructor.SetSchemaName(StringTable.DecodedString304());
            // Public read and write access lets any add-in read or change the stored field.
            constructor.SetReadAccessLevel(Autodesk.Revit.DB.ExtensibleStorage.AccessLevel.Public);
            constructor.SetWriteAccessLevel(Autodesk.Revit.DB.ExtensibleStorage.AccessLevel.Public);
            // Adds a single string field, and GetState and SetState use the same StringTable name
            // for it.
            constructor.AddSimpleField(StringTable.ResourceString2373(), typeof(string));
            return constructor.Finish();
        }

        public static void SetState(Autodesk.Revit.DB.Element elemento, string id, string mat)
        {
            // SetEntity replaces any earlier entity of this schema on the element and, as a model
            // change, needs an open transaction.
            var datos = new Autodesk.Revit.DB.ExtensibleStorage.Entity(GetStateSchema());
            // GetState splits the stored text at its first newline, so an id containing a newline
            // would be cut there on reading.
            datos.Set(StringTable.ResourceString2373(), id + StringTable.DecodedString175() + mat);
            elemento.SetEntity(datos);
        }

        public static (string Id, string Mat) GetState(Autodesk.Revit.DB.Element elemento)
        {
            try
            {
                Autodesk.Revit.DB.ExtensibleStorage.Schema esquema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(EsquemaGuid);
                // If the schema is not registered in this session, nothing was ever written, so
                // the fallback pair with a null Mat is returned.
                if (esquema == null) return (StringTable.DecodedString195(), null);
                Autodesk.Revit.DB.ExtensibleStorage.Entity datos = elemento.GetEntity(esquema);
                // GetEntity returns an invalid entity when the element has none of this schema,
                // and IsValid catches that case.
                if (datos == null || !datos.IsValid()) return (StringTable.DecodedString195(), null);
                // Split with a count of 2 keeps any later newlines inside Mat. Example: stored
                // "A1\nC30" gives ("A1", "C30"), and "A1" alone gives ("A1", null).
                string[] partes = (datos.Get<string>(StringTable.ResourceString2373()) ?? StringTable.DecodedString195()).Split(new[] { '\n' }, 2);
                // An empty text after the newline also gives a null Mat.
                return (partes[0], partes.Length > 1 && partes[1].Length > 0 ? partes[1] : null);
            }
            catch { return (StringTable.DecodedString195(), null); }
        }

        /// <summary>
        /// Uses a GUID separate from the state schema, so key data and state data sit side by side
        /// on one element without overwriting each other.
        /// </summary>
        private static readonly Guid EsquemaClaveGuid = new Guid(StringTable.ResourceString2377());

        // Esquema de la metadata de clave de una marca gobernada.
        private static Autodesk.Revit.DB.ExtensibleStorage.Schema GetKeySchema()
        {
            Autodesk.Revit.DB.ExtensibleStorage.Schema existente = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(EsquemaClaveGuid);
            if (existente != null) return existente;
            var constructor = new Autodesk.Revit.DB.ExtensibleStorage.SchemaBuilder(EsquemaClaveGuid);
            constructor.SetSchemaName(StringTable.ResourceString2374());
            constructor.SetReadAccessLevel(Autodesk.Revit.DB.ExtensibleStorage.AccessLevel.Public);
            constructor.SetWriteAccessLevel(Autodesk.Revit.DB.ExtensibleStorage.AccessLevel.Public);
            // Adds two string fields. The first is the key field that SetKey and GetKey read and
            // write, and the second reuses the state field's StringTable name.
            constructor.AddSimpleField(StringTable.ResourceString2375(), typeof(string));
            constructor.AddSimpleField(StringTable.ResourceString2373(), typeof(string));
            return constructor.Finish();
        }

        // Escribe la metadata de clave en una marca gobernada.
        public static void SetKey(Autodesk.Revit.DB.Element elemento, string clave, string menuSketchupId)
        {
            // Writes both fields on every call. As with SetState, this replaces the element's
            // earlier key entity and needs an open transaction.
            var datos = new Autodesk.Revit.DB.ExtensibleStorage.Entity(GetKeySchema());
            datos.Set(StringTable.ResourceString2375(), clave);
            datos.Set(StringTable.ResourceString2373(), menuSketchupId);
            elemento.SetEntity(datos);
        }

        // Lee la metadata de clave: (clave, menuSketchupId).
        // Devuelve null si la marca no tiene metadata de clave escrita.
        public static (string Clave, string MenuSketchupId)? GetKey(Autodesk.Revit.DB.Element elemento)
        {
            try
            {
                Autodesk.Revit.DB.ExtensibleStorage.Schema esquema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(EsquemaClaveGuid);
                // Null means no key data: the schema was never registered, the element has no
                // valid entity, or an exception was thrown while reading.
                if (esquema == null) return null;
                Autodesk.Revit.DB.ExtensibleStorage.Entity datos = elemento.GetEntity(esquema);
                if (datos == null || !datos.IsValid()) return null;
                // A missing field value falls back to the same StringTable default used elsewhere
                // instead of surfacing as null.
                string clave = datos.Get<string>(StringTable.ResourceString2375()) ?? StringTable.DecodedString195();
                string menu  = datos.Get<string>(StringTable.ResourceString2373())  ?? StringTable.DecodedString195();
                return (clave, menu);
            }
            catch { return null; }
        }

        // True si el elemento es un FamilyInstance con metadata de clave escrita.
        public static bool IsKeyed(Autodesk.Revit.DB.Element elemento)
        {
            // Elements that are not FamilyInstances count as unkeyed even when they carry key
            // data.
            return elemento is Autodesk.Revit.DB.FamilyInstance && GetKey(elemento) != null;
        }
    }

    // SheetData — Celdas crudas del archivo tabular elegido, sin envolver en el modelo.
    public sealed class SheetData
    {
        /// <summary>
        /// Headers are trimmed, but row cells are not.
        /// </summary>
        public string[] Cabeceras { get; set; } = System.Array.Empty<string>();
        /// <summary>
        /// Excel rows always have one cell per header. Delimited rows keep their parsed length,
        /// which can be shorter or longer than Cabeceras.
        /// </summary>
        public System.Collections.Generic.List<string[]> Filas { get; set; } = new System.Collections.Generic.List<string[]>();
        public string Origen { get; set; } = StringTable.DecodedString195();
        public string Aviso { get; set; } = StringTable.DecodedString195();
    }

    // TableReader — Lectura del archivo tabular elegido (Excel o texto delimitado).
    public static class TableReader
    {
        /// <summary>
        /// Matched against the lowercased result of Path.GetExtension, which includes the leading
        /// dot.
        /// </summary>
        public static readonly string[] ExtensionesExcel = new[] { StringTable.GetString2380(), StringTable.GetString2381() };

        public static bool IsExcelFile(string ruta)
        {
            // A null path goes through the StringTable fallback instead of being passed to
            // GetExtension.
            string extension = System.IO.Path.GetExtension(ruta ?? StringTable.DecodedString195()).ToLowerInvariant();
            return System.Linq.Enumerable.Contains(ExtensionesExcel, extension);
        }

        public static SheetData Read(string ruta)
        {
            // Any path whose extension is not in ExtensionesExcel, unknown extensions included, is
            // read as delimited text.
            return IsExcelFile(ruta) ? ReadExcel(ruta) : ReadDelimited(ruta);
        }

        private static SheetData ReadExcel(string ruta)
        {
            var salida = new SheetData();
            using var libro = new ClosedXML.Excel.XLWorkbook(ruta);
            // Prefers the first sheet that has a used range and falls back to the first sheet of
            // all. A workbook with no sheets yields an empty SheetData.
            ClosedXML.Excel.IXLWorksheet hoja = System.Linq.Enumerable.FirstOrDefault(libro.Worksheets, ws => ws.RangeUsed() != null) ?? System.Linq.Enumerable.FirstOrDefault(libro.Worksheets);
            if (hoja == null) return salida;
            salida.Origen = hoja.Name;
            ClosedXML.Excel.IXLRange rango = hoja.RangeUsed();
            // A sheet with no used range keeps its name in Origen but has no headers or rows.
            if (rango == null) return salida;

            // The used range need not start at A1. Example: a used range of B3:D10 takes headers
            // from row 3, columns B to D, and a data cell in column C lands at index 1.
            int primeraFila = rango.FirstRow().RowNumber(), ultimaFila = rango.LastRow().RowNumber();
            int primeraColumna = rango.FirstColumn().ColumnNumber(), ultimaColumna = rango.LastColumn().ColumnNumber();

            var cabeceras = new System.Collections.Generic.List<string>();
            for (int columna = primeraColumna; columna <= ultimaColumna; columna++)
                cabeceras.Add(hoja.Cell(primeraFila, columna).GetFormattedString().Trim());
            salida.Cabeceras = cabeceras.ToArray();

            for (int fila = primeraFila + 1; fila <= ultimaFila; fila++)
            {
                var celdas = new string[cabeceras.Count];
                bool vacia = true;
                for (int columna = primeraColumna; columna <= ultimaColumna; columna++)
                {
                    string valor = hoja.Cell(fila, columna).GetFormattedString();
                    celdas[columna - primeraColumna] = valor;
                    // Rows whose cells are all blank or whitespace are skipped, blank rows in the
                    // middle of the data included.
                    if (!string.IsNullOrWhiteSpace(valor)) vacia = false;
                }
                if (!vacia) salida.Filas.Add(celdas);
            }

            // Only the chosen sheet is read. The warning text is formatted with that sheet's name
            // and the total sheet count.
            if (libro.Worksheets.Count > 1)
                salida.Aviso = string.Format(MelmeBex.Localization.Lang.Get(StringTable.ResourceString2378()), hoja.Name, libro.Worksheets.Count);

            return salida;
        }

        private static SheetData ReadDelimited(string ruta)
        {
            var salida = new SheetData { Origen = System.IO.Path.GetFileName(ruta) };
            string texto = ReadText(ruta, out bool leidoComoLatin1);
            // A Latin-1 fallback read sets a localized warning.
            if (leidoComoLatin1) salida.Aviso = MelmeBex.Localization.Lang.Get(StringTable.GetString2379());

            char delimitador = DetectDelimiter(texto);
            System.Collections.Generic.List<string[]> filas = ParseRows(texto, delimitador);
            if (filas.Count == 0) return salida;
            // The first parsed row becomes the trimmed header. When there are no rows at all, the
            // result keeps only Origen and any warning.
            salida.Cabeceras = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(filas[0], celda => celda.Trim()));
            for (int i = 1; i < filas.Count; i++)
                if (System.Linq.Enumerable.Any(filas[i], celda => !string.IsNullOrWhiteSpace(celda))) salida.Filas.Add(filas[i]);
            return salida;
        }

        // Comun a CSV y TSV: UTF-8 BOM o UTF-8 válido → UTF-8; si no, Latin-1.
        private static string ReadText(string ruta, out bool aviso)
        {
            aviso = false;
            byte[] crudo = System.IO.File.ReadAllBytes(ruta);
            // A UTF-8 byte order mark is skipped, and the rest is decoded without the strict
            // check.
            if (crudo.Length >= 3 && crudo[0] == 0xEF && crudo[1] == 0xBB && crudo[2] == 0xBF)
                return new System.Text.UTF8Encoding(false).GetString(crudo, 3, crudo.Length - 3);
            try
            {
                // Strict decoding throws on any invalid byte sequence, which is the signal to fall
                // back. Plain ASCII passes here with no warning.
                return new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true).GetString(crudo);
            }
            catch (System.Text.DecoderFallbackException)
            {
                aviso = true;
                var sb = new System.Text.StringBuilder(crudo.Length);
                // Casting each byte to char maps 0–255 onto U+0000–U+00FF, which is the Latin-1
                // mapping.
                foreach (byte b in crudo) sb.Append((char)b);
                return sb.ToString();
            }
        }

        // Elige el delimitador de la cabecera: tabulador si es el más frecuente,
        // punto y coma si supera a las comas, y si no, coma.
        private static char DetectDelimiter(string texto)
        {
            int finPrimeraLinea = texto.IndexOf('\n');
            // Only the first line is counted, and delimiters inside quotes on that line count too.
            string cabecera = finPrimeraLinea >= 0 ? texto.Substring(0, finPrimeraLinea) : texto;
            int comas = System.Linq.Enumerable.Count(cabecera, c => c == ',');
            int puntosComa = System.Linq.Enumerable.Count(cabecera, c => c == ';');
            int tabs = System.Linq.Enumerable.Count(cabecera, c => c == '\t');
            // Tabs win ties when any are present, and semicolons must strictly outnumber commas.
            // Example: the header "a;b;c,d" has 1 comma, 2 semicolons and 0 tabs, so ';' is
            // chosen. A header with none of the three gives ','.
            if (tabs >= comas && tabs >= puntosComa && tabs > 0) return '\t';
            if (puntosComa > comas) return ';';
            return ',';
        }

        // Parser RFC 4180: comillas dobles escapan delimitadores y saltos de línea.
        private static System.Collections.Generic.List<string[]> ParseRows(string texto, char delimitador)
        {
            var filasRaw = new System.Collections.Generic.List<string[]>();
            var filaActual = new System.Collections.Generic.List<string>();
            var campoActual = new System.Text.StringBuilder();
            bool enComillas = false;
            int i = 0;

            while (i < texto.Length)
            {
                char c = texto[i];
                // Inside quotes every character, including delimiters, '\r' and '\n', goes into
                // the field, and only a quote can end quoted mode.
                if (enComillas)
                {
                    if (c == '"')
                    {
                        // A doubled quote inside quotes becomes one literal quote, and the extra
                        // index step skips its second half.
                        if (i + 1 < texto.Length && texto[i + 1] == '"') { campoActual.Append('"'); i++; }
                        else enComillas = false;
                    }
                    else campoActual.Append(c);
                }
                else if (c == '"')
                {
                    // A quote outside quotes starts quoted mode even in the middle of a field, and
                    // the quote itself is not kept.
                    enComillas = true;
                }
                else if (c == delimitador)
                {
                    filaActual.Add(campoActual.ToString());
                    campoActual.Clear();
                }
                else if (c == '\r') { /* el \n que le sigue cierra la fila */ }
                else if (c == '\n')
                {
                    // A newline outside quotes closes both the field and the row. The '\r' is
                    // ignored just above, so CRLF and LF line endings give the same rows.
                    filaActual.Add(campoActual.ToString());
                    campoActual.Clear();
                    filasRaw.Add(filaActual.ToArray());
                    filaActual.Clear();
                }
                else campoActual.Append(c);
                i++;
            }

            // Flushes a last line that has no trailing newline. Text ending in a newline leaves
            // both buffers empty, so no extra row is added. An unclosed quote leaves the rest of
            // the text in this final field.
            if (campoActual.Length > 0 || filaActual.Count > 0)
            {
                filaActual.Add(campoActual.ToString());
                filasRaw.Add(filaActual.ToArray());
            }

            return filasRaw;
        }
    }
}
