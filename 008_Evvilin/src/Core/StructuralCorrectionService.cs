/*
 * Repairs a structural model automatically: it validates the given elements, runs a fixed sequence
 * of correction passes, and returns a ResultadoCorreccion that records every attempted fix.
 * EjecutarCorreccionInteligente drives the sequence and reports six evenly spaced progress steps.
 * Every pass appends CorreccionAplicada entries to the same result object, so the final pass and
 * the totals must run last. The beam-trimming pass turns each beam-column connection finding into
 * an endpoint move: it reads the affected end from the finding's message, asks
 * ProyectarRayoABarreraDireccional for a stopping point along a horizontal ray pointing outward
 * from that end, and rebuilds the beam's location line inside one Revit transaction. The static
 * helpers at the end do the supporting plan geometry: box overlap and clamping, XY distance, a
 * Z-range test, and ray intersection with axis-aligned boxes and with wall segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using Evvilin.Structural.Models.StructuralIntelligence;

namespace Core
{
    public sealed partial class StructuralCorrectionService : IStructuralCorrectionService
    {
        /// <summary>
        /// Provides the active Revit document, which is read once per run and passed to every pass.
        /// </summary>
        private readonly IRevitDocumentService _docService;
        /// <summary>
        /// Produces the findings that decide which corrections are attempted.
        /// </summary>
        private readonly IStructuralValidationService _validationService;

        public StructuralCorrectionService(IRevitDocumentService docService, IStructuralValidationService validationService)
        {
            _docService = docService;
            _validationService = validationService;
        }

        /// <summary>
        /// Returns Failure when validation fails or when anything throws; otherwise it returns
        /// Success with the filled result. The passes share resultado and run in a fixed order.
        /// VerificarNoPosibles skips elements that already have an entry, so it must follow every
        /// trimming pass.
        /// </summary>
        public Result2<ResultadoCorreccion> EjecutarCorreccionInteligente(
            List<ElementoEstructural> elementos,
            IProgress<ProgresoOperacionDto>? progreso = null)
        {
            try
            {
                // The timed log scope covers the whole try block and closes when the method leaves
                // it, including on the early return.
                using var _ = FileLogger.BeginTimedScope(ResourceStrings.GetString457());

                var resultado = new ResultadoCorreccion
                {
                    FechaInicio = DateTime.Now,
                    TotalElementosAnalizados = elementos.Count
                };

                // The same Document instance is handed to every pass, and each pass that edits the
                // model opens its own transaction on it.
                var doc = _docService.Document;

                // Elementos agrupados por categoría
                List<ElementoEstructural> vigas    = elementos.Where(e => e.CategoriaEnum == CategoriaEstructural.Viga).ToList();
                List<ElementoEstructural> columnas = elementos.Where(e => e.CategoriaEnum == CategoriaEstructural.Columna).ToList();

                // Each Report pre-increments paso, so the percentages are 1/6·100 ≈ 16.67, then
                // 33.33, 50, 66.67, 83.33 and finally 100.
                int paso = 0;
                const int N_PASOS = 6;

                // ──────────────────────────────────────────────
                // PASO 1 — Validación inteligente sobre TODOS los elementos
                // ──────────────────────────────────────────────
                progreso?.Report(new ProgresoOperacionDto
                {
                    Porcentaje = (++paso / (double)N_PASOS) * 100,
                    Mensaje    = ResourceStrings.GetString458(),
                    Estado     = EstadoProcesamiento.EnProceso
                });

                // Foundation checks are switched off here; connections, dimensions and levels are
                // validated.
                var configIA = new ConfiguracionValidacionDto
                {
                    ValidarConexiones   = true,
                    ValidarFundaciones  = false,
                    ValidarDimensiones  = true,
                    ValidarNiveles      = true
                };

                // All elements go to validation, not only beams and columns, so findings may name
                // any element id in the input.
                Result2<ResultadoIntelligence> valOp = _validationService.Validar(elementos, configIA, null);
                // The validator's error text is appended to a resource prefix; valOp.Value is only
                // read after this success check.
                if (!valOp.IsSuccess) return Result2<ResultadoCorreccion>.Failure(ResourceStrings.GetString459() + valOp.ErrorMessage!);

                List<HallazgoValidacion> todosLosHallazgos = valOp.Value!.Hallazgos;
                resultado.TotalProblemasDetectados = todosLosHallazgos.Count;

                // With no findings the run ends after the first progress report, so progress stops
                // at about 16.67%. The correction counts keep their defaults because the totals
                // are never computed on this path.
                if (todosLosHallazgos.Count == 0)
                {
                    resultado.FechaFin = DateTime.Now;
                    return Result2<ResultadoCorreccion>.Success(resultado);
                }

                // The second step is followed by the beam-column trimming pass, which receives the
                // findings together with the pre-filtered beam and column lists.
                progreso?.Report(new ProgresoOperacionDto
                {
                    Porcentaje = (++paso / (double)N_PASOS) * 100,
                    Mensaje    = ResourceStrings.GetString460(),
                    Estado     = EstadoProcesamiento.EnProceso
                });

                // Recortar vigas con conflictos de conexión viga-columna
                EjecutarCorreccionDireccional(doc, todosLosHallazgos, vigas, columnas, resultado);

                progreso?.Report(new ProgresoOperacionDto
                {
                    Porcentaje = (++paso / (double)N_PASOS) * 100,
                    Mensaje    = ResourceStrings.GetString461(),
                    Estado     = EstadoProcesamiento.EnProceso
                });

                // This pass and the next two take different argument sets. Each writes into the
                // same resultado, and later passes see any model changes the earlier ones
                // committed.
                EjecutarCorreccionDireccional(doc, todosLosHallazgos, elementos, resultado);

                progreso?.Report(new ProgresoOperacionDto
                {
                    Porcentaje = (++paso / (double)N_PASOS) * 100,
                    Mensaje    = ResourceStrings.GetString462(),
                    Estado     = EstadoProcesamiento.EnProceso
                });

                EjecutarCorreccionDireccional(doc, vigas, columnas, resultado);

                progreso?.Report(new ProgresoOperacionDto
                {
                    Porcentaje = (++paso / (double)N_PASOS) * 100,
                    Mensaje    = ResourceStrings.GetString463(),
                    Estado     = EstadoProcesamiento.EnProceso
                });

                EjecutarCorreccionVerticalDiscreta(doc, columnas, resultado);

                // ──────────────────────────────────────────────
                // CIERRE Y VERIFICACIÓN FINAL
                // ──────────────────────────────────────────────
                progreso?.Report(new ProgresoOperacionDto
                {
                    Porcentaje = (++paso / (double)N_PASOS) * 100,
                    Mensaje    = ResourceStrings.GetString464(),
                    Estado     = EstadoProcesamiento.EnProceso
                });

                // Runs after every correction pass so that its "already has an entry" check sees
                // all the entries recorded before it.
                VerificarNoPosibles(todosLosHallazgos, resultado);

                resultado.FechaFin       = DateTime.Now;
                // The totals count entries, not findings or elements. A beam with two findings
                // contributes two entries, and these may differ, because each end is graded
                // separately.
                resultado.TotalCorregidos = resultado.Correcciones.Count(c => c.Exitosa);
                resultado.TotalNoPosible  = resultado.Correcciones.Count(c => !c.Exitosa);

                FileLogger.WriteInfo($"{ResourceStrings.GetString465()}{resultado.TotalCorregidos}{ResourceStrings.GetString466()}{resultado.TotalNoPosible}{ResourceStrings.GetString467()}");

                return Result2<ResultadoCorreccion>.Success(resultado);
            }
            catch (Exception ex)
            {
                // Any exception from validation or a pass ends the run here. Entries already added
                // to resultado are lost, because a Failure carrying only the message is returned.
                FileLogger.WriteException(ex, ResourceStrings.GetString468());
                return Result2<ResultadoCorreccion>.Failure(ResourceStrings.GetString469() + ex.Message);
            }
        }

        // ─────────────────────────────────────────────────────────────────
        //  MÉTODOS PRIVADOS INTELLIGENCE POR EJES (DIRECCIONAL ESTRICTO)
        // ─────────────────────────────────────────────────────────────────

        private void EjecutarCorreccionDireccional(
            Document doc,
            List<HallazgoValidacion> hallazgos,
            List<ElementoEstructural> vigas,
            List<ElementoEstructural> columnas,
            ResultadoCorreccion resultado)
        {
            // Filtramos hallazgos que son exclusivamente de conexión viga-columna
            List<HallazgoValidacion> hallazgosConexion = hallazgos
                .Where(h => h.TipoValidacion == TipoValidacion.ConexionVigaColumna && h.ElementoId != null)
                .ToList();

            // With no usable connection findings, no walls are collected and no transaction is
            // opened.
            if (hallazgosConexion.Count == 0) return;

            // Cargar murallas que no son muro cortina
            var wallCollector = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Walls)
                .WhereElementIsNotElementType();

            // Curtain walls are excluded as possible barriers. A wall with a null WallType is
            // kept.
            List<Wall> walls = wallCollector.OfType<Wall>()
                .Where(w => w.WallType == null || w.WallType.Kind != WallKind.Curtain)
                .ToList();

            // Agrupar por elemento individual de forma segura (vigas como dependientes)
            var groupedByElement = hallazgosConexion
                .GroupBy(h => h.ElementoId!.Value)
                .ToList();

            int inicioCorrecciones = resultado.Correcciones.Count();

            try
            {
                // One transaction wraps every beam in this pass, so all trims are committed
                // together at the end. An exception escaping the loop disposes the transaction
                // without Commit, which makes Revit roll back the whole pass.
                using var tx = new Transaction(doc, ResourceStrings.GetString470());
                tx.Start();

                // Groups are keyed by element id, so a beam with several findings is reshaped
                // once, and every finding in its group is then graded against that single change.
                foreach (var grupo in groupedByElement)
                {
                    // The lookup searches beams only. A finding whose id belongs to a column or
                    // any other element, or to no element in the list, falls into the not-possible
                    // branch below.
                    var elemento = vigas.FirstOrDefault(e => e.ElementoId == grupo.Key);

                    if (elemento?.ElementoRevit == null)
                    {
                        foreach (var issue in grupo)
                            AgregarNoPosible(resultado, issue, elemento?.Nombre ?? ResourceStrings.GetString134(), ResourceStrings.GetString471());
                        continue;
                    }

                    // Only elements placed by a curve can be trimmed. Point-based or unplaced
                    // elements are recorded as not possible.
                    var locationCurve = elemento.ElementoRevit.Location as LocationCurve;
                    Curve? curvaOriginal = locationCurve?.Curve;

                    if (curvaOriginal == null || locationCurve == null)
                    {
                        foreach (var issue in grupo)
                            AgregarNoPosible(resultado, issue, elemento.Nombre, ResourceStrings.GetString472());
                        continue;
                    }

                    // 1. Extraer puntos extremos y vector de dirección en planta
                    XYZ pInicio = curvaOriginal.GetEndPoint(0);
                    XYZ pFin    = curvaOriginal.GetEndPoint(1);

                    // Endpoints closer than 0.01 model units are treated as a degenerate beam and
                    // are not touched.
                    if (pInicio.DistanceTo(pFin) < 0.01)
                    {
                        foreach (var issue in grupo)
                            AgregarNoPosible(resultado, issue, elemento.Nombre, ResourceStrings.GetString473());
                        continue;
                    }

                    // The 3D direction is normalized first and then flattened to plan. For
                    // example, a beam from (0,0,0) to (0,0,5) gives (0,0,1), which flattens to
                    // length 0 and is rejected below.
                    XYZ direccionRaw = (pFin - pInicio).Normalize();
                    var direccionEje = new XYZ(direccionRaw.X, direccionRaw.Y, 0);

                    if (direccionEje.GetLength() < 1e-6)
                    {
                        foreach (var issue in grupo)
                            AgregarNoPosible(resultado, issue, elemento.Nombre, ResourceStrings.GetString474());
                        continue;
                    }

                    // Flattening shortens the vector whenever the beam is sloped, so it is
                    // renormalized. (3,0,4) over length 5 becomes (0.6,0,0), then (1,0,0).
                    direccionEje = direccionEje.Normalize();

                    // 2. Determinar qué extremos tienen conflicto directo con columnas o murallas
                    bool tieneConflictoInicio = grupo.Any(h => h.Mensaje?.IndexOf(ResourceStrings.GetString476(), StringComparison.OrdinalIgnoreCase) >= 0);
                    bool tieneConflictoFin    = grupo.Any(h => h.Mensaje?.IndexOf(ResourceStrings.GetString574(), StringComparison.OrdinalIgnoreCase) >= 0);

                    XYZ nuevoInicio = pInicio;
                    XYZ nuevoFin    = pFin;
                    string? cambioInicio = null;
                    string? cambioFin = null;
                    bool aplicarCambioInicio = false;
                    bool aplicarCambioFin = false;

                    // 3. Arbitraje Direccional de Barrera Vertical Única (Ray-to-Plane Projection + Strict Adjacency)
                    if (tieneConflictoInicio)
                    {
                        // For the start end, the ray points away from the beam past its start
                        // point. The end side uses the beam direction itself, so each end searches
                        // outward beyond its own endpoint.
                        XYZ direccionWall = direccionEje.Negate();
                        var proyeccionBarrera = ProyectarRayoABarreraDireccional(pInicio, direccionWall, columnas, vigas, elemento, walls);
                        if (proyeccionBarrera != null)
                        {
                            // Only X and Y come from the projection; the original endpoint's Z is
                            // kept, so the beam's elevation and slope at that end are preserved.
                            // Item2 is the action text recorded on success.
                            nuevoInicio = new XYZ(proyeccionBarrera.Value.Item1.X, proyeccionBarrera.Value.Item1.Y, pInicio.Z);
                            aplicarCambioInicio = true;
                            cambioInicio = proyeccionBarrera.Value.Item2;
                        }
                    }

                    if (tieneConflictoFin)
                    {
                        XYZ direccionWall = direccionEje;
                        var proyeccionBarrera = ProyectarRayoABarreraDireccional(pFin, direccionWall, columnas, vigas, elemento, walls);
                        if (proyeccionBarrera != null)
                        {
                            nuevoFin = new XYZ(proyeccionBarrera.Value.Item1.X, proyeccionBarrera.Value.Item1.Y, pFin.Z);
                            aplicarCambioFin = true;
                            cambioFin = proyeccionBarrera.Value.Item2;
                        }
                    }

                    // 4. Aplicar trim resultante
                    if (aplicarCambioInicio || aplicarCambioFin)
                    {
                        // Protección contra longitudes absurdas (mínimo 50mm por seguridad)
                        const double longitudMinimaSegura = 0.164042;
                        // If the trimmed segment is shorter than the limit, both ends are reverted
                        // together, even when only one end moved. Every finding in the group is
                        // then graded as not possible.
                        if (nuevoInicio.DistanceTo(nuevoFin) >= longitudMinimaSegura)
                        {
                            try
                            {
                                // Assigning a new bound line replaces the whole location curve, so
                                // both ends are written even when only one moved.
                                locationCurve.Curve = Line.CreateBound(nuevoInicio, nuevoFin);
                            }
                            catch (Exception exLine)
                            {
                                // If Revit rejects the new line, both flags and texts are cleared
                                // so that no finding of this beam is reported as corrected.
                                FileLogger.WriteWarning($"{ResourceStrings.GetString475()}{elemento.Nombre}{ResourceStrings.GetString78()}{exLine.Message}");
                                aplicarCambioInicio = false;
                                aplicarCambioFin = false;
                                cambioFin = null;
                                cambioInicio = null;
                            }
                        }
                        else
                        {
                            aplicarCambioInicio = aplicarCambioFin = false;
                            cambioFin = cambioInicio = null;
                        }
                    }

                    // 5. Asignar calificaciones de corrección (Éxito o No Posible por Muralla/Geometría)
                    foreach (var issue in grupo)
                    {
                        // Any finding whose message lacks the start text is graded by the end
                        // side. A finding matching neither text therefore reports the end-side
                        // result.
                        bool issueInicio = issue.Mensaje?.IndexOf(ResourceStrings.GetString476(), StringComparison.OrdinalIgnoreCase) >= 0;
                        // If an applied change has no description, a generic resource text is used
                        // as the action.
                        bool cambioAplicado = issueInicio ? aplicarCambioInicio : aplicarCambioFin;
                        string? accionDelLado = issueInicio ? cambioInicio : cambioFin;

                        resultado.Correcciones.Add(new CorreccionAplicada
                        {
                            ElementoId       = issue.ElementoId!.Value,
                            NombreElemento   = elemento.Nombre,
                            AccionRealizada  = cambioAplicado ? (accionDelLado ?? ResourceStrings.GetString478()) : ResourceStrings.GetString477(),
                            Exitosa          = cambioAplicado,
                            Nota             = cambioAplicado ? null : ResourceStrings.GetString479()
                        });
                    }
                }

                // Commit runs only after every group has been processed. An exception from any
                // beam skips it, and the outer catch logs a warning and marks this pass's entries
                // as not successful.
                tx.Commit();
            }
            catch (Exception ex)
            {
                FileLogger.WriteWarning($"{ResourceStrings.GetString480()}{ex.Message}");
                foreach (var c in resultado.Correcciones.Skip(inicioCorrecciones).Where(c => c.Exitosa).ToList())
                {
                    c.Exitosa = false;
                    c.AccionRealizada = ResourceStrings.GetString477();
                    c.Nota = ResourceStrings.GetString479();
                }
            }
        }

        /// <summary>
        /// Helper estático — agrega un hallazgo a la lista de correcciones como no posible.
        /// </summary>
        private static void AgregarNoPosible(
            ResultadoCorreccion resultado,
            HallazgoValidacion issue,
            string nombreElemento,
            string razon)
        {
            // The reason is stored both as the action and as the note, and the entry is always
            // unsuccessful. Callers must pass findings whose ElementoId is set.
            resultado.Correcciones.Add(new CorreccionAplicada
            {
                ElementoId      = issue.ElementoId!.Value,
                NombreElemento  = nombreElemento,
                AccionRealizada = razon,
                Exitosa         = false,
                Nota            = razon
            });
        }

        private void VerificarNoPosibles(
            List<HallazgoValidacion> hallazgos,
            ResultadoCorreccion resultado)
        {
            // Only anomalous-dimension and missing-foundation findings with an element id are
            // considered here. These are recorded as not possible, with no model change.
            List<HallazgoValidacion> hallazgosFundaciones = hallazgos
                .Where(h => h.TipoValidacion == TipoValidacion.DimensionAnomala || h.TipoValidacion == TipoValidacion.ColumnasSinFundacion)
                .Where(h => h.ElementoId != null)
                .ToList();

            if (hallazgosFundaciones.Count == 0) return;

            // Elementos que ya tienen una corrección registrada
            var hallazgosPorId = resultado.Correcciones
                .Select(c => c.ElementoId)
                .ToHashSet();

            foreach (var issue in hallazgosFundaciones)
            {
                // The id set is built once before this loop. Two such findings on the same element
                // without an earlier entry therefore both get added.
                if (hallazgosPorId.Contains(issue.ElementoId!.Value)) continue;

                // Missing names and recommendations fall back to resource texts, and the finding's
                // location text becomes the note.
                resultado.Correcciones.Add(new CorreccionAplicada
                {
                    ElementoId      = issue.ElementoId!.Value,
                    NombreElemento  = issue.NombreElemento ?? ResourceStrings.GetString518(),
                    AccionRealizada = issue.Recomendacion  ?? ResourceStrings.GetString519(),
                    Exitosa         = false,
                    Nota            = issue.Ubicacion
                });
            }
        }

        // ─────────────────────────────────────────────────────────────────
        //  MÉTODOS PRIVADOS MATEMÁTICOS PARA BUCLE INVERSO DIRECCIONAL
        // ─────────────────────────────────────────────────────────────────

        /// <summary>
        /// Verifica si dos Bounding Box 3D se intersectan, con una tolerancia de 0.1 pies por eje.
        /// </summary>
        private static bool IntersectaBoundingBoxProyectado(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            // Each axis is an interval-overlap test widened by 0.1 on both sides. For example,
            // a.Max.X = 10 and b.Min.X = 10.05 still count as touching, because 10.1 ≥ 10.05.
            return a.Min.X - 0.1 <= b.Max.X && a.Max.X + 0.1 >= b.Min.X &&
                   a.Min.Y - 0.1 <= b.Max.Y && a.Max.Y + 0.1 >= b.Min.Y &&
                   a.Min.Z - 0.1 <= b.Max.Z && a.Max.Z + 0.1 >= b.Min.Z;
        }

        /// <summary>
        /// Clampea un punto al recuadro rectangular de un Bounding Box vertical.
        /// </summary>
        private static XYZ ClampPuntoAXYBox(XYZ pt, BoundingBoxXYZ bb)
        {
            // Each coordinate is limited to the box range. A point (5,2) against X 0..3 and Y 0..4
            // becomes (3,2), and Z is passed through unchanged.
            double nx = Math.Max(bb.Min.X, Math.Min(pt.X, bb.Max.X));
            double ny = Math.Max(bb.Min.Y, Math.Min(pt.Y, bb.Max.Y));
            return new XYZ(nx, ny, pt.Z);
        }

        /// <summary>
        /// Calcula la distancia euclidiana proyectada en el plano XY.
        /// </summary>
        private static double DistanciaXY(XYZ a, XYZ b)
        {
            // Z is ignored. For example, (0,0,0) and (3,4,9) are 5 apart.
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Indica si la cota Z verifica un rango de coincidencia simétrica con el Z-Min/Z-Max de un BoundingBox.
        /// </summary>
        private static bool ZCoincideConBB(BoundingBoxXYZ bb, double elementZ)
        {
            // Tolerancia de 1 pie (~30.48cm) para tolerancias densas de Revit
            return elementZ >= bb.Min.Z - 1.0 && elementZ <= bb.Max.Z + 1.0;
        }

        /// <summary>
        /// Proyecta un rayo direccional desde un punto origen y extrae el parámetro de intersección 't' 
        /// contra un recuadro de columna alineado con los ejes X/Y.
        /// </summary>
        private static double? IntersectarRayoConBBSlab(XYZ o, XYZ d, BoundingBoxXYZ bb)
        {
            // This is a slab test in plan only; the box's Z extent and the ray's Z are ignored.
            // The value t is measured in multiples of d's XY length.
            double dx = d.X;
            double dy = d.Y;
            double tMin = double.NegativeInfinity;
            double tMax = double.PositiveInfinity;

            // Eje X
            if (Math.Abs(dx) < 1e-9)
            {
                // A ray parallel to an axis can only hit the box if its origin already lies within
                // that axis's range.
                if (o.X < bb.Min.X || o.X > bb.Max.X) return null;
            }
            else
            {
                double t1 = (bb.Min.X - o.X) / dx;
                double t2 = (bb.Max.X - o.X) / dx;
                // Swapping ensures t1 is the entry and t2 the exit parameter when the direction
                // component is negative.
                if (t1 > t2) { double tmp = t2; t2 = t1; t1 = tmp; }
                tMin = Math.Max(tMin, t1);
                tMax = Math.Min(tMax, t2);
            }

            // Eje Y
            if (Math.Abs(dy) < 1e-9)
            {
                if (o.Y < bb.Min.Y || o.Y > bb.Max.Y) return null;
            }
            else
            {
                double t1 = (bb.Min.Y - o.Y) / dy;
                double t2 = (bb.Max.Y - o.Y) / dy;
                if (t1 > t2) { double tmp = t2; t2 = t1; t1 = tmp; }
                tMin = Math.Max(tMin, t1);
                tMax = Math.Min(tMax, t2);
            }

            if (tMax < 0) return null;    // La columna está a las espaldas del rayo
            // Worked case: origin (0,0), d=(1,0), box X 2..3 and Y −1..1. X gives t 2..3, and Y is
            // parallel with the origin inside, so the result is 2.
            if (tMin > tMax) return null; // Sin cruce

            // An origin already inside the box returns 0 rather than the negative entry parameter.
            return tMin >= 0 ? tMin : 0.0;
        }

        /// <summary>
        /// Intersecta un rayo 3D contra el segmento en planta de una pared modelada verticalmente.
        /// Opera usando matemáticas clásicas 2D XY.
        /// </summary>
        private static (double tPlane, XYZ intersectPoint)? IntersectarRayoPlanoVertical(
            XYZ rayO, XYZ rayD, XYZ segmentoInicio, XYZ segmentoFin)
        {
            double dx = rayD.X;
            double dy = rayD.Y;
            double cx = segmentoFin.X - segmentoInicio.X;
            double cy = segmentoFin.Y - segmentoInicio.Y;

            // The denominator is the 2D cross product of the ray and segment directions. Near zero
            // means they are parallel, including collinear, and no hit is returned.
            double denom = dx * cy - dy * cx;
            if (Math.Abs(denom) < 1e-9) return null;

            double dX = segmentoInicio.X - rayO.X;
            double dY = segmentoInicio.Y - rayO.Y;

            // Here t is the distance along the ray in multiples of rayD's XY length, and u is the
            // position along the wall segment from 0 at its start to 1 at its end.
            double t = (dX * cy - dY * cx) / denom;
            double u = (dX * dy - dY * dx) / denom;

            // Filtro estricto: el rayo solo detecta colisiones de frente, jamas por su extremo lateral
            if (t < 0) return null; // La pared no está hacia delante de la viga
            // Worked case: ray from (0,0) with d=(1,0) against a wall (5,−1)→(5,1). That gives
            // denom=2, t=5 and u=0.5, so the hit is at (5,0).
            if (u < 0 || u > 1) return null; // El cruce cae fuera del segmento de la pared

            // The hit point takes the ray origin's Z, so callers get a point at the beam's height,
            // not on the wall's geometry.
            var pts = new XYZ(rayO.X + dx * t, rayO.Y + dy * t, rayO.Z);
            return (t, pts);
        }
    }
}
