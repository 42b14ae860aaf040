/*
 * Reads the footing a column stands on, for the column preview: the centre of the footing's
 * bottom mat (plan centre of the footing, one foundation cover above its underside) and the
 * footing's plan outline. A footing is a structural foundation whose plan box holds the column's
 * location point; with several, the one whose top is nearest the column base is taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Helpers.ColumnPlacer;
using RalnoVan.Models;

namespace RalnoVan.Helpers
{
    public sealed class IrregularColumnRebarReader
    {
        private readonly Document _doc;

        public IrregularColumnRebarReader(Document doc)
        {
            _doc = doc;
        }

        /// <summary>Centre of the footing's bottom mat; null when the column stands on no footing.</summary>
        public XYZ? ReadFullMat(Element column, IrregularColumnRebarConfig cfg)
        {
            BoundingBoxXYZ? fb = Footing(column);
            if (fb == null) return null;
            return new XYZ((fb.Min.X + fb.Max.X) / 2, (fb.Min.Y + fb.Max.Y) / 2,
                fb.Min.Z + cfg.FoundationCover * RebarUtils.MmToFt);
        }

        /// <summary>Plan outline of the footing, counter-clockwise; empty without a footing.</summary>
        public List<Pt2> ReadFootingDims(Element column, IrregularColumnRebarConfig cfg)
        {
            BoundingBoxXYZ? fb = Footing(column);
            if (fb == null) return new List<Pt2>();
            return new List<Pt2>
            {
                new Pt2(fb.Min.X, fb.Min.Y), new Pt2(fb.Max.X, fb.Min.Y),
                new Pt2(fb.Max.X, fb.Max.Y), new Pt2(fb.Min.X, fb.Max.Y),
            };
        }

        private BoundingBoxXYZ? Footing(Element column)
        {
            if (column is not FamilyInstance fi) return null;
            double baseZ = column.get_BoundingBox(null)?.Min.Z ?? 0;
            return new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                .WhereElementIsNotElementType()
                .Select(f => f.get_BoundingBox(null))
                .Where(b => b != null && RebarUtils.IsColumnOnFooting(fi, b))
                .OrderBy(b => Math.Abs(b.Max.Z - baseZ))
                .FirstOrDefault();
        }
    }
}
