/*
 * Builds a list of structural pieces from a host document and every loaded link, each with an
 * axis-aligned box in host coordinates. CollectFromDocument scans the host first with no
 * transform, then each link with that link's total transform. CollectDocument runs several element
 * queries through one filter, which drops finishes, curtain walls, elements without a box and thin
 * slabs. ToWorldBounds turns each element's box into host coordinates, and GetPiecesInBounds
 * filters the stored list by overlap.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;

namespace Finishes;

internal sealed class PieceCollector
{
    /// <summary>
    /// Compared with the height of a slab's host-space box in feet, Revit's internal length unit.
    /// </summary>
    private const double EspesorMinimoLosa = 0.13123359580052493; // ~4 cm

    public List<ElementBounds> Piezas { get; } = new List<ElementBounds>();

    public static PieceCollector CollectFromDocument(Document doc)
    {
        PieceCollector collector = new PieceCollector();
        // The host goes in with a null transform, so its boxes keep their own coordinates.
        collector.CollectDocument(doc, null);
        foreach (RevitLinkInstance link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
        {
            Document? linkDoc = null;
            // A link that throws while being opened is logged and skipped, so one broken link does
            // not stop the scan.
            try
            {
                linkDoc = link.GetLinkDocument();
            }
            catch (Exception ex)
            {
                FileLogger.LogDebug(StringTable.LookupString6317() + link.Name + StringTable.DecodedString180() + ex.Message, StringTable.LookupString6318());
            }
            // Links that are not loaded return null and add nothing.
            if (linkDoc != null)
            {
                collector.CollectDocument(linkDoc, link.GetTotalTransform());
            }
        }
        // Logs the total count followed by a count per piece class.
        FileLogger.LogInfo(string.Format(StringTable.LookupString6319(), collector.Piezas.Count) + string.Join(StringTable.GetCachedString1145(), collector.Piezas.GroupBy(p => p.Clase).Select(g => string.Format(StringTable.GetString9159(), g.Key, g.Count()))), StringTable.LookupString6318());
        return collector;
    }

    /// <summary>
    /// Appends to Piezas with no deduplication, so collecting the same document twice stores each
    /// element twice.
    /// </summary>
    private void CollectDocument(Document doc, Transform? tf)
    {
        AddPieces(new FilteredElementCollector(doc).OfClass(typeof(Wall)).WhereElementIsNotElementType(), PieceClass.Muro);
        AddPieces(OfCategory(BuiltInCategory.OST_StructuralColumns), PieceClass.Columna);
        AddPieces(OfCategory(BuiltInCategory.OST_Columns), PieceClass.Columna);
        AddPieces(OfCategory(BuiltInCategory.OST_StructuralFraming), PieceClass.Viga);
        AddPieces(new FilteredElementCollector(doc).OfClass(typeof(Floor)).WhereElementIsNotElementType(), PieceClass.Losa);
        AddPieces(new FilteredElementCollector(doc).OfClass(typeof(RoofBase)).WhereElementIsNotElementType(), PieceClass.Losa);

        // A failure on one element is logged by its id, and the loop moves on to the next element.
        void AddPieces(IEnumerable<Element> elements, PieceClass pieceClass)
        {
            foreach (Element e in elements)
            {
                try
                {
                    if (FinishHelpers.IsFinishElement(e)) continue;
                    // Curtain walls are dropped, and so are walls whose type is null.
                    if (e is Wall wall && wall.WallType?.Kind == WallKind.Curtain)
                    {
                        continue;
                    }
                    BoundingBoxXYZ g = e.get_BoundingBox(null);
                    if (g is null)
                    {
                        continue;
                    }
                    (XYZ Min, XYZ Max) f = ToWorldBounds(g, tf);
                    XYZ h = f.Min;
                    XYZ i = f.Max;
                    // The test uses the host-space box height, so a sloped roof can pass even when
                    // it is thinner than the limit. A flat floor 3 cm thick has a height of about
                    // 0.098 ft and is skipped.
                    if (pieceClass == PieceClass.Losa && i.Z - h.Z < EspesorMinimoLosa) continue;
                    Piezas.Add(new ElementBounds { Elemento = e, Transformada = tf, Clase = pieceClass, Min = h, Max = i });
                }
                catch (Exception n)
                {
                    FileLogger.LogDebug(string.Format(StringTable.LookupString6320(), e.Id, n.Message), StringTable.LookupString6321());
                }
            }
        }

        IEnumerable<Element> OfCategory(BuiltInCategory category) => new FilteredElementCollector(doc).OfCategory(category).WhereElementIsNotElementType();
    }

    /// <summary>
    /// Maps all eight corners and keeps the min and max of each axis. For example, a local box from
    /// (0,0,0) to (2,0,1), rotated 90° about Z, becomes (0,0,0) to (0,2,1).
    /// </summary>
    private static (XYZ Min, XYZ Max) ToWorldBounds(BoundingBoxXYZ a, Transform? tf)
    {
        Transform b = a.Transform ?? Transform.Identity;
        // The box's own transform is applied first, then the link transform.
        if (tf != null) b = tf.Multiply(b);
        // The limits start at the extremes so the first mapped corner sets them.
        double c = double.MaxValue;
        double d = double.MaxValue;
        double e = double.MaxValue;
        double f = double.MinValue;
        double g = double.MinValue;
        double h = double.MinValue;
        foreach (double l in new double[] { a.Min.X, a.Max.X })
        {
            foreach (double o in new double[] { a.Min.Y, a.Max.Y })
            {
                foreach (double r in new double[] { a.Min.Z, a.Max.Z })
                {
                    XYZ s = b.OfPoint(new XYZ(l, o, r));
                    c = Math.Min(c, s.X);
                    d = Math.Min(d, s.Y);
                    e = Math.Min(e, s.Z);
                    f = Math.Max(f, s.X);
                    g = Math.Max(g, s.Y);
                    h = Math.Max(h, s.Z);
                }
            }
        }
        return (new XYZ(c, d, e), new XYZ(f, g, h));
    }

    public List<ElementBounds> GetPiecesInBounds(XYZ min, XYZ max)
    {
        // Makes a linear pass over every stored piece on each call.
        return Piezas.Where(e => e.IntersectsBox(min, max)).ToList();
    }
}

public sealed class SlabSpec
{
    public string Etiqueta { get; set; } = string.Empty;
    public string Clave { get; set; } = string.Empty;
    public Level Nivel { get; set; } = null!;
    public List<CurveLoop> Contorno { get; set; } = new();
    public double ZBase { get; set; }
    public double AlturaLibre { get; set; }
}

internal sealed class PieceVolume
{
    public ElementBounds Pieza = null!;
    public double ZFondo;
    public double ZTope;
    public double Area;
    public List<CurveLoop> Huella = new List<CurveLoop>();
    public List<IReadOnlyList<Point2D>> Poligonos = new List<IReadOnlyList<Point2D>>();
    public double ZEnvolvente;
    public List<CurveLoop> Envolvente = new List<CurveLoop>();
    public List<IReadOnlyList<Point2D>> PoligonosEnvolvente = new List<IReadOnlyList<Point2D>>();
}
