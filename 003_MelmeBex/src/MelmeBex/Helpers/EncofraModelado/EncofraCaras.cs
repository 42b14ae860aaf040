/*
 * Finds the faces of a structural element that need formwork, classifies each one, and decides
 * which are kept. Solidos flattens the element's geometry into solids. DeElemento takes every
 * face, measures its area and mean normal, brings the normal into the project frame, classifies it
 * and asks ReglasEncofra whether it is formable. It then removes internal faces and the top cap
 * before MarcarJuntas sets the flags shared by the set. DeReferencia runs the same tests for one
 * face and takes its flags from the whole host. Faces and solids stay in host coordinates; only
 * normals, centres and elevations go to the project frame.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.BrickEdges;
using Diagnostics2;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Models.EncofraModelado;

namespace MelmeBex.Helpers.EncofraModelado
{
    /// <summary>
    /// Caras de un elemento que necesitan encofrado, con su clasificación
    /// y las marcas de juntas, fondo y contraencofrado.
    /// </summary>
    public static class EncofraCaras
    {
        /// <summary>
        /// Revit face areas are in square feet, so this factor converts them before they are
        /// compared with the 0.005 m² threshold.
        /// </summary>
        public const double PIES2_A_M2 = 0.09290304;
        /// <summary>
        /// Added to the element's lowest elevation, in the same length unit, before deciding
        /// whether a bottom face sits above the base.
        /// </summary>
        private const double TOLERANCIA_BASE = 0.03280839895013123;

        #region Geometria

        /// <summary>
        /// Sólidos del elemento, con las instancias aplanadas y las
        /// referencias calculadas.
        /// </summary>
        public static List<Solid> Solidos(Element? elemento) => Solidos(elemento, referencias: true);

        /// <summary>
        /// With references, the geometry is read at Fine detail so that faces carry references;
        /// without them, Medium detail is used. A null element or unreadable geometry gives an
        /// empty list.
        /// </summary>
        public static List<Solid> Solidos(Element? elemento, bool referencias)
        {
            List<Solid> solidos = new();
            if (elemento == null) return solidos;

            Options opts = new()
            {
                ComputeReferences = referencias,
                DetailLevel = referencias ? ViewDetailLevel.Fine : ViewDetailLevel.Medium,
                IncludeNonVisibleObjects = false,
            };

            GeometryElement? geo = null;
            try { geo = elemento.get_Geometry(opts); }
            catch (System.Exception ex)
            {
                // Sin geometría se devuelve vacío y las caras del anfitrión no se encofran; se registra el error real.
                ErrorLogger.LogException("EncofraModelado", "EncofraCaras.Solidos", ex);
            }
            if (geo == null) return solidos;

            // The depth starts at 0, so solids are collected from the top level down to four
            // nested instance levels.
            Recorrer(geo, solidos, 0);
            return solidos;
        }

        /// <summary>
        /// Recorre la geometría aplanando las instancias anidadas. El límite
        /// de profundidad evita bucles con simbologías recursivas.
        /// </summary>
        private static void Recorrer(GeometryElement geo, List<Solid> destino, int profundidad)
        {
            // Deeper levels are ignored silently, and their solids are never formed.
            if (profundidad > 4) return;
            foreach (GeometryObject o in geo)
            {
                if (o is Solid s)
                {
                    // Solids with almost no volume, or with no faces, are skipped. The rest go
                    // through Copia, which falls back to the original solid if cloning fails.
                    if (s.Volume > 1e-7 && s.Faces.Size > 0) destino.Add(Copia(s));
                }
                else if (o is GeometryInstance gi)
                {
                    GeometryElement? sim = null;
                    try { sim = gi.GetInstanceGeometry(); }
                    catch (System.Exception ex)
                    {
                        // Si falla el aplanado de la instancia se salta y se continúa con el resto de la geometría.
                        ErrorLogger.LogException("EncofraModelado", "EncofraCaras.Recorrer", ex);
                    }
                    // GetInstanceGeometry returns the instance geometry already placed by its
                    // transform, so nested solids arrive in the element's frame.
                    if (sim != null) Recorrer(sim, destino, profundidad + 1);
                }
            }
        }

        private static Solid Copia(Solid s)
        {
            try { return SolidUtils.Clone(s) ?? s; }
            catch (System.Exception ex)
            {
                // Sin clonar se usa el sólido original.
                ErrorLogger.LogException("EncofraModelado", "EncofraCaras.Copia", ex);
                return s;
            }
        }

        #endregion Geometria

        #region Clasificar

        // Categoria/ContraEncofrado/FondoEnvuelto/CaraEncofrable viven en
        // ReglasEncofra.

        public static EncofraTipoCara Clasificar(XYZ normalMundo)
            => ReglasEncofra.Clasificar(normalMundo.Z);

        /// <summary>Categoría del anfitrión; la dada por defecto si no se puede leer.</summary>
        public static EncofraCategoria CategoriaDe(Element? elemento, EncofraCategoria porDefecto)
        {
            try
            {
                // A null element or category leaves bic empty and falls through to the default.
                // Only categories that EncofraModeladoSchema maps are returned.
                BuiltInCategory? bic = elemento?.Category?.GetBuiltInCategory();
                if (bic.HasValue)
                {
                    EncofraCategoria? cat = EncofraModeladoSchema.DesdeRevit(bic.Value);
                    if (cat.HasValue) return cat.Value;
                }
            }
            catch (System.Exception ex)
            {
                // Categoria ilegible: se mantiene la dada por defecto.
                ErrorLogger.LogException("EncofraModelado", "EncofraCaras.CategoriaDe", ex);
            }
            return porDefecto;
        }

        #endregion Clasificar

        #region Extraccion

        /// <summary>
        /// Caras encofrables de un contexto del anfitrión, en el marco del proyecto.
        /// </summary>
        public static List<EncofraCara> DeElemento(LinkedElementContext ctx, EncofraCategoria categoria,
            string nombreVinculo, out int liberadas)
        {
            // liberadas is only ever 0 or 1: it counts the top cap that LiberarCoronacion removes.
            liberadas = 0;
            List<EncofraCara> caras = new();
            if (ctx?.Element == null) return caras;

            EncofraCategoria cat = CategoriaDe(ctx.Element, categoria);
            List<Solid> solidos = Solidos(ctx.Element);

            // The element base is the lowest tessellated edge point over all solids, in the
            // project frame. With no solids it is 0.
            double zBase = solidos.Count > 0
                ? solidos.Min(x => ZMinima(x, ctx.LinkTransform)) : 0;
            // World up is expressed in the host frame because the upward ray in ConConcretoEncima
            // is cast against solids in host coordinates.
            XYZ arriba = ctx.LinkTransform != null
                ? ctx.LinkTransform.Inverse.OfVector(XYZ.BasisZ) : XYZ.BasisZ;

            foreach (Solid solido in solidos)
            {
                foreach (Face cara in solido.Faces)
                {
                    if (cara == null) continue;

                    double areaPies2;
                    try { areaPies2 = cara.Area; } catch (System.Exception) { continue; }
                    // Example: a face of 0.05 ft² is 0.05 × 0.09290304 ≈ 0.0046 m², which is under
                    // 0.005, so it is skipped. A face whose area or normal throws is skipped as
                    // well.
                    if (areaPies2 * PIES2_A_M2 < 0.005) continue;

                    XYZ normal;
                    try { normal = EncofraCaraSolido.NormalMedia(cara, solido); }
                    catch (System.Exception) { continue; }

                    // The normal is normalised after the transform so that Clasificar and the Z
                    // thresholds read a true cosine.
                    XYZ normalMundo = ctx.LinkTransform != null
                        ? ctx.LinkTransform.OfVector(normal).Normalize() : normal;

                    EncofraTipoCara tipo = Clasificar(normalMundo);

                    // Un fondo que queda por encima de la base del elemento
                    // es el de un nervio.
                    bool esFondoNervio = tipo == EncofraTipoCara.Fondo
                        && ZMaxima(cara, ctx.LinkTransform) > zBase + TOLERANCIA_BASE;

                    // Cara de coronación: mira arriba y tiene concreto encima.
                    bool esCoronacion = tipo == EncofraTipoCara.Superior
                        && normalMundo.Z >= 0.94
                        && ConConcretoEncima(cara, solidos, arriba);

                    // esFondoNervio is true for a bottom face whose highest triangulated point
                    // lies more than TOLERANCIA_BASE above zBase. esCoronacion is true for an
                    // upward face with a normal Z of at least 0.94 and host concrete above it.
                    // Both flags only feed CaraEncofrable.
                    if (!ReglasEncofra.CaraEncofrable(cat, tipo, normalMundo.Z, esFondoNervio, esCoronacion))
                        continue;

                    // Each kept face keeps the solid it came from, which HayVecinaMayor later uses
                    // to orient the neighbouring faces.
                    caras.Add(new EncofraCara(
                        cara, solido, ctx.Element, ctx.LinkTransform,
                        ctx.LinkInstanceId, nombreVinculo,
                        cat, tipo, normalMundo, areaPies2));
                }
            }

            // Order matters: internal faces and the top cap are removed first, so HayFondo and
            // HayTapa are computed only over the final set.
            QuitarCarasInternas(caras);
            if (LiberarCoronacion(caras)) liberadas++;
            MarcarJuntas(caras);
            return caras;
        }

        /// <summary>
        /// Marca en cada cara si el conjunto tiene fondo envuelto o
        /// contraencofrado, y si la cara pasa (no tiene una vecina mayor
        /// por delante).
        /// </summary>
        public static void MarcarJuntas(List<EncofraCara> caras)
        {
            // Both flags are shared by the set: if any face qualifies, every face in the list gets
            // true.
            bool hayFondo = caras.Any(c => ReglasEncofra.FondoEnvuelto(c.Categoria, c.Tipo));
            bool hayTapa = caras.Any(c => ReglasEncofra.EsContraEncofrado(c.Tipo, c.NormalMundo.Z));

            foreach (EncofraCara c in caras)
            {
                c.HayFondo = hayFondo;
                c.HayTapa = hayTapa;
                // Pasa depends only on the face's own edges and solid, not on the other faces in
                // the list.
                c.Pasa = !HayVecinaMayor(c);
            }
        }

        /// <summary>
        /// ¿Alguna cara lateral vecina, unida por una arista y situada por
        /// delante, es mayor, o de igual tamaño y más girada hacia X?
        /// </summary>
        private static bool HayVecinaMayor(EncofraCara c)
        {
            // Only lateral faces can lose to a neighbour; faces of every other type pass.
            if (c.Tipo != EncofraTipoCara.Lateral) return false;
            try
            {
                double area = c.Cara.Area;
                // The normal is brought back to the host frame so it can be compared with edge and
                // face points, which are in host coordinates.
                XYZ za = c.AMundo != null ? c.AMundo.Inverse.OfVector(c.NormalMundo) : c.NormalMundo;
                foreach (EdgeArray loop in c.Cara.EdgeLoops)
                {
                    foreach (Edge e in loop)
                    {
                        // The neighbour is whichever face of the edge is not this one. Edges with
                        // no other face, or with this face on both sides, are skipped.
                        Face v = e.GetFace(0)?.Id == c.Cara.Id ? e.GetFace(1) : e.GetFace(0);
                        if (v == null || v.Id == c.Cara.Id) continue;
                        XYZ nv = EncofraCaraSolido.NormalExterior(v, c.SolidoAnfitrion);
                        XYZ nvm = c.AMundo != null ? c.AMundo.OfVector(nv) : nv;
                        if (Clasificar(nvm) != EncofraTipoCara.Lateral) continue;
                        XYZ mitad = e.Evaluate(0.5);
                        XYZ delante = v.Evaluate(EncofraCaraSolido.CentroUV(v));
                        // A neighbour counts only when its centre lies against this face's normal,
                        // measured from the edge midpoint with a 1e-6 slack. Neighbours level with
                        // or ahead of the face plane are skipped.
                        if ((delante - mitad).DotProduct(za) >= -1e-6) continue;
                        double av = v.Area;
                        // A neighbour more than 0.01% larger wins outright. For areas equal within
                        // that margin, the face whose normal leans more on X than on Y wins.
                        // Example: a neighbour with normal (1,0,0) scores 1 against this face's
                        // (0,1,0) at −1, so this face does not pass.
                        if (av > area * 1.0001) return true;
                        bool cubreAlCompleto = av >= area * 0.9999;
                        bool masProfunda = System.Math.Abs(nvm.X) - System.Math.Abs(nvm.Y) >
                            System.Math.Abs(c.NormalMundo.X) - System.Math.Abs(c.NormalMundo.Y) + 1e-6;
                        if (cubreAlCompleto && masProfunda) return true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Orden no decidible entre dos caras: se mantienen.
                ErrorLogger.LogException("EncofraModelado", "EncofraCaras.HayVecinaMayor", ex);
            }
            return false;
        }

        /// <summary>
        /// Retira las parejas de caras opuestas con el mismo centro: son
        /// caras internas entre piezas que se tocan.
        /// </summary>
        private static void QuitarCarasInternas(List<EncofraCara> caras)
        {
            if (caras.Count < 2) return;
            // Centres are grouped by rounding each coordinate ×100. For example, 3.004 and 2.996
            // both give 300 and share a group, while centres that round into different cells are
            // never compared.
            Dictionary<(long, long, long), List<EncofraCara>> porCentro = new();
            foreach (EncofraCara c in caras)
            {
                (long, long, long) k = ((long)System.Math.Round(c.CentroMundo.X * 100),
                                        (long)System.Math.Round(c.CentroMundo.Y * 100),
                                        (long)System.Math.Round(c.CentroMundo.Z * 100));
                if (!porCentro.TryGetValue(k, out List<EncofraCara>? grupo))
                {
                    grupo = new List<EncofraCara>();
                    porCentro[k] = grupo;
                }
                grupo.Add(c);
            }

            List<EncofraCara> fuera = new();
            foreach (List<EncofraCara> grupo in porCentro.Values)
            {
                // Within a group, any pair whose normals point almost opposite (dot below −0.9) is
                // removed as two faces in contact.
                if (grupo.Count < 2) continue;
                for (int i = 0; i < grupo.Count; i++)
                    for (int j = i + 1; j < grupo.Count; j++)
                        if (grupo[i].NormalMundo.DotProduct(grupo[j].NormalMundo) < -0.9)
                        {
                            fuera.Add(grupo[i]);
                            fuera.Add(grupo[j]);
                        }
            }
            // Faces are removed only after the scan, so the groups are not changed while they are
            // being read.
            foreach (EncofraCara c in fuera) caras.Remove(c);
        }

        /// <summary>
        /// Si hay contraencofrado, retira la coronación: la cara más alta
        /// de las que no pasan de la mitad del área mayor, siempre que
        /// ninguna otra quede por encima de ella.
        /// </summary>
        private static bool LiberarCoronacion(List<EncofraCara> caras)
        {
            // Nothing is removed unless the set contains a counter-form face.
            if (!caras.Any(c => ReglasEncofra.EsContraEncofrado(c.Tipo, c.NormalMundo.Z))) return false;

            double areaMayor;
            EncofraCara? coronacion;

            // Candidates are side faces plus counter-form tops; bottoms and ordinary tops never
            // count. Fewer than three candidates leaves the set untouched.
            List<EncofraCara> candidatas = caras
                .Where(c => c.Tipo != EncofraTipoCara.Fondo
                         && (c.Tipo != EncofraTipoCara.Superior
                             || ReglasEncofra.EsContraEncofrado(c.Tipo, c.NormalMundo.Z)))
                .ToList();
            if (candidatas.Count < 3) return false;

            areaMayor = candidatas.Max(c => c.AreaPies2);
            List<EncofraCara> bajo = candidatas
                .Where(c => c.AreaPies2 <= areaMayor * 0.5)
                .ToList();
            if (bajo.Count == 0) return false;

            // Example: candidates with areas 20, 20 and 6 have centre Z values of 1, 1 and 3.
            // areaMayor is 20, only the face of 6 is at most 10, and it is the highest, so it
            // becomes the cap.
            coronacion = bajo.OrderByDescending(c => c.CentroMundo.Z).First();
            double zMasAlta = candidatas.Where(c => !ReferenceEquals(c, coronacion))
                .Max(c => c.CentroMundo.Z);
            // Max always has input because at least two other candidates remain. A cap more than
            // 0.01 below the highest other candidate is kept; in the example, 3 ≥ 0.99, so the cap
            // is removed and true is returned.
            if (coronacion.CentroMundo.Z < zMasAlta - 0.01) return false;

            caras.Remove(coronacion);
            return true;
        }

        /// <summary>Cota mínima del sólido en el marco del proyecto.</summary>
        private static double ZMinima(Solid solido, Transform? aMundo)
        {
            // Starts at double.MaxValue, which is returned unchanged for a solid with no edges. On
            // an exception, the minimum found so far is kept.
            double z = double.MaxValue;
            try
            {
                foreach (Edge e in solido.Edges)
                    foreach (XYZ p in e.Tessellate())
                        z = System.Math.Min(z, aMundo != null ? aMundo.OfPoint(p).Z : p.Z);
            }
            catch (System.Exception ex)
            {
                // Cota inferior no calculable: se devuelve lo acumulado.
                ErrorLogger.LogException("EncofraModelado", "EncofraCaras.ZMinima", ex);
            }
            return z;
        }

        private static double ZMaxima(Face cara, Transform? aMundo)
        {
            // Uses the triangulated vertices. Starting at double.MinValue means an empty
            // triangulation never lies above the base.
            double z = double.MinValue;
            try
            {
                foreach (XYZ p in cara.Triangulate().Vertices)
                    z = System.Math.Max(z, aMundo != null ? aMundo.OfPoint(p).Z : p.Z);
            }
            catch (System.Exception ex)
            {
                // Cota superior no calculable: se devuelve lo acumulado.
                ErrorLogger.LogException("EncofraModelado", "EncofraCaras.ZMaxima", ex);
            }
            return z;
        }

        /// <summary>¿Hay concreto encima de la cara?</summary>
        private static bool ConConcretoEncima(Face cara, List<Solid> solidos, XYZ arriba)
        {
            try
            {
                XYZ centro = cara.Evaluate(EncofraCaraSolido.CentroUV(cara));
                // The ray starts 0.003 off the face along arriba and runs to 200, in host
                // coordinates. A hit on any host solid, including the face's own solid further up,
                // counts as concrete above.
                Line rayo = Line.CreateBound(centro + arriba * 0.003, centro + arriba * 200);
                SolidCurveIntersectionOptions opt = new();
                foreach (Solid s in solidos)
                {
                    SolidCurveIntersection r = s.IntersectWithCurve(rayo, opt);
                    if (r != null && r.SegmentCount > 0) return true;
                }
            }
            catch (System.Exception ex)
            {
                // No se puede comprobar: se asume sin concreto encima (el caso seguro: se encofra lo que toca).
                ErrorLogger.LogException("EncofraModelado", "EncofraCaras.ConConcretoEncima", ex);
            }
            return false;
        }

        #endregion Extraccion

        #region Encofrado

        /// <summary>
        /// Una cara concreta de un anfitrión, si es encofrable; nulo si no lo es.
        /// </summary>
        public static EncofraCara? DeReferencia(Face cara, LinkedElementContext ctx,
            EncofraCategoria porDefecto, string nombreVinculo)
        {
            // Runs the same tests as DeElemento for a single face, but without removing internal
            // faces or the top cap, since there is no face list.
            if (cara == null || ctx?.Element == null) return null;

            double areaPies2;
            try { areaPies2 = cara.Area; } catch (System.Exception) { return null; }
            if (areaPies2 * PIES2_A_M2 < 0.005) return null;

            // The host's largest-volume solid is taken as the face's solid; with no solids it is
            // null.
            Solid? solido = Solidos(ctx.Element).OrderByDescending(s => s.Volume).FirstOrDefault();
            XYZ normal;
            try { normal = EncofraCaraSolido.NormalMedia(cara, solido); }
            catch (System.Exception) { return null; }

            XYZ normalMundo = ctx.LinkTransform != null
                ? ctx.LinkTransform.OfVector(normal).Normalize() : normal;

            EncofraCategoria cat = CategoriaDe(ctx.Element, porDefecto);
            EncofraTipoCara tipo = Clasificar(normalMundo);

            // Base y concreto encima se miden sobre los sólidos del anfitrión.
            List<Solid> solidosEstos = Solidos(ctx.Element);
            // zBase, arriba and esCoronacion are derived exactly as in DeElemento, from all of the
            // host's solids.
            double zBase = solidosEstos.Count > 0
                ? solidosEstos.Min(x => ZMinima(x, ctx.LinkTransform)) : 0;
            bool esFondoNervio = tipo == EncofraTipoCara.Fondo
                && ZMaxima(cara, ctx.LinkTransform) > zBase + TOLERANCIA_BASE;
            XYZ arriba = ctx.LinkTransform != null
                ? ctx.LinkTransform.Inverse.OfVector(XYZ.BasisZ) : XYZ.BasisZ;
            bool esCoronacion = tipo == EncofraTipoCara.Superior
                && normalMundo.Z >= 0.94
                && ConConcretoEncima(cara, solidosEstos, arriba);

            if (!ReglasEncofra.CaraEncofrable(cat, tipo, normalMundo.Z, esFondoNervio, esCoronacion))
                return null;

            EncofraCara c = new(cara, solido, ctx.Element, ctx.LinkTransform,
                ctx.LinkInstanceId, nombreVinculo, cat, tipo, normalMundo, areaPies2);

            // The flags come from every face of the host, not only formable ones, because no
            // filtered list exists here. Pasa is then decided from the face's edges, as in
            // MarcarJuntas.
            MarcarJuntasDelAnfitrion(c, ctx, cat);
            c.Pasa = !HayVecinaMayor(c);
            return c;
        }

        /// <summary>
        /// Marca en la cara si alguna cara del anfitrión es fondo envuelto
        /// o contraencofrado.
        /// </summary>
        private static void MarcarJuntasDelAnfitrion(EncofraCara cara, LinkedElementContext ctx, EncofraCategoria categoria)
        {
            try
            {
                // Reads the geometry without references, since only normals are needed. The flags
                // are only ever set to true, and a failure part-way keeps whatever was already
                // set.
                foreach (Solid solido in Solidos(ctx.Element, referencias: false))
                    foreach (Face f in solido.Faces)
                    {
                        XYZ n = EncofraCaraSolido.NormalMedia(f, solido);
                        if (ctx.LinkTransform != null)
                            n = ctx.LinkTransform.OfVector(n).Normalize();
                        EncofraTipoCara t = Clasificar(n);

                        if (ReglasEncofra.FondoEnvuelto(categoria, t)) cara.HayFondo = true;
                        if (ReglasEncofra.EsContraEncofrado(t, n.Z)) cara.HayTapa = true;
                    }
            }
            catch (System.Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraCaras.MarcarJuntasDelAnfitrion", ex);
            }
        }

        #endregion Encofrado
    }
}
