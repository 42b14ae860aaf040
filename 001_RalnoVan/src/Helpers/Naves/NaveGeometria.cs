/*
 * Produces Revit solids in project coordinates, in feet, for the members of a structural model:
 * straight bars with optional planar end cuts, plates, cylinders, prisms, rings, swept profiles
 * and whole pipe runs built from straight tubes, toroidal elbows and sleeves. Most builders first
 * get an orthonormal section frame from Marco. They then lay out closed loops in that frame and
 * pass them to Extruir, or to a revolve or sweep call. Trimming goes through Cortar, Intersecar
 * and Restar, which wrap the Revit boolean utilities. Errors are caught, logged and turned into
 * null or into the untouched input, so callers must check every result. No state is shared between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers.Naves
{
    /// <summary>
    /// Generador de SOLIDOS B-Rep en coordenadas de proyecto (pies). Sin transacciones: solo produce
    /// geometria; el que llama la mete en el modelo dentro de su propia transaccion. Por defecto la
    /// referencia "arriba" de la seccion es +Z; el caller puede pasar <paramref name="referenciaArriba"/>
    /// y <paramref name="giroRad"/>.
    /// </summary>
    public static class NaveGeometria
    {
        /// <summary>
        /// Shortest segment, in feet, that Barra and Tubo will turn into a solid; anything shorter
        /// yields null.
        /// </summary>
        private const double MinLongitudFt = 0.02;

        /// <summary>
        /// Cuerpo principal de un perfil a lo largo del segmento inicio -> fin (coordenadas de
        /// proyecto). Los cortes <c>corteInicio/corteFin</c> son planos (punto, normal-de-descarte)
        /// tal como en <see cref="Cortar(Solid, XYZ, XYZ, double)"/>. Devuelve <c>null</c> si el
        /// perfil o el segmento no dan geometria.
        /// </summary>
        public static Solid Barra(
            NavePerfil perfil,
            XYZ inicio,
            XYZ fin,
            XYZ referenciaArriba = null,
            double giroRad = 0,
            (XYZ punto, XYZ normal)? corteInicio = null,
            (XYZ punto, XYZ normal)? corteFin = null)
        {
            if (perfil == null) return null;
            var dir = fin - inicio;
            var len = dir.GetLength();
            if (len < MinLongitudFt) return null;
            // d is the unit axis; len was already checked against MinLongitudFt, so this division
            // never divides by zero.
            var d = dir / len;

            // Sobrepasamos la pieza en los extremos que se van a cortar: asi el corte
            // siempre atraviesa la barra entera.
            var sobre = Math.Max(perfil.AltoFt, perfil.AnchoFt) * 1.5 + 0.2;
            // Example: a section 1.0 ft high and 0.5 ft wide gives an overshoot of 1.0*1.5+0.2 =
            // 1.7 ft. Only an end that carries a cut is extended; an uncut end stays exactly at
            // inicio or fin.
            var p0 = corteInicio.HasValue ? inicio - d * sobre : inicio;
            var p1 = corteFin.HasValue ? fin + d * sobre : fin;
            // largo is the full extruded length including any overshoot, measured from p0 because
            // the profile is placed at p0.
            var largo = p0.DistanceTo(p1);

            // u and v span the section plane perpendicular to d, so referenciaArriba and giroRad
            // decide how the profile is oriented around the axis.
            var (u, v) = Marco(d, referenciaArriba, giroRad);
            try
            {
                var loops = perfil.Perfil2D(p0, u, v);
                // An empty loop list means the section produced nothing to extrude.
                if (loops.Count == 0) return null;
                var barra = Extruir(loops, d, largo);
                // The start cut runs first and the end cut works on its result; a null bar from
                // Extruir stays null because Cortar returns null for null input.
                if (corteInicio.HasValue) barra = Cortar(barra, corteInicio.Value.punto, corteInicio.Value.normal);
                if (corteFin.HasValue) barra = Cortar(barra, corteFin.Value.punto, corteFin.Value.normal);
                return barra;
            }
            catch (Exception ex)
            {
                // Any exception from the profile or the geometry calls is logged with the section
                // name and reported as no geometry.
                Log.Warn($"NaveGeometria.Barra ({perfil.Nombre}): {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Recorta un solido con UN plano. El plano pasa por <paramref name="punto"/> con normal
        /// <paramref name="normalDescarte"/>: se quita lo que queda en el semiespacio hacia el que
        /// apunta la normal y se conserva lo otro. La cuchilla es un bloque cuadrado de
        /// <paramref name="tamanoFt"/> de lado apoyado en el plano de corte. Si el recorte deja un
        /// solido de volumen nulo, o falla, devuelve el propio <paramref name="solid"/>.
        /// </summary>
        public static Solid Cortar(Solid solid, XYZ punto, XYZ normalDescarte, double tamanoFt = 200.0)
        {
            if (solid is null) return null;
            try
            {
                // The discard normal is normalised so that tamanoFt is a true distance along it.
                var d = normalDescarte.Normalize();
                // Marco supplies two axes perpendicular to d for the blade face; BasisZ is only a
                // hint, and Marco switches to BasisY when d is nearly vertical.
                var (u, v) = Marco(d, XYZ.BasisZ, 0);
                var hh = tamanoFt / 2.0;
                // The four corners form a square of side tamanoFt centred on punto in the cutting
                // plane; with the default 200 ft each corner is 100 ft from punto along u and
                // along v.
                var bloque = new List<XYZ>
                {
                    punto - u * hh - v * hh,
                    punto + u * hh - v * hh,
                    punto + u * hh + v * hh,
                    punto - u * hh + v * hh,
                };
                // Extruding the square along d makes a cube that lies entirely in the discard
                // half-space; parts of the solid outside that cube are kept.
                var cuchilla = ExtruirPoligono(bloque, d, tamanoFt);
                if (cuchilla is null) return solid;
                var r = BooleanOperationsUtils.ExecuteBooleanOperation(solid, cuchilla, BooleanOperationsType.Difference);
                // A result at or below 1e-11 cubic feet counts as a failed cut, so a plane that
                // would remove the whole solid leaves it unchanged; Restar returns null in that
                // case instead.
                return r is not null && r.Volume > 1e-11 ? r : solid;
            }
            catch (Exception ex)
            {
                Log.Warn($"NaveGeometria.Cortar: {ex.Message}");
                return solid;
            }
        }

        /// <summary>
        /// Base ortonormal de la seccion: V = (referenciaArriba - proyeccion sobre dir) normalizado;
        /// U = dir x V; giro alrededor de dir. Devuelve (u, v).
        /// </summary>
        public static (XYZ u, XYZ v) Marco(XYZ dir, XYZ referenciaArriba, double giroRad)
        {
            // A null reference defaults to +Z.
            var arriba = referenciaArriba ?? XYZ.BasisZ;
            // When the reference is within roughly 10 degrees of the axis (|cos| > 0.985), the
            // projection below would be nearly zero. A substitute is used instead: +Y for an
            // almost vertical axis, otherwise +Z.
            if (Math.Abs(arriba.DotProduct(dir)) > 0.985)
                arriba = Math.Abs(dir.Z) > 0.985 ? XYZ.BasisY : XYZ.BasisZ;
            // Removing the component along dir leaves the part of the reference perpendicular to
            // the axis; for dir = +X and reference +Z this gives V = (0,0,1).
            var x = (arriba - dir * arriba.DotProduct(dir)).Normalize(); // V
            // Continuing the example, U = (1,0,0) x (0,0,1) = (0,-1,0).
            var y = dir.CrossProduct(x).Normalize();                     // U
            // A negligible angle skips the rotation and keeps the unrotated axes.
            if (Math.Abs(giroRad) > 1e-9)
            {
                var c = Math.Cos(giroRad);
                var s = Math.Sin(giroRad);
                // Both axes turn by the same angle inside the section plane; with giroRad = pi/2
                // the new U is the old V and the new V is minus the old U.
                var y2 = (y * c + x * s).Normalize();
                var x2 = (x * c - y * s).Normalize();
                x = x2; y = y2;
            }
            // The tuple is returned as (U, V), although the locals are named the other way round.
            return (y, x);
        }

        /// <summary>Placa horizontal: rectangulo <paramref name="anchoFt"/> x <paramref name="largoFt"/> girado
        /// <paramref name="giroRad"/> alrededor de +Z, con la cara inferior centrada en
        /// <paramref name="centroBase"/>, extruido hacia +Z <paramref name="espesorFt"/>.</summary>
        public static Solid Placa(
            XYZ centroBase,
            double giroRad,
            double anchoFt,
            double largoFt,
            double espesorFt)
        {
            // Dimensions below these thresholds produce no plate instead of a degenerate solid.
            if (anchoFt < 1e-4 || largoFt < 1e-4 || espesorFt < 1e-5) return null;
            // The rectangle is built around the origin in the XY plane, with anchoFt along X and
            // largoFt along Y; for 2 x 4 ft the corners are (+/-1, +/-2, 0).
            var rect = new[]
            {
                new XYZ(-anchoFt / 2.0, -largoFt / 2.0, 0),
                new XYZ(anchoFt / 2.0, -largoFt / 2.0, 0),
                new XYZ(anchoFt / 2.0, largoFt / 2.0, 0),
                new XYZ(-anchoFt / 2.0, largoFt / 2.0, 0),
            };
            // Each corner is rotated about Z at the origin first and only then moved to
            // centroBase, so the plate turns about its own centre; every corner takes its Z from
            // centroBase.
            var pts = rect
                .Select(p => Girar(p, giroRad))
                .Select(p => new XYZ(centroBase.X + p.X, centroBase.Y + p.Y, centroBase.Z));
            // Extruding along +Z by espesorFt puts centroBase at the centre of the bottom face.
            return ExtruirPoligono(pts.ToList(), XYZ.BasisZ, espesorFt);
        }

        /// <summary>Placa vertical (pared): rectangulo <paramref name="anchoFt"/> x <paramref name="altoFt"/>
        /// centrado en <paramref name="centro"/>, extruido a lo largo de <paramref name="normal"/> un
        /// <paramref name="espesorFt"/>, tambien centrado en el espesor.</summary>
        public static Solid PlacaVertical(
            XYZ centro,
            XYZ normal,
            double anchoFt,
            double altoFt,
            double espesorFt)
        {
            if (anchoFt < 1e-4 || altoFt < 1e-4 || espesorFt < 1e-5) return null;
            // A zero-length normal falls back to +Y rather than being normalised.
            var n = normal.GetLength() < 1e-9 ? XYZ.BasisY : normal.Normalize();
            // With BasisZ as the reference, a horizontal normal gives a horizontal u for the width
            // and v = +Z for the height.
            var (u, v) = Marco(n, XYZ.BasisZ, 0);
            // The profile is moved back by half the thickness, so the extrusion along n runs from
            // centro - n*e/2 to centro + n*e/2.
            var c0 = centro - n * (espesorFt / 2.0);
            var puntos = new[]
            {
                c0 - u * (anchoFt / 2.0) - v * (altoFt / 2.0),
                c0 + u * (anchoFt / 2.0) - v * (altoFt / 2.0),
                c0 + u * (anchoFt / 2.0) + v * (altoFt / 2.0),
                c0 - u * (anchoFt / 2.0) + v * (altoFt / 2.0),
            };
            return ExtruirPoligono(puntos.ToList(), n, espesorFt);
        }

        /// <summary>Cilindro vertical con cara superior en <paramref name="superior"/> y extension hacia -Z de
        /// <paramref name="alturaFt"/>.</summary>
        public static Solid Cilindro(XYZ superior, double radioFt, double alturaFt)
        {
            if (radioFt < 1e-5 || alturaFt < 1e-5) return null;
            try
            {
                // The circle is drawn alturaFt below superior and extruded upward, so the top face
                // lands at superior.
                var cBase = new XYZ(superior.X, superior.Y, superior.Z - alturaFt);
                var p1 = cBase + XYZ.BasisX * radioFt;
                var p2 = cBase - XYZ.BasisX * radioFt;
                var loop = new CurveLoop();
                // Two half arcs, each defined by its start, its end and a point at +Y or -Y of the
                // centre, close the circle into one loop.
                loop.Append(Arc.Create(p1, p2, cBase + XYZ.BasisY * radioFt));
                loop.Append(Arc.Create(p2, p1, cBase - XYZ.BasisY * radioFt));
                return Extruir(new List<CurveLoop> { loop }, XYZ.BasisZ, alturaFt);
            }
            catch (Exception ex)
            {
                Log.Warn($"NaveGeometria.Cilindro: {ex.Message}");
                return null;
            }
        }

        /// <summary>Extruye un poligono cerrado (puntos consecutivos, puede estar o no cerrado) a lo
        /// largo de <paramref name="direccion"/> por <paramref name="longitud"/>.</summary>
        public static Solid ExtruirPoligono(IList<XYZ> puntos, XYZ direccion, double longitud)
        {
            if (puntos == null || puntos.Count < 3 || longitud < 1e-6) return null;
            try
            {
                var loop = new CurveLoop();
                // Each point is joined to the next, and the modulo joins the last point back to
                // the first.
                for (var k = 0; k < puntos.Count; k++)
                {
                    var a = puntos[k];
                    var b = puntos[(k + 1) % puntos.Count];
                    // Edges shorter than 1e-7 ft are skipped. This drops the closing edge when the
                    // caller repeats the first point, so a square given with 4 or 5 points yields
                    // the same 4 edges. It also drops repeated consecutive points.
                    if (a.DistanceTo(b) < 1e-7) continue;
                    loop.Append(Line.CreateBound(a, b));
                }
                // Any failure while building the loop or extruding is caught below and becomes
                // null.
                return Extruir(new List<CurveLoop> { loop }, direccion, longitud);
            }
            catch (Exception ex)
            {
                Log.Warn($"NaveGeometria.ExtruirPoligono: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Extruye un contorno exterior con huecos: el perfil es el contorno exterior menos cada
        /// hueco (se ignoran los de menos de tres puntos).
        /// </summary>
        public static Solid ExtruirConHuecos(IList<XYZ> exterior, IEnumerable<IList<XYZ>> huecos, XYZ direccion, double longitud)
        {
            if (exterior == null || exterior.Count < 3 || longitud < 1e-6) return null;
            try
            {
                // The outer contour comes first in the loop list; the loops after it become holes
                // in the extrusion.
                var loops = new List<CurveLoop> { Bucle(exterior) };
                // Null holes and holes with fewer than three points are filtered out. A null
                // huecos collection makes Where throw, and the catch turns that into null.
                loops.AddRange(huecos.Where(h => h != null && h.Count >= 3).Select(Bucle));
                return Extruir(loops, direccion, longitud);
            }
            catch (Exception ex)
            {
                Log.Warn($"NaveGeometria.ExtruirConHuecos: {ex.Message}");
                return null;
            }
        }

        /// <summary>Cierra un poligono de puntos consecutivos en un CurveLoop.</summary>
        private static CurveLoop Bucle(IList<XYZ> puntos)
        {
            // Uses the same edge rule as ExtruirPoligono: the loop closes back to the first point
            // and edges under 1e-7 ft are skipped. It checks no point count itself, so callers
            // filter first.
            var loop = new CurveLoop();
            for (var k = 0; k < puntos.Count; k++)
            {
                var a = puntos[k];
                var b = puntos[(k + 1) % puntos.Count];
                if (a.DistanceTo(b) < 1e-7) continue;
                loop.Append(Line.CreateBound(a, b));
            }
            return loop;
        }

        /// <summary>
        /// Prisma extruido: poligono regular de <paramref name="lados"/> lados, radio de circunradio
        /// <paramref name="radio"/>, eje de extrusion <paramref name="eje"/>, perfil girado
        /// <paramref name="giroRad"/> alrededor del eje. Base en <paramref name="baseCentro"/>.
        /// </summary>
        public static Solid Prisma(
            XYZ baseCentro,
            XYZ eje,
            XYZ referencia,
            double radio,
            int lados,
            double largo,
            double giroRad = 0)
        {
            // Fewer than three sides, or a vanishing radius or length, gives null.
            if (radio < 1e-5 || largo < 1e-6 || lados < 3) return null;
            var e = eje.Normalize();
            var (u, v) = Marco(e, referencia, giroRad);
            // Vertices are spaced 2*pi/lados apart starting on u; for lados = 4 and radio = 1 the
            // corners lie at u, v, -u and -v from baseCentro.
            var pts = Enumerable.Range(0, lados)
                .Select(i => 2 * Math.PI * i / lados)
                .Select(a => baseCentro + u * (radio * Math.Cos(a)) + v * (radio * Math.Sin(a)))
                .ToList();
            // The polygon is extruded along the normalised axis, so baseCentro is the centre of
            // the starting face.
            return ExtruirPoligono(pts, e, largo);
        }

        /// <summary>Circunferencia de radio <paramref name="radio"/> centrada en <paramref name="centro"/>,
        /// en el plano generado por u y v (dos semicircunferencias).</summary>
        public static CurveLoop Circunferencia(XYZ centro, XYZ u, XYZ v, double radio)
        {
            // For a true circle of this radius, u and v must be unit and perpendicular; the loop
            // runs from +u through +v to -u, then back through -v.
            var loop = new CurveLoop();
            var p1 = centro + u * radio;
            var p2 = centro - u * radio;
            loop.Append(Arc.Create(p1, p2, centro + v * radio));
            loop.Append(Arc.Create(p2, p1, centro - v * radio));
            return loop;
        }

        /// <summary>
        /// Tubo entre dos puntos (recto). Si <paramref name="radioInt"/> &lt;= 0 es macizo; si no,
        /// es un anillo (tubo hueco).
        /// </summary>
        public static Solid Tubo(XYZ a, XYZ b, double radioExt, double radioInt, SolidOptions opciones = null)
        {
            var dir = b - a;
            var len = dir.GetLength();
            if (len < MinLongitudFt || radioExt < 1e-4) return null;
            try
            {
                var d = dir / len;
                // The frame only has to be perpendicular to the axis; its rotation does not matter
                // for a circle.
                var (u, v) = Marco(d, XYZ.BasisZ, 0);
                var loops = new List<CurveLoop> { Circunferencia(a, u, v, radioExt) };
                // The bore is added only when it is larger than 1e-4 ft and leaves a wall of more
                // than 1e-4 ft. A zero, negative or too-large radioInt gives a solid bar.
                if (radioInt > 1e-4 && radioInt < radioExt - 1e-4)
                    loops.Add(Circunferencia(a, u, v, radioInt));
                // The profile sits at a and is extruded len along d, so the tube ends exactly at
                // b.
                return Extruir(loops, d, len, opciones);
            }
            catch (Exception ex)
            {
                Log.Warn($"NaveGeometria.Tubo: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Codo toroidal de radio <paramref name="radioCurva"/>: arranca en <paramref name="inicio"/>
        /// tangente a <paramref name="entrada"/> y gira, alrededor del centro de curvatura, el angulo
        /// que forman <paramref name="entrada"/> y <paramref name="salida"/>, de modo que termina
        /// tangente a <paramref name="salida"/>. Con un <paramref name="radioInt"/> valido es hueco.
        /// </summary>
        public static Solid Codo(XYZ inicio, XYZ entrada, XYZ salida, double radioCurva, double radioExt, double radioInt, SolidOptions opciones = null)
        {
            var d1 = entrada.Normalize();
            var d2 = salida.Normalize();
            // The dot product is clamped to [-1, 1] so that rounding cannot make Acos return NaN.
            var cos = Math.Max(-1.0, Math.Min(1.0, d1.DotProduct(d2)));
            var ang = Math.Acos(cos);
            // An angle under 0.001 rad is treated as no bend. A bend radius not larger than the
            // outer radius would make the torus reach its own axis. Both cases return null.
            if (ang < 0.001 || radioCurva <= radioExt) return null;
            try
            {
                // Centro del toro: un radio de la curva desde el inicio, del lado del giro.
                var n = (d2 - d1 * cos).Normalize();
                // n is the part of salida perpendicular to entrada, so it points to the side the
                // pipe turns toward.
                var centro = inicio + n * radioCurva;
                var xDir = -n;
                var yDir = xDir.CrossProduct(d1).Normalize();
                // Worked case: entrada +X and salida +Y give ang = pi/2 and n = +Y, with the
                // centre at inicio + R*Y. The frame is X = -Y, Y = +X, Z = (0,0,1). Revolving from
                // 0 to pi/2 about that Z moves inicio first along +X and ends it heading along +Y.
                var marco = new Frame(centro, xDir, d1, yDir);
                // The section circles lie in the plane through inicio spanned by xDir and yDir,
                // which is perpendicular to entrada.
                var loops = new List<CurveLoop> { Circunferencia(inicio, xDir, yDir, radioExt) };
                // The same wall rule as in Tubo applies: without a valid inner radius the elbow is
                // solid.
                if (radioInt > 1e-4 && radioInt < radioExt - 1e-4)
                    loops.Add(Circunferencia(inicio, xDir, yDir, radioInt));
                var s = opciones == null
                    ? GeometryCreationUtilities.CreateRevolvedGeometry(marco, loops, 0, ang)
                    : GeometryCreationUtilities.CreateRevolvedGeometry(marco, loops, 0, ang, opciones);
                return s is not null && s.Volume > 1e-11 ? s : null;
            }
            catch (Exception ex)
            {
                Log.Warn($"NaveGeometria.Codo: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Anillo: perfil rectangular (radio interior <paramref name="radioInt"/>, radio exterior
        /// <paramref name="radioExt"/>, alto <paramref name="alto"/>) revolucionado alrededor de
        /// <paramref name="eje"/> entre dos angulos medidos desde <paramref name="referencia"/>.
        /// </summary>
        public static Solid Anillo(
            XYZ baseCentro,
            XYZ eje,
            XYZ referencia,
            double radioInt,
            double radioExt,
            double alto,
            double desdeRad,
            double hastaRad,
            SolidOptions opciones = null)
        {
            // Inverted or too-thin radii, zero height, or a sweep under 1e-3 rad give null; the
            // angles are in radians.
            if (radioExt - radioInt < 1e-4 || alto < 1e-4 || (hastaRad - desdeRad) < 1e-3) return null;
            try
            {
                var e = eje.Normalize();
                // The reference is projected onto the plane perpendicular to the axis and becomes
                // angle zero of the revolution.
                var x = (referencia - e * referencia.DotProduct(e)).Normalize();
                var y = e.CrossProduct(x);
                // Frame Z is the axis, so CreateRevolvedGeometry turns the profile about the line
                // through baseCentro along eje.
                var marco = new Frame(baseCentro, x, y, e);
                // The rectangle lies in the plane of x and the axis, running outward from radioInt
                // to radioExt and upward from 0 to alto along e.
                var perfil = Bucle(new[]
                {
                    baseCentro + x * radioInt,
                    baseCentro + x * radioExt,
                    baseCentro + x * radioExt + e * alto,
                    baseCentro + x * radioInt + e * alto,
                });
                var loops = new List<CurveLoop> { perfil };
                var s = opciones == null
                    ? GeometryCreationUtilities.CreateRevolvedGeometry(marco, loops, desdeRad, hastaRad)
                    : GeometryCreationUtilities.CreateRevolvedGeometry(marco, loops, desdeRad, hastaRad, opciones);
                return s is not null && s.Volume > 1e-11 ? s : null;
            }
            catch (Exception ex)
            {
                Log.Warn($"NaveGeometria.Anillo: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Tuberia por una polilinea <paramref name="puntos"/>: un tubo recto por cada tramo,
        /// acortado donde empiezan los codos, y en cada vertice con giro un codo toroidal mas
        /// dos manguitos rectos de <paramref name="largoCampana"/> a los lados. La lista puede
        /// contener null donde una pieza no dio geometria.
        /// </summary>
        public static List<Solid> Tuberia(
            IReadOnlyList<XYZ> puntos,
            double radioExt,
            double espesor,
            double radioCurva,
            double largoCampana,
            double espesorAccesorio,
            SolidOptions opciones = null)
        {
            var solidos = new List<Solid>();
            var n = puntos.Count;
            // With fewer than two points there is no segment, so the list comes back empty.
            if (n < 2) return solidos;

            var dirs = new List<XYZ>();
            for (var k = 0; k < n - 1; k++)
                dirs.Add((puntos[k + 1] - puntos[k]).Normalize());

            // Tangente del codo en cada vertice (0 = tramos paralelos: sin codo).
            var t = new double[n];
            for (var k = 1; k < n - 1; k++)
            {
                var cosX = Math.Max(-1.0, Math.Min(1.0, dirs[k - 1].DotProduct(dirs[k])));
                var ang = Math.Acos(cosX);
                // t[k] is the distance from vertex k to where the bend leaves each straight. A 90
                // degree turn gives radioCurva; a 60 degree turn gives radioCurva*tan(30 deg),
                // about 0.577*radioCurva. The end vertices keep 0.
                t[k] = ang > 1e-3 ? radioCurva * Math.Tan(ang / 2.0) : 0.0;
            }

            // radioInt is the bore shared by straight tubes and elbows; radioAcc is the outer
            // radius plus the fitting wall.
            var radioInt = radioExt - espesor;
            var radioAcc = radioExt + espesorAccesorio;

            // Straight tubes are added first, one per segment and in segment order, each shortened
            // at both ends by the setback of its vertices.
            for (var k = 0; k < n - 1; k++)
            {
                solidos.Add(Tubo(puntos[k] + dirs[k] * t[k],
                    puntos[k + 1] - dirs[k] * t[k + 1],
                    radioExt, radioInt, opciones));
            }
            for (var k = 1; k < n - 1; k++)
            {
                if (t[k] <= 0) continue;
                // a and b are the tangent points where the elbow starts on the incoming segment
                // and ends on the outgoing one.
                var a = puntos[k] - dirs[k - 1] * t[k];
                var b = puntos[k] + dirs[k] * t[k];
                // The elbow uses the fitting radius as its outer radius, so Codo returns null here
                // unless radioCurva exceeds radioExt + espesorAccesorio.
                solidos.Add(Codo(a, dirs[k - 1], dirs[k], radioCurva, radioAcc, radioInt, opciones));
                // Each bend adds three entries in a fixed order: the elbow, a sleeve ending at a
                // on the incoming side, and a sleeve starting at b on the outgoing side. The
                // sleeves wrap the straight tube with inner radius radioExt.
                solidos.Add(Tubo(a - dirs[k - 1] * largoCampana, a, radioAcc, radioExt, opciones));
                solidos.Add(Tubo(b, b + dirs[k] * largoCampana, radioAcc, radioExt, opciones));
            }
            return solidos;
        }

        /// <summary>
        /// Engrosa un camino 2D (plano seccion-longitud): cada vertice se desplaza
        /// <paramref name="espesor"/> segun la normal a la DERECHA del sentido de recorrido,
        /// en inglete en los vertices interiores (denominador acotado en 0,1). Devuelve el
        /// contorno cerrado: el camino original y, de vuelta, el camino desplazado.
        /// </summary>
        public static List<(double, double)> Engrosar(IReadOnlyList<(double s, double z)> camino, double espesor)
        {
            // An empty path gives an empty loop. A single point has no segment, so its offset is
            // zero.
            var n = camino.Count;
            var int2 = new List<(double, double)>();
            for (var k = 0; k < n; k++)
            {
                (double, double)? d0 = k > 0 ? NormalDerecha(camino[k - 1], camino[k]) : null;
                (double, double)? d1 = k < n - 1 ? NormalDerecha(camino[k], camino[k + 1]) : null;
                (double, double) ofs;
                if (d0.HasValue && d1.HasValue)
                {
                    // For unit normals, (n0+n1)/(1+n0.n1) is the miter vector, whose length is
                    // 1/cos of half the turn. A 90 degree corner gives den = 1 and length sqrt(2).
                    // The 0.1 floor caps the spike on near reversals.
                    var den = Math.Max(1.0 + d0.Value.Item1 * d1.Value.Item1 + d0.Value.Item2 * d1.Value.Item2, 0.1);
                    ofs = ((d0.Value.Item1 + d1.Value.Item1) / den, (d0.Value.Item2 + d1.Value.Item2) / den);
                }
                else ofs = d0 ?? d1 ?? (0.0, 0.0);
                int2.Add((camino[k].s + ofs.Item1 * espesor, camino[k].z + ofs.Item2 * espesor));
            }
            // The original path goes forward and the offset path comes back, giving 2n points; the
            // first point is not repeated at the end.
            var loop = camino.Select(p => ((double, double))p).ToList();
            for (var k = n - 1; k >= 0; k--) loop.Add(int2[k]);
            return loop;
        }

        private static (double, double) NormalDerecha((double s, double z) a, (double s, double z) b)
        {
            var ds = b.s - a.s;
            var dz = b.z - a.z;
            // The 1e-9 floor avoids dividing by zero for repeated points, which then get a zero
            // normal.
            var l = Math.Max(Math.Sqrt(ds * ds + dz * dz), 1e-9);
            // This rotates (ds, dz) by -90 degrees: travelling along +s gives (0, -1), the
            // right-hand side when s points right and z up.
            return (dz / l, -ds / l);
        }

        /// <summary>
        /// Barrido generico de un perfil plano a lo largo de una curva cualquiera. El perfil se
        /// situa en el inicio de la curva, perpendicular a ella.
        /// </summary>
        public static Solid Barrido(IList<XYZ> perfil, Curve camino, SolidOptions opciones = null)
        {
            if (perfil == null || perfil.Count < 3 || camino == null) return null;
            try
            {
                // The path loop holds only this curve, which index 0 in the sweep call refers to.
                var lazo = new CurveLoop();
                lazo.Append(camino);
                var loops = new List<CurveLoop> { Bucle(perfil) };
                // GetEndParameter(0) is the curve's start parameter, so the profile is attached at
                // the start, where the points of perfil must already lie.
                var param = camino.GetEndParameter(0);
                var s = opciones == null
                    ? GeometryCreationUtilities.CreateSweptGeometry(lazo, 0, param, loops)
                    : GeometryCreationUtilities.CreateSweptGeometry(lazo, 0, param, loops, opciones);
                return s is not null && s.Volume > 1e-11 ? s : null;
            }
            catch (Exception ex)
            {
                Log.Warn($"NaveGeometria.Barrido: {ex.Message}");
                return null;
            }
        }

        /// <summary>Interseccion booleana: si falla devuelve el operando original; si el resultado
        /// queda vacio devuelve <c>null</c>.</summary>
        public static Solid Intersecar(Solid solido, Solid molde)
        {
            // With a null operand, solido is returned as is, and it may itself be null.
            if (solido is null || molde is null) return solido;
            try
            {
                var r = BooleanOperationsUtils.ExecuteBooleanOperation(solido, molde, BooleanOperationsType.Intersect);
                // An empty intersection returns null, which tells the caller the two bodies do not
                // overlap.
                return r is not null && r.Volume > 1e-11 ? r : null;
            }
            catch (Exception ex)
            {
                // Failures are logged at debug level, unlike the builders, and the first operand
                // is returned unchanged.
                Log.Debug($"NaveGeometria.Intersecar: {ex.Message}");
                return solido;
            }
        }

        /// <summary>
        /// Resta booleana: quita la cuchilla del <paramref name="solido"/>. Si la operacion falla
        /// devuelve el <paramref name="solido"/> original intacto; si el resultado queda vacio
        /// devuelve <c>null</c>.
        /// </summary>
        public static Solid Restar(Solid solido, Solid cuchilla)
        {
            if (solido is null || cuchilla is null) return solido;
            try
            {
                var r = BooleanOperationsUtils.ExecuteBooleanOperation(solido, cuchilla, BooleanOperationsType.Difference);
                // Unlike Cortar, a subtraction that removes everything returns null.
                return r is not null && r.Volume > 1e-11 ? r : null;
            }
            catch (Exception ex)
            {
                Log.Debug($"NaveGeometria.Restar: {ex.Message}");
                return solido;
            }
        }

        // ── privados ─────────────────────────────────────────────────────

        private static Solid Extruir(IList<CurveLoop> loops, XYZ direccion, double longitud, SolidOptions opciones = null)
        {
            try
            {
                // The direction is normalised so that longitud is the true distance; the overload
                // with options is used only when options are given.
                var s = opciones == null
                    ? GeometryCreationUtilities.CreateExtrusionGeometry(loops, direccion.Normalize(), longitud)
                    : GeometryCreationUtilities.CreateExtrusionGeometry(loops, direccion.Normalize(), longitud, opciones);
                // A zero-volume result counts as failure and becomes null.
                return s is not null && s.Volume > 1e-11 ? s : null;
            }
            catch (Exception ex)
            {
                Log.Warn($"NaveGeometria.Extruir: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Rotates in XY about the origin, counterclockwise seen from +Z, and leaves Z untouched;
        /// (1,0,0) at pi/2 becomes (0,1,0).
        /// </summary>
        private static XYZ Girar(XYZ v, double angulo)
        {
            if (Math.Abs(angulo) < 1e-9) return v;
            var c = Math.Cos(angulo);
            var s = Math.Sin(angulo);
            return new XYZ(v.X * c - v.Y * s, v.X * s + v.Y * c, v.Z);
        }
    }
}
