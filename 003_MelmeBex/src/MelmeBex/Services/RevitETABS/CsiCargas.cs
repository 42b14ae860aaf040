/*
 * Turns slab and beam entries of the transfer data into loads for the analysis model. Calcular
 * resolves each entry to its Revit element and passes slabs, then beams, to two helpers that
 * append to one shared output list. Each slab gets two loads under the same id: a fixed "CM"
 * finish load, and a "CV" live load chosen from the placed rooms found above it or from the roof
 * case. Each non-bearing basic wall whose base sits on a beam top becomes a "CM" line load over
 * the stretch of that beam it covers. Revit lengths are in feet and are converted to metres before
 * the load helpers are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using App.BrickEdges;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using MelmeBex.Models.RevitETABS;
using Diagnostics2;

namespace MelmeBex.Services.RevitETABS;

/// <summary>Calcula, desde un modelo Revit con sus loads del ElementTransferData, las cargas
/// superficiales/lineales del <c>.csi</c> generado. Conocimiento geométrico de Revit: no es
/// parte del <c>Evvilin.Bridge</c>.</summary>
internal static class CsiCargas
{
    /// <summary>
    /// Metres per foot: Revit lengths are in feet, so feet times PieM gives metres and metres
    /// divided by PieM gives feet.
    /// </summary>
    private const double PieM = 0.3048;

    /// <summary>Cargas del modelo: por cada loseta, el peso del piso terminado más la
    /// sobrecarga del ambiente que cubre; por cada tabique sobre una viga, su peso como
    /// carga lineal sobre esa viga.</summary>
    public static List<Evvilin.Bridge.CargaPuente> Calcular(Document doc,
        IEnumerable<ElementTransferData> datos)
    {
        var salida = new List<Evvilin.Bridge.CargaPuente>();
        // Materialised so the input sequence is enumerated only once for the two filters below.
        var lista = datos.ToList();

        // Area entries other than shell walls count as slabs; ids that GetElement cannot resolve
        // give null and are dropped by OfType<Element>.
        var losas = lista.Where(d => d.Mapping.EsArea && d.Mapping.ETABSType != ETABSObjectType.ShellWall)
            .Select(d => doc.GetElement(ElementIdConverter.ToElementId(d.Mapping.RevitElementId))).OfType<Element>().ToList();
        CargasDeLosas(doc, losas, salida);

        // Only frame entries whose Revit category is structural beam can carry partition loads.
        var vigas = lista.Where(d => d.Mapping.EsBarra && d.Mapping.RevitCategory == RevitElementCategory.StructuralBeam)
            .Select(d => doc.GetElement(ElementIdConverter.ToElementId(d.Mapping.RevitElementId))).OfType<Element>().ToList();
        CargasDeTabiques(doc, vigas, salida);

        return salida;
    }

    private static void CargasDeLosas(Document doc, List<Element> losas, List<Evvilin.Bridge.CargaPuente> salida)
    {
        if (losas.Count == 0) return;

        // Name and location point of each placed room; if collecting throws, the list stays empty
        // or partial and the slabs are still loaded.
        var ambientes = new List<(string Nombre, XYZ Punto)>();
        try
        {
            // Solo los ambientes colocados (con área); los sin colocar no cubren nada.
            foreach (var a in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().OfType<Room>())
            {
                if (a.Area <= 0 || a.Location is not LocationPoint lp) continue;
                ambientes.Add((a.Name ?? string.Empty, lp.Point));
            }
        }
        catch (Exception e)
        {
            ErrorLogger.LogException("RevitETABS", "CsiCargas.Ambientes", e);
        }

        // Slabs without a bounding box are skipped entirely and get no load.
        var caja = losas.Select(l => (Elemento: l, Cuadro: l.get_BoundingBox(null)))
            .Where(x => x.Cuadro != null).ToList();
        if (caja.Count == 0) return;
        // Highest slab top in the model, used below to recognise the roof slab.
        var cotaSuperior = caja.Max(x => x.Cuadro.Max.Z);

        foreach (var (laDeRevit, cuadro) in caja)
        {
            var idCsi = ModelExtensions.ElementIdToLong(laDeRevit.Id);
            var cota = cuadro.Max.Z;
            // A room counts for this slab when its point lies inside the slab's plan box and from
            // 0.5 m below to 2.5 m above the slab top; with a top at 10 ft, that is Z from about
            // 8.36 to 18.20 ft.
            var nombres = ambientes
                .Where(a => a.Punto.X >= cuadro.Min.X && a.Punto.X <= cuadro.Max.X
                    && a.Punto.Y >= cuadro.Min.Y && a.Punto.Y <= cuadro.Max.Y
                    && a.Punto.Z >= cota - 0.5 / PieM && a.Punto.Z <= cota + 2.5 / PieM)
                .Select(a => a.Nombre).ToList();
            // La cubierta no está sobre ningún ambiente del modelo: una losa sin ambiente
            // a la cota más alta se toma como cubierta.
            var esCubierta = nombres.Count == 0 && cota >= cotaSuperior - 0.5 / PieM;
            var (csv, origen) = Evvilin.Bridge.CargasE020.SobrecargaDeLosa(nombres, esCubierta);
            // Every slab gets the same finish load, 0.1 × 9.80665 ≈ 0.98, whatever rooms it
            // carries.
            salida.Add(new Evvilin.Bridge.CargaPuente { Id = idCsi, Patron = "CM", Valor = 0.1 * 9.80665, Origen = "Piso terminado" });
            salida.Add(new Evvilin.Bridge.CargaPuente { Id = idCsi, Patron = "CV", Valor = csv, Origen = origen });
        }
    }

    private static void CargasDeTabiques(Document doc, List<Element> vigas, List<Evvilin.Bridge.CargaPuente> salida)
    {
        if (vigas.Count == 0) return;

        // Per straight beam: its id, end points and top elevation in feet, plus the section width.
        var porVigas = new List<(long Id, XYZ Inicio, XYZ Fin, double Cota, double Ancho)>();
        foreach (var d in vigas)
        {
            if (d.Location is not LocationCurve lc || lc.Curve is not Line linea) continue;
            var cuadro = d.get_BoundingBox(null);
            if (cuadro == null) continue;
            // Fallback width, used when the section lookup throws or returns a non-positive width.
            var ancho = 0.3;
            try
            {
                var mapa = CsiExtractor.SeccionDeSimbolo(d is FamilyInstance fi ? fi.Symbol : null, d.Name, false);
                if (mapa.Width > 0) ancho = mapa.Width;
            }
            catch { /* sin simbolo */ }
            // The top of the beam's bounding box is taken as the elevation that a wall base must
            // meet.
            porVigas.Add((ModelExtensions.ElementIdToLong(d.Id), linea.GetEndPoint(0), linea.GetEndPoint(1), cuadro.Max.Z, ancho));
        }
        if (porVigas.Count == 0) return;

        // Each wall is handled in its own try, so one failing wall is logged and the remaining
        // walls still load.
        foreach (var muro in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
        {
            try
            {
                // Only basic walls that are not flagged structural, are marked non-bearing and
                // have a straight location line are treated as partitions.
                if (muro.WallType.Kind != WallKind.Basic) continue;
                if (muro.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsInteger() == 1) continue;
                if (muro.StructuralUsage != StructuralWallUsage.NonBearing) continue;
                if (muro.Location is not LocationCurve lc || lc.Curve is not Line curva) continue;
                var cuadro = muro.get_BoundingBox(null);
                if (cuadro == null) continue;

                var espesor = muro.Width * PieM;
                // Height is the full vertical extent of the wall's bounding box, in metres.
                var alto = (cuadro.Max.Z - cuadro.Min.Z) * PieM;
                var peso = Evvilin.Bridge.CargasE020.CargaTabique(muro.WallType.Name, espesor, alto);
                // A wall type with no positive weight adds no load.
                if (peso <= 0) continue;

                var p1 = curva.GetEndPoint(0); var p2 = curva.GetEndPoint(1);
                foreach (var v in porVigas)
                {
                    // La base del muro debe quedar a la cota de la cara superior de la viga.
                    if (System.Math.Abs(cuadro.Min.Z - v.Cota) * PieM > 0.35) continue;
                    // Plan coordinates go in as metres; the lateral tolerance is half the beam
                    // width plus half the wall thickness plus 0.05, e.g. 0.3 and 0.15 give 0.15 +
                    // 0.075 + 0.05 = 0.275.
                    var tramo = Evvilin.Bridge.CargasE020.TramoSobreViga(
                        v.Inicio.X * PieM, v.Inicio.Y * PieM, v.Fin.X * PieM, v.Fin.Y * PieM,
                        p1.X * PieM, p1.Y * PieM, p2.X * PieM, p2.Y * PieM,
                        v.Ancho / 2.0 + espesor / 2.0 + 0.05, 10.0);
                    // Null means this beam does not carry the wall.
                    if (tramo == null) continue;
                    salida.Add(new Evvilin.Bridge.CargaPuente { Id = v.Id, Patron = "CM", Valor = peso, EsLineal = true,
                        Desde = tramo.Value.Desde, Hasta = tramo.Value.Hasta, Origen = "Tabique " + muro.WallType.Name });
                    // A wall loads only the first matching beam in porVigas order, so its weight
                    // is never counted twice.
                    break;
                }
            }
            catch (Exception e) { ErrorLogger.LogException("RevitETABS", "CsiCargas.Tabique", e); }
        }
    }
}
