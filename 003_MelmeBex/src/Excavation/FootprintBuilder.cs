/*
 * Gathers building and site elements from the host model and from every loaded link, converts
 * their extents to host-space metres, groups them by category and measures how they meet the
 * terrain mesh, then decides which ones to suggest for excavation. CollectFootprints runs the
 * steps in order. RecogerEn fills one shared candidate list, and MarcarIntersecciones then flags
 * host elements that meet the excavation. MarcarSoloCorte settles the slab and Vias candidates,
 * and the remaining groups are judged against the terrain or the lowest suggested slab above them.
 * The public builders turn the chosen candidates into cut planes, footprints with bottom levels,
 * or a volume below ground, all through GetElementSolids. Revit geometry is read in feet and
 * converted to metres with M.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Addin.BrickPlacement;
using Annotations;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Excavation
{
    /// <summary>
    /// Selección de los elementos que intervienen en la excavación.
    /// <para>
    /// Recoge los elementos del modelo activo y de los vínculos RVT cargados
    /// que quedan sobre la malla del terreno y los clasifica por grupo
    /// (losas, zapatas, vigas, columnas, muros, vías y otros). Para cada uno
    /// mide si toca el terreno y su separación a él, y a partir de ellos
    /// obtiene huellas, planos de fondo y el volumen bajo el terreno.
    /// </para>
    /// <para>
    /// Los elementos de los vínculos se transforman al sistema del documento
    /// anfitrión con su <see cref="Transform"/> (jerarquía plana: los vínculos
    /// anidados no son recurrentes).
    /// </para>
    /// </summary>
    public static class FootprintBuilder
    {
        /// <summary>Pies de Revit a metros.</summary>
        private const double M = 0.3048;

        /// <summary>Altura máxima (m) sobre el terreno para considerar que un elemento apoya en él.</summary>
        private const double Apoyo = 1.5;

        /// <summary>Separación vertical (m) a partir de la cual un elemento inferior deja tapado al superior.</summary>
        private const double EntrePiso = 1.0;

        /// <summary>
        /// Categorías a inspeccionar. Las nombradas por string pueden no
        /// cargarse si Revit no expone algún enum concreto en esta versión,
        /// así que se descartan aquí y no en mitad de la consulta.
        /// </summary>
        private static readonly BuiltInCategory[] Categorias = new[]
        {
            BuiltInCategory.OST_Floors,       BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_Walls,        BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_Ramps,        BuiltInCategory.OST_GenericModel
        }.Concat(EnumerarCategorias(StringTable.GetCachedString1119(),
                                    StringTable.GetCachedString1120())).ToArray();

        /// <summary>
        /// Parses each name as a BuiltInCategory and yields only the ones that parse. A name the
        /// running Revit does not define is dropped silently, so the static category array still
        /// builds. Categories obtained this way reach the default branch of RecogerEn's switch and
        /// are grouped as Vias.
        /// </summary>
        private static IEnumerable<BuiltInCategory> EnumerarCategorias(params string[] nombres)
        {
            foreach (var nombre in nombres)
                if (System.Enum.TryParse(nombre, out BuiltInCategory c)) yield return c;
        }

        /// <summary>
        /// Recoge y clasifica los elementos del modelo y de sus vínculos, marca
        /// los que cortan la excavación y devuelve los sugeridos, ordenados por
        /// grupo, cota inferior y nombre.
        /// </summary>
        public static List<PlatformCandidate> CollectFootprints(
            Document doc, Element excavacion, TriangleMesh2 malla, double baseM)
        {
            // One shared list that RecogerEn fills and that every later step reads and changes in
            // place; flags set on a candidate here carry through to the final selection.
            var lista = new List<PlatformCandidate>();
            // Host pass: a null transform and null link name keep coordinates in host space and
            // leave Vinculo null.
            RecogerEn(doc, null, null, malla, lista);
            // Runs before any link is read, and it only takes candidates with a null Vinculo, so
            // linked elements are never marked here; for them only MedirContacto sets Toca.
            MarcarIntersecciones(doc, excavacion, lista);
            foreach (RevitLinkInstance enlace in new FilteredElementCollector(doc)
                                                     .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                // GetLinkDocument returns null for a link that is not loaded; such links are
                // skipped instead of stopping the collection.
                var vinculado = enlace.GetLinkDocument();
                if (vinculado is null) continue;
                // GetTotalTransform maps link coordinates into the host, and the link title
                // becomes the suffix of each candidate's name.
                RecogerEn(vinculado, enlace.GetTotalTransform(), vinculado.Title, malla, lista);
            }

            // Slabs and Vias are settled first, as a set, because the other groups use their
            // Sugerida and SoloCorte flags as platform levels.
            var libres = lista.Where(EsGrupoLibre).ToList();
            MarcarSoloCorte(libres);

            var sugeridos = new List<PlatformCandidate>();
            foreach (var elemento in lista)
            {
                // For slabs and Vias, MarcarSoloCorte has already decided the suggestion; here
                // they are only gathered.
                if (EsGrupoLibre(elemento))
                {
                    if (elemento.Sugerida) sugeridos.Add(elemento);
                }
                else if (elemento.Grupo == RouteGroup.Otros)
                {
                    // Ramps, stairs and generic models are always cut-only and are suggested only
                    // when some edge dips below the terrain.
                    elemento.SoloCorte = true;
                    elemento.Sugerida = elemento.Toca;
                    if (elemento.Toca) sugeridos.Add(elemento);
                }
                else
                {
                    // The remaining groups are judged at the plan centre of their bounding box.
                    double cx = (elemento.MinX + elemento.MaxX) / 2.0;
                    double cy = (elemento.MinY + elemento.MaxY) / 2.0;
                    double terreno = malla.InterpolateZ(cx, cy);
                    // Lowest platform level among suggested, non-cut-only slab or Vias candidates
                    // whose box covers the centre, taken as their bottom minus baseM; NaN when no
                    // platform covers the centre.
                    double plataforma = libres
                        .Where(l => l.Sugerida && !l.SoloCorte
                                    && l.MinX <= cx && l.MaxX >= cx && l.MinY <= cy && l.MaxY >= cy)
                        .Select(l => l.CotaInferior - baseM)
                        .DefaultIfEmpty(double.NaN)
                        .Min();
                    // Takes the lower of terrain and platform, falls back to whichever is defined,
                    // and stays NaN only when both are NaN.
                    double referencia = double.IsNaN(terreno) ? plataforma
                                      : double.IsNaN(plataforma) ? terreno
                                      : Math.Min(terreno, plataforma);
                    // Example: terrain 100.00 and a slab bottom of 99.20 with baseM 0.20 give a
                    // reference of 99.00, so a footing with its bottom at 98.90 passes (98.90 ≤
                    // 98.95) and one at 98.97 does not.
                    bool bajoReferencia = !double.IsNaN(referencia) && elemento.CotaInferior <= referencia - 0.05;
                    // Skipped unless it touches the ground or sits at least 5 cm below the
                    // reference.
                    if (!elemento.Toca && !bajoReferencia) continue;
                    elemento.Sugerida = true;
                    sugeridos.Add(elemento);
                }
            }

            // Sorted by the numeric order of RouteGroup, then by bottom level ascending, then by
            // name using the current culture's comparison.
            return sugeridos.OrderBy(e => e.Grupo)
                            .ThenBy(e => e.CotaInferior)
                            .ThenBy(e => e.Nombre, StringComparer.CurrentCulture)
                            .ToList();
        }

        /// <summary>
        /// Slabs and Vias are the free groups. MarcarSoloCorte settles them, and CollectFootprints
        /// then uses them as platforms for the other groups.
        /// </summary>
        private static bool EsGrupoLibre(PlatformCandidate e) =>
            e.Grupo == RouteGroup.Losas || e.Grupo == RouteGroup.Vias;

        /// <summary>
        /// Marca como solo corte los elementos cuya huella queda cubierta por
        /// otros más bajos, o tapada por uno separado más de un entrepiso, y
        /// decide a partir de ello si se sugieren.
        /// </summary>
        private static void MarcarSoloCorte(List<PlatformCandidate> lista)
        {
            // Contours are built once per element and looked up later, since every sample point of
            // every element tests against the contours of all the others and each build reads
            // solids from Revit.
            var contornos = lista.ToDictionary(e => e, ObtenerContornos);
            foreach (var elemento in lista)
            {
                bool tapado = false;
                int cubiertos = 0;
                int total = 0;
                foreach (var (x, y) in PuntosInteriores(contornos[elemento]))
                {
                    total++;
                    bool cubierto = false;
                    foreach (var otro in lista)
                    {
                        // Only strictly lower elements can cover a point: one whose bottom lies
                        // within 5 mm of this element's bottom, or above it, is ignored, which
                        // also rules out the element itself.
                        if (ReferenceEquals(otro, elemento) || otro.CotaInferior >= elemento.CotaInferior - 0.005)
                            continue;
                        // A cheap test against the other element's box, widened by 2 cm, runs
                        // before the contour distance test.
                        if (x < otro.MinX - 0.02 || x > otro.MaxX + 0.02
                            || y < otro.MinY - 0.02 || y > otro.MaxY + 0.02)
                            continue;
                        // The sample counts only when one of the other element's contours gives a
                        // signed boundary distance of at most 2 cm there.
                        if (!CercaDeContorno(contornos[otro], x, y)) continue;
                        // A lower element whose top lies more than EntrePiso below this bottom
                        // hides the whole element at once. Example: a bottom at 3.0 m over a top
                        // at 1.5 m leaves a 1.5 m gap, so the element is hidden and sampling
                        // stops.
                        if (elemento.CotaInferior - otro.CotaSuperior > EntrePiso)
                        {
                            tapado = true;
                            break;
                        }
                        // Covered at this point, but the loop keeps checking the other elements in
                        // case one of them hides the element.
                        cubierto = true;
                    }
                    if (tapado) break;
                    if (cubierto) cubiertos++;
                }
                // Because && binds before ||, the element is cut-only when it is hidden, or when
                // it has at least one sample and every sample was covered. An element with no
                // sample points is never cut-only.
                elemento.SoloCorte = tapado || total > 0 && cubiertos == total;
                // A cut-only element is suggested only if it touches the ground. Any other element
                // is also suggested when its smallest clearance above the ground is at most Apoyo,
                // 1.5 m.
                elemento.Sugerida = elemento.SoloCorte
                    ? elemento.Toca
                    : elemento.Toca || elemento.Separacion <= Apoyo;
            }
        }

        /// <summary>
        /// Contornos en planta de las caras inferiores del elemento; si no hay
        /// ninguna válida, su rectángulo envolvente.
        /// </summary>
        private static List<Polygon2D> ObtenerContornos(PlatformCandidate elemento)
        {
            var contornos = new List<Polygon2D>();
            foreach (Solid solido in GetElementSolids(elemento))
            {
                foreach (Face cara in solido.Faces)
                {
                    // Keeps only planar faces whose normal has Z at most -0.3, that is, bottoms
                    // tilted no more than about 72.5° from horizontal; side and top faces are
                    // skipped.
                    if (!(cara is PlanarFace plana) || plana.FaceNormal.Z > -0.3) continue;
                    // Only the largest loop of each face is kept, so openings in a bottom face add
                    // no contours.
                    var poligono = PoligonoMayor(plana.GetEdgesAsCurveLoops());
                    if (poligono != null && poligono.Valido) contornos.Add(poligono);
                }
            }
            // The box rectangle stands in when no bottom face yields a valid polygon, so every
            // element has at least one contour to sample.
            if (contornos.Count == 0)
                contornos.Add(Polygon2D.FromRectangle(elemento.MinX, elemento.MinY, elemento.MaxX, elemento.MaxY));
            return contornos;
        }

        /// <summary>
        /// Puntos de muestreo de los contornos: a lo largo de cada borde,
        /// desplazados 2 cm hacia dentro, y en una rejilla interior de 0,5 m.
        /// </summary>
        private static IEnumerable<(double X, double Y)> PuntosInteriores(List<Polygon2D> contornos)
        {
            foreach (var poligono in contornos)
            {
                for (int i = 0; i < poligono.Cantidad; i++)
                {
                    // The modulo wraps the last vertex back to the first, so the closing edge is
                    // sampled too.
                    int siguiente = (i + 1) % poligono.Cantidad;
                    double dx = poligono.GetVertexX(siguiente) - poligono.GetVertexX(i);
                    double dy = poligono.GetVertexY(siguiente) - poligono.GetVertexY(i);
                    double largo = Math.Sqrt(dx * dx + dy * dy);
                    // Zero-length edges are skipped to avoid dividing by zero below.
                    if (largo < 1e-09) continue;
                    // Left-hand unit normal scaled to 2 cm. It points inward for a
                    // counterclockwise contour, and any shifted point that lands outside is
                    // dropped by ContainsPoint.
                    double nx = -dy / largo * 0.02;
                    double ny = dx / largo * 0.02;
                    // Each edge gets at least one sample, spaced at most 0.25 m apart. A 1 m edge
                    // gives 4 samples at t = 0, 0.25, 0.5 and 0.75; its end point is the next
                    // edge's start.
                    int pasos = Math.Max(1, (int)Math.Ceiling(largo / 0.25));
                    for (int k = 0; k < pasos; k++)
                    {
                        double t = (double)k / pasos;
                        double x = poligono.GetVertexX(i) + t * dx + nx;
                        double y = poligono.GetVertexY(i) + t * dy + ny;
                        if (poligono.ContainsPoint(x, y)) yield return (x, y);
                    }
                }
                // The grid starts 0.25 m inside the box and steps 0.5 m. A 1 m by 1 m contour gets
                // samples at 0.25 and 0.75 on each axis, four in all, and only points inside the
                // contour are kept.
                for (double x = poligono.MinX + 0.25; x < poligono.MaxX; x += 0.5)
                    for (double y = poligono.MinY + 0.25; y < poligono.MaxY; y += 0.5)
                        if (poligono.ContainsPoint(x, y)) yield return (x, y);
            }
        }

        /// <summary>
        /// True when the signed boundary distance from any contour to the point is at most 2 cm.
        /// </summary>
        private static bool CercaDeContorno(List<Polygon2D> contornos, double x, double y) =>
            contornos.Any(p => p.SignedDistanceToBoundary(x, y, out _, out _) <= 0.02);

        /// <summary>
        /// Marca como que tocan los elementos del modelo activo, aún no
        /// marcados y a la altura del terreno, que intersecan la excavación.
        /// </summary>
        private static void MarcarIntersecciones(Document doc, Element excavacion, List<PlatformCandidate> lista)
        {
            // When the excavation is a TopographySurface, no intersection test runs and no flag
            // changes.
            if (excavacion is TopographySurface) return;
            // Host candidates not yet touching whose bottom lies below the highest sampled ground
            // under them plus 5 cm.
            var pendientes = lista
                .Where(e => !e.Toca && e.Vinculo is null && e.CotaInferior < e.TechoNatural + 0.05)
                .ToList();
            if (pendientes.Count == 0) return;
            // Any Revit application exception from the query is swallowed, leaving every pending
            // candidate unmarked.
            try
            {
                // The collector only looks at the pending ids and keeps those that intersect the
                // excavation; ids are compared as longs through ElementIdToLong.
                var ids = new HashSet<long>(
                    new FilteredElementCollector(doc, pendientes.Select(e => e.Id).ToList())
                        .WherePasses(new ElementIntersectsElementFilter(excavacion))
                        .ToElementIds()
                        .Select(id => ModelExtensions.ElementIdToLong(id)));
                foreach (var elemento in pendientes)
                    if (ids.Contains(ModelExtensions.ElementIdToLong(elemento.Id))) elemento.Toca = true;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
            }
        }

        /// <summary>
        /// An OR of one category filter per entry in Categorias, built anew for each document
        /// collected.
        /// </summary>
        private static ElementFilter CrearFiltroCategorias() =>
            new LogicalOrFilter(Categorias.Select(c => (ElementFilter)new ElementCategoryFilter(c)).ToList());

        /// <summary>
        /// Recoge los elementos de <paramref name="doc"/> que caen sobre la
        /// malla del terreno y no quedan más de <see cref="Apoyo"/> por encima
        /// de él, con sus cotas en el sistema del documento anfitrión.
        /// </summary>
        private static void RecogerEn(
            Document doc, Transform? transformacion, string? vinculo, TriangleMesh2 malla, List<PlatformCandidate> lista)
        {
            // Element instances only; element types are excluded.
            foreach (Element e in new FilteredElementCollector(doc).WherePasses(CrearFiltroCategorias())
                                                                     .WhereElementIsNotElementType())
            {
                // DirectShapes and elements accepted by ExcavationBuilder.HasExcavationPrefix are
                // never candidates.
                if (e is DirectShape || ExcavationBuilder.HasExcavationPrefix(e)) continue;
                // With a null view, get_BoundingBox gives the model box. Elements without a box or
                // without a category cannot be placed or grouped, so they are skipped.
                BoundingBoxXYZ caja = e.get_BoundingBox(null);
                if (caja is null || e.Category is null) continue;

                // Gives axis-aligned extents in host coordinates, in metres.
                Extremos(caja, transformacion, out double minX, out double minY, out double minZ,
                         out double maxX, out double maxY, out double maxZ);
                // The plan box must overlap the mesh extents.
                if (maxX < malla.MinX || minX > malla.MaxX || maxY < malla.MinY || minY > malla.MaxY)
                    continue;

                double techo = TerrenoMaximo(malla, minX, minY, maxX, maxY);
                // Skipped when no grid sample falls on the mesh (NaN), or when the bottom floats
                // more than Apoyo above the highest ground sample.
                if (double.IsNaN(techo) || minZ > techo + Apoyo) continue;

                // For built-in categories the category id holds the enum value, so it converts
                // straight to BuiltInCategory.
                var categoria = (BuiltInCategory)(int)ModelExtensions.ElementIdToLong(e.Category.Id);
                RouteGroup grupo;
                switch (categoria)
                {
                    case BuiltInCategory.OST_Floors:
                        // Floors whose bottom lies more than 1 m below the ground at the box
                        // centre become Entrepisos. All others, including those whose centre
                        // misses the mesh, become Losas.
                        double terreno = malla.InterpolateZ((minX + maxX) / 2.0, (minY + maxY) / 2.0);
                        grupo = !double.IsNaN(terreno) && minZ < terreno - 1.0
                            ? RouteGroup.Entrepisos
                            : RouteGroup.Losas;
                        break;
                    case BuiltInCategory.OST_StructuralFoundation:
                        grupo = RouteGroup.Zapatas;
                        break;
                    case BuiltInCategory.OST_StructuralFraming:
                        grupo = RouteGroup.Vigas;
                        break;
                    case BuiltInCategory.OST_StructuralColumns:
                        grupo = RouteGroup.Columnas;
                        break;
                    case BuiltInCategory.OST_Walls:
                        grupo = RouteGroup.Muros;
                        break;
                    case BuiltInCategory.OST_Ramps:
                    case BuiltInCategory.OST_GenericModel:
                    case BuiltInCategory.OST_Stairs:
                        grupo = RouteGroup.Otros;
                        break;
                    // Only categories outside the named cases reach here, which are those added
                    // through EnumerarCategorias.
                    default:
                        grupo = RouteGroup.Vias;
                        break;
                }

                // An identity transform is stored as null, so GetElementSolids skips transforming
                // for host elements and for links placed at the origin.
                var candidato = new PlatformCandidate
                {
                    Id = e.Id, Documento = doc,
                    Transformacion = transformacion != null && !transformacion.IsIdentity ? transformacion : null,
                    Vinculo = vinculo, Grupo = grupo,
                    CotaInferior = minZ, CotaSuperior = maxZ,
                    MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY,
                    TechoNatural = techo
                };
                // The type's name is used, or the element's own name when the element has no type.
                string tipo = doc.GetElement(e.GetTypeId())?.Name ?? e.Name;
                candidato.Tipo = tipo;
                // The label is built from a format string holding the type and the bottom level in
                // metres; linked elements get a separator and the link title appended.
                candidato.Nombre = string.Format(StringTable.GetCachedString1118(), tipo, minZ)
                                   + (vinculo == null ? string.Empty : StringTable.GetString442() + vinculo);
                MedirContacto(candidato, malla, out bool toca, out double separacion);
                candidato.Toca = toca;
                candidato.Separacion = separacion;
                lista.Add(candidato);
            }
        }

        /// <summary>Cota máxima del terreno en una rejilla de 5 × 5 puntos del rectángulo.</summary>
        private static double TerrenoMaximo(TriangleMesh2 malla, double minX, double minY, double maxX, double maxY)
        {
            // Stays NaN until the first sample lands on the mesh, so an all-NaN result means the
            // box misses the ground.
            double maximo = double.NaN;
            for (int i = 0; i <= 4; i++)
            {
                for (int j = 0; j <= 4; j++)
                {
                    // i and j run from 0 to 4, so samples fall at 0, 1/4, 1/2, 3/4 and 1 of each
                    // side, corners included.
                    double z = malla.InterpolateZ(minX + (maxX - minX) * i / 4.0, minY + (maxY - minY) * j / 4.0);
                    if (!double.IsNaN(z) && (double.IsNaN(maximo) || z > maximo)) maximo = z;
                }
            }
            return maximo;
        }

        /// <summary>
        /// Recorre las aristas del elemento cada 0,25 m: indica si alguna queda
        /// bajo el terreno y la menor separación sobre él.
        /// </summary>
        private static void MedirContacto(PlatformCandidate elemento, TriangleMesh2 malla, out bool toca, out double separacion)
        {
            toca = false;
            // Stays at infinity when no sampled point lies over the mesh.
            separacion = double.PositiveInfinity;
            foreach (Solid solido in GetElementSolids(elemento))
            {
                foreach (Edge arista in solido.Edges)
                {
                    IList<XYZ> puntos;
                    try
                    {
                        puntos = arista.Tessellate();
                    }
                    catch (Autodesk.Revit.Exceptions.ApplicationException)
                    {
                        continue;
                    }
                    for (int j = 0; j < puntos.Count; j++)
                    {
                        XYZ inicio = puntos[j];
                        // The last tessellation point pairs with itself and is sampled once.
                        XYZ fin = j + 1 < puntos.Count ? puntos[j + 1] : inicio;
                        // Spacing is measured in metres: a 1 ft segment (0.3048 m) gives
                        // ceil(1.219) = 2 samples.
                        int pasos = Math.Max(1, (int)Math.Ceiling(inicio.DistanceTo(fin) * M / 0.25));
                        for (int n = 0; n < pasos; n++)
                        {
                            // Samples start at the segment's start and stop short of its end,
                            // which the next segment covers.
                            XYZ punto = inicio + (fin - inicio) * ((double)n / pasos);
                            double terreno = malla.InterpolateZ(punto.X * M, punto.Y * M);
                            if (double.IsNaN(terreno)) continue;
                            double holgura = punto.Z * M - terreno;
                            // A point more than 1 cm below the ground counts as contact; smaller
                            // dips are tolerated.
                            if (holgura < -0.01) toca = true;
                            // Negative clearance is clamped to zero, so touching points give a
                            // separation of 0.
                            separacion = Math.Min(separacion, Math.Max(0.0, holgura));
                        }
                        // Returns once contact is found, after finishing the current segment;
                        // separacion then holds the minimum over the points seen so far.
                        if (toca) return;
                    }
                }
            }
        }

        /// <summary>
        /// Planos de las caras inferiores de los elementos, con su pendiente y
        /// su cota respecto de <paramref name="baseM"/>.
        /// </summary>
        public static List<Platform> BuildCutPlanes(IEnumerable<PlatformCandidate> elementos, double baseM)
        {
            var planos = new List<Platform>();
            foreach (var elemento in elementos)
            {
                foreach (Solid solido in GetElementSolids(elemento))
                {
                    foreach (Face cara in solido.Faces)
                    {
                        // Same downward-face rule as ObtenerContornos, so planes and sampled
                        // contours come from the same faces.
                        if (!(cara is PlanarFace plana) || plana.FaceNormal.Z > -0.3) continue;
                        var contorno = PoligonoMayor(plana.GetEdgesAsCurveLoops());
                        if (contorno == null || !contorno.Valido) continue;
                        XYZ normal = plana.FaceNormal;
                        XYZ origen = plana.Origin;
                        // Solving n·(p − o) = 0 for z gives slopes −nx/nz and −ny/nz and the
                        // height at plan origin (0, 0); nz ≤ −0.3, so it is never zero. Example:
                        // normal (0.6, 0, −0.8) through (10, 0, 5) ft gives GradientX 0.75 and an
                        // elevation of −2.5 ft, that is −0.762 m minus baseM.
                        var plano = new Platform
                        {
                            Nombre = elemento.Nombre,
                            Origen = ModelExtensions.ElementIdToLong(elemento.Id),
                            GradientX = -normal.X / normal.Z,
                            GradientY = -normal.Y / normal.Z,
                            Elevation = (origen.Z + (normal.X * origen.X + normal.Y * origen.Y) / normal.Z) * M - baseM
                        };
                        // Each bottom face becomes its own Platform with one contour.
                        plano.Contornos.Add(contorno);
                        planos.Add(plano);
                    }
                }
            }
            return planos;
        }

        /// <summary>Huella en planta y cota de fondo de cada elemento.</summary>
        public static List<StructureSite> BuildFootprintSolids(IEnumerable<PlatformCandidate> elementos)
        {
            var sitios = new List<StructureSite>();
            foreach (var elemento in elementos)
            {
                // CotaFondo starts at positive infinity so the first solid with edge points sets
                // it.
                var sitio = new StructureSite
                {
                    Nombre = elemento.Nombre,
                    Origen = ModelExtensions.ElementIdToLong(elemento.Id),
                    CotaFondo = double.PositiveInfinity
                };
                foreach (Solid solido in GetElementSolids(elemento))
                {
                    var puntos = PuntosDeAristas(solido);
                    if (puntos.Count == 0) continue;
                    // An absolute bottom level in metres; unlike BuildCutPlanes, no base is
                    // subtracted.
                    sitio.CotaFondo = Math.Min(sitio.CotaFondo, puntos.Min(p => p.Z) * M);
                    var huella = HuellaDeSolido(solido, puntos);
                    if (huella != null && huella.Valido) sitio.Huella.Add(huella);
                }
                // Only sites with at least one footprint and a finite bottom are returned.
                if (sitio.Huella.Count > 0 && !double.IsInfinity(sitio.CotaFondo)) sitios.Add(sitio);
            }
            return sitios;
        }

        /// <summary>Volumen (m³) de los elementos que queda bajo el terreno.</summary>
        public static double ComputeCutVolume(IEnumerable<PlatformCandidate> elementos, TriangleMesh2 malla)
        {
            double volumen = 0.0;
            foreach (var elemento in elementos)
            {
                foreach (Solid solido in GetElementSolids(elemento))
                {
                    BoundingBoxXYZ caja = solido.GetBoundingBox();
                    // The centre of the solid's box, carried into model coordinates by the box
                    // transform.
                    XYZ centro = caja.Transform.OfPoint((caja.Min + caja.Max) / 2.0);
                    // The ground is sampled once per solid, so each solid is cut by a level plane
                    // at that height.
                    double terreno = malla.InterpolateZ(centro.X * M, centro.Y * M);
                    if (double.IsNaN(terreno)) continue;
                    try
                    {
                        // The plane sits at ground height in feet with normal −Z, and
                        // CutWithHalfSpace keeps the side the normal points to, which is the part
                        // below ground.
                        var plano = Plane.CreateByNormalAndOrigin(-XYZ.BasisZ, new XYZ(0.0, 0.0, terreno / M));
                        var corte = BooleanOperationsUtils.CutWithHalfSpace(solido, plano);
                        // Converts cubic feet to cubic metres; 1 ft³ is about 0.0283 m³.
                        if (corte != null) volumen += corte.Volume * M * M * M;
                    }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                    {
                        // When the cut fails, the whole solid counts only if its box top is at or
                        // below the ground; otherwise it adds nothing.
                        if (caja.Transform.OfPoint(caja.Max).Z * M <= terreno)
                            volumen += solido.Volume * M * M * M;
                    }
                }
            }
            return volumen;
        }

        /// <summary>
        /// Sólidos del elemento, llevados al sistema del documento anfitrión si
        /// proceden de un vínculo.
        /// </summary>
        public static List<Solid> GetElementSolids(PlatformCandidate elemento)
        {
            var solidos = new List<Solid>();
            Element? e = elemento.Elemento;
            // Fine detail without references is requested, since only solid geometry is read.
            GeometryElement? geometria = e?.get_Geometry(new Options
            {
                DetailLevel = ViewDetailLevel.Fine,
                ComputeReferences = false
            });
            if (geometria is null) return solidos;
            AgregarSolidos(geometria, solidos);
            // Host elements and links placed at the origin return their solids as read.
            if (elemento.Transformacion is null) return solidos;
            // Linked solids are copied into host coordinates with the stored link transform.
            return solidos.Select(s => SolidUtils.CreateTransformed(s, elemento.Transformacion)).ToList();
        }

        /// <summary>
        /// Recursively gathers solids of more than 1e-6 cubic feet, which skips empty solids. It
        /// descends into geometry instances, whose GetInstanceGeometry returns the nested geometry
        /// already placed by the instance transform.
        /// </summary>
        private static void AgregarSolidos(GeometryElement geometria, List<Solid> solidos)
        {
            foreach (GeometryObject objeto in geometria)
            {
                if (objeto is Solid solido && solido.Volume > 1e-06)
                {
                    solidos.Add(solido);
                }
                else if (objeto is GeometryInstance instancia)
                {
                    GeometryElement? anidada = instancia.GetInstanceGeometry();
                    if (anidada != null) AgregarSolidos(anidada, solidos);
                }
            }
        }

        /// <summary>
        /// All tessellated points of every edge, in feet; shared vertices appear more than once.
        /// </summary>
        private static List<XYZ> PuntosDeAristas(Solid solido)
        {
            var puntos = new List<XYZ>();
            foreach (Edge arista in solido.Edges) puntos.AddRange(arista.Tessellate());
            return puntos;
        }

        /// <summary>
        /// Base de extrusión del sólido desde su punto más bajo; si no se puede
        /// obtener, la envolvente convexa de sus puntos.
        /// </summary>
        private static Polygon2D? HuellaDeSolido(Solid solido, List<XYZ> puntos)
        {
            try
            {
                // The base plane sits at the solid's lowest point, in feet.
                double fondo = puntos.Min(p => p.Z);
                var plano = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0.0, 0.0, fondo));
                // Treats the solid as an extrusion along Z and takes the largest loop of its base.
                var analizador = ExtrusionAnalyzer.Create(solido, plano, XYZ.BasisZ);
                var huella = PoligonoMayor(analizador.GetExtrusionBase().GetEdgesAsCurveLoops());
                if (huella != null && huella.Valido) return huella;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
            }
            // The convex hull of the edge points is used when the analyzer throws or gives no
            // valid polygon.
            return EnvolventeConvexa(puntos);
        }

        /// <summary>Polígono en planta (m) de mayor área entre los bucles dados.</summary>
        private static Polygon2D? PoligonoMayor(IList<CurveLoop> bucles)
        {
            Polygon2D? mayor = null;
            foreach (CurveLoop bucle in bucles)
            {
                var xs = new List<double>();
                var ys = new List<double>();
                foreach (Curve curva in bucle)
                {
                    IList<XYZ> puntos = curva.Tessellate();
                    // Each curve's last point is skipped because it is the next curve's first
                    // point, so vertices are not doubled; coordinates go to metres and Z is
                    // dropped.
                    for (int k = 0; k < puntos.Count - 1; k++)
                    {
                        xs.Add(puntos[k].X * M);
                        ys.Add(puntos[k].Y * M);
                    }
                }
                // Loops with fewer than three vertices cannot form a polygon.
                if (xs.Count < 3) continue;
                var poligono = new Polygon2D(xs, ys);
                // On equal areas the first loop found is kept.
                if (mayor == null || poligono.Area > mayor.Area) mayor = poligono;
            }
            return mayor;
        }

        /// <summary>Envolvente convexa en planta (m) de los puntos.</summary>
        private static Polygon2D? EnvolventeConvexa(List<XYZ> vertices)
        {
            // Distinct removes exact duplicate plan points, and the X-then-Y order is what the
            // monotone chain below requires.
            var puntos = vertices.Select(p => (X: p.X * M, Y: p.Y * M))
                                 .Distinct()
                                 .OrderBy(p => p.X)
                                 .ThenBy(p => p.Y)
                                 .ToList();
            if (puntos.Count < 3) return null;

            var casco = new List<(double X, double Y)>();
            // The forward pass builds the lower hull and the reversed pass the upper hull.
            // Example: (0,0), (1,0), (1,1), (0,1) and (0.5,0.5) give (0,0), (1,0), (1,1), (0,1),
            // counterclockwise, with the centre point dropped.
            foreach (var pasada in new[] { puntos, Enumerable.Reverse(puntos).ToList() })
            {
                int inicio = casco.Count;
                foreach (var punto in pasada)
                {
                    // Pops the last point while the turn to the new point is not to the left; a
                    // cross product of zero also drops collinear points. inicio keeps the second
                    // pass from popping points of the first.
                    while (casco.Count >= inicio + 2 && Cruz(casco[casco.Count - 2], casco[casco.Count - 1], punto) <= 0.0)
                        casco.RemoveAt(casco.Count - 1);
                    casco.Add(punto);
                }
                // Each pass ends on the point where the other pass starts, so that last point is
                // removed to avoid duplicates.
                casco.RemoveAt(casco.Count - 1);
            }
            // If every point is collinear, fewer than three remain and there is no hull.
            return casco.Count < 3
                ? null
                : new Polygon2D(casco.Select(p => p.X).ToList(), casco.Select(p => p.Y).ToList());
        }

        /// <summary>
        /// Z component of (a − o) × (b − o): positive for a counterclockwise turn from o through a
        /// to b, zero when the three points are collinear.
        /// </summary>
        private static double Cruz((double X, double Y) o, (double X, double Y) a, (double X, double Y) b) =>
            (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

        /// <summary>
        /// Extremos (m) de la caja en el sistema del documento anfitrión.
        /// </summary>
        private static void Extremos(BoundingBoxXYZ caja, Transform? transformacion,
            out double minX, out double minY, out double minZ,
            out double maxX, out double maxY, out double maxZ)
        {
            minX = minY = minZ = double.PositiveInfinity;
            maxX = maxY = maxZ = double.NegativeInfinity;
            Transform propia = caja.Transform;
            // Bits 1, 2 and 4 of j pick min or max on X, Y and Z, covering all 8 corners of the
            // box.
            for (int j = 0; j < 8; j++)
            {
                var esquina = new XYZ((j & 1) == 0 ? caja.Min.X : caja.Max.X,
                                      (j & 2) == 0 ? caja.Min.Y : caja.Max.Y,
                                      (j & 4) == 0 ? caja.Min.Z : caja.Max.Z);
                // The box's own transform is applied first and the link transform second, bringing
                // each corner into host space.
                esquina = propia.OfPoint(esquina);
                if (transformacion != null) esquina = transformacion.OfPoint(esquina);
                // Extents are kept in metres, matching the mesh and the candidate fields.
                minX = Math.Min(minX, esquina.X * M);
                minY = Math.Min(minY, esquina.Y * M);
                minZ = Math.Min(minZ, esquina.Z * M);
                maxX = Math.Max(maxX, esquina.X * M);
                maxY = Math.Max(maxY, esquina.Y * M);
                maxZ = Math.Max(maxZ, esquina.Z * M);
            }
        }
    }
}
