/*
 * Reads a picked structural footing into FootingData. Its plan is a rectangle on its insertion
 * point. With the type's width and depth parameters (as the section vocabulary names them) the
 * long side lies along the instance's hand direction; without them the sizes are the element's box
 * on the plan axes. The top is the box's top. Anything that is no footing instance
 * with a box is not usable (null).
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers.ColumnPlacer
{
    public static class FootingAnalyzer
    {
        public static FootingData? FromPick(Document doc, Element el)
        {
            if (el is not FamilyInstance fi || fi.Category?.Id.Value != (long)BuiltInCategory.OST_StructuralFoundation) return null;
            BoundingBoxXYZ? bb = el.get_BoundingBox(null!);
            if (bb == null) return null;
            Element? tipo = doc.GetElement(el.GetTypeId());
            var tamanos = tipo != null ? ColumnFamilyDiscovery.Tamanos(tipo) : new System.Collections.Generic.List<ColumnSizeParameter>();

            XYZ centro = (el.Location as LocationPoint)?.Point ?? (bb.Min + bb.Max) * 0.5;
            XYZ mano = fi.HandOrientation;
            Pt2 dirX = new Pt2(mano.X, mano.Y).Normalized();

            var (largo, corto) = SeccionesColumna.ParametrosRectangulares(tamanos);
            var pl = tamanos.FirstOrDefault(p => p.Name == largo);
            var pc = tamanos.FirstOrDefault(p => p.Name == corto);
            Pt2 dirLong;
            double lengthFt, widthFt;
            if (pl != null && pc != null)
            {
                // El lado largo se toma a lo largo de la mano de la instancia.
                dirLong = dirX;
                lengthFt = pl.ValueFt;
                widthFt = pc.ValueFt;
            }
            else
            {
                double ax = Math.Abs(bb.Max.X - bb.Min.X), ay = Math.Abs(bb.Max.Y - bb.Min.Y);
                dirLong = ax >= ay ? new Pt2(1, 0) : new Pt2(0, 1);
                lengthFt = Math.Max(ax, ay);
                widthFt = Math.Min(ax, ay);
            }
            if (widthFt <= 1e-6) return null;

            Pt2 c = new Pt2(centro.X, centro.Y);
            Pt2 u = dirLong * (lengthFt / 2), v = dirLong.PerpCcw() * (widthFt / 2);
            return new FootingData
            {
                IdValue = el.Id.Value,
                FamilyName = (tipo as FamilySymbol)?.FamilyName ?? string.Empty,
                TypeName = tipo?.Name ?? string.Empty,
                LevelName = doc.GetElement(el.LevelId)?.Name ?? string.Empty,
                Outline = new Poly2(new[] { c - u - v, c + u - v, c + u + v, c - u + v }),
                Center = c,
                DirLong = dirLong,
                LengthFt = lengthFt,
                WidthFt = widthFt,
                TopElevationFt = bb.Max.Z,
                TypeSymbolIdValue = tipo?.Id.Value ?? 0,
                SizeParameters = tamanos,
                IsRectangular = true,
            };
        }
    }
}
