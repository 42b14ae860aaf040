/*
 * Keeps per-project quantity records on disk and gathers model elements to measure.
 * BaselineStorage writes a ProjectSnapshot of named totals as indented JSON under the user's
 * roaming application-data folder and reads it back, and CompareSnapshots pairs it with a fresh
 * set of totals into ConceptVariance rows. ScopeCollector builds its source list (the host first,
 * then each loaded link) on construction and whenever SetIncludeLinks changes the setting. It then
 * lazily yields each source's elements of a category, dropping and counting non-primary design
 * options and, unless enabled, demolished ones. TakeoffStorage saves one record per item id from a
 * calculation result to a separate folder and loads them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Addin.BrickPlacement;
using Annotations;
using App.Resources;
using Autodesk.Revit.DB;

namespace Excavation
{
    // =========================================================
    //  1) LÍNEA BASE — metrado guardado aparte por proyecto.
    //  Guardar un conjunto de totales (por categoría o por concepto)
    //  como referencia, y comparar después contra una pasada nueva
    //  para ver qué cambió.
    // =========================================================

    public sealed class ProjectSnapshot
    {
        public string Proyecto { get; set; } = StringTable.DecodedString195();
        /// <summary>
        /// Set to the moment of construction. A deserialized snapshot keeps this value only when
        /// its JSON has no date.
        /// </summary>
        public DateTime Fecha { get; set; } = DateTime.Now;
        /// <summary>
        /// Keyed by category or concept name. CompareSnapshots merges these keys with the current
        /// ones, ignoring case.
        /// </summary>
        public Dictionary<string, double> Totales { get; set; } = new Dictionary<string, double>();
    }

    public sealed class ConceptVariance
    {
        public string Concepto { get; set; } = StringTable.DecodedString195();
        public double LineaBase { get; set; }
        public double Actual { get; set; }
        /// <summary>
        /// Absolute change: a baseline of 200 and a current value of 250 give 50.
        /// </summary>
        public double Variacion => Actual - LineaBase;
        /// <summary>
        /// A zero baseline can't be divided by, so it gives 0 when both are zero and 100 when only
        /// the current value is not. Otherwise 200 to 250 gives 50 / 200 * 100 = 25.
        /// </summary>
        public double VariacionPct
            => LineaBase == 0 ? (Actual == 0 ? 0 : 100.0) : Variacion / LineaBase * 100.0;
    }

    public static class BaselineStorage
    {
        /// <summary>
        /// Built again on each access under roaming ApplicationData from three string-table
        /// segments. TakeoffStorage.Carpeta shares the first two segments.
        /// </summary>
        private static string CarpetaBaselines => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            StringTable.DecodedString202(), StringTable.DecodedString266(), StringTable.GetString1467());

        private static string Archivo(string proyecto)
        {
            // A null project name falls back to a string-table name. Each invalid file-name
            // character splits the name, and the pieces are rejoined with the string-table
            // separator, so one project always maps to one file name.
            var slug = string.Join(StringTable.GetString709(), (proyecto ?? StringTable.DecodedString173()).Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(CarpetaBaselines, slug + StringTable.GetString1468());
        }

        public static void SaveSnapshot(ProjectSnapshot linea)
        {
            // CreateDirectory does nothing when the folder already exists, so repeated saves are
            // fine.
            Directory.CreateDirectory(CarpetaBaselines);
            var json = System.Text.Json.JsonSerializer.Serialize(linea,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            // Overwrites any earlier snapshot of the same project. IO and serialization errors are
            // not caught here and reach the caller.
            File.WriteAllText(Archivo(linea.Proyecto), json);
        }

        public static ProjectSnapshot LoadSnapshot(string proyecto)
        {
            try
            {
                var p = Archivo(proyecto);
                // A missing file gives null, the same as an unreadable or malformed one below, so
                // callers treat null as "no baseline".
                if (!File.Exists(p)) return null;
                return System.Text.Json.JsonSerializer.Deserialize<ProjectSnapshot>(File.ReadAllText(p));
            }
            catch { return null; }
        }

        /// <summary>Compara el conjunto actual contra la línea base guardada.</summary>
        public static List<ConceptVariance> CompareSnapshots(
            ProjectSnapshot baseline, Dictionary<string, double> actuales)
        {
            var lista = new List<ConceptVariance>();
            // Case-insensitive union: a concept on only one side still gets a row, and "Muros" and
            // "MUROS" make a single key.
            var claves = baseline.Totales.Keys
                .Union(actuales.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (var c in claves)
            {
                double l, a;
                // TryGetValue leaves the out value at 0 when the key is absent, so a concept only
                // in the new totals reads as baseline 0, and one only in the baseline reads as
                // current 0.
                baseline.Totales.TryGetValue(c, out l);
                actuales.TryGetValue(c, out a);
                lista.Add(new ConceptVariance { Concepto = c, LineaBase = l, Actual = a });
            }
            // Example: baseline {Muros: 100} and current {Muros: 120, Losas: 30} give Losas 0 to
            // 30 (100%), then Muros 100 to 120 (20%).
            return lista.OrderBy(d => d.Concepto, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    // =========================================================
    //  2) ORIGEN DE ELEMENTOS — host y vínculos
    //  Acepta un documento host y, opcionalmente, los documentos de sus
    //  vínculos, manteniendo la transformación entre cada uno: sin ella
    //  un elemento del vínculo no se coloca donde realmente está.
    // =========================================================

    public sealed class LinkedDocumentSource
    {
        public Document  Documento { get; init; } = null!;

        /// <summary>
        /// Left null for the host entry. Linked entries hold the link instance's total transform.
        /// </summary>
        public Transform Transformacion { get; init; }
        /// <summary>
        /// Null only for the host entry, which is what EsVinculo tests.
        /// </summary>
        public string    NombreVinculo  { get; init; }

        /// <summary>Vínculo de Revit cargado. El documento host se reconoce por no tener nombre de vínculo.</summary>
        public bool EsVinculo => NombreVinculo != null;
    }

    public sealed class ScopeCollector
    {
        private readonly Document _host;
        /// <summary>
        /// Rebuilt only by ReconstruirOrigenes. The host entry is always present and always first.
        /// </summary>
        private readonly List<LinkedDocumentSource> _origenes = new List<LinkedDocumentSource>();

        public ScopeCollector(Document host, bool incluirVinculos = false, bool incluirDemolidos = false)
        {
            _host = host ?? throw new ArgumentNullException(StringTable.GetString1469());
            IncluirVinculos  = incluirVinculos;
            IncluirDemolidos = incluirDemolidos;
            // Sources must exist before any collection, so they are built here rather than on
            // first use.
            ReconstruirOrigenes();
        }

        public bool IncluirVinculos { get; private set; }
        /// <summary>
        /// Unlike IncluirVinculos, this is read per element inside ColectarDe, so changing it needs
        /// no rebuild.
        /// </summary>
        public bool IncluirDemolidos { get; set; }

        /// <summary>Vínculos cargados entre los documentos explorados.</summary>
        public int VinculosIncluidos
            => _origenes.Count(o => o.EsVinculo);

        /// <summary>Opciones de diseño no principales descartadas en la última exploración.</summary>
        public int OpcionesDescartadas { get; private set; }

        /// <summary>Elementos demolidos descartados en la última exploración.</summary>
        public int DemolidosDescartados { get; private set; }

        // ---------------------------------------------------------------
        // INTERRUPTOR
        // ---------------------------------------------------------------
        // El alcance es una decisión del usuario, no un parámetro estático.
        // Cambiarlo obliga a rehacer la lista de documentos origen.
        // ---------------------------------------------------------------

        /// <summary>
        /// Activa o desactiva la exploración de vínculos. Rehace la lista
        /// de documentos origen.
        /// </summary>
        public void SetIncludeLinks(bool valor)
        {
            // An unchanged value skips the rebuild and the link enumeration it would run.
            if (IncluirVinculos == valor) return;
            IncluirVinculos = valor;
            ReconstruirOrigenes();
        }

        /// <summary>Pone a cero los contadores de descarte.</summary>
        public void ResetCounters()
        {
            // The counters are never reset by the collection methods. Each enumeration adds to
            // them until this is called, and enumerating the same result twice counts twice.
            OpcionesDescartadas  = 0;
            DemolidosDescartados = 0;
        }

        private void ReconstruirOrigenes()
        {
            // Clearing first means a rebuild never stacks duplicate host or link entries.
            _origenes.Clear();
            
            // documento host
            _origenes.Add(new LinkedDocumentSource { Documento = _host });

            if (!IncluirVinculos) return;

            try
            {
                foreach (RevitLinkInstance link in new FilteredElementCollector(_host)
                             .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    try
                    {
                        // Each instance is wrapped in its own try, so one failing link is logged
                        // and the rest are still read.
                        var docVinculo = link.GetLinkDocument();
                        
                        // vínculos descargados devuelven null
                        if (docVinculo == null) continue;

                        // Mismo vínculo cargado dos veces (varios tipos/ fases):
                        // la transformación se toma del primero.
                        if (_origenes.Any(o => o.Documento == docVinculo)) continue;

                        // A link's title becomes NombreVinculo, which marks the entry as a link
                        // for VinculosIncluidos.
                        _origenes.Add(new LinkedDocumentSource
                        {
                            Documento      = docVinculo,
                            Transformacion = link.GetTotalTransform(),
                            NombreVinculo  = docVinculo.Title
                        });
                    }
                    catch (Exception ex)
                    {
                        AppLogger.LogWarning(StringTable.GetString1470() + link.Name + StringTable.GetString1471() + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure of the link enumeration itself leaves the host, and any links already
                // added, as the sources.
                AppLogger.LogWarning(StringTable.GetString1472() + ex.Message);
            }
        }

        // ---------------------------------------------------------------
        // 1. COLECTAR
        // ---------------------------------------------------------------
        // Un elemento solo puede pedirse a su propio documento.
        // ---------------------------------------------------------------

        /// <summary>
        /// Colecta los elementos de una categoría de cada documento origen.
        /// Con los vínculos desactivados devuelve solo los del host.
        /// </summary>
        public IEnumerable<Element> GetElementsByCategory(BuiltInCategory categoria)
            => ColectarDe(d => new FilteredElementCollector(d)
                                   .OfCategory(categoria)
                                   .WhereElementIsNotElementType(),
                          categoria.ToString());

        /// <summary>Igual que <see cref="GetElementsByCategory"/>, sin componentes de familia.</summary>
        public IEnumerable<Element> GetVisibleElementsByCategory(BuiltInCategory categoria)
            => GetElementsByCategory(categoria).Where(e => !IsSubComponentOfSameCategory(e)); 

        /// <summary>Componente anidado con la misma categoría que su familia contenedora.</summary>
        public static bool IsSubComponentOfSameCategory(Element e)
        {
            try
            {
                var fi = e as FamilyInstance;
                // Only a FamilyInstance can match, because anything else makes fi null and the
                // result false. The element's category must have the same id as its container's. A
                // nested part is then dropped and only the outer instance of that category is
                // kept.
                return fi?.SuperComponent?.Category != null
                       && e.Category != null
                       && fi.SuperComponent.Category.Id == e.Category.Id;
            }
            catch { return false; }
        }

        /// <summary>
        /// An iterator: nothing is read and no counter changes until the caller enumerates, one
        /// source at a time, in _origenes order.
        /// </summary>
        private IEnumerable<Element> ColectarDe(Func<Document, FilteredElementCollector> construir, string queSeBusca)
        {
            foreach (var origen in _origenes)
            {
                List<Element> porOrigen;
                try
                {
                    // ToList materializes the source's elements inside the try, so a failure while
                    // reading one document is caught here.
                    porOrigen = construir(origen.Documento).ToElements().ToList();
                }
                catch (Exception ex)
                {
                    // The log names what was sought (the category name) and the document title.
                    // That source is then skipped and the others still yield.
                    AppLogger.LogWarning(
                        queSeBusca + StringTable.GetString9023() + origen.Documento.Title + StringTable.DecodedString180() + ex.Message);
                    continue;
                }

                foreach (var e in porOrigen)
                {
                    // Opciones de diseño que no son la principal:
                    // se descartan y se cuentan.
                    if (!IsPrimaryDesignOption(e)) { OpcionesDescartadas++; continue; }
                    // This runs after the design-option test, so an element that is both a
                    // secondary option and demolished counts only in OpcionesDescartadas.
                    if (!IncluirDemolidos && IsDemolished(e)) { DemolidosDescartados++; continue; }

                    yield return e;
                }
            }
        }

        /// <summary>
        /// Un elemento sin opción de diseño, o en la opción principal, es primario.
        /// </summary>
        public static bool IsPrimaryDesignOption(Element e)
        {
            // If reading the option throws, the element counts as primary and is kept.
            try { var d = e.DesignOption; return d == null || d.IsPrimary; }
            catch { return true; }
        }

        /// <summary>
        /// Elemento con una fase de demolición asignada.
        /// </summary>
        public static bool IsDemolished(Element e)
        {
            try
            {
                var p = e.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED);
                // No parameter, no value or a non-ElementId storage type all mean not demolished.
                if (p == null || !p.HasValue || p.StorageType != StorageType.ElementId) return false;
                var faseId = p.AsElementId();
                // An id counts only when it is non-null, not InvalidElementId and positive once
                // converted by ModelExtensions.ElementIdToLong. Any exception also leaves the
                // element counted as not demolished.
                return faseId != null && faseId != ElementId.InvalidElementId
                       && ModelExtensions.ElementIdToLong(faseId) > 0;
            }
            catch { return false; }
        }
    }

    // =========================================================
    //  3) METRADO POR PROYECTO — partidas guardadas aparte.
    // =========================================================

    public sealed class TakeoffItem2
    {
        public string  PartidaId  { get; set; } = string.Empty;
        public string  Descripcion { get; set; } = string.Empty;
        public string  Unidad     { get; set; } = string.Empty;
        public double  Metrado    { get; set; }
        /// <summary>
        /// Set when the record is created in SaveRecords or when JSON without a date is read.
        /// </summary>
        public DateTime Actualizado { get; set; } = DateTime.Now;
    }

    public static class TakeoffStorage
    {
        /// <summary>
        /// Same first two segments as BaselineStorage's folder; only the last segment's source
        /// differs.
        /// </summary>
        private static string Carpeta => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            StringTable.DecodedString202(), StringTable.DecodedString266(), StringTable.GetString1473());

        private static string Archivo(string proyecto)
        {
            // Unlike the baseline file name, a blank or whitespace-only name also takes the
            // fallback name.
            var slug = string.Join(StringTable.GetString709(), (string.IsNullOrWhiteSpace(proyecto) ? StringTable.DecodedString173() : proyecto)
                                             .Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(Carpeta, slug + StringTable.GetString1468());
        }

        /// <summary>
        /// Guarda lo que quedó del último cálculo. Parte del resultado del propio
        /// calculador, no lo recalcula.
        /// </summary>
        public static int SaveRecords(Evvilin.Bridge.MetradoPayload resultado)
        {
            // Returns the number of records written. 0 covers a null result, no qualifying rows
            // and a failed write alike.
            if (resultado == null) return 0;

            // Only rows of the string-table kind with a non-empty Id are kept. For a repeated Id
            // the last row wins: two rows "03.01" with totals 10 and 12 save a single record of
            // 12.
            var partidas = resultado.Rows
                .Where(f => f.Kind == StringTable.DecodedString168()
                            && !string.IsNullOrEmpty(f.Id))
                .GroupBy(f => f.Id)
                .Select(g => g.Last())
                .Select(f => new TakeoffItem2
                {
                    PartidaId   = f.Id,
                    Descripcion = f.Descripcion,
                    Unidad      = f.Unidad,
                    Metrado     = f.Total
                })
                .ToList();

            // With nothing to save, the existing file is left untouched.
            if (partidas.Count == 0) return 0;

            try
            {
                Directory.CreateDirectory(Carpeta);
                // Replaces the project's whole file, so items absent from this result disappear
                // from the records.
                File.WriteAllText(Archivo(resultado.Proyecto),
                    System.Text.Json.JsonSerializer.Serialize(partidas,
                        new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                return partidas.Count;
            }
            catch (Exception ex)
            {
                // Failures are logged rather than thrown, unlike SaveSnapshot.
                AppLogger.LogException(ex, StringTable.GetString1474());
                return 0;
            }
        }

        public static List<TakeoffItem2> LoadRecords(string proyecto)
        {
            try
            {
                // Always returns a list, never null: a missing file, a failed read or a JSON null
                // all give an empty list.
                var ruta = Archivo(proyecto);
                if (!File.Exists(ruta)) return new List<TakeoffItem2>();
                return System.Text.Json.JsonSerializer
                           .Deserialize<List<TakeoffItem2>>(File.ReadAllText(ruta))
                       ?? new List<TakeoffItem2>();
            }
            catch { return new List<TakeoffItem2>(); }
        }
    }
}
