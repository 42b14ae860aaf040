/*
 * Turns an in-memory wall profile preview into Revit geometry. BuildFinsIntoWall checks its inputs
 * and builds one geometry object per fin through BuildFinGeometry. Inside one transaction it then
 * deletes the wall's earlier fins and stores the new geometry in DirectShape elements of at most
 * SolidosPorElemento objects each. Every DirectShape is tagged with an application id and the
 * wall's id as text, and FindFins matches these tags for replacement, DeleteWallFins and
 * HasWallFins. Each fin first tries a smooth solid (a loft when twisted, a sweep along an arc when
 * horizontal on a curved face, an extrusion otherwise), then a tessellated solid, then a salvaged
 * mesh. Twisted fins that are a rigid motion of one already lofted in the same call reuse its
 * solid through the shared torcidas list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Annotations;
using Autodesk.Revit.DB;
using MelmeBex.Models.MuroCara;
using MelmeBex.Models.PerfilMuro;
using Diagnostics2;

namespace ViewTemplateDefaults
{
    /// <summary>
    /// Lleva el perfil calculado en memoria a la cara real del muro: las
    /// aletas se agrupan en DirectShapes de hasta <see cref="SolidosPorElemento"/>
    /// sólidos, marcados con el Id del muro para poder borrarlos después.
    /// </summary>
    /// <remarks>
    /// Cada aleta es una transformación afín de la sección base, así que una
    /// aleta torcida igual a otra ya construida reutiliza su sólido por
    /// <c>SolidUtils.CreateTransformed</c>.
    /// </remarks>
    public static class WallFinBuilder
    {
        public const string AppId = "CJ_PerfilMuro";
        /// <summary>
        /// Feet per metre (1 / 0.3048). Revit's internal lengths are in feet, while fin and face
        /// sizes arrive in metres.
        /// </summary>
        private const double PiesPorMetro = 3.280839895013123;

        /// <summary>Hueco del modelo metálico –20 mm–, el mismo de la proyección.</summary>
        private const double EmpotreM = 0.02;

        /// <summary>Estaciones de la torsión por tramo (mismas que la proyección).</summary>
        private const int EstacionesTorsion = 12;

        /// <summary>
        /// BuildFinsIntoWall slices the geometry list in batches of this size, so 250 fins make
        /// three elements holding 100, 100 and 50.
        /// </summary>
        private const int SolidosPorElemento = 100;
        /// <summary>
        /// Volume threshold, in cubic feet, below which a solid counts as empty. It is also the
        /// minimum length of a direction vector in OrientLoops and BuildTessellated.
        /// </summary>
        private const double VolumenMinimo = 1e-09;

        /// <summary>Paso del recorrido angular por radio: por debajo, facetas visibles en la curva.</summary>
        private const double PasoCurvaRad = 0.05235987755982988;

        /// <summary>
        /// Divided by the larger of fin width and depth before it reaches TrazoSuave.EnArcos, so it
        /// becomes relative to the section's unit coordinates; for a 0.1 m fin the value passed is
        /// 0.005.
        /// </summary>
        private const double ToleranciaArcosM = 0.0005;

        /// <summary>
        /// A total turn of 45° gives ceil(4.5) = 5 loft spans, but LoftStations never uses fewer
        /// than four.
        /// </summary>
        private const double GradosPorSeccionLoft = 10.0;

        /// <summary>
        /// Marco de la sección de una aleta: origen y ejes escalados al ancho y al fondo.
        /// </summary>
        private readonly struct FinFrame
        {
            public FinFrame(XYZ origen, XYZ ejeX, XYZ ejeY)
            {
                Origen = origen;
                AxisX = ejeX;
                AxisY = ejeY;
            }

            public XYZ Origen { get; }
            public XYZ AxisX { get; }
            public XYZ AxisY { get; }

            /// <summary>
            /// The axes already carry the fin width and depth, so u and v are fractions of those
            /// sizes: u = 1 moves one full width.
            /// </summary>
            public XYZ PointAt(double u, double v)
            {
                return Origen + (AxisX * u) + (AxisY * v);
            }

            /// <summary>
            /// Same mapping without the origin, used for the tangent vectors of the section curves
            /// passed to CurveBuilder.
            /// </summary>
            public XYZ VectorAt(double u, double v)
            {
                return (AxisX * u) + (AxisY * v);
            }
        }

        /// <summary>
        /// Prepara una segunda proyección en memoria (no modifica el preview
        /// anterior) y crea los DirectShapes dentro de una Transaction propia.
        /// </summary>
        public static PurgeReport BuildFinsIntoWall(Document doc, Wall wall, PerfilMuroConfig config, WallFace cara, PerfilMuroPreview preview, ElementId materialId)
        {
            PurgeReport resultado = new PurgeReport();
            // Every early return leaves Succeeded false and sets only Mensaje, so callers can tell
            // validation failures from built results.
            if (doc is null || wall is null || config is null || cara is null || preview is null)
            {
                resultado.Mensaje = StringTable.GetString4735();
                return resultado;
            }

            if (preview.Aletas.Count == 0)
            {
                resultado.Mensaje = StringTable.GetString4736();
                return resultado;
            }

            if (config.Seccion is null || !config.Seccion.Valida())
            {
                resultado.Mensaje = StringTable.GetString4737();
                return resultado;
            }

            // The contour is taken counter-clockwise and triangulated once here; every fin reuses
            // these indices for its end caps in BuildTessellated.
            List<PuntoSeccion> contorno = config.Seccion.Antihorario();
            List<int[]> triangulos = SeccionPerfil.Triangular(contorno);
            // Smooth segments of the section used by the solid paths. BuildSmoothSolid gives up
            // when there are fewer than two.
            List<TramoSuave> tramos = config.Seccion.Tramos();
            // A null material id becomes InvalidElementId, so SolidOptions and the tessellated
            // faces always receive a non-null id.
            ElementId material = materialId ?? ElementId.InvalidElementId;
            List<GeometryObject> geometrias = new List<GeometryObject>(preview.Aletas.Count);
            // Cache of lofted twisted fins, holding their frames and solid. BuildSmoothSolid fills
            // it, and it lives only for this call.
            List<ValueTuple<List<FinFrame>, Solid>> torcidas = new List<ValueTuple<List<FinFrame>, Solid>>();
            string marca;
            ElementId categoria;
            foreach (AletaPerfil aleta in preview.Aletas)
            {
                GeometryObject geometria = BuildFinGeometry(aleta, contorno, triangulos, tramos, cara, material, torcidas);
                if (geometria != null)
                {
                    geometrias.Add(geometria);
                }
                else
                {
                    // A fin whose geometry fails on every path is counted as skipped and does not
                    // stop the build.
                    resultado.Omitidas = resultado.Omitidas + 1;
                }
            }

            if (geometrias.Count == 0)
            {
                resultado.Mensaje = StringTable.GetString4738();
                return resultado;
            }

            // The mark is both the suffix of the DirectShape names and the ApplicationDataId that
            // FindFins matches.
            marca = GetWallMark(wall);
            categoria = new ElementId(BuiltInCategory.OST_GenericModel);
            try
            {
                // Any exception inside, including one from Start or Commit, is logged and returned
                // as the message. The using block disposes the transaction, which rolls back
                // anything left uncommitted.
                using (Transaction transaction = new Transaction(doc, config.Horizontal ? StringTable.GetString4740() : StringTable.GetString4739()))
                {
                    WarningDismisser.ApplyWarningHandling(transaction);
                    transaction.Start();
                    // The earlier fins are deleted in the same transaction as the new ones are
                    // created, so a failure later on rolls back both.
                    DeleteFins(doc, marca);
                    int inicio = 0;
                    while (inicio < geometrias.Count)
                    {
                        // Batch k holds geometries k*100 to k*100+99; the last batch may be
                        // shorter.
                        List<GeometryObject> lote = geometrias.Skip(inicio).Take(SolidosPorElemento).ToList();
                        DirectShape forma = DirectShape.CreateElement(doc, categoria);
                        if (forma != null)
                        {
                            forma.SetShape(lote);
                            // A naming failure is only logged; the shape still gets its tags and
                            // is counted.
                            try
                            {
                                forma.SetName((config.Horizontal ? StringTable.GetString4742() : StringTable.GetString4741()) + marca);
                            }
                            catch (Exception ex)
                            {
                                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetString4743(), ex);
                            }

                            // FindFins filters on these two tags; without them the element would
                            // never be found again as a fin of this wall.
                            forma.ApplicationId = StringTable.GetString4744();
                            forma.ApplicationDataId = marca;
                            resultado.Elementos = resultado.Elementos + 1;
                        }

                        inicio = inicio + SolidosPorElemento;
                    }

                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetString4743(), ex.Message, ex);
                resultado.Mensaje = ex.Message;
                return resultado;
            }

            // When CreateElement returned null for every batch, the deletion of the old fins is
            // already committed but the call reports failure.
            if (resultado.Elementos == 0)
            {
                resultado.Mensaje = StringTable.GetString4738();
                return resultado;
            }

            resultado.Succeeded = true;
            // Aletas counts the built geometries; the skipped fins are counted in Omitidas
            // instead.
            resultado.Aletas = geometrias.Count;
            return resultado;
        }

        /// <summary>
        /// Borra las aletas creadas para el muro y devuelve cuántos elementos se eliminaron.
        /// </summary>
        public static int DeleteWallFins(Document doc, Wall wall)
        {
            if (doc is null || wall is null)
            {
                return 0;
            }

            // Runs in its own transaction. An exception from Start or Commit reaches the caller,
            // while the finally block always disposes the transaction.
            Transaction transaction = new Transaction(doc, StringTable.GetString4745());
            try
            {
                WarningDismisser.ApplyWarningHandling(transaction);
                transaction.Start();
                // DeleteFins returns zero both when nothing matched and when the delete failed and
                // was logged.
                int borrados = DeleteFins(doc, GetWallMark(wall));
                transaction.Commit();
                return borrados;
            }
            finally
            {
                if (transaction != null) transaction.Dispose();
            }
        }

        /// <summary>Indica si el muro tiene aletas creadas.</summary>
        public static bool HasWallFins(Document doc, Wall wall)
        {
            if (doc is null || wall is null)
            {
                return false;
            }

            // Only reads the document, so no transaction is needed. A failed lookup yields an
            // empty list and reports false.
            return FindFins(doc, GetWallMark(wall)).Count > 0;
        }

        private static string GetWallMark(Wall wall)
        {
            // Formatted with the invariant culture, so the mark text does not depend on the user's
            // number format.
            return ModelExtensions.ElementIdToLong(wall.Id).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// DirectShapes de esta aplicación marcados con el muro dado.
        /// </summary>
        private static List<ElementId> FindFins(Document doc, string marca)
        {
            try
            {
                // Scans every DirectShape in the document and keeps those with this application id
                // and exactly this mark. Any exception is logged and turns into an empty list.
                FilteredElementCollector collector = new FilteredElementCollector(doc).OfClass(typeof(DirectShape));
                return collector.Cast<DirectShape>()
                    .Where(forma => forma.ApplicationId == StringTable.GetString4744() && forma.ApplicationDataId == marca)
                    .Select(forma => forma.Id)
                    .ToList();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetString4746(), ex);
                return new List<ElementId>();
            }
        }

        private static int DeleteFins(Document doc, string marca)
        {
            List<ElementId> ids = FindFins(doc, marca);
            if (ids.Count == 0)
            {
                return 0;
            }

            try
            {
                // Must run inside a started transaction. All ids go in one Delete call; if it
                // throws, nothing is counted and zero is returned.
                doc.Delete(ids);
                return ids.Count;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetString4747(), ex);
                return 0;
            }
        }

        /// <summary>
        /// Geometría de una aleta: primero un sólido de loft, barrido o extrusión;
        /// si falla, un sólido teselado y, como último recurso, una malla.
        /// </summary>
        private static GeometryObject BuildFinGeometry(AletaPerfil aleta, List<PuntoSeccion> contorno, List<int[]> triangulos, List<TramoSuave> tramos, WallFace cara, ElementId material, List<ValueTuple<List<FinFrame>, Solid>> torcidas)
        {
            // Example for a 0.2 m thick face and a fin 0.1 m deep: interior 0.08 m, exterior 0.2
            // m, centroN 0.14 m, medioFondo 0.06 m (all converted to feet). The fin therefore
            // starts 20 mm short of the half-thickness offset.
            double largo = aleta.LargoM * PiesPorMetro;
            double medioAncho = (aleta.AnchoM * PiesPorMetro) / 2.0;
            double espesor = cara.EspesorM * PiesPorMetro;
            double interior = (espesor / 2.0) - (EmpotreM * PiesPorMetro);
            double exterior = (espesor / 2.0) + (aleta.FondoM * PiesPorMetro);
            double centroN = (interior + exterior) / 2.0;
            double medioFondo = (exterior - interior) / 2.0;
            // Degenerate fins return null here and are counted as skipped by the caller.
            if (largo < 0.0001 || medioAncho < 0.00001 || medioFondo < 0.00001)
            {
                return null;
            }

            // A twist under half a degree counts as none, so that fin can take the sweep or
            // extrusion path.
            bool conTorsion = Math.Abs(aleta.TorsionGrados) >= 0.5;
            // Only horizontal fins follow a curved face; vertical fins keep one tangent and normal
            // along their whole run.
            bool enCurva = cara.EsCurva && aleta.Horizontal;
            List<double> estaciones = WallFinLayout.SampleSteps(aleta.TorsionGrados, EstacionesTorsion);
            if (enCurva)
            {
                // Replaces the stations with even steps, each covering at most PasoCurvaRad (3°)
                // of arc. Example: 2 m on a 10 ft radius gives 6.56 / 10 = 0.656 rad, and 0.656 /
                // 0.05236 ≈ 12.5, so 13 steps, unless the twist stations need more.
                int pasos = Math.Max(estaciones.Count - 1, (int)Math.Ceiling((aleta.LargoM * PiesPorMetro) / cara.RadioCaraFt / PasoCurvaRad));
                estaciones = new List<double>();
                for (int paso = 0; paso <= pasos; paso++)
                {
                    estaciones.Add((double)paso / pasos);
                }
            }

            // The frame function maps a fraction t from 0 to 1 onto a position along the fin,
            // measured from InicioM.
            Solid solido = BuildSmoothSolid(aleta, tramos, t => ComputeFrame(aleta, cara, aleta.InicioM + t * aleta.LargoM, medioAncho, medioFondo, centroN), cara, centroN, conTorsion, enCurva, material, torcidas);
            if (solido != null)
            {
                return solido;
            }

            // Tessellation fallback: one ring of section vertices per station. Every ring has the
            // contour's vertex count, so BuildTessellated can join rings index by index.
            List<XYZ[]> puntos = estaciones
                .Select(t => ComputeFrame(aleta, cara, aleta.InicioM + t * aleta.LargoM, medioAncho, medioFondo, centroN))
                .Select(marco => contorno.Select(pt => marco.PointAt(pt.X, pt.Y)).ToArray())
                .ToList();

            // Quad side faces are used only when the fin is neither twisted nor curved; otherwise
            // each quad is split into two triangles, because its four corners need not lie in one
            // plane.
            GeometryObject teselado = BuildTessellated(puntos, triangulos, material, conTorsion | enCurva, false);
            if (teselado != null)
            {
                return teselado;
            }

            // Last try: triangles are forced and the target is a solid with salvage fallback, so a
            // mesh may come back.
            return BuildTessellated(puntos, triangulos, material, true, true);
        }

        /// <summary>
        /// Marco de la sección en la posición dada a lo largo de la aleta, girado por la torsión.
        /// </summary>
        private static FinFrame ComputeFrame(AletaPerfil aleta, WallFace cara, double posicion, double medioAncho, double medioFondo, double centroN)
        {
            XYZ origen;
            XYZ tangente;
            XYZ normal;
            // For a horizontal fin, the position runs along the face's first coordinate. The
            // in-face direction is sampled 0.3048 further along the second coordinate, and the
            // normal one unit out, both as differences of face points.
            if (aleta.Horizontal)
            {
                origen = cara.PointAt(posicion, aleta.PosM, 0.0);
                tangente = cara.PointAt(posicion, aleta.PosM + 0.3048, 0.0) - origen;
                normal = cara.PointAt(posicion, aleta.PosM, 1.0) - origen;
            }
            else
            {
                // For a vertical fin, the position runs along the second coordinate, and tangent
                // and normal are read at PosM, so every station shares one direction pair.
                origen = cara.PointAt(aleta.PosM, posicion, 0.0);
                tangente = cara.TangentAt(aleta.PosM);
                normal = cara.NormalAt(aleta.PosM);
            }

            // The twist rotates both section axes in the tangent–normal plane. At 90° the width
            // axis points along the normal and the depth axis against the tangent.
            double angulo = WallFinLayout.FinAngleAt(aleta, posicion) * Math.PI / 180.0;
            double cos = Math.Cos(angulo);
            double sin = Math.Sin(angulo);
            XYZ ejeX = ((tangente * cos) + (normal * sin)) * (2.0 * medioAncho);
            XYZ ejeY = ((normal * cos) - (tangente * sin)) * (2.0 * medioFondo);
            // The origin sits at depth centroN and is shifted back half the depth axis. As a
            // result v runs from 0 to 1 across the depth, and u = 0 lies on the fin's centre line.
            return new FinFrame(origen + (normal * centroN) - (ejeY * 0.5), ejeX, ejeY);
        }

        private static Solid BuildSmoothSolid(AletaPerfil aleta, List<TramoSuave> tramos, Func<double, FinFrame> marcoEn, WallFace cara, double centroN, bool conTorsion, bool enCurva, ElementId material, List<ValueTuple<List<FinFrame>, Solid>> torcidas)
        {
            // Any API exception below is logged and returns null, so BuildFinGeometry falls back
            // to tessellation.
            if (tramos.Count < 2)
            {
                return null;
            }

            SolidOptions opciones = new SolidOptions(material, ElementId.InvalidElementId);
            try
            {
                Solid solido;
                if (conTorsion)
                {
                    // Loft sections use the LoftStations fractions, which can differ from the
                    // stations used for tessellation.
                    List<FinFrame> marcos = LoftStations(aleta, cara, enCurva).Select(marcoEn).ToList();
                    // If an earlier twisted fin's frames map onto these by one rigid transform,
                    // its solid is copied and moved instead of lofting again; the first match
                    // wins.
                    foreach (ValueTuple<List<FinFrame>, Solid> candidata in torcidas)
                    {
                        List<FinFrame> marcosBase = candidata.Item1;
                        Solid solidoBase = candidata.Item2;
                        Transform transformada = FindRigidTransform(marcosBase, marcos);
                        if (transformada != null)
                        {
                            return SolidUtils.CreateTransformed(solidoBase, transformada);
                        }
                    }

                    // Smooth segments are turned into arcs within the relative tolerance, and
                    // every section is built from the same arcs.
                    List<TramoSuave> arcos = TrazoSuave.EnArcos(tramos, ToleranciaArcosM / Math.Max(aleta.AnchoM, aleta.FondoM));
                    List<CurveLoop> perfiles = new List<CurveLoop>(marcos.Count);
                    foreach (FinFrame marco in marcos)
                    {
                        CurveLoop perfil = BuildContour(arcos, marco);
                        if (perfil == null)
                        {
                            return null;
                        }

                        perfiles.Add(perfil);
                    }

                    // All profiles are made to wind the same way around the direction from the
                    // first section centre to the second.
                    OrientLoops(perfiles, FrameCenter(marcos[1]) - FrameCenter(marcos[0]));
                    solido = GeometryCreationUtilities.CreateLoftGeometry(perfiles, opciones);
                    if (solido != null && solido.Volume > VolumenMinimo)
                    {
                        // Only lofted solids with real volume join the cache; a copied solid
                        // returned above is never added.
                        torcidas.Add(new ValueTuple<List<FinFrame>, Solid>(marcos, solido));
                    }
                }
                else if (enCurva)
                {
                    // The sweep path is a three-point arc at depth centroN through the fin's
                    // start, middle and end.
                    XYZ inicio = cara.PointAt(aleta.InicioM, aleta.PosM, centroN);
                    XYZ fin = cara.PointAt(aleta.InicioM + aleta.LargoM, aleta.PosM, centroN);
                    XYZ medio = cara.PointAt(aleta.InicioM + (aleta.LargoM / 2.0), aleta.PosM, centroN);
                    Arc arco = Arc.Create(inicio, fin, medio);
                    CurveLoop perfil = BuildContour(tramos, marcoEn(0.0));
                    if (perfil == null)
                    {
                        return null;
                    }

                    // The profile's winding is set against the arc's first derivative at its start
                    // parameter.
                    OrientLoops(new List<CurveLoop> { perfil }, arco.ComputeDerivatives(arco.GetEndParameter(0), false).BasisX);
                    CurveLoop sweep = new CurveLoop();
                    sweep.Append(arco);
                    // The profile is attached to curve 0 at the arc's start parameter, where
                    // marcoEn(0.0) also placed it.
                    solido = GeometryCreationUtilities.CreateSweptGeometry(sweep, 0, arco.GetEndParameter(0), new List<CurveLoop> { perfil }, opciones);
                }
                else
                {
                    CurveLoop perfil = BuildContour(tramos, marcoEn(0.0));
                    if (perfil == null)
                    {
                        return null;
                    }

                    // Straight path: the chord between the fin's two end points on the face at
                    // zero normal offset.
                    XYZ recorrido = aleta.Horizontal
                        ? (cara.PointAt(aleta.InicioM + aleta.LargoM, aleta.PosM, 0.0) - cara.PointAt(aleta.InicioM, aleta.PosM, 0.0))
                        : (cara.PointAt(aleta.PosM, aleta.InicioM + aleta.LargoM, 0.0) - cara.PointAt(aleta.PosM, aleta.InicioM, 0.0));
                    double lg = recorrido.GetLength();
                    // A zero-length chord gives no extrusion direction, so the fin falls back.
                    if (lg < 0.000001)
                    {
                        return null;
                    }

                    XYZ direccion = recorrido / lg;
                    OrientLoops(new List<CurveLoop> { perfil }, direccion);
                    solido = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { perfil }, direccion, lg, opciones);
                }

                // A result with volume at or below VolumenMinimo counts as a failure.
                return solido != null && solido.Volume > VolumenMinimo ? solido : null;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetString4748(), ex);
                return null;
            }
        }

        /// <summary>
        /// Centro de un contorno: promedio de sus vértices.
        /// </summary>
        private static XYZ Centroid(XYZ[] vertices)
        {
            // A plain vertex average, not an area centroid. Only the difference between two rings
            // is used, as a direction of travel.
            double fx = 0;
            double fy = 0;
            double fz = 0;
            foreach (XYZ p in vertices)
            {
                fx += p.X;
                fy += p.Y;
                fz += p.Z;
            }

            return new XYZ(fx / vertices.Length, fy / vertices.Length, fz / vertices.Length);
        }

        /// <summary>
        /// Suma de Newell: vector normal de un polígono plano, que se orienta
        /// solo aunque el recorrido dé vueltas.
        /// </summary>
        private static XYZ NewellNormal(XYZ[] vertices)
        {
            // Each edge adds its cross terms. The result's length is twice the polygon's area and
            // its sign follows the winding: a unit square walked counter-clockwise in XY gives (0,
            // 0, 2).
            double fx = 0;
            double fy = 0;
            double fz = 0;
            for (int k = 0; k < vertices.Length; k++)
            {
                XYZ p = vertices[k];
                XYZ q = vertices[(k + 1) % vertices.Length];
                fx += ((p.Y - q.Y) * (p.Z + q.Z));
                fy += ((p.Z - q.Z) * (p.X + q.X));
                fz += ((p.X - q.X) * (p.Y + q.Y));
            }

            return new XYZ(fx, fy, fz);
        }

        /// <summary>Transformada ortonormal del marco: su origen y sus ejes.</summary>
        private static Transform FrameToTransform(FinFrame marco)
        {
            // Builds a right-handed orthonormal basis: X along the width axis, Z perpendicular to
            // both axes, and Y recomputed as Z × X. Scaled or skewed axes therefore still give a
            // rigid transform.
            XYZ x1 = marco.AxisX.Normalize();
            XYZ z1 = x1.CrossProduct(marco.AxisY).Normalize();
            Transform transformada = Transform.Identity;
            transformada.Origin = marco.Origen;
            transformada.BasisX = x1;
            transformada.BasisY = z1.CrossProduct(x1);
            transformada.BasisZ = z1;
            return transformada;
        }

        private static XYZ FrameCenter(FinFrame marco)
        {
            // Point (0, 0.5) is the middle of the section, because ComputeFrame shifts the origin
            // back half the depth axis.
            return marco.PointAt(0.0, 0.5);
        }

        /// <summary>
        /// Transformada rígida que lleva los marcos de una aleta ya construida a
        /// los de otra, o null si no coinciden.
        /// </summary>
        private static Transform FindRigidTransform(List<FinFrame> marcosBase, List<FinFrame> marcos)
        {
            // Fins with different station counts can never match.
            if (marcosBase.Count != marcos.Count)
            {
                return null;
            }

            // The candidate motion carries the base fin's first frame onto the new first frame.
            // Every frame is then checked, scaled axes included, within 1e-6 ft, so fins of
            // another size, twist or curvature fail.
            Transform transformada = FrameToTransform(marcos[0]).Multiply(FrameToTransform(marcosBase[0]).Inverse);
            for (int indice = 0; indice < marcosBase.Count; indice++)
            {
                if (!transformada.OfPoint(marcosBase[indice].Origen).IsAlmostEqualTo(marcos[indice].Origen, 0.000001))
                {
                    return null;
                }

                if (!transformada.OfVector(marcosBase[indice].AxisX).IsAlmostEqualTo(marcos[indice].AxisX, 0.000001))
                {
                    return null;
                }

                if (!transformada.OfVector(marcosBase[indice].AxisY).IsAlmostEqualTo(marcos[indice].AxisY, 0.000001))
                {
                    return null;
                }
            }

            return transformada;
        }

        /// <summary>
        /// Estaciones del loft: una sección cada <see cref="GradosPorSeccionLoft"/>
        /// grados de giro (torsión o arco recorrido), con un mínimo de cuatro tramos.
        /// </summary>
        private static List<double> LoftStations(AletaPerfil aleta, WallFace cara, bool enCurva)
        {
            // The twist is doubled. On a curved face the arc angle in degrees (length / radius) is
            // used when it is larger. Example: a 30° twist gives 60°, so 6 spans and 7 stations; a
            // 10° twist still gets 4 spans.
            double giroMax = 2.0 * Math.Abs(aleta.TorsionGrados);
            if (enCurva)
            {
                giroMax = Math.Max(giroMax, (aleta.LargoM * PiesPorMetro) / cara.RadioCaraFt * 180.0 / Math.PI);
            }

            int tramos = Math.Max(4, (int)Math.Ceiling(giroMax / GradosPorSeccionLoft));
            List<double> estaciones = new List<double>(tramos + 1);
            for (int i = 0; i <= tramos; i++)
            {
                estaciones.Add((double)i / tramos);
            }

            return estaciones;
        }

        /// <summary>
        /// Orienta los contornos en sentido antihorario respecto a la dirección dada.
        /// </summary>
        private static void OrientLoops(List<CurveLoop> perfiles, XYZ direccion)
        {
            // A near-zero direction leaves the loops unchanged, since there is no axis to test the
            // winding against.
            if (direccion.GetLength() < VolumenMinimo)
            {
                return;
            }

            foreach (CurveLoop perfil in perfiles)
            {
                if (!perfil.IsCounterclockwise(direccion.Normalize()))
                {
                    // Flip reverses the loop in place, so the caller's list holds the turned loop.
                    perfil.Flip();
                }
            }
        }

        private static CurveLoop BuildContour(List<TramoSuave> tramos, FinFrame marco)
        {
            // CurveBuilder maps the section segments through the frame with tolerance 1e-05. A
            // null result makes the caller fall back.
            List<Curve> curvas = CurveBuilder.BuildCurves(tramos, marco.PointAt, marco.VectorAt, 1e-05);
            if (curvas == null)
            {
                return null;
            }

            CurveLoop contorno = new CurveLoop();
            foreach (Curve curva in curvas)
            {
                contorno.Append(curva);
            }

            return contorno;
        }

        /// <summary>
        /// Sólido (o malla, en el reintento) teselado a partir de los vértices de cada sección.
        /// </summary>
        private static GeometryObject BuildTessellated(List<XYZ[]> verticesPorMarco, List<int[]> triangulos, ElementId material, bool triangular, bool reintento)
        {
            // girar and builder are assigned before AddFace is first called; the local function
            // reads them as captured variables.
            bool girar;
            TessellatedShapeBuilder builder;

            void AddFace(XYZ[] vertices)
            {
                if (girar)
                {
                    // Reverses the caller's array in place; every array passed is freshly built,
                    // so no ring is altered.
                    Array.Reverse(vertices);
                }

                builder.AddFace(new TessellatedFace(vertices, material));
            }

            try
            {
                // At least two rings are needed. With fewer, reading ring 1 throws, the exception
                // is caught, and null is returned.
                XYZ[] primerMarco = verticesPorMarco[0];
                XYZ[] ultimoMarco = verticesPorMarco[verticesPorMarco.Count - 1];
                int n = primerMarco.Length;
                XYZ avance = Centroid(verticesPorMarco[1]) - Centroid(primerMarco);
                if (avance.GetLength() < VolumenMinimo)
                {
                    return null;
                }

                // When the first ring winds against the direction of travel, every face is
                // reversed so all faces keep one consistent winding.
                girar = NewellNormal(primerMarco).DotProduct(avance) < 0.0;
                builder = new TessellatedShapeBuilder();
                builder.OpenConnectedFaceSet(true);

                // The first ring takes each triangle reversed and the last ring takes it as is, so
                // the two end caps face opposite ways.
                foreach (int[] tri in triangulos)
                {
                    AddFace(new XYZ[] { primerMarco[tri[2]], primerMarco[tri[1]], primerMarco[tri[0]] });
                    AddFace(new XYZ[] { ultimoMarco[tri[0]], ultimoMarco[tri[1]], ultimoMarco[tri[2]] });
                }

                for (int q = 0; q < verticesPorMarco.Count - 1; q++)
                {
                    XYZ[] actual = verticesPorMarco[q];
                    XYZ[] siguiente = verticesPorMarco[q + 1];
                    // Side faces join vertex t and its successor u on one ring to the same indices
                    // on the next ring; u wraps to 0 after the last vertex, closing the ring.
                    for (int t = 0; t < n; t++)
                    {
                        int u = (t + 1) % n;
                        if (triangular)
                        {
                            AddFace(new XYZ[] { actual[t], actual[u], siguiente[u] });
                            AddFace(new XYZ[] { actual[t], siguiente[u], siguiente[t] });
                        }
                        else
                        {
                            AddFace(new XYZ[] { actual[t], actual[u], siguiente[u], siguiente[t] });
                        }
                    }
                }

                builder.CloseConnectedFaceSet();
                // The first attempt accepts any geometry with a mesh fallback; the retry targets a
                // solid but salvages whatever it can.
                builder.Target = reintento ? TessellatedShapeBuilderTarget.Solid : TessellatedShapeBuilderTarget.AnyGeometry;
                builder.Fallback = reintento ? TessellatedShapeBuilderFallback.Salvage : TessellatedShapeBuilderFallback.Mesh;
                builder.Build();
                TessellatedShapeBuilderResult result = builder.GetBuildResult();
                if (result is null)
                {
                    return null;
                }

                // The first solid with volume is returned. A mesh is accepted only on the retry,
                // so a first attempt that yields only a mesh returns null and triggers the retry.
                foreach (GeometryObject objeto in result.GetGeometricalObjects())
                {
                    if (objeto is Solid solido && solido.Volume > VolumenMinimo)
                    {
                        return solido;
                    }

                    if (reintento && objeto is Mesh malla && malla.NumTriangles > 0)
                    {
                        return malla;
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                // Only first-attempt errors are logged; the retry fails silently.
                if (!reintento)
                {
                    ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetString4749(), ex);
                }

                return null;
            }
        }
    }
}
