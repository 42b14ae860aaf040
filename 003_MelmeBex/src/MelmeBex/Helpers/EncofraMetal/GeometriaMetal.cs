/*
 * Turns dimensions in metres into Revit solids in feet, and builds metal formwork parts from a few
 * primitives. Caja, Barra, Perfil and Poligonal all reduce to Prisma, which extrudes a 2D section
 * along a frame's normal. Tubes, slotted plates, cylinders, cones and ring sectors build their own
 * curve loops. Panel and PanelMacizo place these primitives in one panel frame: the face plate,
 * slotted edge plates, inner flanges, U ribs and a split crossbar, and then cut holes with
 * cylinders. Failures in Revit geometry calls are logged and turn into null or a simpler fallback
 * solid, so callers must accept null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;

using MelmeBex.Models.EncofraMetal;
using MelmeBex.Helpers.EncofraModelado;
using Diagnostics2;

namespace MelmeBex.Helpers.EncofraMetal
{
    /// <summary>
    /// Geometría paramétrica del encofrado metálico.
    ///
    /// Unidades: `Point2D`, `Marco.P` y los parámetros `altoM`/`anchoM` van en
    /// METROS; Revit trabaja en pies.
    /// </summary>
    public static class GeometriaMetal
    {
        /// <summary>Pies por metro.</summary>
        private const double M_A_PIES = 3.280839895013123;

        /// <summary>Cota mínima de sólido válido (0,5 mm): por debajo no extruye.</summary>
        private const double MIN = 0.0005;

        /// <summary>Largo de la ranura de enlace con otro panel: 30 mm.</summary>
        public const double RANURA_LARGO = 0.03;
        /// <summary>Ancho de la ranura de enlace: 10 mm.</summary>
        public const double RANURA_ANCHO = 0.01;

        /// <summary>
        /// Opciones de extrusión con el material dado, o sin material si no es válido.
        /// </summary>
        private static SolidOptions Opciones(ElementId material)
        {
            // Only the material slot is ever filled; the graphics style is always left invalid,
            // and a null id is treated like an invalid one.
            return material != null && material != ElementId.InvalidElementId
                ? new SolidOptions(material, ElementId.InvalidElementId)
                : new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId);
        }

        // ------------------------------------------------------------------
        // Primitivas - metros
        // ------------------------------------------------------------------

        /// <summary>
        /// Prisma rectangular alineado: u en [u0,u1], v en [v0,v1], w en [w0,w1].
        /// </summary>
        public static Solid Caja(Marco m, double u0, double u1, double v0, double v1, double w0, double w1, ElementId mat)
        {
            // Any extent under 0.5 mm yields null rather than a sliver; the four corners are
            // passed counter-clockwise, though Prisma re-orients them anyway.
            if (u1 - u0 < MIN || v1 - v0 < MIN || w1 - w0 < MIN) return null;
            return Prisma(m, new[] {
                new Point2D(u0, v0), new Point2D(u1, v0), new Point2D(u1, v1), new Point2D(u0, v1) }, w0, w1, mat);
        }

        /// <summary>
        /// Sólido lineal general: un polígono en el plano de la sección,
        /// extruido a lo largo del eje `w`.
        ///
        /// El polígono se orienta en sentido antihorario, se sitúa en w0 y se
        /// extruye hasta w1; los lados degenerados se descartan.
        /// </summary>
        public static Solid Prisma(Marco m, IReadOnlyList<Point2D> poligono, double w0, double w1, ElementId mat)
        {
            // Fewer than three vertices or a depth under MIN gives null, so every caller must
            // tolerate a null solid.
            if (poligono == null || poligono.Count < 3 || w1 - w0 < MIN) return null;
            try
            {
                var pts = poligono.ToList();
                // The polygon is copied before reversing, so the caller's list is never changed.
                // Orientation is normalised so that the one loop bounds material rather than a
                // hole.
                if (Region2D.AreaConSigno(pts) < 0) pts.Reverse();   // anti-horaria

                var lineas = new List<Curve>();
                for (int i = 0; i < pts.Count; i++)
                {
                    // Both ends are placed at depth w0; the extrusion then adds (w1 - w0) along
                    // m.N, so the solid spans w0..w1.
                    XYZ a = m.P(pts[i], w0);
                    XYZ b = m.P(pts[(i + 1) % pts.Count], w0);
                    // The 0.003 threshold compares points already in Revit internal units, after
                    // m.P, not metres.
                    if (a.DistanceTo(b) < 0.003) continue;      // lado degenerado
                    lineas.Add(Line.CreateBound(a, b));
                }
                // Dropping short edges can leave a gap in the loop; CurveLoop.Create then throws,
                // and the catch below returns null.
                if (lineas.Count < 3) return null;

                CurveLoop bucle = CurveLoop.Create(lineas);
                return GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { bucle }, m.N, (w1 - w0) * M_A_PIES, Opciones(mat));
            }
            catch (Exception e)
            {
                ErrorLogger.LogException("EncofraMetal", "GeometriaMetal.Prisma", e);
                return null;
            }
        }

        /// <summary>
        /// Perfil por su sección: la sección vive en el plano (u, v) del perfil
        /// y el sólido sale de extruirla `largoM` a lo largo de su eje.
        /// </summary>
        public static Solid Perfil(XYZ origen, XYZ eje, XYZ x, IReadOnlyList<Point2D> seccion, double largoM, ElementId mat)
        {
            if (largoM < MIN) return null;
            eje = eje.Normalize();
            // The reference direction is projected off the axis so that the frame is orthogonal
            // even when x is not given perpendicular to eje.
            x = (x - eje * x.DotProduct(eje)).Normalize();
            XYZ y = eje.CrossProduct(x).Normalize();
            var m = new Marco(origen, x, y, eje);
            return Prisma(m, seccion, 0, largoM, mat);
        }

        /// <summary>
        /// Barra maciza de sección rectangular entre dos puntos, con `arriba` como
        /// dirección de referencia para el alto de la sección.
        /// </summary>
        public static Solid Barra(XYZ a, XYZ b, double anchoM, double altoM, XYZ arriba, ElementId mat)
        {
            XYZ d = b - a;
            // a and b are Revit points in feet; the length is taken back to metres because Perfil
            // and Prisma expect metres.
            double largoM = d.GetLength() / M_A_PIES;
            if (largoM < MIN) return null;
            XYZ eje = d.Normalize();
            // El alto de la sección sigue a `arriba`.
            XYZ y = arriba - eje * arriba.DotProduct(eje);
            // When `arriba` is parallel to the bar, its projection vanishes. World Z is used
            // instead, or world X for a near-vertical bar, so a frame can always be built.
            if (y.GetLength() < 1e-6) y = Math.Abs(eje.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
            y = y.Normalize();
            // x = y × axis; Perfil later rebuilds y as axis × x, which gives back this same y, so
            // the section height stays along `arriba`.
            XYZ x = y.CrossProduct(eje).Normalize();

            // The section is centred on the line a–b, so the bar's axis runs through the middle of
            // its cross-section.
            var sec = new[] {
                new Point2D(-anchoM / 2, -altoM / 2), new Point2D(anchoM / 2, -altoM / 2),
                new Point2D(anchoM / 2, altoM / 2),   new Point2D(-anchoM / 2, altoM / 2) };
            return Perfil(a, eje, x, sec, largoM, mat);
        }

        /// <summary>
        /// Tubo rectangular de pared `espesorM` entre dos puntos. Si la extrusión
        /// falla, se devuelve la barra maciza.
        /// </summary>
        public static Solid TuboRectangular(XYZ a, XYZ b, double anchoM, double altoM, double espesorM, XYZ arriba, ElementId mat)
        {
            XYZ d = b - a;
            double largoM = d.GetLength() / M_A_PIES;
            if (largoM < MIN) return null;
            XYZ eje = d.Normalize();
            XYZ y = arriba - eje * arriba.DotProduct(eje);
            if (y.GetLength() < 1e-6) y = Math.Abs(eje.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
            y = y.Normalize();
            XYZ x = y.CrossProduct(eje).Normalize();

            try
            {
                var marco = new Marco(a, x, y, eje);
                var exterior = Bucle(marco, new[] {
                    new Point2D(-anchoM / 2, -altoM / 2), new Point2D(anchoM / 2, -altoM / 2),
                    new Point2D(anchoM / 2, altoM / 2), new Point2D(-anchoM / 2, altoM / 2) });
                // Inner half-sizes of the hollow. Example: 0.05 × 0.05 with a 3 mm wall gives bm =
                // hm = 0.022. If either drops to 2 mm or less, the inner loop is omitted and the
                // tube comes out solid.
                double bm = anchoM / 2 - espesorM, hm = altoM / 2 - espesorM;
                var bucles = new List<CurveLoop> { exterior };
                // The inner rectangle is listed in the opposite winding to the outer one, so the
                // second loop is extruded as the hole.
                if (bm > 0.002 && hm > 0.002)
                    bucles.Add(Bucle(marco, new[] {
                        new Point2D(-bm, -hm), new Point2D(-bm, hm), new Point2D(bm, hm), new Point2D(bm, -hm) }));

                // The extrusion runs along eje from a for the full length; the loops lie in the
                // plane through a.
                return GeometryCreationUtilities.CreateExtrusionGeometry(bucles, eje, largoM * M_A_PIES, Opciones(mat));
            }
            catch (Exception e)
            {
                ErrorLogger.LogException("EncofraMetal", "GeometriaMetal.TuboRectangular", e);
                // A failed hollow extrusion falls back to the solid bar of the same outer size, so
                // the result keeps its volume but loses the wall.
                return Barra(a, b, anchoM, altoM, arriba, mat);
            }
        }

        /// <summary>
        /// Builds a closed rectangle or polygon at depth 0 of the frame with no degenerate-edge
        /// filtering, so callers must pass distinct vertices.
        /// </summary>
        private static CurveLoop Bucle(Marco m, IReadOnlyList<Point2D> pts)
        {
            var lineas = new List<Curve>();
            for (int i = 0; i < pts.Count; i++)
                lineas.Add(Line.CreateBound(m.P(pts[i], 0), m.P(pts[(i + 1) % pts.Count], 0)));
            return CurveLoop.Create(lineas);
        }

        /// <summary>Cilindro entre dos puntos, con hueco interior opcional.</summary>
        public static Solid Cilindro(XYZ a, XYZ b, double radioM, ElementId mat, double radioInteriorM = 0)
        {
            // a and b are in feet, so the height stays in feet and is compared with MIN converted
            // to feet, while both radii are in metres.
            XYZ c = b - a;
            double altura = c.GetLength();
            if (altura < MIN * M_A_PIES || radioM < MIN) return null;
            XYZ eje = c.Normalize();
            // The section axes are built perpendicular to the axis from world Z, or from world X
            // when the axis is nearly vertical, so the cross product never vanishes.
            XYZ x = Math.Abs(eje.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(eje).Normalize() : XYZ.BasisX.CrossProduct(eje).Normalize();
            XYZ y = eje.CrossProduct(x).Normalize();
            try
            {
                var bucles = new List<CurveLoop> { Circulo(a, x, y, radioM * M_A_PIES) };
                // The bore is added only when it leaves at least MIN of wall; a radius of 0, or
                // one too close to the outer radius, gives a solid cylinder.
                if (radioInteriorM > MIN && radioInteriorM < radioM - MIN)
                    bucles.Add(Circulo(a, x, y, radioInteriorM * M_A_PIES));
                return GeometryCreationUtilities.CreateExtrusionGeometry(bucles, eje, altura, Opciones(mat));
            }
            catch (Exception e)
            {
                ErrorLogger.LogException("EncofraMetal", "GeometriaMetal.Cilindro", e);
                return null;
            }
        }

        /// <summary>Circunferencia completa partida en dos arcos (un arco de 360º no cierra la curva en el API de Revit).</summary>
        private static CurveLoop Circulo(XYZ c, XYZ x, XYZ y, double r)
        {
            // Both half arcs share centre and axes, so they meet exactly at angles 0 and π and
            // close the loop.
            var arco1 = Arc.Create(c, r, 0, Math.PI, x, y);
            var arco2 = Arc.Create(c, r, Math.PI, 2 * Math.PI, x, y);
            return CurveLoop.Create(new List<Curve> { arco1, arco2 });
        }

        /// <summary>
        /// Prisma de sección poligonal regular, inscrita en `radioM`, entre dos puntos.
        /// </summary>
        public static Solid Poligonal(XYZ a, XYZ b, double radioM, int lados, ElementId mat)
        {
            // As in Barra, the length in feet is converted back to metres for Perfil.
            XYZ c = b - a;
            double largoM = c.GetLength() / M_A_PIES;
            if (largoM < MIN) return null;
            XYZ eje = c.Normalize();
            XYZ x = Math.Abs(eje.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(eje).Normalize() : XYZ.BasisX.CrossProduct(eje).Normalize();
            // Vertices sit on the circle of radius radioM with the first on the x axis. With lados
            // below 3 the section has too few points and Prisma returns null.
            var sec = System.Linq.Enumerable.Range(0, lados)
                .Select(i => new Point2D(radioM * Math.Cos(2 * Math.PI * i / lados), radioM * Math.Sin(2 * Math.PI * i / lados)))
                .ToList();
            return Perfil(a, eje, x, sec, largoM, mat);
        }

        /// <summary>
        /// Tronco de cono de revolución entre dos puntos. Si la revolución falla,
        /// se devuelve un cilindro del radio mayor.
        /// </summary>
        public static Solid Cono(XYZ a, XYZ b, double radioA, double radioB, ElementId mat)
        {
            // a and b are in feet; radioA and radioB are in metres and are converted where the
            // profile points are built.
            XYZ c = b - a;
            double altura = c.GetLength();
            if (altura < MIN * M_A_PIES) return null;
            XYZ eje = c.Normalize();
            XYZ x = Math.Abs(eje.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(eje).Normalize() : XYZ.BasisX.CrossProduct(eje).Normalize();
            try
            {
                // The profile is the quadrilateral axis–rim–rim–axis in the plane of eje and x. A
                // zero radius makes two of its points coincide, and the line creation throws into
                // the cylinder fallback.
                XYZ p1 = a, p2 = a + x * radioA * M_A_PIES, p3 = b + x * radioB * M_A_PIES, p4 = b;
                var bucle = CurveLoop.Create(new List<Curve> {
                    Line.CreateBound(p1, p2), Line.CreateBound(p2, p3),
                    Line.CreateBound(p3, p4), Line.CreateBound(p4, p1) });

                // The frame's Z is the cone axis, and the profile lies in its XZ plane, as the
                // revolution requires.
                Frame frame = Frame(a, eje, x);
                return GeometryCreationUtilities.CreateRevolvedGeometry(frame, new List<CurveLoop> { bucle }, 0, 2 * Math.PI, Opciones(mat));
            }
            catch (Exception e)
            {
                ErrorLogger.LogException("EncofraMetal", "GeometriaMetal.Cono", e);
                // The fallback is a plain cylinder of the larger radius, so it encloses the
                // intended frustum.
                return Cilindro(a, b, Math.Max(radioA, radioB), mat);
            }
        }

        /// <summary>
        /// Builds a right-handed frame whose third axis is eje, used as the axis of revolution.
        /// </summary>
        private static Frame Frame(XYZ origen, XYZ eje, XYZ x)
        {
            XYZ y = eje.CrossProduct(x).Normalize();
            return new Frame(origen, x, y, eje);
        }

        /// <summary>
        /// Sector de corona circular entre `rInt` y `rExt`, de `a0` a `a1`,
        /// extruido en Z de `z0` a `z1`.
        /// </summary>
        public static Solid Casco(XYZ centroBase, XYZ x, XYZ y, double rInt, double rExt, double a0, double a1, double z0, double z1, ElementId mat)
        {
            // Angles a0..a1 are in radians, measured from x toward y. centroBase is a Revit point,
            // while radii and z are in metres.
            if (z1 - z0 < MIN || rExt - rInt < MIN) return null;
            try
            {
                // The base plane is raised along world Z, and the extrusion also runs along world
                // Z, so x and y should span a horizontal plane.
                XYZ c = centroBase + XYZ.BasisZ * z0 * M_A_PIES;
                var lineas = new List<Curve>();
                // The loop runs outer arc a0→a1, radial line inward at a1, inner arc back to a0,
                // then radial line outward at a0. Each piece starts where the previous one ends.
                lineas.Add(Arc.Create(c, rExt * M_A_PIES, a0, a1, x, y));
                lineas.Add(Line.CreateBound(Punto(rExt, a1, x, y, c), Punto(rInt, a1, x, y, c)));
                // The inner arc is given by three points, passing through the mid-angle, so it
                // runs backward from a1 to a0 without needing negative angles.
                lineas.Add(Arc.Create(Punto(rInt, a1, x, y, c), Punto(rInt, a0, x, y, c), Punto(rInt, (a0 + a1) / 2, x, y, c)));
                lineas.Add(Line.CreateBound(Punto(rInt, a0, x, y, c), Punto(rExt, a0, x, y, c)));
                CurveLoop bucle = CurveLoop.Create(lineas);
                return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { bucle }, XYZ.BasisZ, (z1 - z0) * M_A_PIES, Opciones(mat));
            }
            catch (Exception e)
            {
                ErrorLogger.LogException("EncofraMetal", "GeometriaMetal.Casco", e);
                return null;
            }
        }

        // ------------------------------------------------------------------
        // Ranuras: huecos rectangulares en los cantos para el enlace con
        // otros paneles.
        // ------------------------------------------------------------------

        /// <summary>
        /// Centros a lo largo del canto, al paso del catálogo. Se quedan a 50 mm
        /// de los extremos.
        /// </summary>
        public static List<double> Ranuras(double largo, FamiliaCatalogo f)
        {
            // Families that don't join with wedges get no slots, so every plate that takes this
            // list stays solid.
            var posiciones = new List<double>();
            if (!f.UneConCunas) return posiciones;
            // Positions start 50 mm in and step by the catalogue pitch; the 1e-6 tolerance keeps
            // the last one despite float build-up. Example: length 0.3 with pitch 0.1 gives 0.05,
            // 0.15 and 0.25.
            for (double p = 0.05; p <= largo - 0.05 + 1e-6; p += f.PasoRanuraM)
                posiciones.Add(p);
            return posiciones;
        }

        /// <summary>
        /// Nervios interiores: repartidos a lo largo de la dimensión mayor
        /// (alto si el panel es al menos tan alto como ancho) al paso del catálogo.
        /// </summary>
        public static (bool vertical, List<double> posiciones) Nervios(double ancho, double alto, FamiliaCatalogo f)
        {
            // A square panel counts as vertical. The positions run along the longer side, from 0
            // to its full length, with none at the ends.
            bool vertical = alto >= ancho;
            double largo = vertical ? alto : ancho;
            return (vertical, Intermedios(0, largo, f.PasoNervioM));
        }

        // ------------------------------------------------------------------
        // Panel
        // ------------------------------------------------------------------

        /// <summary>
        /// Panel: chapa frontal, cantos ranurados, platinas interiores y
        /// nervios; con `contorno`, panel de forma libre. Los `agujeros` se
        /// perforan en los sólidos que los cruzan.
        ///</summary>
        public static List<Solid> Panel(Marco m, double ancho, double alto, FamiliaCatalogo f, bool nervios,
            System.Func<AcabadoMetal, ElementId> mat, IReadOnlyList<Point2D> contorno = null, IReadOnlyList<Point2D> agujeros = null,
            double radioAgujero = 0.011)
        {
            // The solid panel is built first, and holes are drilled afterward in its finished
            // solids.
            var salida = PanelMacizo(m, ancho, alto, f, nervios, mat, contorno);
            if (agujeros == null || agujeros.Count == 0) return salida;

            // Cada agujero se resta sólo a los sólidos cuya caja cruza la del
            // cilindro, sustituyéndolos en la misma lista.
            foreach (Point2D a in agujeros)
            {
                // The cutter runs along the frame's depth from 10 mm in front of the face to 10 mm
                // past f.Espesor, so it passes right through anything in that band. It carries no
                // material because it is only subtracted.
                Solid cilindro = Cilindro(m.P(a.X, a.Y, -0.010), m.P(a.X, a.Y, f.Espesor + RANURA_ANCHO), radioAgujero, ElementId.InvalidElementId);
                var cajaA = cilindro != null ? EncofraObstaculos.CajaDe(cilindro) : null;
                if (cilindro == null || cajaA == null) continue;
                // The loop runs backward so that RemoveAt does not shift the solids still to be
                // visited.
                for (int i = salida.Count - 1; i >= 0; i--)
                {
                    var cajaS = EncofraObstaculos.CajaDe(salida[i]);
                    if (cajaS == null || !EncofraObstaculos.SeCruzan(cajaS, cajaA, 0)) continue;
                    try
                    {
                        Solid r = BooleanOperationsUtils.ExecuteBooleanOperation(
                            salida[i], cilindro, BooleanOperationsType.Difference);
                        // A solid the hole removes completely is dropped. If the boolean throws,
                        // the original solid is kept undrilled.
                        if (r == null || r.Volume < 1e-12) salida.RemoveAt(i); else salida[i] = r;
                    }
                    catch (Exception e) { ErrorLogger.LogException("EncofraMetal", "GeometriaMetal.Panel.agujero", e); }
                }
            }
            return salida;
        }

        private static List<Solid> PanelMacizo(Marco m, double ancho, double alto, FamiliaCatalogo f, bool nervios,
            System.Func<AcabadoMetal, ElementId> mat, IReadOnlyList<Point2D> contorno)
        {
            var salida = new List<Solid>();
            // ChapaM is the face thickness, FondoM the depth behind it and PerfilM the wall
            // thickness of edges and flanges.
            double e = f.ChapaM, fondo = f.FondoM, hueco = f.PerfilM;
            // Ancho de platina: 45 % del fondo, 40 mm como máximo.
            double pla = Math.Min(0.04, fondo * 0.45);
            ElementId chapa = mat(AcabadoMetal.Chapa);
            ElementId pintura = mat(AcabadoMetal.Pintura);

            // Shared collector: it drops null and near-zero-volume results, so one failed
            // primitive never adds an empty solid.
            void Sumar(Solid s) { if (s != null && s.Volume > 1e-12) salida.Add(s); }

            // Con contorno, cara frontal = prisma del contorno; los cantos y los
            // nervios siguen el contorno.
            if (contorno != null && contorno.Count >= 3)
            {
                Sumar(Prisma(m, contorno, 0, e, chapa));

                // The contour is oriented counter-clockwise, so the left normal of each edge
                // points into the panel.
                var marco = contorno.ToList();
                if (Region2D.AreaConSigno(marco) < 0) marco.Reverse();
                for (int i = 0; i < marco.Count; i++)
                {
                    var p = marco[i];
                    var q = marco[(i + 1) % marco.Count];
                    // Edges shorter than the slot width get no wall, so tiny contour segments are
                    // simply skipped.
                    double lx = q.X - p.X, ly = q.Y - p.Y, largo = Math.Sqrt(lx * lx + ly * ly);
                    if (largo < RANURA_ANCHO) continue;
                    // Left unit normal. Example: edge (0,0)→(1,0) gives (0,1), toward the inside
                    // of a counter-clockwise contour.
                    var normal = new Point2D(-ly / largo, lx / largo);
                    // An edge wall of thickness hueco over the full depth behind the face, then a
                    // flange at the back reaching from hueco to pla inward.
                    Sumar(Prisma(m, new[] { p, q, q + normal * hueco, p + normal * hueco },
                        e, e + fondo, pintura));
                    Sumar(Prisma(m, new[] { p + normal * hueco, q + normal * hueco, q + normal * pla, p + normal * pla },
                        e + fondo - hueco, e + fondo, pintura));
                }

                // Nervios verticales recortados al contorno.
                if (nervios)
                {
                    // Rib positions are spread across the contour's horizontal extent by the same
                    // rule as in the rectangular case.
                    double uMin = marco.Min(x => x.X), uMax = marco.Max(x => x.X);
                    foreach (double u in Intermedios(uMin, uMax, f.PasoNervioM))
                    {
                        var (v0, v1) = CorteVertical(marco, u);
                        // A rib needs a span longer than three walls plus 50 mm, and it is trimmed
                        // by one wall at each end.
                        if (v1 - v0 > 3 * hueco + 0.05)
                            Nervio(m, v0 + hueco, v1 - hueco, u, false, e, fondo, hueco, pintura, Sumar);
                    }
                }
                // Free-form panels end here: they get no slots, no inner flanges and no crossbar.
                return salida;
            }

            // Chapa frontal maciza: una sola pieza.
            Sumar(Caja(m, 0, ancho, 0, alto, 0, e, chapa));
            double a0 = e, a1 = e + fondo;
            // Slots are centred at half the depth, so they sit in the middle of each edge plate's
            // height.
            double wr = e + fondo / 2;                        // cantos a mitad de fondo
            var ranurasAncho = Ranuras(ancho, f).Select(x => new Point2D(x, wr)).ToList();
            var ranurasAlto = Ranuras(alto, f).Select(x => new Point2D(x, wr)).ToList();

            // Aristas del panel (con las ranuras practicadas)
            Sumar(PlacaRanurada(new Marco(m.P(0, 0, 0), m.U, m.N, m.V), 0, ancho, a0, a1, hueco, ranurasAncho, pintura));
            Sumar(PlacaRanurada(new Marco(m.P(0, alto - hueco, 0), m.U, m.N, m.V), 0, ancho, a0, a1, hueco, ranurasAncho, pintura));
            // The side edges run only from hueco to alto − hueco, so they butt against the top and
            // bottom plates instead of overlapping them at the corners.
            Sumar(PlacaRanurada(new Marco(m.P(0, 0, 0), m.V, m.N, m.U), hueco, alto - hueco, a0, a1, hueco, ranurasAlto, pintura));
            Sumar(PlacaRanurada(new Marco(m.P(ancho - hueco, 0, 0), m.V, m.N, m.U), hueco, alto - hueco, a0, a1, hueco, ranurasAlto, pintura));

            // Platinas interiores: sólo si la familia no las excluye y el panel
            // deja sitio entre ellas.
            if (!f.Platina && ancho > 2 * pla + RANURA_ANCHO && alto > 2 * pla + RANURA_ANCHO)
            {
                // Four flanges at the back of the depth, one wall thick, form a frame. The top and
                // bottom ones span between the side walls, and the side ones fill between them.
                Sumar(Caja(m, hueco, ancho - hueco, hueco, pla, a1 - hueco, a1, pintura));
                Sumar(Caja(m, hueco, ancho - hueco, alto - pla, alto - hueco, a1 - hueco, a1, pintura));
                Sumar(Caja(m, hueco, pla, pla, alto - pla, a1 - hueco, a1, pintura));
                Sumar(Caja(m, ancho - pla, ancho - hueco, pla, alto - pla, a1 - hueco, a1, pintura));
            }

            // Nervios (paso <= 50 mm: no los hay).
            if (!nervios) return salida;
            // When vertical is true, the rib positions run along the height and each rib spans the
            // width. When it is false, the ribs stand across the height and are spaced along the
            // width.
            var (vertical, nervio) = Nervios(ancho, alto, f);
            double lNervio = vertical ? alto : ancho;
            foreach (double p in nervio)
            {
                if (vertical) Nervio(m, hueco, ancho - hueco, p, true, e, fondo, hueco, pintura, Sumar);
                else Nervio(m, hueco, alto - hueco, p, false, e, fondo, hueco, pintura, Sumar);
            }

            // Travesaño central, partido entre los nervios. Sólo lo lleva un
            // panel de al menos 55 cm en esa dirección.
            double lCentro = vertical ? ancho : alto;
            // Example: a 0.6 × 1.2 panel with a 0.3 pitch has ribs at 0.3, 0.6 and 0.9 up its
            // height, and since 0.6 ≥ 0.55 it gets a vertical crossbar in the middle of its width.
            if (lCentro >= 0.55)
            {
                // The supports are the two edge walls and every rib, in increasing order, since
                // Intermedios returns its positions ascending.
                var soportes = new List<double> { hueco };
                soportes.AddRange(nervio);
                soportes.Add(lNervio - hueco);
                double cMedio = lCentro / 2;
                for (int i = 0; i + 1 < soportes.Count; i++)
                {
                    // Each piece stops 22 mm short of both supports and is skipped if less than 20
                    // mm remains. Its depth is 0.75 of the depth, the same as the ribs.
                    double p0 = soportes[i] + 0.022, p1 = soportes[i + 1] - 0.022;
                    if (p1 - p0 < 0.02) continue;
                    if (vertical) Sumar(Caja(m, cMedio - hueco / 2, cMedio + hueco / 2, p0, p1, e, e + fondo * 0.75, pintura));
                    else Sumar(Caja(m, p0, p1, cMedio - hueco / 2, cMedio + hueco / 2, e, e + fondo * 0.75, pintura));
                }
            }
            return salida;
        }

        /// <summary>
        /// Placa rectangular de espesor `e` con las ranuras que caben dentro de
        /// ella (con margen) como huecos pasantes. Si ninguna cabe, o la
        /// extrusión falla, es una caja maciza.
        /// </summary>
        public static Solid PlacaRanurada(Marco m, double a0, double a1, double b0, double b1, double e, IReadOnlyList<Point2D> ranuras, ElementId mat)
        {
            // ranuras holds points in plate coordinates: X is along a, Y along b.
            if (a1 - a0 < MIN || b1 - b0 < MIN || e < MIN) return null;
            // A slot is kept only if its 30 mm length lies 4 mm inside a0..a1 and its 10 mm width
            // 3 mm inside b0..b1. Example: on an edge plate with slots at mid-depth, the depth
            // must exceed 16 mm.
            var mias = ranuras.Where(r =>
                r.X - RANURA_LARGO / 2 > a0 + 0.004 && r.X + RANURA_LARGO / 2 < a1 - 0.004 &&
                r.Y - RANURA_ANCHO / 2 > b0 + 0.003 && r.Y + RANURA_ANCHO / 2 < b1 - 0.003).ToList();
            // With no slot that fits, the plate is a plain box, which also covers families without
            // wedge joints.
            if (mias.Count == 0) return Caja(m, a0, a1, b0, b1, 0, e, mat);
            try
            {
                var bucles = new List<CurveLoop> { Bucle(m, new[] {
                    new Point2D(a0, b0), new Point2D(a1, b0), new Point2D(a1, b1), new Point2D(a0, b1) }) };
                foreach (var r in mias)
                    bucles.Add(Bucle(m, new[] {
                        new Point2D(r.X - RANURA_LARGO / 2, r.Y - RANURA_ANCHO / 2),
                        new Point2D(r.X - RANURA_LARGO / 2, r.Y + RANURA_ANCHO / 2),
                        new Point2D(r.X + RANURA_LARGO / 2, r.Y + RANURA_ANCHO / 2),
                        new Point2D(r.X + RANURA_LARGO / 2, r.Y - RANURA_ANCHO / 2) }));
                // The outer loop and each slot loop are extruded together, so every slot goes
                // through the full thickness e.
                return GeometryCreationUtilities.CreateExtrusionGeometry(bucles, m.N, e * M_A_PIES, Opciones(mat));
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraMetal", "GeometriaMetal.PlacaRanurada", ex);
                return Caja(m, a0, a1, b0, b1, 0, e, mat);
            }
        }

        // ------------------------------------------------------------------
        // Riel alineador
        // ------------------------------------------------------------------

        /// <summary>
        /// Riel en U: el perfil de su sección (alma contra la chapa + alas)
        /// extruido de un extremo al otro, dos piezas simétricas.
        /// </summary>
        public static List<Solid> RielAlineador(XYZ a, XYZ b, XYZ n, XYZ arriba, double fondoM, double alaM, double espesorM, double huecoM, ElementId mat)
        {
            // a, b and the direction vectors are Revit values; depth, flange, thickness and gap
            // are metres.
            var salida = new List<Solid>();
            XYZ d = b - a;
            double largoM = d.GetLength() / M_A_PIES;
            if (largoM < MIN) return salida;
            XYZ eje = d.Normalize();
            // The section's u axis is n made perpendicular to the rail, so the depth fondoM runs
            // from the panel face outward.
            XYZ x = (n - eje * n.DotProduct(eje)).Normalize();   // cara de apoyo = panel
            XYZ y = eje.CrossProduct(x).Normalize();
            // s flips the sign of the section's v axis so that the half with lado = 1 always lies
            // on the `arriba` side of the axis.
            double s = y.DotProduct(arriba) >= 0 ? 1 : -1;

            double f = fondoM, ala = alaM, espesor = espesorM;
            // Each half starts half the gap from the axis. Example: a 20 mm gap puts both halves
            // 10 mm off centre.
            double h = huecoM / 2;
            foreach (int lado in new[] { 1, -1 })
            {
                double z = s * lado;
                // A U whose base strip, espesor thick, faces the central gap across the full
                // depth, with two legs espesor thick running outward to h + ala.
                var sec = new List<Point2D> {
                    new Point2D(0, z * h), new Point2D(f, z * h), new Point2D(f, z * (h + ala)),
                    new Point2D(f - espesor, z * (h + ala)), new Point2D(f - espesor, z * (h + espesor)),
                    new Point2D(espesor, z * (h + espesor)), new Point2D(espesor, z * (h + ala)),
                    new Point2D(0, z * (h + ala)) };
                Solid sol = Perfil(a, eje, x, sec, largoM, mat);
                if (sol != null) salida.Add(sol);
            }
            return salida;
        }

        // ------------------------------------------------------------------
        // Tuerca mariposa
        // ------------------------------------------------------------------

        /// <summary>
        /// Tuerca mariposa de tres alas con agujero pasante para el tornillo:
        /// arandela, cuello cónico, cuerpo y alas.
        /// </summary>
        public static List<Solid> TuercaMariposa(XYZ apoyo, XYZ dir, ElementId mat)
        {
            var salida = new List<Solid>();
            // All offsets below are in metres along dir from the bearing point, through P.
            dir = dir.Normalize();
            void Sumar(Solid s) { if (s != null && s.Volume > 1e-12) salida.Add(s); }
            XYZ P(double metros) => apoyo + dir * metros * M_A_PIES;

            // Arandela, cuello cónico y cuerpo, todos con el hueco del tornillo
            Sumar(Cilindro(P(0), P(0.008), 0.05, mat, 0.0085));
            Sumar(ConoHueco(P(0.008), P(0.02), 0.04, 0.026, 0.0085, mat));
            Sumar(Cilindro(P(0.02), P(0.058), 0.024, mat, 0.0085));

            // ----- Alas: 3 prismas a 120º
            XYZ arriba = Math.Abs(dir.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
            // A reference direction perpendicular to the bolt, chosen like the other section axes,
            // so that the wings can be placed by angle around it.
            arriba = (arriba - dir * arriba.DotProduct(dir)).Normalize();
            XYZ tangente = dir.CrossProduct(arriba).Normalize();

            for (int k = 0; k < 3; k++)
            {
                // Three wings 120° apart, starting 30° off the reference.
                double ang = 2 * Math.PI * k / 3 + Math.PI / 6;
                XYZ ala = (arriba * Math.Cos(ang) + tangente * Math.Sin(ang)).Normalize();
                XYZ otra = ala.CrossProduct(dir).Normalize();
                // The wing plane is spanned by its radial direction and the bolt axis, and its
                // thickness runs along `otra`.
                var marco = new Marco(apoyo, ala, dir, otra);

                // Perfil del ala en su plano, extruido 5 mm a cada lado.
                Sumar(Prisma(marco, new[] {
                    new Point2D(0.02, 0.016), new Point2D(0.064, 0.02), new Point2D(0.066, 0.032), new Point2D(0.02, 0.054) },
                    -0.005, 0.005, mat));
            }

            return salida;
        }

        // ------------------------------------------------------------------
        // Sólidos de revolución
        // ------------------------------------------------------------------

        /// <summary>
        /// Tronco de cono hueco de revolución entre dos puntos. Si la revolución
        /// falla, se devuelve un cilindro hueco del radio mayor.
        /// </summary>
        public static Solid ConoHueco(XYZ a, XYZ b, double radioA, double radioB, double radioInterior, ElementId mat)
        {
            XYZ c = b - a;
            double altura = c.GetLength();
            if (altura < MIN * M_A_PIES) return null;
            XYZ eje = c.Normalize();
            XYZ x = Math.Abs(eje.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(eje).Normalize() : XYZ.BasisX.CrossProduct(eje).Normalize();
            try
            {
                double ri = radioInterior * M_A_PIES;
                // The quadrilateral runs from the bore to the outer radii in the eje–x plane.
                // Revolving it gives a hollow frustum, with the bore constant from end to end.
                XYZ p1 = a + x * ri, p2 = a + x * radioA * M_A_PIES, p3 = b + x * radioB * M_A_PIES, p4 = b + x * ri;
                var bucle = CurveLoop.Create(new List<Curve> {
                    Line.CreateBound(p1, p2), Line.CreateBound(p2, p3),
                    Line.CreateBound(p3, p4), Line.CreateBound(p4, p1) });
                Frame frame = Frame(a, eje, x);
                return GeometryCreationUtilities.CreateRevolvedGeometry(frame, new List<CurveLoop> { bucle }, 0, 2 * Math.PI, Opciones(mat));
            }
            catch (Exception e)
            {
                ErrorLogger.LogException("EncofraMetal", "GeometriaMetal.ConoHueco", e);
                // The fallback keeps the bore and uses the larger outer radius.
                return Cilindro(a, b, Math.Max(radioA, radioB), mat, radioInterior);
            }
        }

        // ------------------------------------------------------------------
        // Nervio interior
        // ------------------------------------------------------------------

        /// <summary>
        /// Nervio en U: dos almas de espesor `tf` separadas 40 mm y un ala que
        /// las une arriba, de alto 3/4 del fondo `d` sobre la chapa `ts`.
        /// `a..b` por el largo, `s` posición transversal.
        /// </summary>
        private static void Nervio(Marco m, double a, double b, double s, bool horizontal,
            double ts, double d, double tf, ElementId pin, Action<Solid> sumar)
        {
            // The rib is 0.75 of the depth high, and its two webs sit 20 mm to either side of
            // position s.
            double e = d * 0.75, g = 0.02;
            if (horizontal)
            {
                // When horizontal is true, the rib runs along u from a to b and s is a v position;
                // otherwise the roles of u and v are swapped.
                sumar(Caja(m, a, b, s - g - tf, s - g, ts, ts + e, pin));
                sumar(Caja(m, a, b, s + g, s + g + tf, ts, ts + e, pin));
                // The top plate spans the 40 mm gap at the top of the rib, one tf thick, closing
                // the U.
                sumar(Caja(m, a, b, s - g, s + g, ts + e - tf, ts + e, pin));
            }
            else
            {
                sumar(Caja(m, s - g - tf, s - g, a, b, ts, ts + e, pin));
                sumar(Caja(m, s + g, s + g + tf, a, b, ts, ts + e, pin));
                sumar(Caja(m, s - g, s + g, a, b, ts + e - tf, ts + e, pin));
            }
        }

        // ------------------------------------------------------------------
        // Utilidades
        // ------------------------------------------------------------------

        public static List<double> Intermedios(double a, double b, double paso)
        {
            var salida = new List<double>();
            double largo = b - a;
            // A pitch of 50 mm or less, or a length shorter than 1.2 pitches, gives no positions.
            // So a non-positive pitch is safe, and short spans get no rib.
            if (paso <= 0.05 || largo < paso * 1.2) return salida;
            // Positions are spread evenly and rounded to the nearest count. Example: 0..1.0 with a
            // 0.3 pitch gives a count of 3 and positions 0.333 and 0.667, with none at the ends.
            int cuantos = (int)Math.Round(largo / paso);
            for (int i = 1; i < cuantos; i++) salida.Add(a + largo * i / cuantos);
            return salida;
        }

        /// <summary>
        /// Cortes de la vertical `u` con el polígono: los dos menores valores
        /// de v, o (0, 0) si hay menos de dos.
        /// </summary>
        private static (double a, double b) CorteVertical(IReadOnlyList<Point2D> pts, double u)
        {
            var cortes = new List<double>();
            for (int i = 0; i < pts.Count; i++)
            {
                Point2D p = pts[i], q = pts[(i + 1) % pts.Count];
                // An edge is counted only if its ends lie on opposite sides of u under a half-open
                // test. A vertex on u is then counted once, and the divisor q.X − p.X is never
                // zero.
                if ((p.X > u) == (q.X > u)) continue;
                cortes.Add(p.Y + (q.Y - p.Y) * (u - p.X) / (q.X - p.X));
            }
            cortes.Sort();
            // Only the two lowest crossings are used, so on a non-convex contour a rib covers just
            // the lowest span.
            return cortes.Count >= 2 ? (cortes[0], cortes[1]) : (0, 0);
        }

        /// <summary>
        /// Point at angle a, in radians from x toward y, at radius r in metres around c, returned
        /// in feet.
        /// </summary>
        private static XYZ Punto(double r, double a, XYZ x, XYZ y, XYZ c) => c + (x * Math.Cos(a) + y * Math.Sin(a)) * r * M_A_PIES;
    }
}
