/*
 * Keeps the budget lines of one model, keyed by Revit element id, in a plain-text file under the
 * user's application data folder. LoadItems parses that file into a map. MergeItems loads the map,
 * overlays the incoming lines and hands the whole map to SaveItems, which builds the text in
 * memory and publishes it through WriteAtomic. DeleteItems removes the file. Every operation
 * derives the file name from the model path through SafeFileName, so all calls for one model must
 * pass the same path string. The public methods swallow I/O errors: a failed read gives an empty
 * map, and a failed write leaves no trace.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using App.Resources;

namespace Annotations
{
    /// <summary>
    /// Partidas del presupuesto de un modelo, guardadas en un archivo por modelo.
    ///
    /// Texto plano UTF-8: una linea de cabecera con la version y una linea por
    /// partida con los campos separados por '|':
    ///   elementId|codigo|descripcion|unidad|cantidad|precioUnitario|nivel|eje|modulo|actualizadoUtc
    /// En los campos de texto libre, '|' se sustituye por '/' y los saltos de linea
    /// por ' '. Cantidades y precios en InvariantCulture. Las lineas con un numero
    /// de campos o un tipo incorrectos se ignoran en lectura.
    ///
    /// Publicacion por archivo temporal + rename.
    /// </summary>
    public static class QuantityStore
    {
        /// <summary>
        /// SaveItems writes this into the header line; LoadItems never compares it with anything
        /// when reading.
        /// </summary>
        public const int Version = 1;
        /// <summary>
        /// The shown code never checks Modulo against these names; MergeItems stores whatever
        /// module string it receives.
        /// </summary>
        public const string ModuloParamGen = "CJ_PARAMGEN";
        public const string ModuloParamLoc = "CJ_PARAMLOC";
        public const string ModuloCuantificacion = "CUANTIFICACION";

        /// <summary>
        /// Carpeta de los archivos de partidas, bajo los datos de aplicacion del usuario.
        /// </summary>
        public static string Carpeta
        {
            get
            {
                // Recomputed on every access. The folder sits three levels below ApplicationData
                // and is created only by SaveItems, so reads before the first save find no file.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    StringTable.DecodedString164(),
                    StringTable.DecodedString165(),
                    StringTable.DecodedString166());
            }
        }

        /// <summary>Ruta del archivo de partidas del modelo, con un nombre derivado de la ruta del modelo.</summary>
        public static string GetFilePath(string modeloRuta)
        {
            // Null or blank paths all map to one shared fallback name. Two paths that agree in
            // their first 51 characters after substitution still get their own files.
            string nombre = SafeFileName(modeloRuta);
            return Path.Combine(Carpeta, nombre + StringTable.DecodedString167());
        }

        /// <summary>
        /// Mapa elementId de Revit -> Partida leyendo el archivo del modelo. Mapa
        /// vacio si no existe, si nadie ha publicado presupuesto todavia. Nunca
        /// lanza: un archivo ilegible es sencillamente ausencia de coste.
        /// </summary>
        public static Dictionary<long, PartidaContrato> LoadItems(string modeloRuta)
        {
            return LoadItems(modeloRuta, false);
        }

        private static Dictionary<long, PartidaContrato> LoadItems(string modeloRuta, bool propagarErrores)
        {
            // Created outside the try so the catch can still return it; the catch empties it, so
            // a partial read returns an empty map.
            Dictionary<long, PartidaContrato> mapa = new Dictionary<long, PartidaContrato>();
            try
            {
                string ruta = GetFilePath(modeloRuta);
                // A model that has never been saved yields an empty map and touches nothing on
                // disk.
                if (!File.Exists(ruta))
                    return mapa;

                foreach (string lineaCruda in ReadLines(ruta))
                {
                    string linea = lineaCruda.Trim();
                    // Blank lines are skipped, and so is every line whose first character is 'V',
                    // which covers the header line.
                    if (linea.Length == 0 || linea[0] == 'V')
                        continue;

                    // A line needs at least 11 fields: a fixed marker in c[0] followed by the ten
                    // fields of the format, and any extra fields are ignored. A raw '|' inside a
                    // text field would shift every later field, which is why SaveItems runs
                    // Sanitize on them.
                    string[] c = linea.Split(new char[] { '|' });
                    if (c.Length < 11 || c[0] != StringTable.DecodedString168())
                        continue;

                    long id;
                    // A line whose id is not an integer is dropped rather than stored under id 0.
                    if (!long.TryParse(c[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                        continue;

                    // If the same id appears twice, the later line wins. Unparseable quantity or
                    // price fields become 0 through ParseDouble rather than dropping the line.
                    mapa[id] = new PartidaContrato
                    {
                        ElementId = id,
                        Codigo = c[2],
                        Descripcion = c[3],
                        Unidad = c[4],
                        Cantidad = ParseDouble(c[5]),
                        PrecioUnitario = ParseDouble(c[6]),
                        Nivel = c[7],
                        Eje = c[8],
                        Modulo = c[9],
                        ActualizadoUtc = c[10]
                    };
                }
            }
            catch
            {
                // Presupuesto ilegible => mapa vacio.
                if (propagarErrores) throw;
                mapa.Clear();
            }
            return mapa;
        }

        /// <summary>
        /// Fusiona partidas en el archivo del modelo: las entradas con partida
        /// sustituyen codigo, descripcion, unidad y cantidad (el precio solo si es
        /// positivo); nivel y eje solo se pisan con valores no vacios. Si se indica
        /// moduloActivo, sustituye al modulo de cada entrada. Devuelve el numero de
        /// entradas validas fusionadas.
        /// </summary>
        public static int MergeItems(string modeloRuta, IEnumerable<PartidaContrato> partidas, string moduloActivo)
        {
            // A null sequence returns 0 without loading or rewriting the file.
            if (partidas == null) return 0;

            // Loading first keeps every stored line that is not in partidas. An unreadable file
            // returns 0 and leaves the file untouched.
            Dictionary<long, PartidaContrato> mapa;
            try
            {
                mapa = LoadItems(modeloRuta, true);
            }
            catch
            {
                return 0;
            }
            // One timestamp is taken for the whole batch, so every line merged in a single call
            // carries the same ActualizadoUtc.
            string actualizadoUtc = DateTime.UtcNow.ToString(StringTable.DecodedString169(), CultureInfo.InvariantCulture);

            int escritas = 0;
            foreach (PartidaContrato p in partidas)
            {
                // Nulls and non-positive ids are skipped and not counted in the return value.
                if (p == null || p.ElementId <= 0)
                    continue;

                PartidaContrato merge;
                // An element with no stored line gets a blank entry that the following steps fill
                // in.
                if (!mapa.TryGetValue(p.ElementId, out merge))
                {
                    merge = new PartidaContrato { ElementId = p.ElementId };
                    mapa[p.ElementId] = merge;
                }

                // Without TienePartida, the stored code, description, unit, quantity and price are
                // kept; only level, axis, module and timestamp are updated.
                if (p.TienePartida)
                {
                    merge.Codigo = p.Codigo;
                    merge.Descripcion = p.Descripcion;
                    merge.Unidad = p.Unidad;
                    merge.Cantidad = p.Cantidad;
                    // Quantity is always overwritten, even with 0, but price only when positive.
                    // Example: stored price 12.5 with incoming 0 stays 12.5; with incoming 14 it
                    // becomes 14.
                    if (p.PrecioUnitario > 0) merge.PrecioUnitario = p.PrecioUnitario;
                }

                // An empty level or axis keeps the stored value, so an update that only knows one
                // of them does not blank the other.
                if (p.Nivel.Length > 0) merge.Nivel = p.Nivel;
                if (p.Eje.Length > 0) merge.Eje = p.Eje;
                // A non-empty moduloActivo overrides the module of every entry in the batch;
                // otherwise each entry keeps its own.
                merge.Modulo = string.IsNullOrEmpty(moduloActivo) ? p.Modulo : moduloActivo;
                merge.ActualizadoUtc = actualizadoUtc;

                // Counts processed entries, not distinct ids: the same id twice in partidas counts
                // 2 but leaves one line.
                escritas++;
            }

            // The whole file is rewritten even when nothing was merged. SaveItems fails silently,
            // so the return value does not confirm that the write happened.
            SaveItems(modeloRuta, mapa.Values);
            return escritas;
        }

        /// <summary>
        /// Escribe todas las partidas en el archivo del modelo. Nunca lanza.
        /// </summary>
        public static void SaveItems(string modeloRuta, IEnumerable<PartidaContrato> partidas)
        {
            try
            {
                // GetFilePath does not create the folder, so this must run before the first write
                // on a machine.
                Directory.CreateDirectory(Carpeta);
                StringBuilder sb = new StringBuilder();
                // DecodedString171 ends every line; ReadLines normalises it back before splitting.
                sb.Append(StringTable.DecodedString170()).Append(Version).Append(StringTable.DecodedString171());
                foreach (PartidaContrato p in partidas)
                {
                    // Same filter as MergeItems, so an entry with id 0 or below never reaches the
                    // file.
                    if (p == null || p.ElementId <= 0)
                        continue;

                    // The field order must match the indexes LoadItems reads: id in c[1] through
                    // timestamp in c[10]. Text goes through Sanitize and numbers through
                    // FormatDouble, so every written field parses back.
                    sb.Append(StringTable.DecodedString172())
                        .Append(p.ElementId.ToString(CultureInfo.InvariantCulture)).Append('|')
                        .Append(Sanitize(p.Codigo)).Append('|')
                        .Append(Sanitize(p.Descripcion)).Append('|')
                        .Append(Sanitize(p.Unidad)).Append('|')
                        .Append(FormatDouble(p.Cantidad)).Append('|')
                        .Append(FormatDouble(p.PrecioUnitario)).Append('|')
                        .Append(Sanitize(p.Nivel)).Append('|')
                        .Append(Sanitize(p.Eje)).Append('|')
                        .Append(Sanitize(p.Modulo)).Append('|')
                        .Append(Sanitize(p.ActualizadoUtc))
                        .Append(StringTable.DecodedString171());
                }
                // The whole content is built in memory before anything touches the disk, so an
                // exception while building leaves the existing file as it was.
                WriteAtomic(GetFilePath(modeloRuta), sb.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Elimina el archivo de partidas de un modelo. Nunca lanza.
        /// </summary>
        public static void DeleteItems(string modeloRuta)
        {
            try
            {
                string ruta = GetFilePath(modeloRuta);
                // A missing file is a no-op; any I/O error is swallowed.
                if (File.Exists(ruta)) File.Delete(ruta);
            }
            catch
            {
            }
        }

        /// <summary>
        /// La ruta del modelo sin espacios sobrantes y sin extension.
        /// </summary>
        public static string StripExtension(string modeloRuta)
        {
            // Blank input returns the same fallback string that SafeFileName uses.
            if (string.IsNullOrWhiteSpace(modeloRuta))
                return StringTable.DecodedString173();
            string nombre = modeloRuta.Trim();
            // The last dot of the file name decides; a dot only in a folder name, or a file name
            // that starts with a dot, keeps the path whole. Example: "C:\m\casa.rvt" becomes
            // "C:\m\casa", and "C:\m.1\casa" stays as it is.
            int punto = nombre.LastIndexOf('.');
            int barra = nombre.LastIndexOfAny(new char[] { '\\', '/' });
            return punto > barra + 1 ? nombre.Substring(0, punto) : nombre;
        }

        // -------------------------------------------------------------
        // UTILIDADES PRIVADAS
        // -------------------------------------------------------------

        /// <summary>
        /// Publicacion: escribe a un tmp hermano y hace rename; el fichero viejo
        /// se borra solo despues de que el nuevo quedo escrito.
        /// </summary>
        private static void WriteAtomic(string ruta, string contenido)
        {
            // The temp file sits beside the target, in the same folder, so the final Move stays
            // within one volume.
            string tmp = ruta + StringTable.DecodedString174();
            // UTF-8 without BOM, the same encoding ReadLines uses to read the file back.
            File.WriteAllText(tmp, contenido, new UTF8Encoding(false));
            // File.Move on .NET Framework throws if the destination exists, so the old file must
            // go first.
            if (File.Exists(ruta))
                File.Delete(ruta);
            File.Move(tmp, ruta);
        }

        /// <summary>
        /// Lectura tolerante a que otro proceso siga escribiendo/reemplazando
        /// el fichero: FileShare.ReadWrite evita "file in use".
        /// </summary>
        private static IEnumerable<string> ReadLines(string ruta)
        {
            string texto;
            // The whole file is read and the handle is closed before any line is returned, so
            // LoadItems parses with no file open.
            using (FileStream fs = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader sr = new StreamReader(fs, new UTF8Encoding(false)))
                texto = sr.ReadToEnd();
            // Every line ending is reduced to '\n' before splitting, so mixed endings work; the
            // empty strings this leaves are dropped by LoadItems.
            return texto.Replace(StringTable.DecodedString171(), StringTable.DecodedString175()).Replace('\r', '\n').Split(new char[] { '\n' });
        }

        private static string Sanitize(string s)
        {
            // Null becomes an empty string. Example: "A|B\r\nC" is written as "A/B  C", with each
            // line-break character turned into a space.
            return string.IsNullOrEmpty(s) ? string.Empty : s.Replace('|', '/').Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        /// <summary>Numero en InvariantCulture; NaN e infinitos se escriben como 0.</summary>
        private static string FormatDouble(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;
            // The format string comes from the string table and the culture is invariant, so
            // ParseDouble always reads the value back the same way.
            return v.ToString(StringTable.DecodedString176(), CultureInfo.InvariantCulture);
        }

        private static double ParseDouble(string s)
        {
            double v;
            // NumberStyles.Float accepts a sign, a decimal point and an exponent but no thousands
            // separators; anything unparseable becomes 0.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>
        /// Nombre de archivo derivado de la ruta del modelo: espacios y caracteres
        /// no validos en un nombre de archivo pasan a '_', y se recorta a 60 caracteres.
        /// </summary>
        private static string SafeFileName(string modeloRuta)
        {
            if (string.IsNullOrWhiteSpace(modeloRuta))
                return StringTable.DecodedString173();

            StringBuilder sb = new StringBuilder(modeloRuta.Length);
            char[] invalidos = Path.GetInvalidFileNameChars();
            for (int i = 0; i < modeloRuta.Length; i++)
            {
                char ch = modeloRuta[i];
                // Example: "C:\Obras\Casa 1.rvt" becomes "C__Obras_Casa_1.rvt", since ':' and '\'
                // are invalid in file names and the space is replaced as well.
                bool sustituir = ch == ' ' || Array.IndexOf(invalidos, ch) >= 0;
                sb.Append(sustituir ? '_' : ch);
            }

            string nombre = sb.ToString();
            // A longer name keeps its first 51 characters and ends in 8 hex digits of a hash of
            // the whole name, so two paths sharing a long prefix still get their own files.
            return nombre.Length > 60 ? nombre.Substring(0, 51) + "_"
                + BitConverter.ToString(new SHA1CryptoServiceProvider().ComputeHash(Encoding.UTF8.GetBytes(nombre)), 0, 4).Replace("-", "") : nombre;
        }
    }
}
