/*
 * Collects the solids of structural elements whose bounding boxes touch a work zone, first from
 * the host document and then from every loaded link, and returns them in host coordinates as a
 * single list. Recolectar expands the zone and asks RecolectarDeDocumento to filter each document,
 * turning the zone into link-local space first. Per-element solid lists are kept in a static cache
 * shared across calls. Escuchar hooks application events on the first call, so later edits or
 * deletions drop the affected entries. Failures are logged and counted in Omitidos rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Diagnostics2;

namespace MelmeBex.Helpers.Encofra
{
    /// <summary>
    /// Los sólidos de la zona (modelo y vínculos).
    /// </summary>
    public sealed class EncofradoObstaculos
    {
        /// <summary>
        /// This cap counts solids, not elements. It applies separately to the host and to each
        /// link.
        /// </summary>
        private const int MAX_POR_DOCUMENTO = 600;
        /// <summary>
        /// The zone is widened by this amount on every side, in Revit's internal length units,
        /// before filtering. For example, a zone starting at X = 10 is searched from X = 9.5.
        /// </summary>
        private const double MARGEN = 0.5;

        /// <summary>
        /// Obstacles that come from the cache are the same instances stored there, so several
        /// results can share them.
        /// </summary>
        public IReadOnlyList<Obstaculo> Solidos { get; }
        /// <summary>
        /// True when at least one document reached MAX_POR_DOCUMENTO and stopped adding solids.
        /// </summary>
        public bool Truncado { get; }
        /// <summary>
        /// Counts elements, links or solids that were dropped after an exception, an
        /// untransformable zone or a missing box.
        /// </summary>
        public int Omitidos { get; }

        private EncofradoObstaculos(IReadOnlyList<Obstaculo> solidos, bool truncado, int omitidos)
        {
            Solidos = solidos;
            Truncado = truncado;
            Omitidos = omitidos;
        }

        /// <summary>
        /// A single shared empty result.
        /// </summary>
        public static EncofradoObstaculos Ninguno { get; } =
            new EncofradoObstaculos(new List<Obstaculo>(), false, 0);

        /// <summary>Un sólido obstáculo con su caja y la clave de su elemento.</summary>
        public sealed class Obstaculo
        {
            /// <summary>
            /// The text form of the element id for host elements, or "L{linkId}_{elementId}" for
            /// linked ones (for example "L77_1234").
            /// </summary>
            public string Clave;
            public Solid Solid = null;
            public BoundingBoxXYZ Bbox = null;
        }

        #region Caché entre pasos del panel

        /// <summary>Sólidos de cada elemento, por documento, vínculo y elemento.</summary>
        private static readonly Dictionary<(int, long, long), List<Obstaculo>> Memoria =
            new Dictionary<(int, long, long), List<Obstaculo>>();
        /// <summary>
        /// Holds the ids of link instances that have at least one cached entry. Any change reported
        /// for one of those ids clears the whole cache.
        /// </summary>
        private static readonly HashSet<long> VinculosEnMemoria = new HashSet<long>();
        private const int MAX_EN_MEMORIA = 30000;
        /// <summary>
        /// A running total of the solids across all cached lists, compared against MAX_EN_MEMORIA.
        /// It must be kept in step with every insert and removal.
        /// </summary>
        private static int _solidosEnMemoria;
        /// <summary>
        /// A static flag, so the handlers are attached once per process, on the application of the
        /// first document seen.
        /// </summary>
        private static bool _escuchando;

        public static void Olvidar()
        {
            // Clears every document's entries and resets the counter, so the memory budget starts
            // again from zero.
            Memoria.Clear();
            VinculosEnMemoria.Clear();
            _solidosEnMemoria = 0;
        }

        /// <summary>Invalida la caché cuando se modifica o borra un elemento que estaba en ella,
        /// y la vacía al cerrar un documento.</summary>
        private static void Escuchar(Document doc)
        {
            // If subscribing throws, the flag stays false and the next Recolectar tries again.
            if (_escuchando) return;
            try
            {
                doc.Application.DocumentChanged += AlCambiarDocumento;
                doc.Application.DocumentClosed += (s, e) => Olvidar();
                _escuchando = true;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Encofra", "EncofradoObstaculos.Escuchar", ex);
            }
        }

        private static void AlCambiarDocumento(object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs e)
        {
            if (Memoria.Count == 0) return; // sin caché no hay nada que perder
            try
            {
                // Host cache keys use this document's hash code, so edits in another open document
                // find no matching entries.
                var doc = e.GetDocument();
                var anfitrion = doc.GetHashCode();
                var cambiados = e.GetModifiedElementIds().Concat(e.GetDeletedElementIds());
                foreach (var id in cambiados)
                {
                    long elId = ModelExtensions.ElementIdToLong(id);
                    // Un vínculo recargado o quitado invalida todo: sus transformaciones cambian y el
                    // elemento anfitrión puede no ser ninguno de los que están en la caché.
                    if (VinculosEnMemoria.Contains(elId) || doc.GetElement(id) is RevitLinkType)
                    {
                        // Linked entries are never removed one by one; only clearing everything
                        // invalidates them.
                        Olvidar();
                        return;
                    }
                    // Host elements are stored with -1 as the link component, so only the host's
                    // own entries are removed here.
                    var clave = (anfitrion, -1L, elId);
                    if (Memoria.TryGetValue(clave, out var gastado))
                    {
                        // The counter is decreased before the entry is removed so the budget stays
                        // accurate.
                        _solidosEnMemoria -= gastado.Count;
                        Memoria.Remove(clave);
                    }
                }
            }
            catch (Exception ex)
            {
                // If anything is unclear, the whole cache is dropped so no entry can survive an
                // edit that was missed.
                Olvidar();
                ErrorLogger.LogException("Encofra", "EncofradoObstaculos.AlCambiarDocumento", ex);
            }
        }

        /// <summary>Los sólidos de un elemento, en coordenadas del mundo del anfitrión.</summary>
        private static List<Obstaculo> SolidosDe(
            Element e, Options opts, Transform aMundo, string clave, ref int omitidos)
        {
            var lista = new List<Obstaculo>();
            GeometryElement geom;
            try { geom = e.get_Geometry(opts); }
            catch (Exception ex)
            {
                Perdido("EncofradoObstaculos.geometria", ex, ref omitidos);
                return lista;
            }
            if (geom == null) return lista;
            foreach (var solido in ExtraerSolidos(geom))
            {
                Solid s;
                try
                {
                    // A new solid is made in both branches, so each obstacle holds its own
                    // geometry instead of the element's.
                    s = aMundo != null && !aMundo.IsIdentity
                        ? SolidUtils.CreateTransformed(solido, aMundo)
                        : SolidUtils.Clone(solido);
                }
                catch (Exception ex)
                {
                    Perdido("EncofradoObstaculos.transformar", ex, ref omitidos);
                    continue;
                }
                // This volume floor is checked again because a transform can produce an empty or
                // degenerate solid.
                if (s == null || s.Volume <= 0.0001) continue;
                var caja = EncofradoUtils.SolidBBoxWorld(s);
                // A missing box counts as omitted. The count then changes, so
                // RecolectarDeDocumento does not cache this element.
                if (caja == null) { omitidos++; continue; }
                lista.Add(new Obstaculo { Solid = s, Bbox = caja, Clave = clave });
            }
            return lista;
        }

        #endregion

        /// <summary>
        /// Categorías que pueden estorbar la malla: muros, columnas, vigas, suelos
        /// y cimentación.
        /// </summary>
        public static readonly BuiltInCategory[] CategoriasObstaculo = new[]
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_Columns,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_StructuralFoundation,
        };

        public static EncofradoObstaculos Recolectar(Document doc, BoundingBoxXYZ zonaMundo, ISet<long> excluir)
            => Recolectar(doc, zonaMundo, excluir, CategoriasObstaculo);

        /// <summary>
        /// Recolecta los sólidos de unas categorías dadas (sin ellas, las CategoriasObstaculo)
        /// en el modelo anfitrión y en cada vínculo. <paramref name="zonaMundo"/> en coords del
        /// anfitrión.
        /// </summary>
        public static EncofradoObstaculos Recolectar(Document doc, BoundingBoxXYZ zonaMundo,
            ISet<long> excluir, BuiltInCategory[] categorias)
        {
            var resultado = new List<Obstaculo>();
            int omitidos = 0;
            // Returns an empty result of its own, not Ninguno.
            if (doc == null || zonaMundo == null) return new EncofradoObstaculos(resultado, false, 0);
            if (categorias == null || categorias.Length == 0) categorias = CategoriasObstaculo;

            var mundo = new Outline(
                new XYZ(zonaMundo.Min.X - MARGEN, zonaMundo.Min.Y - MARGEN, zonaMundo.Min.Z - MARGEN),
                new XYZ(zonaMundo.Max.X + MARGEN, zonaMundo.Max.Y + MARGEN, zonaMundo.Max.Z + MARGEN));

            // Subscribes before any entry is cached, so every later edit can invalidate it.
            Escuchar(doc);
            var anfitrion = doc.GetHashCode();
            bool truncado = RecolectarDeDocumento(doc, anfitrion, mundo, null, null, excluir, resultado,
                categorias, ref omitidos);

            List<RevitLinkInstance> vinculos;
            try
            {
                vinculos = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>().ToList();
            }
            catch (Exception ex)
            {
                Perdido("EncofradoObstaculos.Recolectar.vinculos", ex, ref omitidos);
                vinculos = new List<RevitLinkInstance>();
            }
            foreach (var link in vinculos)
            {
                Document linkDoc;
                Transform total;
                Outline outlineLocal;
                try
                {
                    linkDoc = link.GetLinkDocument();
                    total = link.GetTotalTransform();
                    // An unavailable link document or transform skips the link silently, without
                    // counting it in Omitidos.
                    if (linkDoc == null || total == null) continue;
                }
                catch (Exception ex)
                {
                    Perdido("EncofradoObstaculos.Recolectar.vinculo", ex, ref omitidos);
                    continue;
                }
                // Mundo -> local es el inverso del total; se transforman las esquinas.
                outlineLocal = TransformarOutline(mundo, total.Inverse);
                // Sin límites transformados, no recolecta.
                if (outlineLocal == null) { omitidos++; continue; }
                // Passing the total transform brings linked solids back into host coordinates.
                // Passing null for excluir means the exclusion set only filters host elements.
                truncado |= RecolectarDeDocumento(linkDoc, anfitrion, outlineLocal,
                    total, link.Id, null, resultado, categorias, ref omitidos);
            }
            return new EncofradoObstaculos(resultado, truncado, omitidos);
        }

        /// <summary>
        /// Los sólidos del propio anfitrión, en coordenadas del mundo del anfitrión, con su clave.
        /// </summary>
        public static List<Obstaculo> DeAnfitrion(LinkedElementContext ctx)
        {
            var lista = new List<Obstaculo>();
            if (ctx?.Element == null) return lista;
            GeometryElement geom;
            // Medium detail without references, the same options RecolectarDeDocumento uses, so
            // the host solids match the collected ones.
            try { geom = ctx.Element.get_Geometry(new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Medium }); }
            catch (Exception ex) { ErrorLogger.LogException("Encofra", "EncofradoObstaculos.DeAnfitrion", ex); return lista; }
            if (geom == null) return lista;
            foreach (var solido in ExtraerSolidos(geom))
            {
                // With no transform, the element's own solid is used directly and not cloned.
                Solid s = solido;
                if (ctx.LinkTransform != null && !ctx.LinkTransform.IsIdentity)
                {
                    try { s = SolidUtils.CreateTransformed(solido, ctx.LinkTransform); }
                    catch (Exception ex) { ErrorLogger.LogException("Encofra", "EncofradoObstaculos.DeAnfitrion", ex); continue; }
                }
                // Unlike SolidosDe, failures here are only logged, because this method has no
                // Omitidos count to update.
                var caja = EncofradoUtils.SolidBBoxWorld(s);
                if (caja == null) continue;
                lista.Add(new Obstaculo { Solid = s, Bbox = caja, Clave = ctx.ClaveAnfitrion });
            }
            return lista;
        }

        private static void Perdido(string donde, Exception ex, ref int omitidos)
        {
            omitidos++;
            ErrorLogger.LogException("Encofra", donde, ex);
        }

        private static bool RecolectarDeDocumento(Document doc, int anfitrion, Outline outline,
            Transform aMundo, ElementId vinculoId, ISet<long> excluir,
            List<Obstaculo> destino, BuiltInCategory[] categorias, ref int omitidos)
        {
            List<Element> elementos;
            try
            {
                // The bounding-box filter only preselects elements. Solids themselves are never
                // clipped to the zone.
                elementos = new FilteredElementCollector(doc)
                    .WherePasses(new ElementMulticategoryFilter(categorias))
                    .WhereElementIsNotElementType()
                    .WherePasses(new BoundingBoxIntersectsFilter(outline))
                    .ToElements().ToList();
            }
            catch (Exception ex)
            {
                Perdido("EncofradoObstaculos.RecolectarDeDocumento", ex, ref omitidos);
                return false;
            }

            // Con más elementos que presupuesto, los más cercanos al centro de la zona van primero.
            if (elementos.Count > MAX_POR_DOCUMENTO)
            {
                // The center is in the outline's own space, which is link-local for links,
                // matching the element boxes read from that document.
                var centroZona = (outline.MinimumPoint + outline.MaximumPoint) * 0.5;
                elementos = elementos.OrderBy(e => DistanciaAZona(e, centroZona)).ToList();
            }

            var opts = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Medium };
            // The budget is counted from what is already in destino. For example, with 250 host
            // solids, a link may add solids until there are 850.
            int tope = destino.Count + MAX_POR_DOCUMENTO;
            foreach (var el in elementos)
            {
                // Stops before touching any more elements once the budget is used, and reports
                // truncation.
                if (destino.Count >= tope) return true;
                if (excluir != null && excluir.Contains(ModelExtensions.ElementIdToLong(el.Id))) continue;
                // DirectShapes created under this application id are skipped.
                if (el is DirectShape ds && ds.ApplicationId == "EVVILIN_ENCOFRADO") continue;
                // Panel de encofrado ya colocado (marcado con el parámetro TELVIVIO_ENCOFRADO):
                // no es un obstáculo.
                if (EsPanelDeEncofra(el)) continue;
                var clave = vinculoId == null
                    ? ModelExtensions.ElementIdToLong(el.Id).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : $"L{ModelExtensions.ElementIdToLong(vinculoId)}_{ModelExtensions.ElementIdToLong(el.Id)}";
                // The link instance id is part of the key because two instances of the same link
                // document have different transforms and need separate solids.
                var claveMemoria = (anfitrion, vinculoId == null ? -1L : ModelExtensions.ElementIdToLong(vinculoId), ModelExtensions.ElementIdToLong(el.Id));
                if (!Memoria.TryGetValue(claveMemoria, out var solidos))
                {
                    // A change in omitidos during SolidosDe marks a partial result for this
                    // element.
                    int omitidosAntes = omitidos;
                    solidos = SolidosDe(el, opts, aMundo, clave, ref omitidos);
                    // No se guarda lo recogido con fallos ni lo que desborda el tope de la caché.
                    if (omitidos == omitidosAntes && _solidosEnMemoria + solidos.Count <= MAX_EN_MEMORIA)
                    {
                        // Whether or not it is cached, the freshly computed list is still used
                        // below.
                        Memoria[claveMemoria] = solidos;
                        _solidosEnMemoria += solidos.Count;
                        // Registers the link so that a change to its instance clears the cache.
                        if (vinculoId != null) VinculosEnMemoria.Add(ModelExtensions.ElementIdToLong(vinculoId));
                    }
                }
                foreach (var s in solidos)
                {
                    // Checked per solid too, so one element with many solids cannot push past the
                    // budget.
                    if (destino.Count >= tope) return true;
                    destino.Add(s);
                }
            }
            return false;
        }

        /// <summary>Panel de encofrado ya colocado, por el parámetro de instancia que
        /// lo marca. Ausente o vacío = no lo es; un throw no impide recolectar.</summary>
        private static bool EsPanelDeEncofra(Element e)
        {
            try
            {
                var p = e.LookupParameter("TELVIVIO_ENCOFRADO");
                // A parameter that exists but is empty does not mark the element as a panel.
                return p != null && !string.IsNullOrEmpty(p.AsString());
            }
            catch (Exception) { return false; }
        }

        /// <summary>Distancia del centro del elemento al de la zona.</summary>
        private static double DistanciaAZona(Element e, XYZ centroZona)
        {
            try
            {
                var bb = e.get_BoundingBox(null);
                // Elements with no box sort last when the list is trimmed to the budget.
                if (bb == null) return double.MaxValue;
                return ((bb.Min + bb.Max) * 0.5).DistanceTo(centroZona);
            }
            catch (Exception) { return double.MaxValue; }
        }

        /// <summary>
        /// Caja del mundo transformada al espacio local del vínculo: se transforman sus 8
        /// esquinas y se acota por ellas.
        /// </summary>
        private static Outline TransformarOutline(Outline mundo, Transform aLocal)
        {
            try
            {
                var min = mundo.MinimumPoint;
                var max = mundo.MaximumPoint;
                var esquinas = new[]
                {
                    new XYZ(min.X, min.Y, min.Z), new XYZ(max.X, min.Y, min.Z),
                    new XYZ(min.X, max.Y, min.Z), new XYZ(max.X, max.Y, min.Z),
                    new XYZ(min.X, min.Y, max.Z), new XYZ(max.X, min.Y, max.Z),
                    new XYZ(min.X, max.Y, max.Z), new XYZ(max.X, max.Y, max.Z),
                };
                // Taking the min and max over all eight corners keeps the whole rotated zone
                // inside. A rotated zone therefore produces a larger local box.
                var locales = esquinas.Select(aLocal.OfPoint).ToList();
                return new Outline(
                    new XYZ(locales.Min(p => p.X), locales.Min(p => p.Y), locales.Min(p => p.Z)),
                    new XYZ(locales.Max(p => p.X), locales.Max(p => p.Y), locales.Max(p => p.Z)));
            }
            catch (Exception) { return null; }
        }

        private static IEnumerable<Solid> ExtraerSolidos(GeometryElement geom)
        {
            foreach (var obj in geom)
            {
                // Only one level of GeometryInstance is expanded; deeper nesting is not visited.
                if (obj is Solid s && s.Volume > 0.0001) { yield return s; continue; }
                if (obj is GeometryInstance gi)
                {
                    GeometryElement inst;
                    try { inst = gi.GetInstanceGeometry(); }
                    catch (Exception ex) { ErrorLogger.LogException("Encofra", "EncofradoObstaculos.ExtraerSolidos", ex); inst = null; }
                    if (inst == null) continue;
                    foreach (var o2 in inst)
                        if (o2 is Solid s2 && s2.Volume > 0.0001) yield return s2;
                }
            }
        }
    }
}
