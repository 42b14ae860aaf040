/*
 * Describes views as JSON and applies edits to the open model: drawing detail lines and arcs,
 * cropping sections, setting plan view ranges, and editing text notes and viewport labels. Each
 * job class receives its document, view and parsed JSON arguments through public fields before its
 * method is called. Batch methods run each item through UnoDelLote with a numbered label and the
 * shared errores list, and collect the ids they changed. Input distances arrive in metres and are
 * multiplied by PiesPorMetro into Revit's internal feet; output multiplies by 0.3048 or goes
 * through JsonOut.Metros.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelmeBex.Mcp
{
    public sealed partial class RevitToolProvider : IToolProvider
    {
        private sealed partial class ViewBoundsInfo
        {
            /// <summary>
            /// Writes one JSON object for the view. Sections, plans and all other views each get
            /// their own block of data and their own "coordinates" note, so a client knows which
            /// axes the numbers use.
            /// </summary>
            internal void WriteView(Utf8JsonWriter w)
            {
                w.WriteStartObject();
                w.WriteNumber("id", Id(view));
                w.WriteString("name", view.Name);
                w.WriteString("type", view.ViewType.ToString());
                // Reading Scale can fail for some view types, so any exception here just leaves
                // "scale" out. Sheets and schedules are skipped before the read is even tried.
                try
                {
                    if (!(view is ViewSheet || view is ViewSchedule)) w.WriteNumber("scale", view.Scale);
                }
                catch (Exception) { }

                if (view is ViewSection vs)
                {
                    w.WriteString("coordinates", "[x, z]: x en metros a lo largo de la vista desde su origen (hacia la derecha), z elevación absoluta en metros");
                    PuntoJson(w, "origin_xy", vs.Origin);
                    // Only the horizontal X and Y parts of the direction vectors are written,
                    // rounded to 4 decimals.
                    w.WriteStartArray("right_direction");
                    w.WriteNumberValue(Math.Round(vs.RightDirection.X, 4));
                    w.WriteNumberValue(Math.Round(vs.RightDirection.Y, 4));
                    w.WriteEndArray();
                    w.WriteStartArray("view_direction");
                    w.WriteNumberValue(Math.Round(vs.ViewDirection.X, 4));
                    w.WriteNumberValue(Math.Round(vs.ViewDirection.Y, 4));
                    w.WriteEndArray();

                    BoundingBoxXYZ cb = vs.CropBox;
                    // The crop box Min and Max are local to the box, so they are moved into model
                    // space through its Transform and then into [x, z] view coordinates. The
                    // transformed corners can come out in either order, so each axis takes the min
                    // and max of the two.
                    List<double[]> esq = new[] { cb.Min, cb.Max }
                        .Select(p => CoordenadasEnVista(vs, cb.Transform.OfPoint(p))).ToList();
                    w.WriteBoolean("crop_active", vs.CropBoxActive);
                    w.WriteStartObject("crop");
                    w.WriteNumber("x_min", Math.Min(esq[0][0], esq[1][0]));
                    w.WriteNumber("x_max", Math.Max(esq[0][0], esq[1][0]));
                    w.WriteNumber("z_min", Math.Min(esq[0][1], esq[1][1]));
                    w.WriteNumber("z_max", Math.Max(esq[0][1], esq[1][1]));
                    // Depth is the local Z extent of the crop box, converted from feet to metres:
                    // a 32.8 ft depth becomes 9.997 m.
                    w.WriteNumber("depth_m", Math.Round(Math.Abs(cb.Max.Z - cb.Min.Z) * 0.3048, 3));
                    w.WriteEndObject();

                    // Rejillas rectas no paralelas a la vista, con la abscisa de su cruce
                    // con el eje de la vista.
                    XYZ origen = vs.Origin;
                    // The view's right direction is flattened to the XY plane and normalised, so
                    // the crossing below is computed in plan.
                    XYZ direccion = new XYZ(vs.RightDirection.X, vs.RightDirection.Y, 0).Normalize();
                    w.WriteStartArray("grids");
                    foreach (Grid g in new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>())
                    {
                        if (!(g.Curve is Line linea)) continue;
                        XYZ extremos = linea.GetEndPoint(0);
                        XYZ mirada = linea.Direction;
                        // The 2D cross product of the view axis and the grid direction is zero
                        // when they are parallel. Those grids never cross the axis and are
                        // skipped.
                        double u = direccion.X * mirada.Y - direccion.Y * mirada.X;
                        if (Math.Abs(u) < 1e-6) continue;
                        // Solves origen + x·direccion = extremos + t·mirada for x, using cross
                        // products with mirada. Example: origin (0,0), direction (1,0), a grid
                        // through (10,5) running along (0,1) gives u = 1 and x = 10 ft, which is
                        // written as 3.048 m.
                        double x = ((extremos.X - origen.X) * mirada.Y
                            - (extremos.Y - origen.Y) * mirada.X) / u;
                        w.WriteStartObject();
                        w.WriteNumber("id", Id(g));
                        w.WriteString("name", g.Name);
                        w.WriteNumber("x", Math.Round(x * 0.3048, 4));
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();

                    // Niveles ordenados por elevación.
                    w.WriteStartArray("levels");
                    // Lists every level in the document, lowest first, whatever the section shows.
                    List<Level> niveles = new FilteredElementCollector(doc).OfClass(typeof(Level))
                        .Cast<Level>().OrderBy(n => n.Elevation).ToList();
                    foreach (Level nivel in niveles)
                    {
                        w.WriteStartObject();
                        w.WriteNumber("id", Id(nivel));
                        w.WriteString("name", nivel.Name);
                        JsonOut.Metros(w, "z", nivel.Elevation);
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                }
                else if (view is ViewPlan vp)
                {
                    w.WriteString("coordinates", "[x, y] del proyecto en metros");
                    // A plan with no generating level gets an empty name and no "level_elevation".
                    w.WriteString("level", vp.GenLevel?.Name ?? string.Empty);
                    if (vp.GenLevel != null) JsonOut.Metros(w, "level_elevation", vp.GenLevel.Elevation);
                    // If reading the view range throws, "view_range" is left out, and any members
                    // already written to the object stay in the output.
                    try
                    {
                        PlanViewRange r = vp.GetViewRange();
                        w.WriteStartObject("view_range");
                        // Each value is the plane's offset from its own associated level, not an
                        // absolute elevation.
                        JsonOut.Metros(w, "cut_m", r.GetOffset(PlanViewPlane.CutPlane));
                        JsonOut.Metros(w, "top_m", r.GetOffset(PlanViewPlane.TopClipPlane));
                        JsonOut.Metros(w, "bottom_m", r.GetOffset(PlanViewPlane.BottomClipPlane));
                        JsonOut.Metros(w, "depth_m", r.GetOffset(PlanViewPlane.ViewDepthPlane));
                        w.WriteEndObject();
                    }
                    catch (Exception) { }
                }
                else
                {
                    w.WriteString("coordinates", "[x, y] del plano de la vista en metros");

                    // Caja del contenido propio de la vista.
                    List<BoundingBoxXYZ> cajas = ContenidoPropio(doc, view)
                        .Select(i => doc.GetElement(i)?.get_BoundingBox(view))
                        .Where(b => b != null).ToList();
                    // The box is the union of the view-specific bounding boxes of the elements
                    // ContenidoPropio returns. Elements that are missing or have no box in this
                    // view are dropped first.
                    if (cajas.Count > 0)
                    {
                        w.WriteStartObject("content_box");
                        JsonOut.Metros(w, "min_x_m", cajas.Min(b => b.Min.X));
                        JsonOut.Metros(w, "min_y_m", cajas.Min(b => b.Min.Y));
                        JsonOut.Metros(w, "max_x_m", cajas.Max(b => b.Max.X));
                        JsonOut.Metros(w, "max_y_m", cajas.Max(b => b.Max.Y));
                        w.WriteEndObject();
                    }
                    // Counts only the elements that had a box, so it can be lower than the number
                    // of ids ContenidoPropio returned.
                    w.WriteNumber("elements", cajas.Count);
                }

                w.WriteEndObject();
            }

            /// <summary>
            /// Returns null if the id matches no element or the element has no box in this view.
            /// </summary>
            internal BoundingBoxXYZ FindBoundingBox(ElementId i) => doc.GetElement(i)?.get_BoundingBox(view);
        }

        /// <summary>
        /// Fields are set by the caller before CreateLinesAndArcs runs. derecha and arriba are the
        /// in-view axes used to orient arcs, and creadas collects the ids of every detail curve
        /// created.
        /// </summary>
        private sealed class DetailLinesJob
        {
            public bool hayLineas;
            public JsonElement lineas;
            public Document doc;
            public List<string> errores;
            public View View;
            public GraphicsStyle estiloGeneral;
            public List<long> creadas;
            public bool hayArcos;
            public JsonElement arcos;
            public XYZ derecha;
            public XYZ arriba;

            internal void CreateLinesAndArcs()
            {
                // One counter numbers both lists, so arc labels continue after the lines. With
                // three lines, the first arc is reported as "arco 4".
                int a = 0;
                if (hayLineas)
                {
                    foreach (JsonElement l in lineas.EnumerateArray())
                    {
                        a++;
                        UnoDelLote(doc, "línea " + a, errores, () =>
                        {
                            // Rejects an item whose "points" is missing, is not an array, or has
                            // fewer than two entries, before any curve is made.
                            if (!(l.TryGetProperty("points", out JsonElement pts)
                                && pts.ValueKind == JsonValueKind.Array) || pts.GetArrayLength() < 2)
                                throw new InvalidOperationException("points necesita al menos 2 puntos");
                            var puntos = new List<XYZ>();
                            int i = 0;
                            foreach (JsonElement p in pts.EnumerateArray())
                                puntos.Add(PuntoVista(View, PuntoXY(p, "points", ++i)));
                            // With "closed", the first point is appended to close the loop, unless
                            // the last point already sits on it. This avoids a zero-length closing
                            // segment.
                            if (Booleano(l, "closed") == true && puntos[0].DistanceTo(puntos[puntos.Count - 1]) > 1e-6)
                                puntos.Add(puntos[0]);
                            // A style named on the item wins over the shared estiloGeneral. If
                            // neither resolves, the curve keeps its default style.
                            GraphicsStyle estilo = EstiloDeLinea(doc, Args.Texto(l, "line_style")) ?? estiloGeneral;
                            for (int k = 0; k + 1 < puntos.Count; k++)
                            {
                                // Segments shorter than 0.003 ft are skipped instead of failing,
                                // so repeated points simply produce no curve.
                                if (puntos[k].DistanceTo(puntos[k + 1]) < 0.003) continue;
                                DetailCurve curva = doc.Create.NewDetailCurve(View,
                                    Line.CreateBound(puntos[k], puntos[k + 1]));
                                if (estilo != null) curva.LineStyle = estilo;
                                creadas.Add(Id(curva));
                            }
                        });
                    }
                }
                if (hayArcos)
                {
                    foreach (JsonElement arc in arcos.EnumerateArray())
                    {
                        a++;
                        UnoDelLote(doc, "arco " + a, errores, () =>
                        {
                            XYZ centro = PuntoVista(View, PuntoXY(arc, "center"));
                            // A missing "radius_m" defaults to 0, which fails the minimum-radius
                            // check.
                            double radio = Numero(arc, "radius_m", 0) * PiesPorMetro;
                            if (radio < 0.003) throw new InvalidOperationException("radius_m demasiado pequeño");
                            double desde = Numero(arc, "start_deg", 0) * Math.PI / 180.0;
                            // Angles are read in degrees and converted to radians. Defaults of 0
                            // and 360 give a full circle.
                            double hasta = Numero(arc, "end_deg", 360) * Math.PI / 180.0;
                            // Si el final no supera al inicio, el arco da la vuelta completa
                            if (hasta <= desde) hasta += 2.0 * Math.PI;
                            GraphicsStyle estilo = EstiloDeLinea(doc, Args.Texto(arc, "line_style")) ?? estiloGeneral;
                            // Un circulo completo se compone por dos medios arcos
                            var curvas = new List<Curve>();
                            // A full turn is always built from two half arcs spanning 0–π and
                            // π–2π, whatever the start angle. Example: start 90 and end 90 becomes
                            // 90 to 450, a 360° span. Angles are measured from derecha toward
                            // arriba.
                            if (hasta - desde >= 2.0 * Math.PI - 1e-6)
                            {
                                curvas.Add(Arc.Create(centro, radio, 0, Math.PI, derecha, arriba));
                                curvas.Add(Arc.Create(centro, radio, Math.PI, 2.0 * Math.PI, derecha, arriba));
                            }
                            else curvas.Add(Arc.Create(centro, radio, desde, hasta, derecha, arriba));
                            foreach (Curve c in curvas)
                            {
                                DetailCurve curva = doc.Create.NewDetailCurve(View, c);
                                if (estilo != null) curva.LineStyle = estilo;
                                creadas.Add(Id(curva));
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Builds one polyline from Line with the same rules as the line loop in DetailLinesJob. It
        /// reads the view, document, default style and output list from Owner, and any problem is
        /// thrown to the caller.
        /// </summary>
        private sealed class PolylineImporter
        {
            public JsonElement Line;
            public DetailLinesJob Owner;

            internal void CreatePolyline()
            {
                // An absent or non-array "points" becomes a default JsonElement, so the single
                // check below covers both cases.
                JsonElement pts = Line.TryGetProperty("points", out JsonElement p)
                    && p.ValueKind == JsonValueKind.Array ? p : default;
                if (pts.ValueKind != JsonValueKind.Array || pts.GetArrayLength() < 2)
                    throw new InvalidOperationException("points necesita al menos 2 puntos");
                var puntos = new List<XYZ>();
                int i = 0;
                foreach (JsonElement pt in pts.EnumerateArray())
                    puntos.Add(PuntoVista(Owner.View, PuntoXY(pt, "points", ++i)));
                if (Booleano(Line, "closed") == true && puntos[0].DistanceTo(puntos[puntos.Count - 1]) > 1e-6)
                    puntos.Add(puntos[0]);
                GraphicsStyle estilo = EstiloDeLinea(Owner.doc, Args.Texto(Line, "line_style")) ?? Owner.estiloGeneral;
                for (int k = 0; k + 1 < puntos.Count; k++)
                {
                    if (puntos[k].DistanceTo(puntos[k + 1]) < 0.003) continue;
                    DetailCurve curva = Owner.doc.Create.NewDetailCurve(Owner.View,
                        Autodesk.Revit.DB.Line.CreateBound(puntos[k], puntos[k + 1]));
                    if (estilo != null) curva.LineStyle = estilo;
                    Owner.creadas.Add(Id(curva));
                }
            }
        }

        /// <summary>
        /// Builds one arc or full circle from Arc with the same angle and radius rules as
        /// DetailLinesJob, orienting it by Owner's derecha and arriba axes.
        /// </summary>
        private sealed class ArcImporter
        {
            public JsonElement Arc;
            public DetailLinesJob Owner;

            internal void CreateArc()
            {
                XYZ centro = PuntoVista(Owner.View, PuntoXY(Arc, "center"));
                double radio = Numero(Arc, "radius_m", 0) * PiesPorMetro;
                if (radio < 0.003) throw new InvalidOperationException("radius_m demasiado pequeño");
                double desde = Numero(Arc, "start_deg", 0) * Math.PI / 180.0;
                double hasta = Numero(Arc, "end_deg", 360) * Math.PI / 180.0;
                // When the end angle does not exceed the start, a full turn is added. Example:
                // start 270 and end 90 becomes 270 to 450, a 180° arc through 0°.
                if (hasta <= desde) hasta += 2.0 * Math.PI;
                GraphicsStyle estilo = EstiloDeLinea(Owner.doc, Args.Texto(Arc, "line_style")) ?? Owner.estiloGeneral;
                var otros = new List<Curve>();
                if (hasta - desde >= 2.0 * Math.PI - 1e-6)
                {
                    otros.Add(Autodesk.Revit.DB.Arc.Create(centro, radio, 0, Math.PI, Owner.derecha, Owner.arriba));
                    otros.Add(Autodesk.Revit.DB.Arc.Create(centro, radio, Math.PI, 2.0 * Math.PI, Owner.derecha, Owner.arriba));
                }
                else otros.Add(Autodesk.Revit.DB.Arc.Create(centro, radio, desde, hasta, Owner.derecha, Owner.arriba));
                foreach (Curve o in otros)
                {
                    DetailCurve curva = Owner.doc.Create.NewDetailCurve(Owner.View, o);
                    if (estilo != null) curva.LineStyle = estilo;
                    Owner.creadas.Add(Id(curva));
                }
            }
        }

        /// <summary>
        /// Holds a section's new crop box in the section transform's local u, v and w coordinates.
        /// prof is a far-clip depth in metres, and NaN means it is left unchanged.
        /// </summary>
        private sealed class SectionCropJob
        {
            public double OriginU;
            public double signo;
            public Autodesk.Revit.DB.Transform SectionTransform;
            public ViewSection Section;
            public double minU;
            public double minV;
            public double minW;
            public double maxU;
            public double maxV;
            public double maxW;
            public double prof;

            /// <summary>
            /// Maps a distance in metres along the view into local u, with signo choosing the
            /// direction. Example: OriginU = 2, signo = -1 and xM = 1 give 2 − 3.28 = −1.28.
            /// </summary>
            internal double ToSectionU(double xM) => OriginU + signo * xM * PiesPorMetro;
            /// <summary>
            /// Turns an absolute elevation into local v by projecting its height above the
            /// transform origin onto BasisY. Example: a vertical BasisY and an origin at 9.84 ft
            /// put z = 5 m (16.40 ft) at v = 6.56 ft.
            /// </summary>
            internal double ToSectionHeight(double zM)
            {
                XYZ p = new XYZ(SectionTransform.Origin.X, SectionTransform.Origin.Y, zM * PiesPorMetro);
                return (p - SectionTransform.Origin).DotProduct(SectionTransform.BasisY);
            }

            internal void ApplyCropBox()
            {
                // Cropping is switched on before the box is assigned, so the new bounds take
                // effect even if cropping was off.
                Section.CropBoxActive = true;
                Section.CropBox = new BoundingBoxXYZ
                {
                    Transform = SectionTransform,
                    Min = new XYZ(minU, minV, minW),
                    Max = new XYZ(maxU, maxV, maxW),
                };
                if (!double.IsNaN(prof))
                {
                    // The far offset is kept at 0.05 m or more. If the parameter is missing, the
                    // depth is silently left unchanged.
                    Section.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR)
                        ?.Set(Math.Max(0.05, prof) * PiesPorMetro);
                }
            }
        }

        /// <summary>
        /// Changes only the plan view range planes named in the arguments, and ties each changed
        /// plane to nivel.
        /// </summary>
        private sealed class ViewRangeJob
        {
            public JsonElement Arguments;
            public List<(PlanViewPlane plano, double valor)> valores;
            public ViewPlan ViewPlan;
            public Level nivel;

            internal void ReadOffset(string campo, PlanViewPlane plano)
            {
                // A field that is absent yields NaN and is skipped, so planes the caller did not
                // mention keep their current level and offset.
                double m = Numero(Arguments, campo, double.NaN);
                if (!double.IsNaN(m)) valores.Add((plano, m));
            }

            internal void ApplyViewRange()
            {
                // All planes are edited on one range object and written back once with
                // SetViewRange. Edits to the object alone do not reach the view.
                PlanViewRange rango = ViewPlan.GetViewRange();
                foreach ((PlanViewPlane plano, double m) in valores)
                {
                    rango.SetLevelId(plano, nivel.Id);
                    rango.SetOffset(plano, m * PiesPorMetro);
                }
                ViewPlan.SetViewRange(rango);
            }
        }

        /// <summary>
        /// Edits a batch of text notes. Each list item needs an "id", and all other fields are
        /// optional, so only the properties present are changed. hechos collects the ids of notes
        /// that finished without error.
        /// </summary>
        private sealed class TextEditJob
        {
            public JsonElement lista;
            public Document doc;
            public List<string> errores;
            public List<long> hechos;

            internal void UpdateTexts()
            {
                int a = 0;
                foreach (JsonElement item in lista.EnumerateArray())
                {
                    a++;
                    UnoDelLote(doc, "texto " + a, errores, () =>
                    {
                        long loc = Args.Largo(item, "id")
                            ?? throw new InvalidOperationException("falta id");
                        var tn = ElementoPorId(doc, loc) as TextNote
                            ?? throw new InvalidOperationException("el id " + loc + " no es una nota de texto");
                        string t = Args.Texto(item, "text");
                        // Line breaks are normalised to a lone carriage return: "\r\n" is replaced
                        // first, so Windows breaks are not doubled.
                        if (t != null) tn.Text = t.Replace("\r\n", "\r").Replace("\n", "\r");
                        string tipo = Args.Texto(item, "text_type");
                        if (tipo != null) tn.ChangeTypeId(TipoDeTexto(doc, tipo));
                        double ancho = Numero(item, "width_mm", double.NaN);
                        if (!double.IsNaN(ancho))
                        {
                            // Converts millimetres to feet and clamps the result to the note's
                            // allowed range. Example: 50 mm becomes 0.164 ft, then is raised or
                            // lowered to fit the bounds.
                            double pies = ancho / 304.8;
                            pies = Math.Max(tn.GetMinimumAllowedWidth(),
                                Math.Min(tn.GetMaximumAllowedWidth(), pies));
                            tn.Width = pies;
                        }
                        var vista = doc.GetElement(tn.OwnerViewId) as View;
                        double[] pt = PuntoOpcional(item, "point");
                        // The note is moved only when its owner view resolves, because PuntoVista
                        // needs that view to place the point.
                        if (pt != null && vista != null) tn.Coord = PuntoVista(vista, pt);
                        // Leaders are removed before any new one is added, so "remove_leaders"
                        // together with "leader_end" leaves exactly the new leader.
                        if (Booleano(item, "remove_leaders") == true) tn.RemoveLeaders();
                        double[] destino = PuntoOpcional(item, "leader_end");
                        if (destino != null && vista != null)
                        {
                            XYZ punta = PuntoVista(vista, destino);
                            // The leader side is picked from the sign of the tip's offset along
                            // the view's right direction, measured from the note's position after
                            // any move above. A tip to the left uses a left-attached leader.
                            bool izquierda = (punta - tn.Coord).DotProduct(vista.RightDirection) < 0;
                            Leader hoja = tn.AddLeader(izquierda
                                ? TextNoteLeaderTypes.TNLT_STRAIGHT_L
                                : TextNoteLeaderTypes.TNLT_STRAIGHT_R);
                            hoja.End = punta;
                        }
                        hechos.Add(loc);
                    });
                }
            }
        }

        /// <summary>
        /// Applies the same edit rules as TextEditJob to a single item, using Owner's document and
        /// hechos list. Errors are thrown to the caller instead of being collected.
        /// </summary>
        private sealed class SingleTextNoteUpdater
        {
            public JsonElement item;
            public TextEditJob Owner;

            internal void UpdateText()
            {
                long loc = Args.Largo(item, "id")
                    ?? throw new InvalidOperationException("falta id");
                var tn = ElementoPorId(Owner.doc, loc) as TextNote
                    ?? throw new InvalidOperationException("el id " + loc + " no es una nota de texto");
                string t = Args.Texto(item, "text");
                if (t != null) tn.Text = t.Replace("\r\n", "\r").Replace("\n", "\r");
                string tipo = Args.Texto(item, "text_type");
                if (tipo != null) tn.ChangeTypeId(TipoDeTexto(Owner.doc, tipo));
                double ancho = Numero(item, "width_mm", double.NaN);
                if (!double.IsNaN(ancho))
                {
                    double pies = ancho / 304.8;
                    pies = Math.Max(tn.GetMinimumAllowedWidth(),
                        Math.Min(tn.GetMaximumAllowedWidth(), pies));
                    tn.Width = pies;
                }
                var vista = Owner.doc.GetElement(tn.OwnerViewId) as View;
                double[] pt = PuntoOpcional(item, "point");
                if (pt != null && vista != null) tn.Coord = PuntoVista(vista, pt);
                if (Booleano(item, "remove_leaders") == true) tn.RemoveLeaders();
                double[] destino = PuntoOpcional(item, "leader_end");
                if (destino != null && vista != null)
                {
                    XYZ punta = PuntoVista(vista, destino);
                    bool izquierda = (punta - tn.Coord).DotProduct(vista.RightDirection) < 0;
                    Leader hoja = tn.AddLeader(izquierda
                        ? TextNoteLeaderTypes.TNLT_STRAIGHT_L
                        : TextNoteLeaderTypes.TNLT_STRAIGHT_R);
                    hoja.End = punta;
                }
                Owner.hechos.Add(loc);
            }
        }

        /// <summary>
        /// Moves viewport titles and sets their underline length. Each item needs a "viewport_id",
        /// and each success is recorded with the values read back from the viewport.
        /// </summary>
        private sealed class ViewportLabelUpdater
        {
            public JsonElement lista;
            public Document doc;
            public List<string> errores;
            public List<(long id, double[] offset, double longitud)> hechos;

            internal void UpdateViewports()
            {
                int a = 0;
                foreach (JsonElement item in lista.EnumerateArray())
                {
                    a++;
                    UnoDelLote(doc, "ventana " + a, errores, () =>
                    {
                        long loc = Args.Largo(item, "viewport_id")
                            ?? throw new InvalidOperationException("falta viewport_id");
                        var vp = ElementoPorId(doc, loc) as Viewport
                            ?? throw new InvalidOperationException("el id " + loc + " no es una ventana gráfica");
                        double[] desplaz = PuntoOpcional(item, "offset");
                        // The offset is converted with Pies, and only when "offset" is present.
                        if (desplaz != null) vp.LabelOffset = Pies(desplaz);
                        double longitud = Numero(item, "line_length_m", double.NaN);
                        // The line length is kept at 0.001 m or more before it is converted to
                        // feet.
                        if (!double.IsNaN(longitud)) vp.LabelLineLength = Math.Max(0.001, longitud) * PiesPorMetro;
                        // The offset and length are read back after being set, so the report shows
                        // what the viewport actually holds, in metres rounded to 4 decimals.
                        hechos.Add((loc, new[]
                        {
                            Math.Round(vp.LabelOffset.X * 0.3048, 4),
                            Math.Round(vp.LabelOffset.Y * 0.3048, 4),
                        }, Math.Round(vp.LabelLineLength * 0.3048, 4)));
                    });
                }
            }

            /// <summary>
            /// Writes one entry per successfully updated viewport, in processing order. Failed
            /// items appear only in errores.
            /// </summary>
            internal void WriteLabels(Utf8JsonWriter w)
            {
                w.WriteStartArray("labels");
                foreach ((long id, double[] off, double len) in hechos)
                {
                    w.WriteStartObject();
                    w.WriteNumber("viewport_id", id);
                    ParJson(w, "offset", off);
                    w.WriteNumber("line_length_m", len);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }
        }
    }
}
