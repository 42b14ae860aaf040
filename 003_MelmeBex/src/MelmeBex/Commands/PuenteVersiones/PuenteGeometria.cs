/*
 * Reads an element's geometry, walks it down through nested instances, and collects triangle
 * meshes. Solids that tessellate as a whole become closed meshes. Everything else is triangulated
 * face by face into one open mesh per material name, with vertices merged after rounding to five
 * decimals. Rebar is rebuilt as tubes around its centerlines. In the other direction, meshes and
 * curve records are turned back into Revit faces, solids, curves and DirectShape elements, with
 * each mesh first tried as merged coplanar faces and then as single triangles. Shared vertex
 * rounding keeps these paths consistent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Diagnostics2;

namespace MelmeBex.Commands.PuenteVersiones
{
    /// <summary>
    /// Stateless static helpers; per-call state lives only in an Acumulador passed down through
    /// Recorrer, Estanco and Agregar.
    /// </summary>
    internal static class PuenteGeometria
    {
        private const double Redondeo = 1e5; // cinco decimales
        private const double Corta    = 0.00256; // tramos más cortos se omiten del alámbrico

        /// <summary>
        /// One shared Options instance: fine detail, no references, hidden objects left out.
        /// OpcionesGeometria exposes it so other readers get the same geometry as Mallas.
        /// </summary>
        private static readonly Options OpcionesGeo = new Options
        {
            DetailLevel = ViewDetailLevel.Fine,
            ComputeReferences = false,
            IncludeNonVisibleObjects = false,
        };

        // Todas las mallas de un elemento.
        public static List<MallaDto> Mallas(Element e)
        {
            GeometryElement ge;
            // get_Geometry can throw for some elements; that is logged and reported as null, the
            // same result as an element with no usable geometry.
            try { ge = e.get_Geometry(OpcionesGeo); }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "PuenteGeometria.Mallas", ex);
                return null;
            }
            return MallasDe(e.Document, ge);
        }

        // Las mallas de una GeometryElement ya obtenida.
        public static List<MallaDto> MallasDe(Document doc, GeometryElement ge)
        {
            // Callers must treat null as "no meshes": both a missing GeometryElement and a walk
            // that yields only empty meshes end here as null, never as an empty list.
            if (ge == null) return null;
            // Los sólidos estancos quedan como mallas cerradas; el resto, triángulos
            // sueltos agrupados por material.
            var acum = new Acumulador();
            Recorrer(doc, ge, acum, 0);
            // Closed shells come first, then one loose mesh per material. Meshes left with no
            // triangles, for example a material group whose triangles were all degenerate, are
            // dropped.
            var mallas = acum.Cerradas
                .Concat(acum.Sueltas.Values.Select(x => x.malla))
                .Where(m => m.Triangles.Count > 0).ToList();
            return mallas.Count > 0 ? mallas : null;
        }

        // Mallas de un sólido suelto: estanco si se puede teselar entero; si no,
        // cara a cara, una malla por material.
        internal static List<MallaDto> MallasDeSolido(Document doc, Solid s)
        {
            var acum = new Acumulador();
            // Same per-solid logic as the Solid branch of Recorrer, applied to a single solid
            // without walking instances or skipping light sources.
            if (!Estanco(doc, s, acum)) // faces por material cuando no es estanco
                foreach (Face f in s.Faces)
                {
                    Mesh m = null;
                    try { m = f.Triangulate(); }
                    catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteGeometria.TriangulateSolido", ex); }
                    if (m != null) Agregar(doc, m, f.MaterialElementId, acum);
                }
            var mal = acum.Cerradas.Concat(acum.Sueltas.Values.Select(x => x.malla))
                      .Where(x => x.Triangles.Count > 0).ToList();
            return mal.Count > 0 ? mal : null;
        }

        // Las opciones de geometría con las que se leen las mallas.
        internal static Options OpcionesGeometria => OpcionesGeo;

        // Mallas de la geometría original del ejemplar (coordenadas del símbolo) y su
        // transformación: origen, X, Y y Z. Con simetría se refleja X en local y se
        // invierte el sentido de los triángulos.
        public static (List<MallaDto>, double[])? Local(FamilyInstance fi)
        {
            GeometryElement ge;
            Transform tr;
            try
            {
                ge = fi.GetOriginalGeometry(OpcionesGeo);
                tr = fi.GetTotalTransform();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "PuenteGeometria.Local", ex);
                return null;
            }
            var mallas = MallasDe(fi.Document, ge);
            if (mallas == null) return null;
            var bx = tr.BasisX;
            // A negative determinant means the placement is mirrored. Negating the local X and the
            // X basis together leaves world positions unchanged, since (-x)·(-bx) = x·bx. The
            // winding swap keeps normals pointing outward after the reflection.
            if (tr.Determinant < 0)
            {
                foreach (var m in mallas)
                {
                    // Vertices are flat x,y,z triples, so stepping by 3 from index 0 touches only
                    // the X coordinates.
                    for (int i = 0; i < m.Vertices.Count; i += 3) m.Vertices[i] = -m.Vertices[i];
                    for (int i = 0; i + 2 < m.Triangles.Count; i += 3)
                    {
                        int tmp = m.Triangles[i + 1];
                        m.Triangles[i + 1] = m.Triangles[i + 2];
                        m.Triangles[i + 2] = tmp;
                    }
                }
                bx = bx.Negate();
            }
            var o = tr.Origin;
            var by = tr.BasisY;
            var bz = tr.BasisZ;
            // Layout read by AlMundo: [0..2] origin, [3..5] X basis, [6..8] Y basis, [9..11] Z
            // basis.
            return (mallas, new[] { o.X, o.Y, o.Z, bx.X, bx.Y, bx.Z, by.X, by.Y, by.Z, bz.X, bz.Y, bz.Z });
        }

        // Huella de las mallas: SHA-256 de su JSON, primeros 24 caracteres hex.
        public static string Huella(List<MallaDto> mallas) =>
            HashUtil.ToHexString(HashUtil.ComputeSha256(JsonSerializer.SerializeToUtf8Bytes(mallas))).Substring(0, 24);

        // Mallas locales llevadas a modelo con la transformación de Local().
        public static List<MallaDto> AlMundo(List<MallaDto> local, double[] t)
        {
            // Applies the 12-number transform from Local. Each world coordinate is origin plus x·X
            // + y·Y + z·Z; for example world X = t[0] + x·t[3] + y·t[6] + z·t[9].
            var r = new List<MallaDto>(local.Count);
            foreach (var m in local)
            {
                // Triangles is assigned, not copied, so the result shares the same index list as
                // the local mesh. Only the vertices are rebuilt.
                var w = new MallaDto { Material = m.Material, Cerrada = m.Cerrada, Triangles = m.Triangles, Vertices = new List<double>(m.Vertices.Count) };
                for (int i = 0; i + 2 < m.Vertices.Count; i += 3)
                {
                    double x = m.Vertices[i], y = m.Vertices[i + 1], z = m.Vertices[i + 2];
                    w.Vertices.Add(t[0] + x * t[3] + y * t[6] + z * t[9]);
                    w.Vertices.Add(t[1] + x * t[4] + y * t[7] + z * t[10]);
                    w.Vertices.Add(t[2] + x * t[5] + y * t[8] + z * t[11]);
                }
                r.Add(w);
            }
            return r;
        }

        // Sólidos, mallas e instancias (anidadas hasta 12 niveles); los orígenes de
        // luz se saltan.
        private static void Recorrer(Document doc, GeometryElement ge, Acumulador acum, int nivel)
        {
            // Depth counter for nested GeometryInstance objects. The top level is 0, so levels 0
            // through 12 are read and anything deeper is ignored.
            if (nivel > 12) return;
            foreach (GeometryObject obj in ge)
            {
                // Light-source geometry is left out entirely, whatever its type.
                if (EsOrigenDeLuz(doc, obj)) continue;
                switch (obj)
                {
                    // Solids with no faces are skipped. Objects other than solids, meshes and
                    // instances, such as curves or points, also fall through the switch and are
                    // ignored.
                    case Solid s when s.Faces.Size > 0:
                        if (!Estanco(doc, s, acum))
                            foreach (Face f in s.Faces)
                            {
                                Mesh m = null;
                                try { m = f.Triangulate(); }
                                catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteGeometria.Triangulate", ex); }
                                if (m != null) Agregar(doc, m, f.MaterialElementId, acum);
                            }
                        break;
                    case Mesh m:
                        Agregar(doc, m, m.MaterialElementId, acum);
                        break;
                    // The instance's geometry is read in model coordinates and fed back into the
                    // same accumulator, so its loose triangles merge with those of the parent
                    // material groups.
                    case GeometryInstance gi:
                        var sub = gi.GetInstanceGeometry();
                        if (sub != null) Recorrer(doc, sub, acum, nivel + 1);
                        break;
                }
            }
        }

        // Teselado del sólido entero: una malla por componente de la cáscara, con el
        // material dominante. false si Revit no lo puede teselar.
        private static bool Estanco(Document doc, Solid s, Acumulador acum)
        {
            try
            {
                // Tessellates the whole solid or shell at once. Any exception, including one from
                // a later step below, sends the caller to the face-by-face path.
                var shell = SolidUtils.TessellateSolidOrShell(s, new SolidOrShellTessellationControls
                {
                    LevelOfDetail = 0.6,
                    MinAngleInTriangle = 0,
                });
                // A shell gets a single material, so every component of this solid carries the
                // name of its largest-area material face.
                var mat = MaterialDominante(doc, s);
                for (int x = 0; x < shell.ShellComponentCount; x++)
                {
                    var comp = shell.GetShellComponent(x);
                    // Cerrada comes from the component itself, so a non-watertight shell component
                    // is still stored here, but flagged as open.
                    var m = new MallaDto { Material = mat, Cerrada = comp.IsClosed };
                    for (int i = 0; i < comp.VertexCount; i++)
                    {
                        var v = comp.GetVertex(i);
                        // Same five-decimal rounding as Indice, so coordinates match across both
                        // paths. For example, 1.234567 becomes 1.23457.
                        m.Vertices.Add(Math.Round(v.X * Redondeo) / Redondeo);
                        m.Vertices.Add(Math.Round(v.Y * Redondeo) / Redondeo);
                        m.Vertices.Add(Math.Round(v.Z * Redondeo) / Redondeo);
                    }
                    for (int i = 0; i < comp.TriangleCount; i++)
                    {
                        var t = comp.GetTriangle(i);
                        m.Triangles.Add(t.VertexIndex0);
                        m.Triangles.Add(t.VertexIndex1);
                        m.Triangles.Add(t.VertexIndex2);
                    }
                    if (m.Triangles.Count > 0) acum.Cerradas.Add(m);
                }
                // Returning true means the solid was handled; the caller then does not triangulate
                // its faces.
                return true;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "PuenteGeometria.Estanco", ex);
                return false;
            }
        }

        // Nombre del material de la cara de mayor área (el dominante del sólido).
        internal static string MaterialDominante(Document doc, Solid s)
        {
            ElementId mejor = ElementId.InvalidElementId;
            // Starts at -1 so the first face with a valid material always wins; ties keep the
            // earlier face.
            double area = -1;
            foreach (Face f in s.Faces)
                if (f.Area > area && f.MaterialElementId != null
                    && f.MaterialElementId != ElementId.InvalidElementId)
                { area = f.Area; mejor = f.MaterialElementId; }
            // Null when no face has a material, or when the id no longer resolves to an element.
            return mejor == ElementId.InvalidElementId ? null : doc.GetElement(mejor)?.Name;
        }

        // Triángulos sueltos, agrupados en una malla por material; los degenerados
        // se omiten.
        private static void Agregar(Document doc, Mesh m, ElementId matId, Acumulador acum)
        {
            // A missing or invalid material, or one whose element cannot be found, falls into the
            // group keyed by the empty string.
            string matNombre = matId != null && matId != ElementId.InvalidElementId
                ? (doc.GetElement(matId)?.Name ?? "") : "";
            if (!acum.Sueltas.TryGetValue(matNombre, out var acc))
            {
                // A new group per material name, with its own vertex index, so vertices merge only
                // within the same material. The empty key stores Material as null.
                acc = (new MallaDto { Material = matNombre.Length > 0 ? matNombre : null },
                       new Dictionary<(long, long, long), int>());
                acum.Sueltas[matNombre] = acc;
            }
            for (int i = 0; i < m.NumTriangles; i++)
            {
                var t = m.get_Triangle(i);
                int a = Indice(acc, t.get_Vertex(0)),
                    b = Indice(acc, t.get_Vertex(1)),
                    c = Indice(acc, t.get_Vertex(2));
                // Vertices closer than the rounding step merge to one index, so a very thin
                // triangle can collapse here. For example, x = 1.000001 and x = 1.000003 both
                // round to 1.00000.
                if (a == b || b == c || a == c) continue;   // degenerado
                acc.malla.Triangles.Add(a); acc.malla.Triangles.Add(b); acc.malla.Triangles.Add(c);
            }
        }

        // Vértices fusionados por cuantizado a cinco decimales y almacenados ya
        // cuantizados.
        private static int Indice((MallaDto malla, Dictionary<(long, long, long), int> idx) x, XYZ p)
        {
            // The key is the coordinate scaled by 1e5 and rounded to a long. Two points share an
            // index only if all three rounded values match.
            var k = ((long)Math.Round(p.X * Redondeo), (long)Math.Round(p.Y * Redondeo), (long)Math.Round(p.Z * Redondeo));
            if (x.idx.TryGetValue(k, out int hit)) return hit;
            // The new index is the vertex count before adding. For example, after 4 stored
            // vertices (12 doubles) the next point gets index 4.
            int n = x.malla.Vertices.Count / 3;
            x.malla.Vertices.Add(k.Item1 / Redondeo); x.malla.Vertices.Add(k.Item2 / Redondeo); x.malla.Vertices.Add(k.Item3 / Redondeo);
            x.idx[k] = n;
            return n;
        }

        /// <summary>
        /// True only for objects whose graphics style belongs to the lighting fixture source
        /// category. A missing style or any lookup error counts as not a light source.
        /// </summary>
        private static bool EsOrigenDeLuz(Document doc, GeometryObject obj)
        {
            try
            {
                var sid = obj.GraphicsStyleId;
                if (sid == null || sid == ElementId.InvalidElementId) return false;
                var gs = doc.GetElement(sid) as GraphicsStyle;
                return gs?.GraphicsStyleCategory != null &&
                       ModelExtensions.ElementIdToLong(gs.GraphicsStyleCategory.Id) == (long)BuiltInCategory.OST_LightingFixtureSource;
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteGeometria.OrigenDeLuz", ex); return false; }
        }

        // ── Armadura ───────────────────────────────────────────────────────
        // La barra se modela como un tubo de ocho lados a lo largo de su eje, con
        // el radio del tipo de barra.
        public static List<MallaDto> Armadura(Rebar rb)
        {
            try
            {
                // Used only when the type is not a RebarBarType; otherwise the bar model diameter
                // sets the radius.
                double radio = 0.015; // respaldo sin tipo de barra
                string mat = null;
                if (rb.Document.GetElement(rb.GetTypeId()) is RebarBarType rt)
                {
                    radio = ModelExtensions.GetBarModelDiameter(rt) / 2.0;
                    var id = rt.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.AsElementId();
                    if (id != null && id != ElementId.InvalidElementId)
                        mat = rb.Document.GetElement(id)?.Name;
                }
                var m = new MallaDto { Material = mat };
                // Every bar position goes into the same single mesh. Positions whose centerlines
                // cannot be read are logged and skipped, so the result may cover only some bars.
                for (int b = 0; b < rb.NumberOfBarPositions; b++)
                {
                    IList<Curve> curvas;
                    try { curvas = rb.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, b); }
                    catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteGeometria.Armadura", ex); continue; }
                    foreach (var c in curvas)
                        Tubo(m, c.Tessellate(), radio);
                }
                // One open tube mesh for the whole set, or null if no segment produced triangles.
                return m.Triangles.Count > 0 ? new List<MallaDto> { m } : null;
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteGeometria.Armadura", ex); return null; }
        }

        /// <summary>
        /// Each tessellated segment gets its own pair of 8-vertex rings and 16 side triangles.
        /// Rings are not shared between segments, and the ends have no caps.
        /// </summary>
        private static void Tubo(MallaDto m, IList<XYZ> puntos, double radio)
        {
            const int lados = 8;
            for (int i = 0; i + 1 < puntos.Count; i++)
            {
                var a = puntos[i]; var b = puntos[i + 1];
                var d = b - a;
                // Segments shorter than 1e-6 have no usable direction and are skipped.
                if (d.GetLength() < 1e-6) continue;
                var w = d.Normalize();
                // The reference axis must not be nearly parallel to the segment, or the cross
                // product would be close to zero. Z is used unless the segment is within about 26°
                // of vertical, in which case X is used.
                var refV = Math.Abs(w.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
                var u = w.CrossProduct(refV).Normalize();
                // w and u are perpendicular unit vectors, so v is already unit length and (u, v)
                // spans the ring's plane.
                var v = w.CrossProduct(u);
                // Index of the first ring vertex. Ring a uses baseIdx..baseIdx+7 and ring b uses
                // the next 8.
                var baseIdx = m.Vertices.Count / 3;
                foreach (var centro in new[] { a, b })
                    for (int k = 0; k < lados; k++)
                    {
                        double ang = 2 * Math.PI * k / lados;
                        var p = centro + (u * Math.Cos(ang) + v * Math.Sin(ang)) * radio;
                        // mismo cuantizado que Indice()
                        m.Vertices.Add(Math.Round(p.X * Redondeo) / Redondeo);
                        m.Vertices.Add(Math.Round(p.Y * Redondeo) / Redondeo);
                        m.Vertices.Add(Math.Round(p.Z * Redondeo) / Redondeo);
                    }
                for (int k = 0; k < lados; k++)
                {
                    // The modulo closes the ring. With baseIdx 0 and k = 7: t0 = 7, t1 = 0, b0 =
                    // 15, b1 = 8, giving triangles (7,0,8) and (7,8,15).
                    int t0 = baseIdx + k, t1 = baseIdx + (k + 1) % lados;
                    int b0 = t0 + lados, b1 = t1 + lados;
                    m.Triangles.Add(t0); m.Triangles.Add(t1); m.Triangles.Add(b1);
                    m.Triangles.Add(t0); m.Triangles.Add(b1); m.Triangles.Add(b0);
                }
            }
        }

        // ── Descomposición a geometría de Revit ─────────────────────────────
        public static CurvaDto Curva(Curve c)
        {
            var d = new CurvaDto();
            // Kinds are "L" for a bound line with 2 points, "A" for a bound arc as start, middle
            // and end, and "P" for a tessellated polyline. Unbound lines and arcs fall to "P".
            if (c is Line && c.IsBound)
            {
                d.Kind = "L";
                d.Points.Add(ToArray(c.GetEndPoint(0))); d.Points.Add(ToArray(c.GetEndPoint(1)));
            }
            else if (c is Arc && c.IsBound)
            {
                // Arco por sus extremos y su punto medio.
                d.Kind = "A";
                d.Points.Add(ToArray(c.GetEndPoint(0))); d.Points.Add(ToArray(c.Evaluate(0.5, true))); d.Points.Add(ToArray(c.GetEndPoint(1)));
            }
            else
            {
                // Resto de curvas: polilínea teselada.
                d.Kind = "P";
                foreach (var p in c.Tessellate()) d.Points.Add(ToArray(p));
            }
            return d;
        }

        public static double[] ToArray(XYZ p) => new[] { p.X, p.Y, p.Z };
        /// <summary>
        /// When z is given, it replaces the stored third coordinate.
        /// </summary>
        public static XYZ ToXyz(double[] p, double? z = null) => new XYZ(p[0], p[1], z ?? p[2]);

        // Línea por dos puntos, arco por tres y polilínea por tramos; z fija la
        // cota si se da. Un fallo se registra y se devuelve lo ya creado.
        public static List<Curve> Curvas(CurvaDto d, double? z = null)
        {
            var r = new List<Curve>();
            try
            {
                // A record of kind "L" or "A" with the wrong number of points, or any other kind,
                // falls through to the polyline branch.
                if (d.Kind == "L" && d.Points.Count == 2)
                {
                    var a = ToXyz(d.Points[0], z); var b = ToXyz(d.Points[1], z);
                    // Segments of length Corta or less are dropped. Line.CreateBound would reject
                    // very short lines, and this keeps them out of the result.
                    if (a.DistanceTo(b) > Corta) r.Add(Line.CreateBound(a, b));
                }
                else if (d.Kind == "A" && d.Points.Count == 3)
                    r.Add(Arc.Create(ToXyz(d.Points[0], z), ToXyz(d.Points[2], z), ToXyz(d.Points[1], z)));
                else
                    for (int i = 0; i + 1 < d.Points.Count; i++)
                    {
                        // Each consecutive pair of points becomes its own line, so n points give
                        // up to n-1 lines.
                        var a = ToXyz(d.Points[i], z); var b = ToXyz(d.Points[i + 1], z);
                        if (a.DistanceTo(b) > Corta) r.Add(Line.CreateBound(a, b));
                    }
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteGeometria.Curvas", ex); }
            return r;
        }

        // Triángulos de la malla como lazos de tres puntos, sin los degenerados.
        public static List<List<XYZ>> Triangulos(MallaDto m)
        {
            var caras = new List<List<XYZ>>();
            for (int i = 0; i + 2 < m.Triangles.Count; i += 3)
            {
                var f = new List<XYZ> { V(m, m.Triangles[i]), V(m, m.Triangles[i + 1]), V(m, m.Triangles[i + 2]) };
                // Any edge shorter than 1e-6 drops the triangle, so the count can be lower than
                // Triangles.Count / 3.
                if (f[0].DistanceTo(f[1]) < 1e-6 || f[1].DistanceTo(f[2]) < 1e-6 || f[0].DistanceTo(f[2]) < 1e-6) continue;
                caras.Add(f);
            }
            return caras;
        }

        // Sólido de una malla cerrada: primero con las facetas coplanares unidas,
        // después triángulo a triángulo y, por último, exigiendo sólido.
        public static Solid Solido(MallaDto m, ElementId material)
        {
            // Only meshes flagged closed are tried; at least four non-degenerate triangles are
            // needed to enclose a volume.
            if (!m.Cerrada) return null;
            var caras = Triangulos(m);
            if (caras.Count < 4) return null;
            try
            {
                var patches = Caras(m);
                // Caras returns fewer entries than there are triangles only when some coplanar
                // neighbours were merged. Otherwise this attempt would repeat the next one, so it
                // is skipped.
                if (patches.Count < caras.Count) // hay coplanares que unir
                {
                    var tbContig = new TessellatedShapeBuilder();
                    tbContig.OpenConnectedFaceSet(true);
                    foreach (var e in patches)
                        tbContig.AddFace(e.Count == 1
                            ? new TessellatedFace(e[0], material)
                            : new TessellatedFace(e.Cast<IList<XYZ>>().ToList(), material));
                    tbContig.CloseConnectedFaceSet();
                    tbContig.Target = TessellatedShapeBuilderTarget.AnyGeometry;
                    tbContig.Fallback = TessellatedShapeBuilderFallback.Mesh;
                    tbContig.Build();
                    var rContig = tbContig.GetBuildResult();
                    // Only a solid with volume above 1e-9 counts; a mesh fallback or an empty
                    // solid leaves cand null and moves on to the next attempt.
                    var cand = Propio(rContig.GetGeometricalObjects().OfType<Solid>().FirstOrDefault(x => x.Volume > 1e-9));
                    System.GC.KeepAlive(tbContig);
                    if (cand != null) return cand;
                }
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteGeometria.SolidoUnido", ex); }
            try
            {
                var tb = new TessellatedShapeBuilder();
                tb.OpenConnectedFaceSet(true);
                foreach (var t in caras)
                    tb.AddFace(new TessellatedFace(t, material));
                tb.CloseConnectedFaceSet();
                tb.Target = TessellatedShapeBuilderTarget.AnyGeometry;
                tb.Fallback = TessellatedShapeBuilderFallback.Mesh;
                tb.Build();
                var r = tb.GetBuildResult();
                var sol = Propio(r.GetGeometricalObjects().OfType<Solid>().FirstOrDefault(s => s.Volume > 1e-9));
                // Mantener el builder vivo hasta tener la copia propia.
                System.GC.KeepAlive(tb);
                if (sol != null) return sol;
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteGeometria.Solido", ex); }
            // Last attempt: the target is strictly a solid and the build aborts rather than fall
            // back. The result, possibly null, is returned as is.
            try
            {
                var tbSolido = new TessellatedShapeBuilder();
                tbSolido.OpenConnectedFaceSet(true);
                foreach (var t in caras)
                    tbSolido.AddFace(new TessellatedFace(t, material));
                tbSolido.CloseConnectedFaceSet();
                tbSolido.Target = TessellatedShapeBuilderTarget.Solid;
                tbSolido.Fallback = TessellatedShapeBuilderFallback.Abort;
                tbSolido.Build();
                var r = tbSolido.GetBuildResult();
                var sol = Propio(r.GetGeometricalObjects().OfType<Solid>().FirstOrDefault(s => s.Volume > 1e-9));
                System.GC.KeepAlive(tbSolido);
                return sol;
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteGeometria.Solido2", ex); return null; }
        }

        // Copia propia del sólido que devuelve el builder.
        private static Solid Propio(Solid s) => s == null ? null : SolidUtils.Clone(s);

        // ── Creación ──────────────────────────────────────────────────────
        // DirectShape con las mallas: si todas son cerradas se pide sólido (primero
        // con caras coplanares unidas, luego triángulo a triángulo); si no, malla.
        // El tipo de DirectShape se resuelve por categoría y nombre y se reutiliza.
        public static DirectShape CrearForma(Document doc, ElementoDto e, List<MallaDto> mallas, string nombreTipo,
            Func<string, ElementId> material, Dictionary<string, ElementId> tiposForma)
        {
            // Attempt order: with unir true, closed meshes are built from merged coplanar faces;
            // with unir false, every mesh is built triangle by triangle. The first acceptable
            // result wins.
            if (mallas == null || mallas.Count == 0) return null;
            var cat = new ElementId((BuiltInCategory)e.CategoriaId);
            // Categories that DirectShape does not accept fall back to generic models.
            if (!DirectShape.IsValidCategoryId(cat, doc)) cat = new ElementId(BuiltInCategory.OST_GenericModel);
            IList<GeometryObject> forma = null;
            foreach (bool unir in new[] { true, false })
            {
                try
                {
                    var tb = new TessellatedShapeBuilder();
                    int n = 0;
                    foreach (var m in mallas)
                    {
                        // The caller's resolver turns each material name, which may be null, into
                        // an element id.
                        var mat = material(m.Material);
                        var tris = Triangulos(m);
                        if (tris.Count == 0) continue;
                        // Each mesh is its own connected face set, marked closed only when the
                        // mesh is closed.
                        tb.OpenConnectedFaceSet(m.Cerrada);
                        if (unir && m.Cerrada)
                            foreach (var c in Caras(m))
                                tb.AddFace(c.Count == 1
                                    ? new TessellatedFace(c[0], mat)
                                    : new TessellatedFace(c.Cast<IList<XYZ>>().ToList(), mat));
                        else
                            foreach (var t in tris)
                                tb.AddFace(new TessellatedFace(t, mat));
                        tb.CloseConnectedFaceSet();
                        n += tris.Count;
                    }
                    // No mesh had any non-degenerate triangle. This returns at once, without
                    // trying the other pass.
                    if (n == 0) return null;
                    // A solid is required only when every mesh is closed; a single open mesh makes
                    // the whole shape a salvaged mesh.
                    if (mallas.All(m => m.Cerrada))
                    {
                        tb.Target = TessellatedShapeBuilderTarget.Solid;
                        tb.Fallback = TessellatedShapeBuilderFallback.Abort;
                    }
                    else
                    {
                        tb.Target = TessellatedShapeBuilderTarget.Mesh;
                        tb.Fallback = TessellatedShapeBuilderFallback.Salvage;
                    }
                    tb.Build();
                    var r = tb.GetBuildResult();
                    // A build that produced nothing moves on to the triangle-by-triangle pass, or
                    // ends the loop if that pass is done.
                    if (r.Outcome == TessellatedShapeBuilderOutcome.Nothing) continue;
                    var objs = r.GetGeometricalObjects().ToList();
                    System.GC.KeepAlive(tb);
                    if (objs.Count == 0) continue;
                    // In the merged pass with all meshes closed, a result with no solid is
                    // rejected and the triangle-by-triangle pass is tried. In every other case,
                    // any non-empty result is accepted.
                    if (!(unir && mallas.All(m => m.Cerrada)) || objs.Any(g => g is Solid))
                    {
                        forma = objs;
                        break;
                    }
                }
                catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteGeometria.CrearForma", ex); }
            }
            if (forma == null) return null;
            var ds = DirectShape.CreateElement(doc, cat);
            ds.ApplicationId = "Evvilin.PuenteVersiones";
            // Records the source element's UniqueId on the shape, linking it back to the element
            // it came from.
            ds.ApplicationDataId = e.UniqueId;
            ds.SetShape(forma);
            // The cache key combines the category id and the type name, as "<category
            // id>|<nombreTipo>", so the same name under different categories gives different
            // types.
            string clave = ModelExtensions.ElementIdToLong(cat).ToString() + "|" + nombreTipo;
            if (!tiposForma.TryGetValue(clave, out var tipo))
            {
                try { tipo = DirectShapeType.Create(doc, nombreTipo, cat).Id; }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("MelmeBex", "PuenteGeometria.TipoForma", ex);
                    tipo = ElementId.InvalidElementId;
                }
                // A failed creation is cached as InvalidElementId, so it is not retried for the
                // same key and the shape keeps its default type.
                tiposForma[clave] = tipo;
            }
            if (tipo != ElementId.InvalidElementId)
            {
                try { ds.SetTypeId(tipo); }
                catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteGeometria.SetTypeId", ex); }
            }
            return ds;
        }

        /// <summary>
        /// Vertex i occupies the doubles at 3i, 3i+1 and 3i+2.
        /// </summary>
        private static XYZ V(MallaDto m, int i) => new XYZ(m.Vertices[i * 3], m.Vertices[i * 3 + 1], m.Vertices[i * 3 + 2]);

        // Caras de la malla: los triángulos se agrupan por plano y, dentro de cada
        // plano, por aristas compartidas; cada grupo conexo es una cara con sus
        // lazos de borde, o sus triángulos sueltos si el borde no se puede cerrar.
        public static List<List<List<XYZ>>> Caras(MallaDto m)
        {
            var caras = new List<List<List<XYZ>>>();
            // Triangles with a near-zero cross product have no plane and are skipped. They appear
            // in no face, unlike in Triangulos, which measures edge lengths instead.
            int nt = m.Triangles.Count / 3;
            var planos = new Dictionary<string, List<int>>();
            for (int t = 0; t < nt; t++)
            {
                var a = V(m, m.Triangles[3 * t]);
                var b = V(m, m.Triangles[3 * t + 1]);
                var c = V(m, m.Triangles[3 * t + 2]);
                var n = (b - a).CrossProduct(c - a);
                if (n.GetLength() < 1e-12) continue;
                n = n.Normalize();
                // The plane key is the unit normal and its distance n·a, each rounded to 4
                // decimals. For example, a triangle at z = 3 facing up gives "0|0|1|3". Facing
                // down gives "0|0|-1|-3", so opposite sides never merge.
                var clave = string.Format("{0}|{1}|{2}|{3}", Math.Round(n.X, 4), Math.Round(n.Y, 4), Math.Round(n.Z, 4), Math.Round(n.DotProduct(a), 4));
                if (!planos.TryGetValue(clave, out var lista)) planos[clave] = lista = new List<int>();
                lista.Add(t);
            }
            foreach (var grupo in planos.Values)
            {
                if (grupo.Count == 1)
                {
                    caras.Add(new List<List<XYZ>> { Triangulo(m, grupo[0]) });
                    continue;
                }
                // Union-find over the triangle numbers in this plane; each triangle starts as its
                // own root.
                var padre = grupo.ToDictionary(x => x, x => x);
                // Find uses path halving: each step points a node at its grandparent, which keeps
                // later lookups short.
                int Find(int x)
                {
                    while (padre[x] != x) x = padre[x] = padre[padre[x]];
                    return x;
                }
                // Edges are keyed by sorted vertex indices. Triangles join only if they share
                // indices, not merely equal positions, so the mesh must already have merged
                // vertices.
                var aristas = new Dictionary<(int, int), int>();
                foreach (var t in grupo)
                    for (int k = 0; k < 3; k++)
                    {
                        int v0 = m.Triangles[3 * t + k], v1 = m.Triangles[3 * t + (k + 1) % 3];
                        var arista = v0 < v1 ? (v0, v1) : (v1, v0);
                        // Two triangles sharing an edge end up in the same group; a third triangle
                        // on that edge joins too, because it finds the first owner.
                        if (aristas.TryGetValue(arista, out var otro)) padre[Find(t)] = Find(otro);
                        else aristas[arista] = t;
                    }
                foreach (var comp in grupo.GroupBy(Find).Select(x => x.ToList()))
                {
                    if (comp.Count == 1)
                        caras.Add(new List<List<XYZ>> { Triangulo(m, comp[0]) });
                    else
                    {
                        var bucles = Bucles(m, comp);
                        // When the boundary cannot be chained into simple loops, the group falls
                        // back to its separate triangles, so no geometry is lost.
                        if (bucles == null)
                            foreach (var t in comp) caras.Add(new List<List<XYZ>> { Triangulo(m, t) });
                        else
                            caras.Add(bucles);
                    }
                }
            }
            return caras;
        }

        /// <summary>
        /// Three corner points of triangle t in stored winding order.
        /// </summary>
        private static List<XYZ> Triangulo(MallaDto m, int t) =>
            new List<XYZ> { V(m, m.Triangles[3 * t]), V(m, m.Triangles[3 * t + 1]), V(m, m.Triangles[3 * t + 2]) };

        // Lazos de borde de un grupo de triángulos: las aristas sin su gemela
        // inversa, encadenadas. null si el borde no es una cadena simple. El lazo
        // de mayor área va primero.
        private static List<List<XYZ>> Bucles(MallaDto m, List<int> comp)
        {
            // Directed edges follow each triangle's winding; an interior edge shows up once in
            // each direction.
            var dirigidas = new HashSet<(int, int)>();
            foreach (var t in comp)
                for (int k = 0; k < 3; k++)
                    dirigidas.Add((m.Triangles[3 * t + k], m.Triangles[3 * t + (k + 1) % 3]));
            var siguiente = new Dictionary<int, int>();
            foreach (var (a, b) in dirigidas)
            {
                // An edge whose reverse is also present lies inside the patch, so only unpaired
                // edges form the boundary.
                if (dirigidas.Contains((b, a))) continue;
                // Two boundary edges leaving the same vertex make the chain ambiguous, for example
                // at a pinch point, so the whole group is rejected.
                if (siguiente.ContainsKey(a)) return null;
                siguiente[a] = b;
            }
            var bucles = new List<List<XYZ>>();
            var vistos = new HashSet<int>();
            foreach (var inicio in siguiente.Keys)
            {
                if (vistos.Contains(inicio)) continue;
                var lazo = new List<XYZ>();
                int v = inicio, pasos = 0;
                do
                {
                    // Reaching a vertex already used, or one with no outgoing boundary edge, means
                    // the boundary is not a set of simple closed loops.
                    if (!vistos.Add(v) || !siguiente.TryGetValue(v, out var sig)) return null;
                    lazo.Add(V(m, v));
                    v = sig;
                    // Guard against walking forever: no loop can have more steps than there are
                    // boundary edges.
                    if (++pasos > siguiente.Count) return null;
                } while (v != inicio);
                if (lazo.Count < 3) return null;
                bucles.Add(lazo);
            }
            // Sorted by area so the outer boundary comes first and any holes follow.
            return bucles.Count == 0 ? null : bucles.OrderByDescending(Area).ToList();
        }

        /// <summary>
        /// Half the length of the summed cross products of consecutive points, which for a planar
        /// loop equals the enclosed area. For the unit square (0,0,0),(1,0,0),(1,1,0),(0,1,0) the
        /// sum is (0,0,2), giving area 1.
        /// </summary>
        private static double Area(List<XYZ> lazo)
        {
            var s = XYZ.Zero;
            for (int i = 0; i < lazo.Count; i++) s += lazo[i].CrossProduct(lazo[(i + 1) % lazo.Count]);
            return s.GetLength() / 2.0;
        }

        /// <summary>
        /// Working state for one collection pass, created fresh by MallasDe or MallasDeSolido and
        /// filled by Estanco and Agregar.
        /// </summary>
        private sealed class Acumulador
        {
            /// <summary>
            /// Shell components from Estanco, in the order they were produced.
            /// </summary>
            public readonly List<MallaDto> Cerradas = new();
            /// <summary>
            /// Per material name: the loose mesh plus the map from rounded coordinate keys to
            /// vertex indices that Indice uses for merging.
            /// </summary>
            public readonly Dictionary<string, (MallaDto malla, Dictionary<(long, long, long), int> idx)> Sueltas = new();
        }
    }
}
