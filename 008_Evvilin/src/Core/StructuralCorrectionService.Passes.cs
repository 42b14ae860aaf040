/*
 * The correction passes that run after the beam-column trimming pass, and the barrier search it
 * uses. ProyectarRayoABarreraDireccional casts a plan ray from a beam end and returns the nearest
 * column box or wall line it meets at that height, with the barrier's name as the action text.
 * The level pass records level findings as manual work, the centring pass moves beam ends that
 * reach a column off its centre onto it, and the vertical pass records columns standing on top of
 * each other at one plan position as manual work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Evvilin.Structural.Models.StructuralIntelligence;

namespace Core
{
    public sealed partial class StructuralCorrectionService
    {
        private static (XYZ, string)? ProyectarRayoABarreraDireccional(
            XYZ origen, XYZ direccion, List<ElementoEstructural> columnas, List<ElementoEstructural> vigas,
            ElementoEstructural elemento, List<Wall> walls)
        {
            double mejorT = double.PositiveInfinity;
            (XYZ, string)? mejor = null;

            foreach (var columna in columnas)
            {
                var bb = columna.BoundingBox;
                if (bb == null || !ZCoincideConBB(bb, origen.Z)) continue;
                double? t = IntersectarRayoConBBSlab(origen, direccion, bb);
                if (t == null || t.Value >= mejorT) continue;
                mejorT = t.Value;
                mejor = (new XYZ(origen.X + direccion.X * t.Value, origen.Y + direccion.Y * t.Value, origen.Z), columna.Nombre);
            }

            foreach (var muro in walls)
            {
                if (!((muro.Location as LocationCurve)?.Curve is Curve eje)) continue;
                var corte = IntersectarRayoPlanoVertical(origen, direccion, eje.GetEndPoint(0), eje.GetEndPoint(1));
                if (corte == null || corte.Value.tPlane >= mejorT) continue;
                mejorT = corte.Value.tPlane;
                mejor = (corte.Value.intersectPoint, muro.Name);
            }
            return mejor;
        }

        /// <summary>Level findings cannot be mended by moving geometry; each is recorded as manual work.</summary>
        private void EjecutarCorreccionDireccional(
            Document doc, List<HallazgoValidacion> hallazgos, List<ElementoEstructural> elementos, ResultadoCorreccion resultado)
        {
            var ya = resultado.Correcciones.Select(c => c.ElementoId).ToHashSet();
            foreach (var issue in hallazgos.Where(h => h.TipoValidacion == TipoValidacion.NivelIncorrecto && h.ElementoId != null))
            {
                if (!ya.Add(issue.ElementoId!.Value)) continue;
                var elemento = elementos.FirstOrDefault(e => e.ElementoId == issue.ElementoId);
                AgregarNoPosible(resultado, issue, elemento?.Nombre ?? issue.NombreElemento ?? string.Empty, issue.Recomendacion ?? issue.Mensaje);
            }
        }

        /// <summary>
        /// A beam end that reaches a column's plan box (or stops within 0.1 ft of it) but lies
        /// farther from the column's centre than the connection tolerance is moved onto that
        /// centre, at the end's own height, which is where the connection check looks for it.
        /// </summary>
        private void EjecutarCorreccionDireccional(
            Document doc, List<ElementoEstructural> vigas, List<ElementoEstructural> columnas, ResultadoCorreccion resultado)
        {
            var cambios = new List<(ElementoEstructural viga, LocationCurve lc, XYZ inicio, XYZ fin, string accion)>();
            foreach (var viga in vigas)
            {
                if (!(viga.ElementoRevit?.Location is LocationCurve lc) || lc.Curve == null) continue;
                XYZ inicio = lc.Curve.GetEndPoint(0), fin = lc.Curve.GetEndPoint(1);
                string? accion = null;
                foreach (var columna in columnas.Where(c => c.BoundingBox != null && c.CentroGeometrico != null))
                {
                    var bb = columna.BoundingBox!;
                    var centro = columna.CentroGeometrico!;
                    XYZ? nuevoInicio = AlCentro(inicio, bb, centro);
                    if (nuevoInicio != null) { inicio = nuevoInicio; accion = columna.Nombre; }
                    XYZ? nuevoFin = AlCentro(fin, bb, centro);
                    if (nuevoFin != null) { fin = nuevoFin; accion = columna.Nombre; }
                }
                if (accion != null && inicio.DistanceTo(fin) >= 0.164042) cambios.Add((viga, lc, inicio, fin, accion));
            }
            if (cambios.Count == 0) return;

            int inicioCorrecciones = resultado.Correcciones.Count;
            try
            {
                using var tx = new Transaction(doc, SIConstants.TxCorrecion);
                tx.Start();
                foreach (var (viga, lc, inicio, fin, accion) in cambios)
                {
                    lc.Curve = Line.CreateBound(inicio, fin);
                    resultado.Correcciones.Add(new CorreccionAplicada
                    {
                        ElementoId = viga.ElementoId,
                        NombreElemento = viga.Nombre,
                        AccionRealizada = accion,
                        Exitosa = true
                    });
                }
                tx.Commit();
            }
            catch (Exception ex)
            {
                FileLogger.WriteWarning(ex.Message);
                foreach (var c in resultado.Correcciones.Skip(inicioCorrecciones)) c.Exitosa = false;
            }
        }

        /// <summary>The column centre (in plan, the end's Z kept) for an end that reaches the box off centre; else null.</summary>
        private static XYZ? AlCentro(XYZ extremo, BoundingBoxXYZ bb, XYZ centro)
        {
            if (!ZCoincideConBB(bb, extremo.Z)) return null;
            if (DistanciaXY(ClampPuntoAXYBox(extremo, bb), extremo) > 0.1) return null;
            if (DistanciaXY(extremo, centro) <= SIConstants.ToleranciaConexionFt) return null;
            return new XYZ(centro.X, centro.Y, extremo.Z);
        }

        /// <summary>Columns standing on top of each other at one plan position are recorded as manual work.</summary>
        private void EjecutarCorreccionVerticalDiscreta(Document doc, List<ElementoEstructural> columnas, ResultadoCorreccion resultado)
        {
            var conCaja = columnas.Where(c => c.BoundingBox != null && c.CentroGeometrico != null).ToList();
            for (int i = 0; i < conCaja.Count; i++)
                for (int j = i + 1; j < conCaja.Count; j++)
                {
                    var a = conCaja[i];
                    var b = conCaja[j];
                    if (DistanciaXY(a.CentroGeometrico!, b.CentroGeometrico!) > 0.1) continue;
                    if (!IntersectaBoundingBoxProyectado(a.BoundingBox!, b.BoundingBox!)) continue;
                    if (resultado.Correcciones.Any(c => c.ElementoId == b.ElementoId)) continue;
                    resultado.Correcciones.Add(new CorreccionAplicada
                    {
                        ElementoId = b.ElementoId,
                        NombreElemento = b.Nombre,
                        AccionRealizada = a.Nombre,
                        Exitosa = false,
                        Nota = a.Nombre
                    });
                }
        }
    }
}
