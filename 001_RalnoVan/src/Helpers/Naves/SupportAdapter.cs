/*
 * Turns a picked reference into a shed support: a structural column or a structural foundation of
 * the document or of a link. Anything else gives null.
 */
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers.Naves
{
    public static class SupportAdapter
    {
        public static BuildComponentAdapter? Create(Document doc, Reference r)
        {
            Element? e;
            Transform t = Transform.Identity;
            if (r.LinkedElementId != ElementId.InvalidElementId && doc.GetElement(r.ElementId) is RevitLinkInstance link)
            {
                e = link.GetLinkDocument()?.GetElement(r.LinkedElementId);
                t = link.GetTotalTransform();
            }
            else e = doc.GetElement(r.ElementId);

            bool columna = EsDe(e, BuiltInCategory.OST_StructuralColumns);
            if (e == null || !columna && !EsDe(e, BuiltInCategory.OST_StructuralFoundation)) return null;
            if (!(e.Location is LocationPoint lp)) return null;

            var pie = t.OfPoint(lp.Point);
            var caja = e.get_BoundingBox(null);
            // Without a box (the host gives one for every placed instance) the top is the foot.
            double tope = caja?.Max != null ? t.OfPoint(caja.Max).Z : pie.Z;
            if (columna) return new BuildComponentAdapter(e.Id, pie, tope, true);
            // A footing's foot is taken at its top face: the column of the shed starts there.
            return new BuildComponentAdapter(e.Id, new XYZ(pie.X, pie.Y, tope), tope, false);
        }

        internal static bool EsDe(Element? e, BuiltInCategory categoria) =>
            e?.Category?.Id != null && e.Category.Id.IntegerValue == (int)categoria;
    }
}
