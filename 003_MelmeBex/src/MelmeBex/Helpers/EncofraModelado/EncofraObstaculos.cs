/*
 * Gathers the obstacles for a formwork job as solids already placed in host-project coordinates,
 * each with its own bounding box, a deduplication key and a sequence rank. Recolectar pads every
 * work zone by MARGEN and runs Cosechar on the host. If links are requested, it also runs Cosechar
 * on each link, using the zone outline carried into that link's coordinates. One set of seen keys,
 * one truncation flag and one omission counter are shared across all zones and documents in a
 * call. The remaining static helpers compute, compare and merge bounding boxes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Annotations;
using App.BrickEdges;
using Autodesk.Revit.DB;
using MelmeBex.Models.EncofraModelado;
using Finishes;

namespace MelmeBex.Helpers.EncofraModelado
{
    /// <summary>
    /// Obstáculos para el encofrado: sólidos ya transformados a coordenadas del
    /// proyecto anfitrión.
    /// </summary>
    public sealed class EncofraObstaculos
    {
        /// <summary>
        /// Padding added on every side of each zone before collecting, in Revit internal length
        /// units (feet); a zone with Min.X 10 is searched from 9.5.
        /// </summary>
        private const double MARGEN = 0.5;
        /// <summary>
        /// Cap on elements taken by one collector run, meaning one document within one zone;
        /// reaching it sets Truncado.
        /// </summary>
        private const int MAX_POR_DOCUMENTO = 1500;

        /// <summary>
        /// Obstacles in collection order: for each zone, host obstacles first, then each link's; an
        /// element with several solids contributes one entry per solid.
        /// </summary>
        public IReadOnlyList<EncofraObstaculo> Todos { get; }
        /// <summary>True si algún recolector alcanzó su tope (el modelo puede no estar completo).</summary>
        public bool Truncado { get; }
        /// <summary>
        /// Counts everything dropped along the way: logged exceptions, link outlines that could not
        /// be transformed and solids whose box could not be computed.
        /// </summary>
        public int Omitidos { get; }

        /// <summary>
        /// Private: instances come only from Recolectar, which hands over its list without copying
        /// it.
        /// </summary>
        private EncofraObstaculos(List<EncofraObstaculo> lista, bool truncado, int omitidos)
        {
            Todos = lista;
            Truncado = truncado;
            Omitidos = omitidos;
        }

        /// <summary>
        /// Central point for swallowed failures, so each one both raises the caller's count and
        /// leaves a log entry.
        /// </summary>
        private static void Perdido(string donde, Exception ex, ref int omitidos)
        {
            omitidos++;
            Diagnostics2.ErrorLogger.LogException("EncofraModelado", donde, ex);
        }

        /// <summary>
        /// Recolecta en el proyecto anfitrión y, si el usuario lo pide, en sus
        /// vínculos que CRUCEN la zona de trabajo.
        /// <paramref name="excluir"/> lleva los elementos ya encofrados para no
        /// tratar como obstáculo lo que se va a rehacer.
        /// </summary>
        public static EncofraObstaculos Recolectar(Document doc, BoundingBoxXYZ zona, ISet<string> excluir,
            bool incluirVinculos)
            => Recolectar(doc, new[] { zona }, excluir, incluirVinculos);

        /// <summary>
        /// Recolecta en el proyecto anfitrión y, si el usuario lo pide, en sus
        /// vínculos que CRUZAN ALGUNA de las zonas. Los vínculos se buscan una sola
        /// vez para todas las zonas.
        ///
        /// El tope y la deduplicación valen para la LLAMADA, no para cada zona: dos
        /// zonas vecinas no traen el mismo elemento dos veces.
        /// </summary>
        public static EncofraObstaculos Recolectar(Document doc, IEnumerable<BoundingBoxXYZ> zonas, ISet<string> excluir,
            bool incluirVinculos)
        {
            // A null document or zone list gives an empty, non-truncated result instead of an
            // exception.
            var lista = new List<EncofraObstaculo>();
            int omitidos = 0;
            bool truncado = false;
            if (doc == null || zonas == null) return new EncofraObstaculos(lista, false, 0);

            // Keys already emitted in this call; shared by every zone and document, so an element
            // reached from two overlapping zones is kept once.
            var vistos = new HashSet<string>(StringComparer.Ordinal);
            // Panel-key lookup exists only for the host document; links get null and fall back to
            // the host parameter read in AnfitrionDe.
            var claves = new EncofraClaves(doc);
            // Filled lazily at the first zone that needs links and then reused for the remaining
            // zones.
            List<RevitLinkInstance> vinculos = null;

            foreach (var zona in zonas)
            {
                // Null zones are skipped without counting as omitted.
                if (zona == null) continue;
                var contorno = new Outline(new XYZ(zona.Min.X - MARGEN, zona.Min.Y - MARGEN, zona.Min.Z - MARGEN),
                                           new XYZ(zona.Max.X + MARGEN, zona.Max.Y + MARGEN, zona.Max.Z + MARGEN));

                // Host
                truncado |= Cosechar(doc, contorno, null, excluir, lista, null, vistos, claves, ref omitidos);

                // Vínculos
                if (!incluirVinculos) continue;
                // Runs at most once per call; after a failure the empty list stops retries, so
                // that failure is counted only once.
                if (vinculos == null)
                {
                    try
                    {
                        vinculos = new FilteredElementCollector(doc)
                            .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList();
                    }
                    catch (Exception ex)
                    {
                        Perdido("EncofraObstaculos.Recolectar.vinculos", ex, ref omitidos);
                        vinculos = new List<RevitLinkInstance>();
                    }
                }

                // Every link is queried for every zone; deduplication through vistos keeps
                // repeated hits out of the result.
                foreach (var vinculo in vinculos)
                {
                    Document docV; Transform tv;
                    try
                    {
                        // A link without a document or transform, as when it is unloaded, is
                        // skipped silently and not counted as omitted.
                        docV = vinculo.GetLinkDocument();
                        tv = vinculo.GetTotalTransform();
                        if (docV == null || tv == null) continue;
                    }
                    catch (Exception ex)
                    {
                        Perdido("EncofraObstaculos.Recolectar.vinculo", ex, ref omitidos);
                        continue;
                    }

                    // Contorno de ESTA zona, llevado al sistema interno del vínculo.
                    var cv = Transformar(contorno, tv.Inverse);
                    // Counted without a log entry, because Transformar already swallowed the
                    // exception.
                    if (cv == null)
                    {
                        omitidos++;
                        continue;
                    }
                    // The forward transform carries the link solids back into host coordinates;
                    // the link id goes into every key.
                    truncado |= Cosechar(docV, cv, tv, excluir, lista, vinculo.Id, vistos, null, ref omitidos);
                }
            }

            return new EncofraObstaculos(lista, truncado, omitidos);
        }

        /// <summary>
        /// Returns true when the collector hit MAX_POR_DOCUMENTO; a result of exactly the cap is
        /// reported as truncated because the collector cannot say whether more existed.
        /// </summary>
        private static bool Cosechar(Document doc, Outline contorno, Transform aMundo, ISet<string> excluir,
            List<EncofraObstaculo> destino, ElementId vinculoId, ISet<string> vistos, EncofraClaves claves, ref int omitidos)
        {
            List<Element> elementos;
            try
            {
                // The category filter runs before the bounding-box test, and only instances are
                // taken, never types.
                var filtroCat = new ElementMulticategoryFilter(CATEGORIAS);
                elementos = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .WherePasses(filtroCat)
                    .WherePasses(new BoundingBoxIntersectsFilter(contorno))
                    .Take(MAX_POR_DOCUMENTO)   // tope duro: no acumular todo el modelo por cada vínculo
                    .ToList();
            }
            catch (Exception ex)
            {
                Perdido("EncofraObstaculos.Cosechar.recolector", ex, ref omitidos);
                return false;
            }

            // Exclusion and deduplication are checked before the generic and finish filters, so a
            // discarded element still marks its key as seen.
            foreach (var elem in elementos)
            {
                // El vínculo entra en la clave para no mezclar IDs del host y del vínculo.
                string clave = ClaveDe(vinculoId, elem.Id);
                // Keys follow ClaveDe: element 345 in the host is "345", and the same element in
                // link 12 is "L12_345".
                if (excluir != null && excluir.Contains(clave)) continue;
                // Deduplication uses the element key, before a panel key may replace it, so two
                // panels sharing one host each still give obstacles.
                if (!vistos.Add(clave)) continue;
                // Own panels bypass both filters below; a generic model that is not an own panel
                // never becomes an obstacle.
                bool encofradoPropio = EsEncofradoPropio(elem);
                if (EsGenerico(elem) && !encofradoPropio)
                {
                    // Lo genérico que no es tablero propio no se juzga por aquí.
                    continue;
                }
                // Los acabados son contexto y se apartan, salvo los tableros PROPIOS.
                if (!encofradoPropio && EsAcabado(elem)) continue;

                // En los tableros propios la clave pasa a ser la del panel (o la de su anfitrión).
                bool esEncofrado = encofradoPropio;
                if (esEncofrado)
                {
                    // An empty lookup result keeps the element key, so the obstacle is still
                    // identifiable.
                    string deTabla = claves != null ? claves.DePanel(elem) : AnfitrionDe(elem);
                    if (!string.IsNullOrEmpty(deTabla)) clave = deTabla;
                }
                List<Solid> solidos;
                try
                {
                    // Each element contributes its own solids.
                    solidos = EncofraCaras.Solidos(elem);
                }
                catch (Exception ex)
                {
                    Perdido("EncofraObstaculos.Cosechar.solidos", ex, ref omitidos);
                    continue;
                }

                // Rango de secuencia: los tableros propios van al rango 9; el resto, por categoría.
                int secuencia = esEncofrado
                    ? 9
                    : SecuenciaDe(elem);

                // Every solid becomes a separate obstacle sharing the element's key, flag and
                // sequence.
                foreach (var s0 in solidos)
                {
                    Solid s;
                    BoundingBoxXYZ cajaL;
                    try
                    {
                        // Both branches produce a new solid, so the obstacle does not share
                        // geometry with the element.
                        s = aMundo != null ? SolidUtils.CreateTransformed(s0, aMundo) : SolidUtils.Clone(s0);
                    }
                    catch (Exception ex)
                    {
                        Perdido("EncofraObstaculos.Cosechar.transformar", ex, ref omitidos);
                        continue;
                    }
                    // Null or near-zero-volume solids (at most 1e-7) are dropped without counting
                    // as omitted.
                    if (s == null || s.Volume <= 0.0000001) continue;

                    // Box taken from the final solid, so for links it is already in host
                    // coordinates.
                    cajaL = CajaDe(s);
                    if (cajaL == null) { omitidos++; continue; }

                    // Only host obstacles keep an ElementId; a link element's id means nothing in
                    // the host document.
                    destino.Add(new EncofraObstaculo(s, cajaL,
                                                     vinculoId == null ? elem.Id : (ElementId)null, clave,
                                                     esEncofrado, secuencia));
                }
            }
            // True only when the cap was reached.
            return elementos.Count >= MAX_POR_DOCUMENTO;
        }

        /// <summary>La categoría genérica arrastra el grueso del modelo; sólo se cuenta
        /// como obstáculo si además es propio del encofrado (lo crea esta herramienta).</summary>
        private static bool EsGenerico(Element elemento)
        {
            // Category is compared through its numeric id; any failure answers false, so the
            // element is not treated as generic.
            try
            {
                return elemento?.Category != null
                    && ModelExtensions.ElementIdToLong(elemento.Category.Id) == (long)BuiltInCategory.OST_GenericModel;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Los acabados son contexto, no obstáculo.</summary>
        private static bool EsAcabado(Element elemento)
        {
            // A failure answers false, so the element stays an obstacle rather than being set
            // aside as context.
            try { return FinishHelpers.IsFinishElement(elemento); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Secuencia del obstáculo por CATEGORÍA. Si la categoría no se puede saber
        /// o no figura en la tabla, el valor es 9. Nunca permisivo.
        /// </summary>
        private static int SecuenciaDe(Element elemento)
        {
            // An unknown category, a category outside the table and any exception all give 9, the
            // same rank as own panels.
            try
            {
                BuiltInCategory? bic = elemento?.Category == null ? (BuiltInCategory?)null
                    : CategoryExtensions.GetBuiltInCategory(elemento.Category);
                EncofraCategoria? cat = bic == null ? (EncofraCategoria?)null
                    : EncofraModeladoSchema.DesdeRevit(bic.Value);
                return cat.HasValue ? ReglasEncofra.Secuencia(cat.Value) : 9;
            }
            catch (Exception) { return 9; }
        }

        /// <summary>
        /// true si el elemento es un tablero PROPIO del encofrado, el que instala esta misma
        /// herramienta. Se reconoce por su DirectShape con el ApplicationId del encofrado o
        /// por el parámetro TELVIVIO_ENCOFRADO relleno.
        /// </summary>
        private static bool EsEncofradoPropio(Element elemento)
        {
            try
            {
                // Either test is enough: a DirectShape whose ApplicationId matches the fixed tag
                // exactly (ordinal), or a non-blank TELVIVIO_ENCOFRADO value.
                var ds = elemento as DirectShape;
                if (ds != null && string.Equals(ds.ApplicationId, "EVVILIN.ENCOFRA", StringComparison.Ordinal))
                    return true;
                var p = elemento.LookupParameter("TELVIVIO_ENCOFRADO");
                return p != null && !string.IsNullOrWhiteSpace(p.AsString());
            }
            catch (Exception) { return false; }
        }

        /// <summary>Anfitrión del tablero que estorba (TELVIVIO_ENC_ANFITRION_ID), vacío si no se sabe.</summary>
        private static string AnfitrionDe(Element elemento)
        {
            try
            {
                // A missing parameter or a null string both come back as empty, which makes the
                // caller keep the element key.
                var p = elemento.LookupParameter("TELVIVIO_ENC_ANFITRION_ID");
                return p?.AsString() ?? string.Empty;
            }
            catch (Exception) { return string.Empty; }
        }

        // Instancia del VÍNCULO en la clave: dos ElementId iguales en documentos distintos son
        // elementos distintos.
        public static string ClaveDe(ElementId vinculoId, ElementId elementoId) =>
            vinculoId == null ? ModelExtensions.ElementIdToLong(elementoId).ToString(CultureInfo.InvariantCulture)
                              : "L" + ModelExtensions.ElementIdToLong(vinculoId).ToString(CultureInfo.InvariantCulture) +
                                "_" + ModelExtensions.ElementIdToLong(elementoId).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns null for a solid with no edges or when tessellation throws; curved edges are
        /// measured only at their tessellation points.
        /// </summary>
        public static BoundingBoxXYZ CajaDe(Solid s)
        {
            // Caja calculada de los extremos de las aristas teseladas del sólido.
            try
            {
                // Sentinels are replaced by the first point found; algoDatos guards against
                // returning them unchanged.
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                bool algoDatos = false;
                foreach (Edge ed in s.Edges)
                {
                    foreach (var p in ed.Tessellate())
                    {
                        algoDatos = true;
                        if (p.X < minX) minX = p.X;
                        if (p.Y < minY) minY = p.Y;
                        if (p.Z < minZ) minZ = p.Z;
                        if (p.X > maxX) maxX = p.X;
                        if (p.Y > maxY) maxY = p.Y;
                        if (p.Z > maxZ) maxZ = p.Z;
                    }
                }
                // No points means no box; the caller counts that solid as omitted.
                if (!algoDatos) return null;
                return new BoundingBoxXYZ { Min = new XYZ(minX, minY, minZ), Max = new XYZ(maxX, maxY, maxZ) };
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Cajas que SÍ se solapan (con una holgura), para filtrar obstáculos por una zona de trabajo.
        /// </summary>
        public static bool SeCruzan(BoundingBoxXYZ a, BoundingBoxXYZ b, double holgura = 0.01)
        {
            // The slack is subtracted from each Min, so boxes that touch or sit within 0.01 count
            // as crossing: a.Max.X 10 and b.Min.X 10.005 give 9.995 <= 10.
            if (a == null || b == null) return false;
            return a.Min.X - holgura <= b.Max.X && b.Min.X - holgura <= a.Max.X
                && a.Min.Y - holgura <= b.Max.Y && b.Min.Y - holgura <= a.Max.Y
                && a.Min.Z - holgura <= b.Max.Z && b.Min.Z - holgura <= a.Max.Z;
        }

        /// <summary>Caja mínima que engloba a todas.</summary>
        public static BoundingBoxXYZ Unir(IEnumerable<BoundingBoxXYZ> cajas)
        {
            // Null boxes are ignored; boxes (0,0,0)-(1,1,1) and (2,-1,0)-(3,1,1) merge into
            // (0,-1,0)-(3,1,1).
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool algoDatos = false;
            foreach (var c in cajas)
            {
                if (c == null) continue;
                algoDatos = true;
                minX = Math.Min(minX, c.Min.X); minY = Math.Min(minY, c.Min.Y); minZ = Math.Min(minZ, c.Min.Z);
                maxX = Math.Max(maxX, c.Max.X); maxY = Math.Max(maxY, c.Max.Y); maxZ = Math.Max(maxZ, c.Max.Z);
            }
            // An empty sequence, or one holding only nulls, gives null.
            if (!algoDatos) return null;
            return new BoundingBoxXYZ { Min = new XYZ(minX, minY, minZ), Max = new XYZ(maxX, maxY, maxZ) };
        }

        /// <summary>
        /// Lleva un contorno a otro sistema con <paramref name="t"/>: transforma los 8 vértices
        /// y toma el envolvente.
        /// </summary>
        private static Outline Transformar(Outline contorno, Transform t)
        {
            // The result always contains the transformed box and grows under rotation: a 1-wide
            // square turned 45° spans about 1.414. Any exception gives null.
            try
            {
                var a = contorno.MinimumPoint; var b = contorno.MaximumPoint;
                var puntos = new[]
                {
                    new XYZ(a.X, a.Y, a.Z), new XYZ(b.X, a.Y, a.Z), new XYZ(a.X, b.Y, a.Z), new XYZ(b.X, b.Y, a.Z),
                    new XYZ(a.X, a.Y, b.Z), new XYZ(b.X, a.Y, b.Z), new XYZ(a.X, b.Y, b.Z), new XYZ(b.X, b.Y, b.Z)
                }.Select(t.OfPoint).ToList();
                // Min and max are taken per axis over all 8 corners, because a rotation can move
                // any corner to an extreme.
                return new Outline(
                    new XYZ(puntos.Min(p => p.X), puntos.Min(p => p.Y), puntos.Min(p => p.Z)),
                    new XYZ(puntos.Max(p => p.X), puntos.Max(p => p.Y), puntos.Max(p => p.Z)));
            }
            catch (Exception) { return null; }
        }

        // Categorías que SÍ cierran el paso. Todo lo que no figure es vacío aprovechable.
        private static readonly BuiltInCategory[] CATEGORIAS =
        {
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Columns,
            BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_Floors, BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_Stairs, BuiltInCategory.OST_Ramps, BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_GenericModel
        };
    }
}
