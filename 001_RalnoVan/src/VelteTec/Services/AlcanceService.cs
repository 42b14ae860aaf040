/*
 * Measures the box an elevation mark covers. Analizar builds an orthonormal frame from the two
 * clicked points. It gets its elements either from the hand-marked ids, cleaned by Depurar, or
 * from a box sweep in Buscar. It then projects the eight box corners of every element onto that
 * frame to get width, height and depth. When nothing usable remains, the width comes from the mark
 * itself and the height from AltoDelNivel, which finds the gap to the next level above. All
 * lengths are in feet, the internal unit of the Revit API, and the helpers absorb their own
 * failures so Analizar always returns a result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.VelteTec.Logging;
using RalnoVan.VelteTec.Models;

namespace RalnoVan.VelteTec.Services
{
    /// <summary>
    /// @brief Calcula la geometría real de la marca de un alzado: la caja, el sentido y los elementos que caen dentro.
    /// </summary>
    /// <remarks>
    /// Revit no indica dónde empieza o termina un alzado: el ancho es una línea recta entre dos clics y la
    /// altura es un parámetro global de la vista. Para colocar cotas fiables hace falta conocer el edificio
    /// de verdad; este servicio lo mide a partir de los elementos que tocan la marca, o directamente de un
    /// sector marcado a mano por el Modelador, que tiene prioridad total.
    /// </remarks>
    public partial class AlcanceService
    {
        readonly ILogger _logger = Logger.Instance;

        // Holgura con la que se busca, alrededor de la marca, antes de recortar lo que no corresponde.
        const double HolguraPies = 0.16; // 5 cm

        // Margen alrededor del edificio para que las cotas no queden pegadas a sus paredes.
        const double MargenPies = 0.2; // ~60 mm

        // Suelos mínimos: un alzado sin elementos no tiene caja y no debe salir minúsculo.
        const double FondoMinimoPies = 0.66;
        /// <summary>
        /// Floors: height and depth measured from elements never drop below these; in the fallback
        /// the depth is twice FondoMinimoPies, 1.32 ft.
        /// </summary>
        const double AltoMinimoPies = 1.64;

        /// <summary>
        /// @brief Analiza el alcance de la marca y devuelve su geometría junto con la lista de elementos que
        /// quedan dentro.
        /// </summary>
        /// <remarks>
        /// Fuentes, por orden de fiabilidad: los elementos que el Modelador haya marcado a mano; si no hay
        /// ninguno, barrido por caja con <see cref="Autodesk.Revit.DB.BoundingBoxIntersectsFilter"/>.
        /// Las medidas se toman en el plano de la marca con las esquinas de la caja de cada elemento.
        /// </remarks>
        public AlcanceAlzado Analizar(Document doc, View activa, XYZ a, XYZ b, IList<ElementId> marcados)
        {
            var alcance = new AlcanceAlzado {
                Disciplina = LeerDisciplina(activa)
            };

            // Base de la marca: el eje se toma de la línea del usuario, no de la forma de los elementos.
            XYZ horizontal = Horizontal(b - a);
            // If the clicks coincide in plan, Horizontal returns null and the frame falls back to
            // the X axis, so a normal can still be built.
            if (horizontal == null) horizontal = XYZ.BasisX;
            XYZ vertical = XYZ.BasisZ;
            // Right-handed frame: for a mark drawn along +X the normal is X × Z = -Y, so the sign
            // of every depth depends on the click order.
            XYZ normal = horizontal.CrossProduct(vertical).Normalize();

            alcance.EjeX = horizontal;
            alcance.EjeY = vertical;
            alcance.EjeZ = normal;

            // Hand-marked ids win whenever at least one is given, even if Depurar then discards
            // them all; the sweep runs only when the list is null or empty.
            IList<ElementId> ids = marcados != null && marcados.Count > 0
                ? Depurar(doc, marcados)
                : Buscar(doc, activa, a, b);
            alcance.Elementos = ids;
            alcance.CategoriaDominante = CategoriaDominante(doc, ids);

            // Semiancho y centro de la marca.
            double anchoMarca = a.DistanceTo(b) / 2.0;
            // Every corner is measured relative to this midpoint, so lateral offsets are centred
            // on the mark.
            XYZ centroMarca = (a + b) / 2.0;

            // Reached when Depurar discards every marked id or when the sweep finds nothing or
            // fails.
            if (ids.Count == 0)
            {
                // No hay edificio que medir: el alcance es el de la marca, que es lo único que el redactor sabe.
                alcance.Centro = centroMarca;
                // Width is at least 1 ft plus both margins: a 4 ft mark gives 4 + 0.4 = 4.4 ft, a
                // zero-length mark gives 1.4 ft.
                alcance.AnchoPies = Math.Max(anchoMarca * 2.0, 1.0) + MargenPies * 2.0;
                alcance.AltoPies = AltoDelNivel(doc, activa);
                alcance.FondoPies = FondoMinimoPies * 2.0;
                _logger.Information("AlcanceService",
                    "Sin elementos en la marca: se usa el alcance del nivel", null);
                return alcance;
            }

            // Sentinels: any real projection replaces them, so min > max afterwards means no
            // corner was read.
            double minLateral = double.MaxValue, maxLateral = double.MinValue;
            double minVertical = double.MaxValue, maxVertical = double.MinValue;
            double minProfundo = double.MaxValue, maxProfundo = double.MinValue;

            foreach (ElementId id in ids)
            {
                Element el = doc.GetElement(id);
                // Elements deleted since the ids were gathered, or without a model box, are
                // skipped instead of failing the whole measure.
                BoundingBoxXYZ caja = el?.get_BoundingBox(null);
                if (caja == null) continue;

                // Las ocho esquinas de la caja envuelven la geometría del elemento.
                foreach (XYZ esquina in Vertices(caja))
                {
                    // Three dot products with the unit axes give the corner's coordinates in the
                    // mark frame.
                    XYZ desplazamiento = esquina - centroMarca;
                    double lateral = desplazamiento.DotProduct(horizontal);
                    double vertical_ = desplazamiento.DotProduct(vertical);
                    double profundo = desplazamiento.DotProduct(normal);

                    if (lateral < minLateral) minLateral = lateral;
                    if (lateral > maxLateral) maxLateral = lateral;
                    if (vertical_ < minVertical) minVertical = vertical_;
                    if (vertical_ > maxVertical) maxVertical = vertical_;
                    if (profundo < minProfundo) minProfundo = profundo;
                    if (profundo > maxProfundo) maxProfundo = profundo;
                }
            }

            // Only possible when no id yielded an element with a box, since a single corner sets
            // all six bounds.
            if (minLateral > maxLateral)
            {
                // No quedó ningún elemento legible: mismo criterio que el caso sin elementos.
                alcance.Centro = centroMarca;
                alcance.AnchoPies = anchoMarca * 2.0 + MargenPies * 2.0;
                alcance.AltoPies = AltoDelNivel(doc, activa);
                alcance.FondoPies = FondoMinimoPies * 2.0;
                return alcance;
            }

            double anchoBruto = anchoMarca * 2.0 + MargenPies * 2.0;
            // Example: a 10 ft mark gives anchoBruto 10.4, a building spanning 8 ft along the mark
            // gives anchoEdificio 8.4, and the smaller 8.4 is kept. Only when the smaller is 0.5
            // ft or less does the larger win, so a degenerate mark or a paper-thin element cannot
            // collapse the width.
            double anchoEdificio = (maxLateral - minLateral) + MargenPies * 2.0;

            // La marca actúa de límite: si el edificio se sale por algún lado, se respeta el croquis del Modelador.
            alcance.AnchoPies = Math.Min(anchoBruto, anchoEdificio) > 0.5
                ? Math.Min(anchoBruto, anchoEdificio)
                : Math.Max(anchoBruto, anchoEdificio);
            // Example: elements spanning 9 ft vertically give 9.4 ft; a slab 0.3 ft thick gives
            // 0.7, raised to 1.64.
            alcance.AltoPies = Math.Max((maxVertical - minVertical) + MargenPies * 2.0, AltoMinimoPies);
            alcance.FondoPies = Math.Max((maxProfundo - minProfundo) + MargenPies * 2.0, FondoMinimoPies);

            double centroVertical = (minVertical + maxVertical) / 2.0;
            double centroProfundo = (minProfundo + maxProfundo) / 2.0;
            // Along the mark the centre follows the elements when the width comes from them;
            // otherwise it stays at the mark midpoint.
            double centroLateral = alcance.AnchoPies == anchoEdificio ? (minLateral + maxLateral) / 2.0 : 0.0;
            alcance.Centro = centroMarca + horizontal * centroLateral + vertical * centroVertical + normal * centroProfundo;

            _logger.Information("AlcanceService",
                $"Alcance: {ids.Count} elemento(s), ancho={alcance.AnchoM:F2}m alto={alcance.AltoM:F2}m fondo={alcance.FondoM:F2}m");
            return alcance;
        }

        /// <summary>
        /// @brief Se queda sólo con lo que todavía existe, tiene categoría y caja, sin repetidos.
        /// </summary>
        IList<ElementId> Depurar(Document doc, IList<ElementId> marcados)
        {
            // Tracks accepted ids so a repeated id is kept once, at its first position; the result
            // keeps the input order.
            var vistos = new HashSet<ElementId>();
            var validos = new List<ElementId>();
            foreach (ElementId id in marcados)
            {
                if (id == null || id == ElementId.InvalidElementId) continue;
                if (!vistos.Add(id)) continue;

                Element el = doc.GetElement(id);
                // Ids that no longer resolve, and elements without a category, are dropped.
                if (el == null || el.Category == null) continue;
                // An element without a model box could not be measured by Analizar.
                if (el.get_BoundingBox(null) == null) continue;

                validos.Add(id);
            }
            return validos;
        }

        /// <summary>
        /// @brief Recorta por caja orientada los elementos que cortan el alzado: la caja 3D de la vista y el alto
        /// del nivel. Lo que no es de modelo queda fuera por filtro de categoría.
        /// </summary>
        IList<ElementId> Buscar(Document doc, View activa, XYZ a, XYZ b)
        {
            try
            {
                // Axis-aligned box around the two clicks, widened by HolguraPies in X, Y and Z.
                XYZ min = new XYZ(Math.Min(a.X, b.X) - HolguraPies, Math.Min(a.Y, b.Y) - HolguraPies,
                    Math.Min(a.Z, b.Z) - HolguraPies);
                XYZ max = new XYZ(Math.Max(a.X, b.X) + HolguraPies, Math.Max(a.Y, b.Y) + HolguraPies,
                    Math.Max(a.Z, b.Z) + HolguraPies);

                // Un alzado corta el edificio por su nivel: los sótanos y lo de arriba quedan fuera.
                if (activa is ViewPlan plan)
                {
                    // In a plan view the vertical range is replaced: a level at 10 ft with the
                    // next at 20 ft gives Z from 9.84 to 20 ft. Without a level the first click's
                    // Z is the base.
                    double cota = plan.GenLevel?.ProjectElevation ?? a.Z;
                    double alto = AltoDelNivel(doc, activa);
                    min = new XYZ(min.X, min.Y, cota - HolguraPies);
                    max = new XYZ(max.X, max.Y, cota + alto);
                }

                var caja = new Outline(min, max);
                var filtro = new BoundingBoxIntersectsFilter(caja);
                // Scoped to the view, only elements visible in it are considered; a null or
                // template view searches the whole document.
                FilteredElementCollector solape = activa != null && !activa.IsTemplate
                    ? new FilteredElementCollector(doc, activa.Id)
                    : new FilteredElementCollector(doc);

                List<ElementId> ids = solape
                    .WhereElementIsNotElementType()
                    .WherePasses(filtro)
                    .Where(e => e.Category != null && e.Category.CategoryType == CategoryType.Model)
                    .Select(e => e.Id)
                    .ToList();

                _logger.Information("AlcanceService",
                    $"Barrido por caja: {ids.Count} elemento(s)");
                return ids;
            }
            catch (Exception ex)
            {
                _logger.Warning("AlcanceService", "No se pudo barrer la marca: " + ex.Message);
                // A failed sweep returns an empty list, which Analizar treats as the no-elements
                // case.
                return new List<ElementId>();
            }
        }

        /// <summary>
        /// @brief La categoría más frecuente entre los elementos.
        /// </summary>
        string CategoriaDominante(Document doc, IList<ElementId> ids)
        {
            try
            {
                if (ids == null || ids.Count == 0) return string.Empty;
                // Elements without a category name are ignored. GroupBy keeps groups in order of
                // first appearance and OrderByDescending is stable, so on a tie the category met
                // first in ids wins.
                var cuenta = ids
                    .Select(i => doc.GetElement(i)?.Category?.Name)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .GroupBy(n => n)
                    .OrderByDescending(g => g.Count())
                    .FirstOrDefault();
                // Empty string when no id has a named category; any exception gives the same.
                return cuenta?.Key ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// @brief El alto real de la vista: la altura del nivel actual sobre el siguiente. Si no hay siguiente,
        /// 9,84 pies (3 m).
        /// </summary>
        double AltoDelNivel(Document doc, View activa)
        {
            try
            {
                // Only plan views carry a level; any other view gets the 9.84 ft default.
                Level nivel = (activa as ViewPlan)?.GenLevel;
                if (nivel == null) return 9.84;
                var niveles = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .ToList();
                // Index in the elevation-sorted list; the next entry is the nearest level at or
                // above it.
                int i = niveles.FindIndex(l => l.Id == nivel.Id);
                if (i >= 0 && i < niveles.Count - 1) {
                    double alto = niveles[i + 1].Elevation - niveles[i].Elevation;
                    // A gap of 0.3 ft or less is rejected and the default used. Example: levels at
                    // 0, 10 and 20 ft with the view on 10 give 10 ft; the top level has no next
                    // entry and gets 9.84.
                    if (alto > 0.3) return alto;
                }
                return 9.84;
            }
            catch { return 9.84; }
        }

        /// <summary>
        /// @brief Proyecta un vector al plano horizontal. Null si la marca es vertical — no tiene sentido en un
        /// alzado.
        /// </summary>
        static XYZ Horizontal(XYZ v)
        {
            XYZ aplanado = new XYZ(v.X, v.Y, 0);
            // Dropping Z keeps only the plan direction; below 1e-6 ft the clicks coincide in plan
            // and null is returned.
            return aplanado.GetLength() < 1e-6 ? null : aplanado.Normalize();
        }

        /// <summary>
        /// @brief Las ocho esquinas de una caja orientada.
        /// </summary>
        static IEnumerable<XYZ> Vertices(BoundingBoxXYZ caja)
        {
            // Both stored corners are moved to model coordinates first, then each coordinate is
            // sorted so the eight yields cover every min/max combination whichever way the
            // transform flips the axes.
            XYZ mn = caja.Transform.OfPoint(caja.Min);
            XYZ mx = caja.Transform.OfPoint(caja.Max);
            double x0 = Math.Min(mn.X, mx.X), x1 = Math.Max(mn.X, mx.X);
            double y0 = Math.Min(mn.Y, mx.Y), y1 = Math.Max(mn.Y, mx.Y);
            double z0 = Math.Min(mn.Z, mx.Z), z1 = Math.Max(mn.Z, mx.Z);

            yield return new XYZ(x0, y0, z0);
            yield return new XYZ(x1, y0, z0);
            yield return new XYZ(x0, y1, z0);
            yield return new XYZ(x1, y1, z0);
            yield return new XYZ(x0, y0, z1);
            yield return new XYZ(x1, y0, z1);
            yield return new XYZ(x0, y1, z1);
            yield return new XYZ(x1, y1, z1);
        }
    }
}
