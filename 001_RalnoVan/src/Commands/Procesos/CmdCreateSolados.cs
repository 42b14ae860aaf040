/*
 * Places one or more floor slabs under each selected footing, foundation wall or beam, all inside
 * a single transaction. Execute runs each element through the same steps. SiluetaEnPlanta reads
 * the plan outline and bottom elevation of the element's largest solid, and Ensanchar grows that
 * outline by the user's margin. NivelPara picks the host level, and RecortarContraEstructura
 * subtracts neighbouring structure from a slab-shaped prism, which may split it into pieces.
 * CrearPiso and AplicarPendiente then build each piece and tilt it to the underside plane. The
 * geometry helpers share no state, work in internal feet, and per-element outcomes are tallied in
 * local counters and reported once after commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Helpers;
using RalnoVan.UI.Views;
using RalnoVan.Localization;

namespace RalnoVan.Commands.Procesos
{
    /// <summary>
    /// Crear solados — genera elementos tipo <b>Piso</b> (Floor) bajo zapatas,
    /// muros de cimentación o vigas seleccionadas.
    ///
    /// El contorno del solado sigue el contorno real del hormigón del
    /// elemento (la silueta en planta de su cara inferior), ensanchado en
    /// el vuelo indicado por el usuario, y el piso queda copiando la
    /// inclinación de esa cara: sobre una zapata oblicua la losa va a la
    /// misma profundidad en toda su planta y el modelo no muestra huecos.
    /// Si no se puede leer la cara inferior se recurre al rectángulo de la
    /// caja de la pieza, como antes.
    ///
    /// Para cada elemento seleccionado:
    ///   1. Se reconoce la silueta en planta de su cara inferior.
    ///   2. Se la ensancha hacia afuera en el vuelo indicado.
    ///   3. La base del piso se apoya en la cota de la cara inferior del elemento.
    ///   4. Se crea el Floor sobre el nivel host apropiado.
    ///   5. Si la cara inferior es inclinada, se aplica la pendiente al piso.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdCreateSolados : IExternalCommand
    {
        /// <summary>
        /// Revit's internal length unit is the foot, so millimetre input is multiplied by this; a
        /// 150 mm margin becomes 150 / 304.8 ≈ 0.492 ft.
        /// </summary>
        private const double MmToFt = 1.0 / 304.8;

        /// <summary>
        /// Returns Cancelled when there is no document, the service stays inactive, nothing is
        /// selected, no floor type exists or the dialog is dismissed. Returns Failed only when an
        /// exception escapes the per-element loop, and Succeeded otherwise, even if every element
        /// failed.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc?.Document is null)
            {
                UI.Views.EvvilinDialog.Show("RalnoVan", Lang.Get("Common_NoDocument"));
                return Result.Cancelled;
            }
            var doc = uidoc.Document;

            try
            {
                // The portal is shown once and the flag checked again, so the command continues
                // only if the service became active while the portal was open.
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                // ── 1) Seleccionar elementos base ───────────────────────
                IList<Reference> refs = SeleccionPrevia.Pedir(
                    uidoc, new FootingOrBeamFilter(), Lang.Get("Sel_ElementsForSolados"));
                if (refs.Count == 0) return Result.Cancelled;

                // References whose element no longer exists or is invalid are dropped here, so the
                // counters below only cover elements that survive this filter.
                var baseElements = refs
                    .Select(r => doc.GetElement(r.ElementId))
                    .Where(e => e != null && e.IsValidObject)
                    .ToList();

                // ── 2) Dialog ───────────────────────────────────────────
                var floorTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(FloorType))
                    .Cast<FloorType>()
                    .OrderBy(ft => ft.Name)
                    .ToList();
                if (floorTypes.Count == 0)
                {
                    UI.Views.EvvilinDialog.Show("RalnoVan", Lang.Get("Solados_NoFloorTypes"));
                    return Result.Cancelled;
                }

                var dlg = new CreateSoladosDialog(floorTypes);
                if (RebarUtils.ShowRevitDialog(dlg) != true) return Result.Cancelled;

                FloorType floorType = dlg.SelectedFloorType;
                double offsetFt = dlg.OffsetMm * MmToFt;
                // Thickness is read once from the chosen type and reused for every element's
                // trimming prism.
                double espesorFt = EspesorDe(floorType);

                // creados counts elements with at least one floor, conPendiente counts individual
                // floor pieces that received a slope, recortados counts elements whose slab lost
                // volume, sinSitio counts elements whose slab was entirely consumed, and porCaja
                // counts created elements whose outline came from the bounding box.
                int creados = 0;
                int conPendiente = 0;
                int fallidos = 0;
                int recortados = 0;
                int sinSitio = 0;
                int porCaja = 0;

                // One transaction covers all elements; a failing element is caught and counted
                // inside the loop, so it does not roll back floors already made for the others.
                using (var t = new Transaction(doc, Lang.Get("Tx_CreateSolados")))
                {
                    t.Start();
                    using (BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
                    {
                        foreach (var elem in baseElements)
                        {
                            try
                            {
                                // Silueta en planta de la cara inferior + su
                                // cota y la propia cara inclinada.
                                CurveLoop bordeBase = SiluetaEnPlanta(
                                    elem, out double zAbajo,
                                    out PlanarFace caraInferior, out bool deCaja);
                                // A null outline only happens when there is no usable solid and no
                                // bounding box either.
                                if (bordeBase is null) { fallidos++; continue; }

                                // Ensanchar hacia afuera manteniendo el derrame
                                var contorno = Ensanchar(bordeBase, offsetFt);

                                // Nivel host
                                var level = NivelPara(doc, zAbajo);
                                if (level is null) { fallidos++; continue; }

                                // Cortar todo lo que estorbe: si las
                                // zapatas quedan juntas el piso de una no puede
                                // tapar la estructura de la de al lado, y si
                                // no queda sitio no se crea nada.
                                bool huboRecorte;
                                // zAbajo is passed as the slab's top, so the trimming prism hangs
                                // below the element's underside by the floor thickness.
                                var bucles = RecortarContraEstructura(
                                    doc, elem, contorno, zAbajo, espesorFt, out huboRecorte);
                                if (bucles.Count == 0) { sinSitio++; continue; }
                                // This tally is taken before any floor is built, so an element
                                // whose pieces all fail to create is counted here and also as
                                // failed.
                                if (huboRecorte) recortados++;

                                bool cualquierExito = false;
                                // Each entry is one piece left after trimming; a slab split by an
                                // obstacle produces several floors, all on the same level and
                                // depth.
                                foreach (var aros in bucles)
                                {
                                    var floor = CrearPiso(doc, floorType, level, aros, zAbajo);
                                    if (floor is null) continue;
                                    cualquierExito = true;

                                    // Aplicar pendiente de la cara inferior
                                    if (caraInferior != null && AplicarPendiente(floor, caraInferior, zAbajo))
                                        conPendiente++;
                                }

                                if (!cualquierExito)
                                {
                                    fallidos++;
                                    continue;
                                }
                                creados++;
                                if (deCaja) porCaja++;
                            }
                            catch (Exception exEl)
                            {
                                // Logged and counted, then the loop moves on to the next element.
                                Log.Warn($"CmdCreateSolados: elemento {elem.Id} — {exEl.Message}");
                                fallidos++;
                            }
                        }
                        // Commit happens inside the busy overlay, so the summary dialog below only
                        // appears once the model changes are final.
                        t.Commit();

                        // The first line is always present; the trimmed, no-room and by-box lines
                        // are appended only when their count is non-zero.
                        var partes = new List<string>
                        {
                            string.Format(Lang.Get("Solados_Summary"), creados, conPendiente, fallidos)
                        };
                        if (recortados > 0) partes.Add(string.Format(Lang.Get("Solados_Trimmed"), recortados));
                        if (sinSitio > 0) partes.Add(string.Format(Lang.Get("Solados_NoRoom"), sinSitio));
                        if (porCaja > 0) partes.Add(string.Format(Lang.Get("Solados_ByBox"), porCaja));
                        UI.Views.EvvilinDialog.Show("RalnoVan",
                            String.Join("\n", partes));
                        Log.Info("CmdCreateSolados: " + creados + " ok (" + conPendiente + " con pendiente, "
                            + recortados + " recortados, " + sinSitio + " sin sitio, " + porCaja + " por caja), "
                            + fallidos + " fallidos");
                        return Result.Succeeded;
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                // Any other exception aborts the whole command, and its message is handed back to
                // Revit through the ref parameter.
                Log.Error("CmdCreateSolados failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }

        // =====================================================================
        //  Geometría
        // =====================================================================

        /// <summary>
        /// Silueta en planta (proyección en Z) de la cara inferior del
        /// hormigón del elemento, a su cota real.
        /// <para>
        /// Se calcula sólo con la geometría del elemento host, sin tocar sus
        /// parámetros: se toma el sólido más grande y se busca su planta por
        /// tres vías, la primera como principal y las otras como respaldo:
        /// <br/>1) <see cref="ExtrusionAnalyzer"/>: la base de extrusión del
        ///    sólido en Z, proyectada sobre su plano de apoyo.
        /// <br/>2) el contorno de la cara plana inferior.
        /// <br/>3) el rectángulo de la caja del elemento.
        /// </para>
        /// </summary>
        private static CurveLoop SiluetaEnPlanta(Element elem, out double zAbajo,
                                                 out PlanarFace caraInferior, out bool deCaja)
        {
            // All outputs start as neutral values so every return path leaves them defined; deCaja
            // becomes true only on the bounding-box path.
            zAbajo = 0.0;
            caraInferior = null;
            deCaja = false;
            var bb = elem.get_BoundingBox(null);

            // Only the largest solid is considered, and a near-zero volume is treated as no
            // geometry.
            var solid = RebarUtils.GetLargestSolid(elem);
            if (solid != null && solid.Volume > 1e-9)
            {
                // caraInferior is kept even if both outline routes fail and the box is used, so a
                // box outline can still be tilted.
                zAbajo = FondoDe(solid, bb);
                caraInferior = CaraInferior(solid);

                // 1) Vía principal: proyectar el sólido sobre su plano de apoyo
                CurveLoop porProyeccion = PorProyeccion(solid, zAbajo);
                if (porProyeccion != null) return porProyeccion;

                // 2) Respaldo: la cara inferior
                CurveLoop porCara = PorCaraInferior(caraInferior, zAbajo);
                if (porCara != null) return porCara;
            }

            // 3) Último recurso: la caja, como antes
            if (bb == null) return null;
            // On the box path the depth becomes the box's minimum Z, replacing the value measured
            // on the solid.
            zAbajo = bb.Min.Z;
            deCaja = true;
            return Rectangulo(bb.Min.X, bb.Min.Y, bb.Max.X, bb.Max.Y, zAbajo);
        }

        /// <summary>
        /// Contorno de la proyección del sólido sobre su plano de apoyo: de
        /// los ciclos de la base de extrusión, el de mayor área.
        /// </summary>
        private static CurveLoop PorProyeccion(Solid solid, double zAbajo)
        {
            try
            {
                // The projection plane sits at the element's lowest point with an upward normal,
                // so the extrusion base is the footprint seen from above at that elevation.
                var plano = Plane.CreateByNormalAndOrigin(XYZ.BasisZ,
                    new XYZ(0, 0, zAbajo));
                var analizador = ExtrusionAnalyzer.Create(solid, plano, XYZ.BasisZ);
                IList<CurveLoop> aros = analizador.GetExtrusionBase()
                    ?.GetEdgesAsCurveLoops();
                // Mayor keeps the outer cycle flattened to zAbajo; any analyzer failure is logged
                // and turns into null, so the caller falls back to the face.
                return Mayor(aros, zAbajo);
            }
            catch (Exception ex)
            {
                Log.Debug("CmdCreateSolados.PorProyeccion: " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>Contorno de la cara inferior, proyectado a su mismo plano.</summary>
        private static CurveLoop PorCaraInferior(PlanarFace cara, double zAbajo)
        {
            // With no downward planar face this route gives no outline.
            if (cara == null) return null;
            try { return Mayor(cara.GetEdgesAsCurveLoops(), zAbajo); }
            catch (Exception ex)
            {
                Log.Debug("CmdCreateSolados.PorCaraInferior: " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// De los ciclos de aristas de una cara, el de mayor área (el
        /// exterior; los que rodean huecos interiores son más chicos),
        /// aplanado a <paramref name="z"/>.
        /// </summary>
        private static CurveLoop Mayor(IList<CurveLoop> loops, double z)
        {
            // Null or empty input yields null.
            if (loops == null || loops.Count == 0) return null;
            CurveLoop mejor = null;
            double mejorArea = 0.0;
            foreach (var loop in loops)
            {
                double area = Math.Abs(AreaFirmada(loop));
                // Strict comparison means the first loop wins on equal areas and zero-area loops
                // are never chosen, so all-degenerate input also yields null.
                if (area > mejorArea) { mejorArea = area; mejor = loop; }
            }
            return mejor == null ? null : Aplanar(mejor, z);
        }

        /// <summary>Baja las aristas del contorno a la cota de la losa.</summary>
        private static CurveLoop Aplanar(CurveLoop loop, double z)
        {
            var nuevo = new CurveLoop();
            foreach (Curve cu in loop)
            {
                var p0 = cu.GetEndPoint(0);
                var p1 = cu.GetEndPoint(1);
                var a = new XYZ(p0.X, p0.Y, z);
                var b = new XYZ(p1.X, p1.Y, z);
                // Edges whose projected endpoints fall within 1e-7 ft of each other collapse to a
                // point and are dropped; their neighbours already share those plan coordinates.
                if (a.DistanceTo(b) < 1e-7) continue;     // arista vertical: no pisa el plano
                if (cu is Arc arco)
                {
                    // The arc is rebuilt through its projected endpoints and projected midpoint
                    // (normalized parameter 0.5). If that fails, for instance when the three
                    // projected points are collinear, the catch falls through to a straight chord.
                    XYZ mid = arco.Evaluate(0.5, true);
                    try
                    {
                        nuevo.Append(Arc.Create(a, b, new XYZ(mid.X, mid.Y, z)));
                        continue;
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("CmdCreateSolados.Aplanar arco: " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
                nuevo.Append(Line.CreateBound(a, b));
            }
            return nuevo;
        }

        // =====================================================================
        // Ensanche hacia el vuelo indicado
        // =====================================================================

        /// <summary>
        /// Amplía la silueta hacia afuera — como en el método antiguo, que
        /// sumaba el vuelo a cada esquina del rectángulo — sin depender de la
        /// orientación en que venga el contorno: se prueba el desfase en un
        /// sentido y, si el área no crece, en el contrario. Si nada de eso da
        /// un contorno mayor, se devuelve la silueta intacta.
        /// </summary>
        private static CurveLoop Ensanchar(CurveLoop loop, double vuelo)
        {
            // A zero or negative margin returns the input loop itself, not a copy.
            if (vuelo < 1e-9) return loop;
            // The area test decides which offset direction grew the outline. A 2 × 3 ft rectangle
            // offset by 0.5 ft outward gives 3 × 4 = 12 > 6 and is kept, while the inward result 1
            // × 2 = 2 is rejected.
            double areaOriginal = Math.Abs(AreaFirmada(loop));
            try
            {
                var mas = CurveLoop.CreateViaOffset(loop, vuelo, XYZ.BasisZ);
                if (Math.Abs(AreaFirmada(mas)) > areaOriginal) return mas;
            }
            catch (Exception ex)
            {
                Log.Debug("CmdCreateSolados.Ensanchar (+): " + ex.GetType().Name + ": " + ex.Message);
            }
            try
            {
                // Tried only when the first direction threw or did not enlarge the area.
                var menos = CurveLoop.CreateViaOffset(loop, -vuelo, XYZ.BasisZ);
                if (Math.Abs(AreaFirmada(menos)) > areaOriginal) return menos;
            }
            catch (Exception ex)
            {
                Log.Debug("CmdCreateSolados.Ensanchar (-): " + ex.GetType().Name + ": " + ex.Message);
            }
            // When neither direction grows the area, the unwidened silhouette is used as the slab
            // outline.
            return loop;
        }

        /// <summary>
        /// Área firmada de un contorno en su proyección horizontal: positiva
        /// en sentido antihorario visto desde arriba. Los arcos se miden
        /// por varios puntos.
        /// </summary>
        private static double AreaFirmada(CurveLoop loop)
        {
            // Consecutive curves repeat their shared endpoint in the tessellation; a repeated
            // point adds p×p = 0 to the sum, so duplicates do not change the result.
            var pts = new List<XYZ>();
            foreach (Curve cu in loop)
                foreach (var pt in cu.Tessellate()) pts.Add(pt);

            // Shoelace formula on X and Y only, wrapping from the last point back to the first.
            // For the unit square (0,0),(1,0),(1,1),(0,1) the terms are 0+1+1+0 = 2, giving +1;
            // the clockwise order gives -1.
            double suma = 0.0;
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i];
                var q = pts[(i + 1) % pts.Count];
                suma += p.X * q.Y - q.X * p.Y;
            }
            return suma / 2.0;
        }

        /// <summary>
        /// Cota más baja del elemento, medida sobre las aristas teseladas del
        /// sólido. Si no se puede leer, se toma la de la caja.
        /// </summary>
        private static double FondoDe(Solid solid, BoundingBoxXYZ bb)
        {
            // MaxValue marks that nothing was read; with no readable edges the box minimum is
            // used, and 0.0 when there is no box either.
            double zMin = double.MaxValue;
            try
            {
                // Tessellated points follow curved edges between their endpoints, so a curve
                // dipping below its ends still sets the minimum.
                foreach (Edge ed in solid.Edges)
                    foreach (XYZ pt in ed.Tessellate())
                        if (pt.Z < zMin) zMin = pt.Z;
            }
            catch (Exception ex)
            {
                Log.Debug("CmdCreateSolados.FondoDe: " + ex.GetType().Name + ": " + ex.Message);
            }
            if (zMin < double.MaxValue) return zMin;
            return (bb != null) ? bb.Min.Z : 0.0;
        }

        /// <summary>
        /// Cara plana mirando hacia abajo, la de cota más baja.
        /// Sirve de respaldo para la silueta y de base de la pendiente.
        /// </summary>
        private static PlanarFace CaraInferior(Solid solid)
        {
            PlanarFace mejor = null;
            double zBaja = double.MaxValue;
            foreach (Face f in solid.Faces)
            {
                if (!(f is PlanarFace pf)) continue;
                // The -0.1 threshold lets steeply inclined faces qualify as long as they point
                // somewhat downward.
                if (pf.FaceNormal.Z > -0.1) continue;   // mirando hacia abajo
                // Candidates are ranked by the Z of their Origin, the lowest winning; null when no
                // planar face points down.
                if (pf.Origin.Z < zBaja) { zBaja = pf.Origin.Z; mejor = pf; }
            }
            return mejor;
        }

        /// <summary>
        /// Aplica la inclinación de la cara inferior al piso: a cada vértice
        /// del editor de forma se le fija la cota del plano de la cara en ese
        /// punto de la planta, medida respecto de <paramref name="zBase"/>.
        /// </summary>
        private static bool AplicarPendiente(Floor piso, PlanarFace cara, double zBase)
        {
            var normal = cara.FaceNormal;
            // Losa horizontal: nada que inclinar. Cara vertical: no hay como
            // despejarla respecto de z.
            if (Math.Abs(normal.Z) < 1e-6) return false;
            // A normal with |Z| above 0.9995 is treated as flat, leaving the floor untouched and
            // uncounted; near zero, the plane equation below would divide by almost nothing.
            if (Math.Abs(normal.Z) > 0.9995) return false;
            try
            {
                var editor = piso.SlabShapeEditor;
                if (editor == null) return false;
                // Enable makes the slab's shape vertices available for modification before the
                // loop edits them.
                editor.Enable();
                var origen = cara.Origin;
                foreach (SlabShapeVertex vertice in editor.SlabShapeVertices)
                {
                    // Cota del plano de la cara sobre la planta del vértice.
                    var p = vertice.Position;
                    // Solves the plane n·(p − o) = 0 for z at the vertex's plan position. With
                    // origin (0,0,0), normal (0.1, 0, −0.995) and a vertex at x = 10, z = −(0.1 ×
                    // 10) / −0.995 ≈ 1.005 ft.
                    double zLocal = origen.Z
                        - (normal.X * (p.X - origen.X) + normal.Y * (p.Y - origen.Y)) / normal.Z;
                    // The offset is measured from zBase, the element's lowest elevation, so a
                    // vertex lying at that point of the plane gets offset 0.
                    editor.ModifySubElement(vertice, zLocal - zBase);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug("CmdCreateSolados.AplicarPendiente: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        // =====================================================================
        //  Contornos y tipos
        // =====================================================================

        private static CurveLoop Rectangulo(double minX, double minY, double maxX, double maxY, double z)
        {
            // Counter-clockwise seen from above, all at the single elevation z.
            var cl = new CurveLoop();
            cl.Append(Line.CreateBound(new XYZ(minX, minY, z), new XYZ(maxX, minY, z)));
            cl.Append(Line.CreateBound(new XYZ(maxX, minY, z), new XYZ(maxX, maxY, z)));
            cl.Append(Line.CreateBound(new XYZ(maxX, maxY, z), new XYZ(minX, maxY, z)));
            cl.Append(Line.CreateBound(new XYZ(minX, maxY, z), new XYZ(minX, minY, z)));
            return cl;
        }

        /// <summary>
        /// Espesor total de la losa del tipo de piso (todas las capas), para
        /// armar el recorte. Si no se puede leer, 10 cm.
        /// </summary>
        private static double EspesorDe(FloorType tipo)
        {
            try
            {
                // GetWidth sums every layer of the compound structure. A type without one, or with
                // zero width, falls back to 100 mm ≈ 0.328 ft.
                double e = tipo.GetCompoundStructure()?.GetWidth() ?? 0.0;
                if (e > 1e-6) return e;
            }
            catch (Exception ex)
            {
                Log.Debug("CmdCreateSolados.EspesorDe: " + ex.GetType().Name + ": " + ex.Message);
            }
            return 100.0 * MmToFt;
        }

        // =====================================================================
        // Que el piso no tape su propia estructura ni la de al lado
        // =====================================================================

        /// <summary>
        /// Recorta la losa nueva contra lo que ya está en el modelo y devuelve
        /// la planta de lo que quede.
        /// <para>
        /// La losa se arma como un prisma del espesor del piso con su tope en
        /// la cota indicada. Se le resta el sólido de cada cimentación,
        /// columna estructural, viga, muro o piso que la toque, menos el
        /// propio elemento.
        /// </para>
        /// <para>
        /// Puede devolver más de un ciclo: si un estorbo parte en dos a la
        /// losa, cada pedazo es un piso en sí mismo. Si no queda nada fuera de
        /// los estorbos, lista vacía. Si no se puede armar el sólido de la
        /// losa o el recorte no le quita volumen, se devuelve la losa entera.
        /// </para>
        /// </summary>
        private static List<IList<CurveLoop>> RecortarContraEstructura(
            Document doc, Element propio, CurveLoop contorno, double zArriba,
            double espesor, out bool huboRecorte)
        {
            huboRecorte = false;
            // Wraps the untrimmed outline as a single piece with no holes; returned whenever
            // trimming cannot be attempted or removes nothing.
            var sinRecorte = new List<IList<CurveLoop>> { new List<CurveLoop> { contorno } };

            Solid losa;
            double volumenOriginal;
            try
            {
                losa = LosaComoSolido(contorno, zArriba, espesor);
                if (losa == null || losa.Volume < 1e-9) return sinRecorte;
            }
            catch (Exception ex)
            {
                Log.Debug("CmdCreateSolados.Recortar losa: " + ex.GetType().Name + ": " + ex.Message);
                return sinRecorte;
            }
            volumenOriginal = losa.Volume;

            Solid recortada = losa;
            // Obstacles are subtracted one after another from the running result.
            foreach (Solid estorbo in Estorbos(doc, propio, losa))
            {
                try
                {
                    var diff = BooleanOperationsUtils.ExecuteBooleanOperation(
                        recortada, estorbo, BooleanOperationsType.Difference);
                    // A throwing or null difference leaves the running solid unchanged, so one bad
                    // obstacle is skipped instead of aborting the trim.
                    if (diff != null) recortada = diff;
                }
                catch (Exception ex)
                {
                    Log.Debug("CmdCreateSolados.Recortar resta: " + ex.GetType().Name + ": " + ex.Message);
                }
                // Once nothing is left, the empty list tells the caller there is no room, without
                // trying the remaining obstacles.
                if (recortada == null || recortada.Volume < 1e-9)
                    return new List<IList<CurveLoop>>();
            }

            if (recortada == null) return sinRecorte;
            // Counts as trimmed only if the volume dropped by more than 1e-9 cubic feet.
            huboRecorte = recortada.Volume < volumenOriginal - 1e-9;
            if (!huboRecorte) return sinRecorte;

            // A trimmed solid with no top face at zArriba yields an empty list, which the caller
            // counts as no room.
            var aros = CarasSuperiores(recortada, zArriba);
            if (aros.Count > 0) return aros;
            return new List<IList<CurveLoop>>();
        }

        /// <summary>
        /// La planta ya ensanchada, extruida hacia arriba en el espesor del
        /// piso hasta <paramref name="zArriba"/>: la losa antes de partirla
        /// contra lo que estorbe. El aro se orienta en sentido antihorario
        /// visto desde arriba para el <see cref="GeometryCreationUtilities"/>.
        /// </summary>
        private static Solid LosaComoSolido(CurveLoop contorno, double zArriba, double espesor)
        {
            // The base loop sits at zArriba − espesor and is extruded upward by espesor, so the
            // prism's top is exactly zArriba. With zArriba = −2.0 ft and espesor = 0.328 ft, the
            // prism spans −2.328 to −2.0.
            var arriba = Aplanar(contorno, zArriba - espesor);
            if (AreaFirmada(arriba) < 0.0) arriba = Invertir(arriba);
            return GeometryCreationUtilities.CreateExtrusionGeometry(
                new List<CurveLoop> { arriba }, XYZ.BasisZ, espesor);
        }

        /// <summary>El mismo contorno recorrido en sentido contrario.</summary>
        private static CurveLoop Invertir(CurveLoop loop)
        {
            // Reversing each curve and also their order keeps every curve's end meeting the next
            // one's start.
            var curvas = loop.ToList();
            var nuevo = new CurveLoop();
            for (int i = curvas.Count - 1; i >= 0; i--)
                nuevo.Append(curvas[i].CreateReversed());
            return nuevo;
        }

        /// <summary>
        /// Los sólidos del resto del modelo con los que la losa puede cruzarse:
        /// cimentaciones, vigas, columnas estructurales, muros y pisos. Se acota
        /// con un <i>BoundingBoxIntersects</i> a la caja de la losa (más 0,01 pie
        /// por lado, para no dejar de contar lo que toque apenas el borde) antes
        /// de pedirle el sólido a cada uno.
        /// </summary>
        private static List<Solid> Estorbos(Document doc, Element propio, Solid losa)
        {
            var estorbos = new List<Solid>();
            try
            {
                // The box corners are mapped through its Transform and then re-sorted, so the
                // outline is built from true minima and maxima whatever the transform does to
                // corner order.
                var bb = losa.GetBoundingBox();
                var esquinas = new[]
                {
                    bb.Transform.OfPoint(bb.Min),
                    bb.Transform.OfPoint(bb.Max),
                };
                var planta = new Outline(
                    new XYZ(Math.Min(esquinas[0].X, esquinas[1].X) - 0.01,
                            Math.Min(esquinas[0].Y, esquinas[1].Y) - 0.01,
                            Math.Min(esquinas[0].Z, esquinas[1].Z) - 0.01),
                    new XYZ(Math.Max(esquinas[0].X, esquinas[1].X) + 0.01,
                            Math.Max(esquinas[0].Y, esquinas[1].Y) + 0.01,
                            Math.Max(esquinas[0].Z, esquinas[1].Z) + 0.01));

                // Foundations, framing, structural columns, walls and floors are the only
                // categories considered.
                var categorias = new ElementMulticategoryFilter(new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_StructuralFoundation,
                    BuiltInCategory.OST_StructuralFraming,
                    BuiltInCategory.OST_StructuralColumns,
                    BuiltInCategory.OST_Walls,
                    BuiltInCategory.OST_Floors,
                });
                // The host element is excluded, so the slab is never cut by the element it sits
                // under.
                var candidatos = new FilteredElementCollector(doc)
                    .WherePasses(categorias)
                    .WherePasses(new BoundingBoxIntersectsFilter(planta))
                    .WhereElementIsNotElementType()
                    .Where(e => e.Id != propio.Id);

                foreach (Element cand in candidatos)
                {
                    // Only each candidate's largest solid is subtracted.
                    var solid = RebarUtils.GetLargestSolid(cand);
                    if (solid != null && solid.Volume > 1e-9) estorbos.Add(solid);
                }
            }
            catch (Exception ex)
            {
                // An exception partway through keeps whatever solids were gathered before it.
                Log.Debug("CmdCreateSolados.Estorbos: " + ex.GetType().Name + ": " + ex.Message);
            }
            return estorbos;
        }

        /// <summary>
        /// Una planta por cara superior del sólido que quedó, cada una con su
        /// aro exterior y sus huecos internos, aplanados a la cota del tope.
        /// </summary>
        private static List<IList<CurveLoop>> CarasSuperiores(Solid s, double zArriba)
        {
            var resultado = new List<IList<CurveLoop>>();
            foreach (Face f in s.Faces)
            {
                if (!(f is PlanarFace pf)) continue;
                // Only up-facing planes, with normal Z of at least 0.99, are considered.
                if (pf.FaceNormal.Z < 0.99) continue;
                if (Math.Abs(pf.Origin.Z - zArriba) > 1e-4) continue;     // el tope de la losa
                try
                {
                    // A face's loops hold its outer boundary and any holes; all are flattened and
                    // kept together as one piece.
                    IList<CurveLoop> loops = pf.GetEdgesAsCurveLoops();
                    if (loops == null || loops.Count == 0) continue;
                    var aplanados = new List<CurveLoop>();
                    foreach (var loop in loops) aplanados.Add(Aplanar(loop, zArriba));
                    resultado.Add(aplanados);
                }
                catch (Exception ex)
                {
                    Log.Debug("CmdCreateSolados.CarasSuperiores: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            return resultado;
        }

        // =====================================================================
        //  Nivel host + creación del piso
        // =====================================================================

        private static Level NivelPara(Document doc, double cota)
        {
            var niveles = new FilteredElementCollector(doc)
                .OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.ProjectElevation).ToList();
            // A document with no levels makes the element count as failed.
            if (niveles.Count == 0) return null;
            // Picks the highest level at or below the elevation, with a 1e-6 tolerance, and the
            // lowest level when all are above it. Levels at 0, 3 and 6 ft give the 3 ft level for
            // cota 4 and the 0 ft level for cota −1.5.
            return niveles.LastOrDefault(l => l.ProjectElevation <= cota + 1e-6) ?? niveles.First();
        }

        private static Floor CrearPiso(Document doc, FloorType floorType, Level level,
                                       IList<CurveLoop> aros, double zAbajo)
        {
            if (aros.Count == 0) return null;
            // The floor's offset from its level: with the level at 0 ft and zAbajo = −1.5 ft it is
            // −1.5, placing the floor at the element's underside elevation.
            double depthRel = zAbajo - level.ProjectElevation;

            // El contorno del piso es el aro exterior, el de mayor área; los
            // huecos interiores se abren después en el piso.
            CurveLoop exterior = aros.OrderByDescending(l => Math.Abs(AreaFirmada(l))).First();

            var curveArray = new CurveArray();
            foreach (Curve c in exterior)
                curveArray.Append(c);
            // The final false argument creates the floor as non-structural.
            Floor floor = doc.Create.NewFloor(curveArray, floorType, level, false);
            if (floor is null) return null;

            Parameter pDepth = floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
            // If the parameter is missing, the floor stays at its level's elevation.
            pDepth?.Set(depthRel);

            foreach (var hueco in aros)
            {
                if (ReferenceEquals(hueco, exterior)) continue;
                var huecoArray = new CurveArray();
                foreach (Curve c in hueco)
                    huecoArray.Append(c);
                doc.Create.NewOpening(floor, huecoArray, false);
            }
            return floor;
        }
    }
}
