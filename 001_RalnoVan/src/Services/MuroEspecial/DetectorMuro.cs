/*
 * Reads the cross-section of each selected straight wall from the Revit model and picks the
 * footing beneath it. Detectar runs Leer on every wall and counts null results and exceptions as
 * skipped. Leer builds the wall's local frame and cuts the wall and candidate footings with a
 * plane at mid-length. It keeps only footing pieces that sit under the wall base and overlap it,
 * then hands all loops to SeccionMuro.Desde. Corte turns each cut face into a polygon in mm, with
 * U as local Y and V as local Z, which all later checks use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Helpers;

namespace RalnoVan.Services.MuroEspecial;

/// <summary>
/// Una sección leída del modelo: el muro, su zapata, el marco local y la geometría que salió del corte.
/// </summary>
internal sealed class MuroDetectado
{
    public Wall Muro { get; set; } = null!;
    public Element? Zapata { get; set; }
    public Transform Marco { get; set; } = Transform.Identity;
    public SeccionLeida Seccion { get; set; } = new();
    /// <summary>
    /// Either 1 or -1: the sign of the wall's Orientation measured against the frame's Y axis.
    /// </summary>
    public int LadoPorDefecto { get; set; } = 1;

    /// <summary>
    /// Extent along the local X axis in feet, taken from the wall's bounding box in its frame.
    /// </summary>
    public double X0 { get; set; }
    public double X1 { get; set; }
    public GeometriaMuro Geometria => Seccion.Geometria;
    public string Nombre { get; set; } = "";
}

/// <summary>
/// Lee de Revit la sección transversal de cada muro seleccionado, en el marco local del muro, junto con los
/// cimientos que quedan bajo él.
/// </summary>
internal static class DetectorMuro
{
    /// <summary>
    /// Revit's internal length unit is the foot, and one foot is 304.8 mm.
    /// </summary>
    private const double FtMm = 304.8;
    /// <summary>
    /// 3000 / 304.8 gives about 9.84 ft.
    /// </summary>
    private const double Busqueda = 3000.0 / FtMm; // 3 m, en pies

    /// <summary>
    /// Only Wall elements are read. Other selected elements count only if EsCimiento accepts them,
    /// and then they are offered as footing candidates to every wall.
    /// </summary>
    public static List<MuroDetectado> Detectar(Document doc, IList<Element> elegidos, out int omitidos)
    {
        omitidos = 0;
        var muros = new List<MuroDetectado>();
        var cimientos = elegidos.Where(EsCimiento).ToList();
        foreach (var muro in elegidos.OfType<Wall>())
        {
            try
            {
                var detectado = Leer(doc, muro, cimientos, null);
                if (detectado is null) omitidos++;
                else muros.Add(detectado);
            }
            catch (Exception ex)
            {
                // A failure on one wall is logged and counted as skipped, so the remaining walls
                // are still read.
                Log.Debug("DetectorMuro.Detectar: " + ex.GetType().Name + ": " + ex.Message);
                omitidos++;
            }
        }
        return muros;
    }

    private static MuroDetectado? Leer(Document doc, Wall muro, IList<Element> cimientosElegidos, int? ladoForzado)
    {
        // Curved walls and walls without a location curve return null, which Detectar counts as
        // skipped.
        if (muro.Location is not LocationCurve { Curve: Line }) return null; // solo tramos rectos

        var marco = DescomponerEjeX.Marco(muro);
        if (marco is null) return null;
        var bbox = DescomponerEjeX.Bbox(muro, marco);
        if (bbox is null) return null;
        var x0 = bbox.Value.Item1.X;
        var x1 = bbox.Value.Item2.X;
        // 0.3 ft is about 91 mm, and shorter walls are skipped.
        if (x1 - x0 < 0.3) return null; // en pies

        // Corte por la mitad del tramo, perpendicular al eje del muro.
        var plano = Plane.CreateByNormalAndOrigin(marco.BasisX, marco.OfPoint(new XYZ((x0 + x1) / 2.0, 0, 0)));
        // The inverse maps model points into the wall frame, so Corte can express cut points in
        // local coordinates.
        var inverso = marco.Inverse;
        var corteMuro = Corte(muro, plano, inverso);
        if (corteMuro.Count == 0) return null;

        // The wall base is the lowest V of its cut in mm. The U span from uMin to uMax is the wall
        // thickness, used for the overlap test.
        var baseMuro = corteMuro.SelectMany(p => p).Min(q => q.V);
        var uMin = corteMuro.SelectMany(p => p).Min(q => q.U);
        var uMax = corteMuro.SelectMany(p => p).Max(q => q.U);

        // Candidates come from three sources: the selected footings, wall foundations hosted by
        // this wall, and nearby foundations and floors.
        var cimientos = new List<Element>(cimientosElegidos);
        cimientos.AddRange(ZapatasDelMuro(doc, muro));
        cimientos.AddRange(Cercanos(doc, muro));

        // La misma zapata puede llegar por varias vías: se deduplica por id.
        var recortes = new List<IList<PuntoMuro>>();
        Element? zapata = null;
        double mayorArea = 0;
        foreach (var e in cimientos.GroupBy(e => e.Id.Value).Select(g => g.First()))
        {
            if (e.Id == muro.Id) continue;
            var cortes = Corte(e, plano, inverso);
            if (cortes.Count == 0) continue;

            var tope = cortes.SelectMany(p => p).Max(q => q.V);
            var izquierda = cortes.SelectMany(p => p).Min(q => q.U);
            var derecha = cortes.SelectMany(p => p).Max(q => q.U);
            // Solo cuenta lo que queda bajo el pie del muro y se solapa con él en planta.
            var bajoElMuro = tope <= baseMuro + 300 && tope >= baseMuro - 1500;
            var solapa = derecha > uMin - 1 && izquierda < uMax + 1;
            if (!bajoElMuro || !solapa) continue;

            // Every qualifying loop goes into the section, but only the element with the largest
            // summed area becomes Zapata. On equal areas the first one keeps it, because the
            // comparison is strict.
            recortes.AddRange(cortes);
            var area = cortes.Sum(lazo => Area(lazo));
            if (area > mayorArea)
            {
                mayorArea = area;
                zapata = e;
            }
        }

        // Defaults to 1 when Orientation is null or throws.
        var lado = 1;
        try
        {
            var n = muro.Orientation;
            if (n is not null) lado = n.DotProduct(marco.BasisY) >= 0 ? 1 : -1;
        }
        catch (Exception ex)
        {
            Log.Debug("DetectorMuro.Orientacion: " + ex.GetType().Name + ": " + ex.Message);
        }

        // The length is passed in mm. A null section makes the wall count as skipped.
        var seccion = SeccionMuro.Desde(corteMuro, recortes, (x1 - x0) * FtMm, lado, ladoForzado);
        if (seccion is null) return null;

        // The chosen footing is dropped when the section reports no footing. Nombre falls back to
        // the bare id when the wall has no name.
        return new MuroDetectado
        {
            Muro = muro,
            Zapata = seccion.Geometria.TieneZapata ? zapata : null,
            Marco = marco,
            Seccion = seccion,
            X0 = x0,
            X1 = x1,
            LadoPorDefecto = lado,
            Nombre = string.IsNullOrWhiteSpace(muro.Name) ? $"{muro.Id.Value}" : $"{muro.Name} · {muro.Id.Value}",
        };
    }

    /// <summary>
    /// Accepts any WallFoundation, any Floor, or anything in the structural foundation category.
    /// </summary>
    private static bool EsCimiento(Element e)
        => e is WallFoundation || e is Floor
            || (long?)e.Category?.Id.Value == (long)BuiltInCategory.OST_StructuralFoundation;

    private static IEnumerable<Element> ZapatasDelMuro(Document doc, Wall muro)
        => new FilteredElementCollector(doc).OfClass(typeof(WallFoundation)).Cast<WallFoundation>()
            .Where(z => z.WallId == muro.Id);

    /// <summary>Cimientos y losas cuya caja toca la del muro, ampliada hacia los lados y hacia abajo.</summary>
    private static IEnumerable<Element> Cercanos(Document doc, Wall muro)
    {
        // A wall without a bounding box yields no nearby candidates.
        var caja = muro.get_BoundingBox(null);
        if (caja is null) return Enumerable.Empty<Element>();
        // The box grows by 3 m in plan and downward, but its top stays only 1 ft above the wall's
        // lowest point. This keeps out slabs higher up the wall.
        var contorno = new Outline(
            new XYZ(caja.Min.X - Busqueda, caja.Min.Y - Busqueda, caja.Min.Z - Busqueda),
            new XYZ(caja.Max.X + Busqueda, caja.Max.Y + Busqueda, caja.Min.Z + 1.0));
        var categorias = new ElementMulticategoryFilter(new List<BuiltInCategory>
        {
            BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Floors
        });
        // Element types are excluded, so only placed elements are tested against the box.
        return new FilteredElementCollector(doc).WhereElementIsNotElementType()
            .WherePasses(categorias)
            .WherePasses(new BoundingBoxIntersectsFilter(contorno))
            .ToElements();
    }

    /// <summary>
    /// Corta los sólidos del elemento con el plano y devuelve los lazos de la cara de corte en el marco local
    /// (U = Y, V = Z, en mm).
    /// </summary>
    private static List<IList<PuntoMuro>> Corte(Element elemento, Plane plano, Transform inverso)
    {
        var lazos = new List<IList<PuntoMuro>>();
        // Face references are not needed here, and Fine detail gives the fullest solids.
        var opciones = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine };
        GeometryElement geometria;
        try
        {
            geometria = elemento.get_Geometry(opciones);
        }
        catch (Exception ex)
        {
            Log.Debug("DetectorMuro.Corte: " + ex.GetType().Name + ": " + ex.Message);
            return lazos;
        }

        // If the geometry read returned null, Solidos yields nothing and an empty list is
        // returned.
        foreach (var solido in Solidos(geometria))
        {
            Solid cortado;
            try
            {
                // The cut leaves one half of the solid, and the face lying on the plane is the
                // section. A failure skips only this solid.
                cortado = BooleanOperationsUtils.CutWithHalfSpace(solido, plano);
            }
            catch (Exception ex)
            {
                Log.Debug("DetectorMuro.Cortar: " + ex.GetType().Name + ": " + ex.Message);
                continue;
            }
            if (cortado is null || cortado.Volume < 1e-9) continue;

            foreach (Face cara in cortado.Faces)
            {
                if (cara is not PlanarFace plana) continue;
                // Keeps only planar faces parallel to the plane, with normals within 1e-6 of ±1,
                // that lie on the plane within 1e-4 ft. This is the face the cut created.
                if (Math.Abs(Math.Abs(plana.FaceNormal.DotProduct(plano.Normal)) - 1) > 1e-6) continue;
                if (Math.Abs(plano.Normal.DotProduct(plana.Origin - plano.Origin)) > 1e-4) continue;

                foreach (var lazo in plana.GetEdgesAsCurveLoops())
                {
                    var puntos = new List<PuntoMuro>();
                    foreach (var curva in lazo)
                    {
                        var teselado = curva.Tessellate();
                        // The last point of each curve is left out because the next curve in the
                        // loop starts there, so no point repeats.
                        for (int i = 0; i < teselado.Count - 1; i++)
                        {
                            var c = inverso.OfPoint(teselado[i]);
                            puntos.Add(new PuntoMuro(c.Y * FtMm, c.Z * FtMm));
                        }
                    }
                    // Loops with fewer than three points enclose no area and are dropped.
                    if (puntos.Count >= 3) lazos.Add(puntos);
                }
            }
        }
        return lazos;
    }

    private static IEnumerable<Solid> Solidos(GeometryElement? geometria)
    {
        if (geometria is null) yield break;
        foreach (var objeto in geometria)
        {
            // Near-empty solids are skipped. Instances are unpacked through GetInstanceGeometry,
            // so footings placed as families are found too.
            if (objeto is Solid solido && solido.Volume > 1e-9)
            {
                yield return solido;
            }
            else if (objeto is GeometryInstance instancia)
            {
                foreach (var interior in Solidos(instancia.GetInstanceGeometry()))
                    yield return interior;
            }
        }
    }

    /// <summary>
    /// Shoelace formula on the polygon, closing back to the first point. Corners (0,0), (1000,0),
    /// (1000,500) and (0,500) sum to 1,000,000, which halves to 500,000 mm², and Abs makes loop
    /// direction irrelevant.
    /// </summary>
    private static double Area(IList<PuntoMuro> poli)
    {
        double a = 0;
        for (int i = 0; i < poli.Count; i++)
        {
            var p = poli[i];
            var q = poli[(i + 1) % poli.Count];
            a += p.U * q.V - q.U * p.V;
        }
        return Math.Abs(a) / 2;
    }
}
