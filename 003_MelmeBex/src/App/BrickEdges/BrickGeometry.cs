/*
 * Trims and places brick geometry as tagged generic-model DirectShapes. RemoveOverlappingBricks
 * and PlaceBrickOnWall both build a padded box solid with CrearSolidoRebanada, gather brick solids
 * with ObtenerSolidosHxH, clip them with EjecutarIntersectBool and pass the pieces to
 * CrearDirectShape. CrearDirectShape writes the symbol id and the placement frame into
 * ApplicationDataId, where IsBrickShape recognises them and ParseBrickShapeTransform reads them
 * back. Panel data arrives in metres and is converted to internal feet, while wall data is already
 * in feet. RemoveOverlappingBricks opens its own transaction, but PlaceBrickOnWall creates and
 * activates elements and so needs a transaction the caller has already started.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Annotations;
using App.Resources;
using Autodesk.Revit.DB;
using MelmeBex.Models.SmartBrick;
using ViewTemplateDefaults;

namespace App.BrickEdges
{
    /// <summary>
    /// Stateless helpers: every method works only on its arguments and the constants below, so
    /// calls may come in any order.
    /// </summary>
    public static class BrickGeometry
    {
        public const string Dato = "LadrilloBorde";

        private const double M2F = 3.280839895013123;        // metros → pies internos Revit
        /// <summary>
        /// Used in RemoveOverlappingBricks as the smallest outside volume worth trimming: 1e-6 m³
        /// divided by 0.0283168 m³ per ft³.
        /// </summary>
        private const double Cm3 = 3.531466672148858e-05;    // 1 cm³ en pies cúbicos
        /// <summary>
        /// Minimum kept volume: a trimmed or placed piece at or below this gets no DirectShape.
        /// </summary>
        private const double MedioCm3 = 1.765733336074429e-05; // 0.5 cm³ en pies cúbicos
        private const double VolMin = 1e-09;                 // solidos con menos volumen se ignoran

        /// <summary>
        /// Recorta al panel los ladrillos que sobresalen de el: cada ladrillo que no
        /// queda contenido en la caja del panel se reemplaza por un DirectShape con
        /// la parte que cae dentro y se elimina. Devuelve cuantos DirectShape se
        /// crearon.
        /// </summary>
        public static int RemoveOverlappingBricks(
            Document doc, ICollection<ElementId> hxHIds, PanoColocado panel)
        {
            // The panel direction is flattened to plan, so a sloped direction still gives a
            // horizontal axis, and localByT is that axis turned 90° in plan.
            var dir = new XYZ(panel.Direccion.X, panel.Direccion.Y, 0).Normalize();
            var localByT = new XYZ(-dir.Y, dir.X, 0);
            var originFt = new XYZ(
                panel.Origen.X * M2F, panel.Origen.Y * M2F, panel.Origen.Z * M2F);
            double anchoFt = panel.Ancho * M2F;
            double altoFt = panel.Alto * M2F;
            double margenU = 0.006561679790026246; // tolerancia de contencion (2 mm)
            // The slab is the panel thickness plus 1 ft, centred on the origin line, so it reaches
            // 0.5 ft past each face; trimming happens at the ends and at the top and bottom.
            // Example: 0.2 m thick gives 0.656 + 1 = 1.656 ft, spanning ±0.828 ft.
            var solidoPanel = CrearSolidoRebanada(
                originFt, dir, localByT, anchoFt, altoFt, panel.Espesor * M2F + 1.0);
            int despegados = 0;

            using (var tx = new Transaction(doc, StringTable.GetString586()))
            {
                WarningDeleter.Attach(tx);
                tx.Start();
                // snapshot: la coleccion se modifica dentro del foreach.
                foreach (var id in hxHIds.ToList())
                {
                    if (!(doc.GetElement(id) is FamilyInstance fi)) continue;
                    // The bounding box is only a quick filter; the real trim uses the solids
                    // below.
                    var bb = fi.get_BoundingBox(null);
                    // los ladrillos contenidos por completo en el panel quedan intactos.
                    if (bb == null || EsExentaHxH(bb, originFt, dir, anchoFt, altoFt, margenU))
                        continue;
                    var solidosHxH = ObtenerSolidosHxH(
                        fi.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }));
                    double areaHxH = solidosHxH.Sum(s => s.Volume);
                    // A null result means a boolean failed; the brick is then left as it is and
                    // stays in hxHIds.
                    var muroSection = EjecutarIntersectBool(solidosHxH, solidoPanel);
                    if (muroSection == null) continue;
                    // An empty list sums to 0, so a brick lying fully outside the slab is deleted
                    // below with no shape created.
                    double areaMuro = muroSection.Sum(s => s.Volume);
                    // casi todo el volumen cae dentro del panel: no hay nada que recortar.
                    if (areaHxH - areaMuro < Cm3) continue;
                    // The brick is deleted whether or not a shape was created, so an inside part
                    // of 0.5 cm³ or less just disappears. The stored frame is the instance
                    // transform, so the shape can later be matched to fi.Symbol.
                    if (areaMuro > MedioCm3
                        && CrearDirectShape(doc, muroSection, fi.Symbol.Id, fi.GetTransform()) != null)
                        despegados++;
                    try
                    {
                        doc.Delete(id);
                        // The id is removed from the caller's collection only after a successful
                        // delete; if Delete throws, the error is logged, the id stays and the loop
                        // goes on.
                        hxHIds.Remove(id);
                    }
                    catch (Exception ex)
                    {
                        Diagnostics2.ErrorLogger.LogException(
                            StringTable.GetString582(), StringTable.GetString587(), ex);
                    }
                }
                // A single commit covers all deletes and creations, so the changes land together.
                tx.Commit();
            }
            // Counts created shapes, not deleted bricks.
            return despegados;
        }

        /// <summary>
        /// Coloca el ladrillo del simbolo dado sobre el muro: la geometria del
        /// ladrillo (en el marco instT) se descuenta de los elementos estructurales
        /// que toca, se recorta a la caja del muro y se crea como DirectShape.
        /// Devuelve null si no queda volumen.
        /// </summary>
        public static ElementId PlaceBrickOnWall(
            Document doc, Wall w, FamilySymbol sym, Transform instT)
        {
            var locationCurve = w.Location as LocationCurve;
            var locationLine = locationCurve?.Curve as Line;
            // Only straight walls are handled; a wall on an arc or without a location curve
            // returns null.
            if (locationLine == null) return null;

            var bb = w.get_BoundingBox(null);
            if (bb == null) return null;

            var start = locationLine.GetEndPoint(0);
            var xd = new XYZ(locationLine.Direction.X, locationLine.Direction.Y, 0).Normalize();
            var zd = new XYZ(-xd.Y, xd.X, 0);
            double l = locationLine.Length;
            // Height comes from the bounding box, so the clip box runs from the wall's lowest to
            // its highest point.
            double h = bb.Max.Z - bb.Min.Z;
            // One extra foot of thickness, as in the panel slab, so clipping acts on the wall's
            // length and height.
            double t = w.Width + 1.0;

            var box = CrearSolidoRebanada(
                new XYZ(start.X, start.Y, bb.Min.Z),
                xd, zd, l, h, t);

            // The symbol is activated and the document regenerated before its geometry is read.
            if (!sym.IsActive)
            {
                sym.Activate();
                doc.Regenerate();
            }

            // Symbol geometry is in family coordinates; each solid is moved into the model with
            // instT.
            var sizeRemaining = ObtenerSolidosHxH(
                    sym.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }))
                .Select(s => SolidUtils.CreateTransformed(s, instT))
                .ToList();

            if (sizeRemaining.Count == 0) return null;

            // Safe to call here: the list is non-empty, so the box never keeps its starting
            // extremes.
            var finalBb = CalcularBBHxH(sizeRemaining);

            var catFilters = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_StructuralColumns,
                BuiltInCategory.OST_Columns,
                BuiltInCategory.OST_StructuralFraming,
                BuiltInCategory.OST_Floors,
                BuiltInCategory.OST_StructuralFoundation
            };

            // Only structural elements whose bounding box overlaps the brick's box are cut away,
            // which keeps the boolean work small.
            foreach (var other in new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticategoryFilter(catFilters))
                .WherePasses(new BoundingBoxIntersectsFilter(new Outline(finalBb.Min, finalBb.Max)))
                .WhereElementIsNotElementType())
            {
                if (!SlopedWallBuilder.IsEligibleForJoin(other)) continue;
                // Every solid of the element is subtracted from every remaining piece in turn;
                // null results and slivers under VolMin drop out, and a failed difference keeps
                // the piece.
                foreach (var sb in ObtenerSolidosHxH(other.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine })))
                    sizeRemaining = sizeRemaining
                        .Select(sr => ObtenerDifSolido(sr, sb))
                        .Where(s => s != null && s.Volume > VolMin)
                        .ToList();
            }

            var enMuro = EjecutarIntersectBool(sizeRemaining, box);
            // Keeps a piece only if more than 0.5 cm³ is left inside the wall box; a failed
            // intersection also gives null.
            if (enMuro == null || !(enMuro.Sum(s => s.Volume) > MedioCm3)) return null;
            return CrearDirectShape(doc, enMuro, sym.Id, instT);
        }

        /// <summary>
        /// Indica si el DirectShape fue creado por este modulo como ladrillo.
        /// </summary>
        public static bool IsBrickShape(DirectShape ds)
            => ds.ApplicationId == StringTable.GetString588()
               && (ds.ApplicationDataId ?? StringTable.DecodedString195())
                   .StartsWith(StringTable.GetString589(), StringComparison.Ordinal);

        /// <summary>
        /// Lee del ApplicationDataId el id del simbolo y el marco de colocacion
        /// guardados al crear el DirectShape. Devuelve null si el dato no es valido.
        /// </summary>
        public static (long, Transform)? ParseBrickShapeTransform(DirectShape ds)
        {
            // Expected record: tag; symbol id; then 12 numbers for Origin, BasisX, BasisY, BasisZ,
            // in the order CrearDirectShape writes them. Example: tag;123;0;0;0;1;0;0;0;1;0;0;0;1
            // gives symbol 123 with an identity frame at the origin.
            var partes = (ds.ApplicationDataId ?? StringTable.DecodedString195()).Split(';');
            // Any wrong field count, tag or id makes the whole record invalid rather than partly
            // read.
            if (partes.Length != 14 || partes[0] != StringTable.GetString590()
                || !long.TryParse(partes[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long symbolId))
                return null;

            var v = new double[12];
            for (int i = 0; i < 12; i++)
                if (!double.TryParse(partes[i + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]))
                    return null;

            var marco = Transform.Identity;
            marco.Origin = new XYZ(v[0], v[1], v[2]);
            marco.BasisX = new XYZ(v[3], v[4], v[5]);
            marco.BasisY = new XYZ(v[6], v[7], v[8]);
            marco.BasisZ = new XYZ(v[9], v[10], v[11]);
            return (symbolId, marco);
        }

        // ── Helpers ────────────────────────────────────────────────────────────

        /// <summary>
        /// Crea un DirectShape de modelo generico con los solidos validos y guarda
        /// en ApplicationDataId el id del simbolo y el marco de colocacion.
        /// </summary>
        private static ElementId CrearDirectShape(
            Document doc, List<Solid> solidos, ElementId symbolId, Transform marco)
        {
            // Slivers are dropped first; an empty list returns before any element exists.
            var gObjs = solidos.Where(s => s.Volume > VolMin).Cast<GeometryObject>().ToList();
            if (gObjs.Count == 0) return null;

            var ds = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
            // If the whole set is rejected, each solid is tested on its own and only the valid
            // ones are kept.
            if (!ds.IsValidShape(gObjs))
                gObjs = gObjs.Where(g => ds.IsValidShape(new List<GeometryObject> { g })).ToList();
            // The empty element is deleted so no untagged, shapeless DirectShape is left behind.
            if (gObjs.Count == 0) { doc.Delete(ds.Id); return null; }
            ds.ApplicationId = StringTable.GetString588();
            // Values are written with invariant culture so ParseBrickShapeTransform can read them
            // back; the split there is on ';', so this separator and the number format must give
            // exactly 14 fields.
            ds.ApplicationDataId = string.Join(StringTable.GetString591(),
                new[] { StringTable.GetString590(), ModelExtensions.ElementIdToLong(symbolId).ToString(CultureInfo.InvariantCulture) }
                .Concat(new[] { marco.Origin, marco.BasisX, marco.BasisY, marco.BasisZ }
                        .SelectMany(v => new[] { v.X, v.Y, v.Z })
                        .Select(v => v.ToString(StringTable.GetString1389(), CultureInfo.InvariantCulture))));
            ds.SetShape(gObjs);
            ds.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(StringTable.GetString592());
            return ds.Id;
        }

        /// <summary>
        /// Perfil rectangular horizontal ladoU (eje local) x anchoMargen (normal),
        /// centrado en la normal y extruido altoZ hacia arriba.
        /// </summary>
        private static Solid CrearSolidoRebanada(
            XYZ origenInferior, XYZ dirU, XYZ normalU,
            double ladoU, double altoZ, double anchoMargen)
        {
            // Maps an offset along dirU and along normalU to a point on the base level.
            XYZ P(double extU, double extZ)
                => origenInferior + dirU * extU + normalU * extZ;

            // Example: ladoU = 10 and anchoMargen = 1.656 give corners at u = 0 and 10, n =
            // ±0.828.
            var pts = new[] {
                P(0,                 -anchoMargen / 2),
                P(ladoU,             -anchoMargen / 2),
                P(ladoU,             +anchoMargen / 2),
                P(0,                 +anchoMargen / 2) };

            var loop = new CurveLoop();
            for (int i = 0; i < 4; i++)
                loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % 4]));

            return GeometryCreationUtilities.CreateExtrusionGeometry(
                new List<CurveLoop> { loop }, XYZ.BasisZ, altoZ);
        }

        /// <summary>
        /// True si la caja queda contenida en el panel, con margen: en altura
        /// entre la cota del origen y origen + alto, y a lo largo del eje entre
        /// 0 y el largo del panel.
        /// </summary>
        private static bool EsExentaHxH(
            BoundingBoxXYZ bb, XYZ origen, XYZ dirU, double largoU, double anchoU, double margenU)
        {
            // Height check: the box must lie between origen.Z and origen.Z + anchoU, with margenU
            // slack at each end.
            if (bb.Min.Z < origen.Z - margenU || bb.Max.Z > origen.Z + anchoU + margenU)
                return false;
            foreach (double bx in new[] { bb.Min.X, bb.Max.X })
                foreach (double by in new[] { bb.Min.Y, bb.Max.Y })
                {
                    // Each plan corner is projected onto dirU; thickness is not checked. Example:
                    // corner 10.003 ft along a 10 ft panel passes with the 0.0066 ft margin.
                    double u = (bx - origen.X) * dirU.X + (by - origen.Y) * dirU.Y;
                    if (u < -margenU || u > largoU + margenU) return false;
                }
            return true;
        }

        /// <summary>
        /// Intersecta cada solido con el solido dado y devuelve las piezas con
        /// volumen. Devuelve null si una operacion booleana falla.
        /// </summary>
        private static List<Solid> EjecutarIntersectBool(
            IEnumerable<Solid> muros, Solid solidoPanel)
        {
            // Returns an empty list when nothing overlaps and null on failure; callers treat these
            // two cases differently.
            var resultados = new List<Solid>();
            foreach (var m in muros)
            {
                try
                {
                    var res = BooleanOperationsUtils.ExecuteBooleanOperation(
                        m, solidoPanel, BooleanOperationsType.Intersect);
                    if (res != null && res.Volume > VolMin) resultados.Add(res);
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException(
                        StringTable.GetString582(), StringTable.GetString593(), ex);
                    // One failure throws away the results already found, so the caller never gets
                    // a partial clip.
                    return null;
                }
            }
            return resultados;
        }

        /// <summary>
        /// Resta b de a; si la operacion falla devuelve a sin cambios.
        /// </summary>
        private static Solid ObtenerDifSolido(Solid a, Solid b)
        {
            try
            {
                return BooleanOperationsUtils.ExecuteBooleanOperation(a, b, BooleanOperationsType.Difference);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(
                    StringTable.GetString582(), StringTable.GetString594(), ex);
                // The unchanged piece is returned, so a failed cut leaves extra volume instead of
                // losing the brick.
                return a;
            }
        }

        private static BoundingBoxXYZ CalcularBBHxH(List<Solid> solidos)
        {
            // Starts at the opposite extremes so the first point sets both bounds.
            var min = new XYZ(double.MaxValue, double.MaxValue, double.MaxValue);
            var max = new XYZ(double.MinValue, double.MinValue, double.MinValue);
            foreach (var s in solidos)
            {
                var bb = s.GetBoundingBox();
                // Solid boxes are local to their own Transform; the two corners are mapped into
                // model coordinates before merging.
                foreach (var p in new[] { bb.Transform.OfPoint(bb.Min), bb.Transform.OfPoint(bb.Max) })
                {
                    min = new XYZ(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
                    max = new XYZ(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
                }
            }
            return new BoundingBoxXYZ { Min = min, Max = max };
        }

        /// <summary>
        /// Solidos con volumen de la geometria, entrando en las instancias anidadas.
        /// </summary>
        private static List<Solid> ObtenerSolidosHxH(GeometryElement geom)
        {
            var solidos = new List<Solid>();
            // A null geometry gives an empty list, which the callers read as having no volume.
            if (geom == null) return solidos;
            foreach (var obj in geom)
            {
                // Curves, meshes and zero-volume solids are skipped; nested instances are entered
                // recursively, taking their geometry in the parent's coordinates.
                if (obj is Solid s && s.Volume > VolMin)
                    solidos.Add(s);
                else if (obj is GeometryInstance gi)
                    solidos.AddRange(ObtenerSolidosHxH(gi.GetInstanceGeometry()));
            }
            return solidos;
        }
    }
}
