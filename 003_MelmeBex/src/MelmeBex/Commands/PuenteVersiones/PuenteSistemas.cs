/*
 * Reads a Revit system element into the caller's ElementoDto and returns a kind tag naming which
 * fields were filled, or null when the element is not handled or reading fails. Leer matches on
 * the element type and writes geometry and parameters straight onto the dto. Curtain grid lines go
 * through Lineas. Stair runs, landings and continuous rails only get a parent id recorded and
 * return null. Any exception is logged and yields null, and some dto fields may already have been
 * set by then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Diagnostics2;

namespace MelmeBex.Commands.PuenteVersiones
{
    internal static class PuenteSistemas
    {
        public static string Leer(Document doc, Element e, ElementoDto dto)
        {
            try
            {
                // Case order and guards matter here. A wall that is not an unstacked curtain wall
                // with a grid, or a footprint roof that has curtain grids, matches no case and
                // falls through to the final null.
                switch (e)
                {
                    case Wall wall when wall.WallType.Kind == WallKind.Curtain && !wall.IsStackedWallMember
                                        && wall.CurtainGrid != null:
                        if (wall.Location is LocationCurve lc) dto.Curva = PuenteGeometria.Curva(lc.Curve);
                        dto.Volteado = wall.Flipped;
                        dto.DesfaseBase = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0;
                        dto.Altura = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0;
                        // Each grid line is kept only as the midpoint of its full curve, computed
                        // in Lineas.
                        dto.LineasU = Lineas(doc, wall.CurtainGrid.GetUGridLineIds());
                        dto.LineasV = Lineas(doc, wall.CurtainGrid.GetVGridLineIds());
                        return "CurtainWall";

                    case FootPrintRoof roof when roof.CurtainGrids == null || roof.CurtainGrids.Size <= 0:
                        dto.Contornos = new List<List<CurvaDto>>();
                        dto.DefinePendiente = new List<bool>();
                        dto.Pendientes = new List<double>();
                        dto.Desfases = new List<double>();
                        dto.Voladizos = new List<double>();
                        // Only the first profile from GetProfiles gets per-edge slope data, so the
                        // four per-edge lists stay index-aligned with Contornos[0]. For example, a
                        // 4-edge outline plus a 4-edge hole gives two contours of 4 curves and 4
                        // entries in each list.
                        bool externo = true;
                        foreach (ModelCurveArray perfil in roof.GetProfiles())
                        {
                            var cam = new List<CurvaDto>();
                            foreach (ModelCurve mc in perfil)
                            {
                                cam.Add(PuenteGeometria.Curva(mc.GeometryCurve));
                                if (!externo) continue;
                                bool definePendiente = roof.get_DefinesSlope(mc);
                                dto.DefinePendiente.Add(definePendiente);
                                // An edge that does not define slope records 0, which keeps
                                // Pendientes the same length as DefinePendiente.
                                dto.Pendientes.Add(definePendiente ? roof.get_SlopeAngle(mc) : 0);
                                dto.Desfases.Add(roof.get_Offset(mc));
                                double vuelo = 0;
                                // An overhang that cannot be read is logged and stored as 0, so
                                // the edge still gets its entry.
                                try { vuelo = roof.get_Overhang(mc); }
                                catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteSistemas.Voladizo", ex); }
                                dto.Voladizos.Add(vuelo);
                            }
                            dto.Contornos.Add(cam);
                            externo = false;
                        }
                        return "Roof";

                    case ExtrusionRoof roof:
                        var perfilUnico = roof.GetProfile();
                        // An empty profile returns null before any dto field is written.
                        if (perfilUnico.Size == 0) return null;
                        dto.Camino = perfilUnico.Cast<ModelCurve>()
                                      .Select(mc => PuenteGeometria.Curva(mc.GeometryCurve)).ToList();
                        // The sketch plane comes from the first profile curve, and its origin and
                        // X and Y vectors are stored alongside the path.
                        var plano = ((CurveElement)perfilUnico[0]).SketchPlane.GetPlane();
                        dto.PlanoOrigen = PuenteGeometria.ToArray(plano.Origin);
                        dto.PlanoX = PuenteGeometria.ToArray(plano.XVec);
                        dto.PlanoY = PuenteGeometria.ToArray(plano.YVec);
                        dto.ExtInicio = roof.get_Parameter(BuiltInParameter.ROOF_EXTEND_START_LEVEL_PARAM)?.AsDouble() ?? 0;
                        dto.ExtFin = roof.get_Parameter(BuiltInParameter.ROOF_EXTEND_END_LEVEL_PARAM)?.AsDouble() ?? 0;
                        return "RoofExt";

                    case Stairs stairs:
                        // -1 means the top level parameter is missing.
                        dto.NivelSuperiorId = stairs.get_Parameter(BuiltInParameter.STAIRS_TOP_LEVEL_PARAM)
                                                   ?.AsElementId() is ElementId nivelEscalera
                                              ? ModelExtensions.ElementIdToLong(nivelEscalera) : -1;
                        dto.Camino = new List<CurvaDto>();
                        dto.Justificaciones = new List<int>();
                        dto.Anchos = new List<double>();
                        foreach (ElementId id in stairs.GetStairsRuns())
                        {
                            // Ids that do not resolve to a StairsRun are skipped.
                            if (doc.GetElement(id) is not StairsRun run) continue;
                            // Any non-straight run, or a run without a path curve, nulls the whole
                            // path and stops, so the stair returns null. Justificaciones and
                            // Anchos may keep entries for runs read before it.
                            if (run.StairsRunStyle != StairsRunStyle.Straight) { dto.Camino = null; break; }
                            Curve c = run.GetStairsPath().FirstOrDefault();
                            if (c == null) { dto.Camino = null; break; }
                            dto.Camino.Add(PuenteGeometria.Curva(c));
                            dto.Justificaciones.Add((int)run.LocationLineJustification);
                            dto.Anchos.Add(run.ActualRunWidth);
                        }
                        // A stair with no runs also returns null, because its path stays empty.
                        return dto.Camino is { Count: > 0 } ? "Stairs" : null;

                    case Railing railing:
                        dto.Camino = railing.GetPath().Select(PuenteGeometria.Curva).ToList();
                        // The host id is only set for a valid host; otherwise AnfitrionId keeps
                        // whatever value the dto already held.
                        if (railing.HostId != null && railing.HostId != ElementId.InvalidElementId)
                            dto.AnfitrionId = ModelExtensions.ElementIdToLong(railing.HostId);
                        return dto.Camino.Count > 0 ? "Railing" : null;

                    case TopographySurface topo:
                        dto.Puntos = topo.GetPoints().Select(PuenteGeometria.ToArray).ToList();
                        // Fewer than three points returns null.
                        return dto.Puntos.Count >= 3 ? "Topo" : null;

                    case Opening op:
                        if (op.Host != null) dto.AnfitrionId = ModelExtensions.ElementIdToLong(op.Host.Id);
                        // Rectangular openings store their BoundaryRect points. Other openings
                        // store one contour made of their boundary curves.
                        if (op.IsRectBoundary)
                        {
                            dto.Rectangular = true;
                            dto.Puntos = op.BoundaryRect.Select(PuenteGeometria.ToArray).ToList();
                        }
                        else
                        {
                            var contorno = new List<CurvaDto>();
                            foreach (Curve c in op.BoundaryCurves)
                                contorno.Add(PuenteGeometria.Curva(c));
                            dto.Contornos = new List<List<CurvaDto>> { contorno };
                        }
                        // An opening without a host reads its levels from wall constraint
                        // parameters. A missing base keeps the existing NivelId, and a missing top
                        // gives -1.
                        if (op.Host == null)
                        {
                            dto.NivelId  = op.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)
                                             ?.AsElementId() is ElementId nivelBase
                                           ? ModelExtensions.ElementIdToLong(nivelBase) : dto.NivelId;
                            dto.NivelSuperiorId = op.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)
                                             ?.AsElementId() is ElementId nivelTope
                                           ? ModelExtensions.ElementIdToLong(nivelTope) : -1;
                        }
                        return "Opening";
                    // Runs, landings and continuous rails only record their parent's id, with -1
                    // when there is none, and return null, so they never yield a kind tag of their
                    // own.
                    case StairsRun run:
                        dto.PadreId = run.GetStairs() is Stairs padreTramo ? ModelExtensions.ElementIdToLong(padreTramo.Id) : -1;
                        return null;
                    case StairsLanding landing:
                        dto.PadreId = landing.GetStairs() is Stairs padreDescanso ? ModelExtensions.ElementIdToLong(padreDescanso.Id) : -1;
                        return null;
                    case ContinuousRail raillanding:
                        dto.PadreId = raillanding.HostRailingId == null ? -1 : ModelExtensions.ElementIdToLong(raillanding.HostRailingId);
                        return null;
                }
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteSistemas.Leer", $"[Puente] {e.Id}: {ex.Message}", ex); }
            // Reached when no case matched or after a logged exception.
            return null;
        }

        /// <summary>
        /// Maps ids through the document and drops anything that is not a curtain grid line or has
        /// no full curve. Each remaining curve is evaluated at normalized parameter 0.5, which is
        /// its midpoint.
        /// </summary>
        private static List<double[]> Lineas(Document doc, ICollection<ElementId> ids) =>
            ids.Select(doc.GetElement).OfType<CurtainGridLine>()
               .Where(l => l.FullCurve != null)
               .Select(l => PuenteGeometria.ToArray(l.FullCurve.Evaluate(0.5, true))).ToList();
    }
}
