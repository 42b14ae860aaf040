/*
 * Turns a straight wall, or a pair of picked elements, into a brick layout and places it as family
 * instances in a Revit document. Revit model values are in feet and layout values in meters: F2M
 * converts one way and MetersToFeet the other. FindBrickFamilies lists brick types whose sizes
 * fall in a plausible range. BuildWallAxis or BuildWallAxisFromReferences produces a WallAxis,
 * which PlaceBrickWall hands to the bond pipeline. PlaceBrickWall then places each piece while
 * steering around columns, walls and framing, cuts or deletes pieces that clash, and, when the
 * bricks sit inside a host wall, trims pieces against it and cuts openings. The placement runs in
 * one transaction group, so the whole result is a single undo step.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Masonry;
using App.Resources;
using MelmeBex.Localization;
using MelmeBex.Models.SmartBrick;
using Diagnostics2;
using ViewTemplateDefaults;

namespace App.BrickEdges
{
    public static class BrickWallBuilder
    {
        /// <summary>
        /// Reciprocal of F2M; ToRevitXYZ and BuildSearchBox use it to turn layout meters into Revit
        /// feet.
        /// </summary>
        public const double MetersToFeet = 3.280839895013123;
        /// <summary>
        /// Exact feet-to-meters factor; every Revit length read here is multiplied by it before it
        /// enters the layout.
        /// </summary>
        const double F2M = 0.3048;
        /// <summary>
        /// Width in meters that GetBlockSize returns when a symbol yields no usable geometry.
        /// </summary>
        const double AnchoNominalM = 0.13;

        public static XYZ ToRevitXYZ(Pt3 p) => new XYZ(p.X * MetersToFeet, p.Y * MetersToFeet, p.Z * MetersToFeet);
        /// <summary>
        /// Walks every family in the document, keeps candidates, measures each of their types and
        /// returns one entry per type whose size looks like a brick. A null document gives an empty
        /// list.
        /// </summary>
        public static List<ElementDimensions> FindBrickFamilies(Document doc)
        {
            var opciones = new List<ElementDimensions>();
            if (doc == null) return opciones;

            // Keywords matched against the lowercased family name, so a keyword can only match in
            // its lowercase form.
            string[] palabras =
            {
                StringTable.GetString655(), StringTable.GetString656(), StringTable.GetString657(), StringTable.GetString658(),
                StringTable.GetString659(), StringTable.GetString660(), StringTable.GetString661(), StringTable.GetString662(),
                StringTable.GetString663(), StringTable.GetString610(), StringTable.GetString664(), StringTable.GetString665(),
                StringTable.GetString666(), StringTable.GetString667(), StringTable.GetString668(), StringTable.GetString669()
            };
            var idGenerico = new ElementId(BuiltInCategory.OST_GenericModel);
            var familias = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .Where(f =>
                {
                    // A family that throws while being inspected is dropped rather than aborting
                    // the scan.
                    try
                    {
                        // Only level-based families are kept, since PlaceBrickWall creates its
                        // instances on a level.
                        if (f.FamilyPlacementType != FamilyPlacementType.OneLevelBased) return false;
                        // Names beginning with this string-table prefix are excluded even when
                        // they contain a keyword; null names are replaced by a string-table
                        // fallback before the check.
                        if ((f.Name ?? StringTable.DecodedString195()).StartsWith(StringTable.CachedText7989(), StringComparison.OrdinalIgnoreCase)) return false;
                        bool encaja = palabras.Any(p => (f.Name ?? StringTable.DecodedString195()).ToLowerInvariant().Contains(p));
                        // A family qualifies through a keyword match or through the Generic Model
                        // category.
                        return encaja || (f.FamilyCategory != null && f.FamilyCategory.Id == idGenerico);
                    }
                    catch { return false; }
                })
                .OrderBy(f => palabras.Any(p => (f.Name ?? StringTable.DecodedString195()).ToLowerInvariant().Contains(p)) ? 0 : 1)
                .ThenBy(f => f.Name);

            foreach (var fam in familias)
            {
                foreach (var sid in fam.GetFamilySymbolIds())
                {
                    // Ids that do not resolve to a FamilySymbol are skipped.
                    if (!(doc.GetElement(sid) is FamilySymbol sym)) continue;
                    var med = GetBlockSize(sym);
                    double largo = med.largo, ancho = med.ancho, alto = med.alto;
                    // Keeps only bricks between 0.05 and 0.6 m long and between 0.03 and 0.4 m
                    // wide and tall. The fallback size from GetBlockSize (0.24 × 0.13 × 0.09)
                    // passes this filter, so a type without geometry is still listed with that
                    // default.
                    if (largo < 0.05 || largo > 0.6 || ancho < 0.03 || ancho > 0.4 || alto < 0.03 || alto > 0.4) continue;
                    string fn = (fam.Name ?? StringTable.DecodedString195()).Trim(), sn = (sym.Name ?? StringTable.DecodedString195()).Trim();
                    // Display shows the family name alone when it equals the type name, ignoring
                    // case; otherwise it joins the two with a string-table separator.
                    opciones.Add(new ElementDimensions
                    {
                        Display = string.Equals(fn, sn, StringComparison.OrdinalIgnoreCase) ? fn : fn + StringTable.GetString442() + sn,
                        TypeId = sid, LengthM = largo, WidthM = ancho, HeightM = alto
                    });
                }
            }
            return opciones;
        }

        /// <summary>
        /// Measures a symbol from the bounding box of its geometry. The longer horizontal side
        /// becomes the length, the shorter one the width, and Z the height, all in meters. For
        /// example, a 0.7874 × 0.3937 × 0.2953 ft box gives (0.24, 0.12, 0.09).
        /// </summary>
        static (double largo, double ancho, double alto) GetBlockSize(FamilySymbol sym)
        {
            try
            {
                var box = sym.get_Geometry(new Options { ComputeReferences = false })?.GetBoundingBox();
                if (box != null)
                {
                    double dx = box.Max.X - box.Min.X, dy = box.Max.Y - box.Min.Y, dz = box.Max.Z - box.Min.Z;
                    // A box that is flat in any direction (0.0001 ft or less) is treated as
                    // missing and falls through to the default.
                    if (dx > 0.0001 && dy > 0.0001 && dz > 0.0001)
                        return (Math.Max(dx, dy) * F2M, Math.Min(dx, dy) * F2M, dz * F2M);
                }
            }
            catch (Exception e) { ErrorLogger.LogException(StringTable.GetString670(), StringTable.GetString671(), e); }
            return (0.24, AnchoNominalM, 0.09);
        }

        /// <summary>
        /// Builds the layout axis for a straight wall only. Curved walls, walls without a location
        /// curve and walls without a bounding box return null.
        /// </summary>
        public static WallAxis BuildWallAxis(Wall w)
        {
            if (!(w?.Location is LocationCurve lc) || !(lc.Curve is Line ln)) return null;
            var box = w.get_BoundingBox(null);
            if (box == null) return null;
            var ps = ln.GetEndPoint(0); var pe = ln.GetEndPoint(1);
            // Both end points are put at the bottom of the wall's bounding box, in meters, rather
            // than at the location curve's own Z.
            double baseZ = box.Min.Z * F2M;
            var a = new Pt3(ps.X * F2M, ps.Y * F2M, baseZ);
            var b = new Pt3(pe.X * F2M, pe.Y * F2M, baseZ);
            var axis = new WallGeometryCalculator().BuildWallAxis(a, b, baseZ, new Pt3(0, 0, 0));
            // A zero-length wall yields null, so callers never receive a degenerate axis.
            if (axis.Length <= 1e-6) return null;
            // If the width cannot be read, the failure is logged and the axis is still returned
            // with ColumnWidth left unset.
            try { axis.ColumnWidth = w.Width * F2M; } catch (Exception e) { ErrorLogger.LogException(StringTable.GetString670(), StringTable.GetString672(), e); }
            return axis;
        }

        public static double GetWallHeightM(Wall w)
        {
            // Height is the full vertical extent of the bounding box in meters, or 0 for a null
            // wall or a missing box.
            var box = w?.get_BoundingBox(null);
            return box == null ? 0 : (box.Max.Z - box.Min.Z) * F2M;
        }

        /// <summary>
        /// Builds an axis that spans the gap between the two picked elements lying farthest apart.
        /// It needs at least two references that resolve to a footprint; otherwise it returns null.
        /// </summary>
        public static WallAxis BuildWallAxisFromReferences(Document doc, IList<Reference> refs)
        {
            if (doc == null || refs == null || refs.Count < 2) return null;

            var cols = refs.Select(r => ElementFootprint.FromElement(doc.GetElement(r))).Where(c => c != null).ToList();
            if (cols.Count < 2) return null;

            var a = cols[0]; var b = cols[1];
            // Starts at -1 so the first pair checked always replaces the initial choice of cols[0]
            // and cols[1]. The search compares every pair, which is quadratic in the number of
            // references.
            double mejor = -1;
            for (int i = 0; i < cols.Count - 1; i++)
                for (int j = i + 1; j < cols.Count; j++)
                {
                    double d = cols[i].Centro.DistanceTo(cols[j].Centro);
                    if (d > mejor) { mejor = d; a = cols[i]; b = cols[j]; }
                }

            // Lowest bottom and highest top over all picked elements, not just the chosen pair.
            double alturaColumna = cols.Min(c => c.Caja.Min.Z);
            double alturaSup = cols.Max(c => c.Caja.Max.Z);
            // midZ and topeLibre bound the height that both chosen elements share. For example, a
            // spanning 0–3 and b spanning 0.5–2.5 share 0.5–2.5.
            double midZ = Math.Max(a.Caja.Min.Z, b.Caja.Min.Z);
            double topeLibre = Math.Min(a.Caja.Max.Z, b.Caja.Max.Z);

            // The strip is cut at the middle of the shared height (1.5 in the example). When the
            // two elements do not overlap vertically, it uses the middle of the overall range
            // instead.
            var tramo = WallStrip.Create(a, b, 0.426509186351706, WallSide.Centro, (topeLibre > midZ) ? (midZ + topeLibre) / 2.0 : (alturaColumna + alturaSup) / 2.0);
            if (tramo == null) return null;

            double baseLibre = alturaColumna;

            // pnt is the strip point past a's far side and px the point before b's near side, so
            // the axis covers only the free gap between them.
            var pnt = tramo.PointAt(tramo.FarthestOffset(a));
            var px = tramo.PointAt(tramo.NearestOffset(b));
            // If px does not lie ahead of pnt along the strip direction, there is no free gap and
            // null is returned.
            if ((px - pnt).DotProduct(tramo.Eje) < 1e-6) return null;

            double baseZ = baseLibre;
            double? topeZ = null;
            // When there is height above the base, the profile with the lowest BaseMin sets the
            // base, and the lowest point of its top profile becomes the wall top.
            HeightRange prerrasgo = alturaSup > baseZ ? SlopedWallBuilder.BuildProfiles(doc, pnt, px, baseZ, alturaSup).OrderBy(r => r.BaseMin).FirstOrDefault() : null;
            if (prerrasgo != null) { baseZ = prerrasgo.BaseMin; topeZ = prerrasgo.GetTopeProfile().Min(p => p.Item2); }
            else { double t = InferSupportTop(doc, (pnt.X + px.X) / 2, (pnt.Y + px.Y) / 2, baseZ, alturaSup); if (t > baseZ) baseZ = t; }

            // Converts the base and end points with F2M before building the axis, like
            // BuildWallAxis does.
            double baseZft = baseZ * F2M;
            var sA = new Pt3(pnt.X * F2M, pnt.Y * F2M, baseZft);
            var sB = new Pt3(px.X * F2M, px.Y * F2M, baseZft);
            var axis = new WallGeometryCalculator().BuildWallAxis(sA, sB, baseZft, new Pt3(0, 0, 0));
            axis.ColumnWidth = tramo.FranjaComun * F2M;
            // TopeZ is set only when a profile was found; the InferSupportTop path leaves it
            // unset.
            if (topeZ != null) axis.TopeZ = topeZ.Value * F2M;
            return axis;
        }

        /// <summary>
        /// Returns the top of the highest framing, foundation or floor element found under the
        /// point (x, y), as long as that top does not exceed a height cap. If none qualifies, it
        /// returns floorZ.
        /// </summary>
        static double InferSupportTop(Document doc, double x, double y, double floorZ, double heightAbove)
        {
            // The cap is the floor plus 45% of the span up to heightAbove, or the floor plus 3
            // when heightAbove is not above the floor. For floor 0 and heightAbove 10, only tops
            // at or below 4.5 count.
            double capFt = heightAbove > floorZ ? floorZ + 0.45 * (heightAbove - floorZ) : floorZ + 3.0;
            double best = double.MinValue;
            var apoyos = new[] { BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Floors };
            foreach (var cat in apoyos)
            {
                try
                {
                    foreach (var el in new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType())
                    {
                        if (!IsActiveElement(el)) continue;
                        var bb = el.get_BoundingBox(null); if (bb == null) continue;
                        // The point must fall within the element's plan box, widened by 0.1 on
                        // each side.
                        if (x < bb.Min.X - 0.1 || x > bb.Max.X + 0.1 ||
                            y < bb.Min.Y - 0.1 || y > bb.Max.Y + 0.1) continue;
                        if (bb.Max.Z <= capFt && bb.Max.Z > best) best = bb.Max.Z;
                    }
                }
                catch (Exception e) { ErrorLogger.LogException(StringTable.GetString670(), StringTable.GetString673(), e); }
            }
            // The result can be below floorZ; the caller only uses it when it is higher.
            return best == double.MinValue ? floorZ : best;
        }

        /// <summary>
        /// Places one brick wall and returns the number of instances left in the model; info
        /// carries an error or the count of pieces that were dropped. When hostWallId is given,
        /// bricks fill that wall: pieces are trimmed against it and openings are cut. The method
        /// writes Axis, sizes, CustomHeight and, on the panel path, Pano back into req.
        /// </summary>
        public static int PlaceBrickWall(Document doc, WallAxis axis, ElementId symId, BrickWallRequest req, ElementId hostWallId, out string info, Action<double, string> onProgress = null)
        {
            info = StringTable.DecodedString195();
            if (doc == null || axis == null || symId == null || req == null) { info = Lang.Get(StringTable.GetString674()); return 0; }
            var sym = doc.GetElement(symId) as FamilySymbol;
            if (sym == null) { info = Lang.Get(StringTable.GetString675()); return 0; }
            Wall host = hostWallId != null ? doc.GetElement(hostWallId) as Wall : null;
            bool embebido = host != null;
            // A given host id that does not resolve to a wall fails outright instead of falling
            // back to a free-standing wall.
            if (hostWallId != null && host == null) { info = Lang.Get(StringTable.GetString676()); return 0; }

            int n = 0;
            double muroIzq = axis.BaseZ, muroBase = axis.BaseZ;
            var huecos = new List<(ElementId hueco, double s1, double s2, double z1, double z2)>();
            var partidos = new List<ElementId>();
            var borrados = new HashSet<ElementId>();
            int omitidos = 0;
            // Cuts on the host and openings run in a second transaction after placement.
            // Assimilate merges both into one undo step.
            using (var grp = new TransactionGroup(doc, Lang.Get(StringTable.GetString677())))
            {
                grp.Start();
                using (var t = new Transaction(doc, Lang.Get(StringTable.GetString677())))
                {
                    // Unreferenced symbols must be activated, with a regenerate, before instances
                    // of them can be placed.
                    t.Start(); ConfigureFailureHandling(t);
                    // La familia debe estar activa para poder crear instancias.
                    if (!sym.IsActive) { sym.Activate(); doc.Regenerate(); }

                    // axis.BaseZ is in meters; dividing by F2M gives feet to compare against level
                    // elevations.
                    double baseZft = axis.BaseZ / F2M;

                    // Picks the highest level at or below the wall base, allowing 0.03 ft of
                    // slack. If every level is above the base, it falls back to the lowest level.
                    var bot = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                        .Where(l => l.Elevation <= baseZft + 0.03)
                        .OrderByDescending(l => l.Elevation).FirstOrDefault();
                    if (bot == null) bot = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).FirstOrDefault();
                    var nivel = bot;

                    FamilyPlacer temp = FamilyPlacer.CreateOnLevel(doc, sym, nivel);
                    if (temp == null) { t.RollBack(); info = Lang.Get(StringTable.GetString678()); return 0; }

                    // Sizes are read from a test placement rather than from GetBlockSize.
                    // alineadoX records whether the family's longer side lies along its own X
                    // axis.
                    double lxU = temp.Medidas.X, lyU = temp.Medidas.Y, hzu = temp.Medidas.Z;
                    bool alineadoX = lxU >= lyU;
                    double largoFt = Math.Max(lxU, lyU) * F2M;
                    double anchoFt = Math.Min(lxU, lyU) * F2M;
                    double altoFt = hzu * F2M;

                    if (largoFt < 1e-4 || altoFt < 1e-4) { t.RollBack(); info = Lang.Get(StringTable.GetString679()); return 0; }

                    // The pattern panel path is used only for a non-default pattern on a
                    // free-standing wall; embedded walls always go through the course layout.
                    bool usaEspacio = req.Patron != default && !embebido;
                    List<Solid> solidosHost = embebido ? GetSolids(host) : null;
                    if (embebido && (solidosHost == null || solidosHost.Count == 0))
                    {
                        t.RollBack(); info = Lang.Get(StringTable.GetString680()); return 0;
                    }

                    if (embebido)
                    {
                        // The host solids' vertical range, in meters, replaces the axis base and
                        // request height for embedded walls.
                        GetZRange(solidosHost, out double minHuecoZ, out double maxHuecoZ);
                        muroIzq = minHuecoZ * F2M;
                        muroBase = maxHuecoZ * F2M;
                    }

                    // The height is captured before req.CustomHeight is overwritten below; the
                    // panel path needs the original value.
                    double opH = req.CustomHeight;
                    WallAxis srad = axis;

                    if (embebido)
                    {
                        // A copy of the axis whose base starts one vertical joint above the host
                        // bottom, so the first course sits on a joint.
                        srad = new WallAxis
                        {
                            Start = axis.Start,
                            End = axis.End,
                            Direction = axis.Direction,
                            Normal = axis.Normal,
                            Length = axis.Length,
                            BaseZ = muroIzq + req.JointVertical,
                            ColumnWidth = axis.ColumnWidth
                        };
                        // The height is the host's height, never less than 0.05 m.
                        req.CustomHeight = Math.Max(0.05, muroBase - muroIzq);
                    }
                    else
                    {
                        // With ReachTop, half a brick height is added so that the top course
                        // reaches the requested top.
                        if (req.ReachTop) req.CustomHeight += altoFt * 0.5;
                    }

                    req.Axis = srad;
                    req.EmbedInHostWall = embebido;
                    req.BrickLength = largoFt;
                    req.BrickWidth = anchoFt;
                    req.BrickHeight = altoFt;

                    // The async pipeline is awaited synchronously because Revit transactions must
                    // stay on the calling thread.
                    var result = BondStrategyRegistry.CreatePipeline().BuildAsync(req, new Progress<EngineProgress>(), CancellationToken.None).GetAwaiter().GetResult();
                    if (!result.Success) { t.RollBack(); info = result.Error; return 0; }
                    var lay = result.Value;

                    // Tilted pieces (Canto, Sardinel, or any panel brick with a rotation) need a
                    // family that can be tilted; otherwise nothing is placed.
                    if ((usaEspacio || lay.CoursesList.Any(c => c.Patron != null && c.Patron.Piezas.Any(p => p.Colocacion == Colocacion.Canto || p.Colocacion == Colocacion.Sardinel))) && !temp.PuedeInclinar)
                    {
                        t.RollBack(); info = string.Format(Lang.Get(StringTable.GetString681()), sym.Family?.Name);
                        return 0;
                    }

                    // Embedded walls search inside the host's box, excluding the host itself; free
                    // walls search a box around the axis.
                    var vsBloque = embebido
                        ? CollectObstacles(doc, true, host.Id, host.get_BoundingBox(null))
                        : CollectObstacles(doc, true, null, BuildSearchBox(axis, req.CustomHeight));

                    var alFt = new XYZ(axis.Direction.X, axis.Direction.Y, 0);
                    var norFt = new XYZ(axis.Normal.X, axis.Normal.Y, 0);
                    // esp is the thickness of the brick band used for offsets and clash spans.
                    var esp = usaEspacio ? anchoFt : (lay.EspesorMuroM > 1e-6 ? lay.EspesorMuroM : anchoFt);
                    double offM;
                    if (embebido)
                    {
                        var pun = axis.Start + axis.Direction * (axis.Length / 2);
                        var oC = ToRevitXYZ(new Pt3(pun.X, pun.Y, (muroIzq + muroBase) / 2));
                        // The band is centred on the widest section of the host found along the
                        // normal at the axis midpoint and mid-height.
                        offM = GetSolidOffset(solidosHost, oC, norFt);
                    }
                    else if (req.AlignFacePerpM.HasValue)
                    {
                        // Puts the outer face at f, with the band lying on the axis side of it.
                        // For f = 0.2 and esp = 0.12, the offset is 0.14; for f = -0.2, it is
                        // -0.14.
                        double f = req.AlignFacePerpM.Value;
                        double s = f >= 0 ? 1.0 : -1.0;
                        offM = f - s * (esp / 2.0);
                    }
                    else
                    {
                        // Left and right alignment push the band to one side of the column width.
                        // For a width of 0.3 and esp of 0.12, the offset is ±0.09. A band thicker
                        // than the width stays centred.
                        double frac = Math.Max(0.0, axis.ColumnWidth / 2.0 - esp / 2.0);
                        if (req.Alignment == WallAlignment.Izquierda) offM = -frac;
                        else if (req.Alignment == WallAlignment.Derecha) offM = frac;
                        else offM = 0.0;
                    }

                    // Walls running parallel to the axis that overlap the brick band are not
                    // treated as obstacles for free-standing walls.
                    if (!embebido) vsBloque.RemoveAll(bc => IsParallelWall(bc.elem, ToRevitXYZ(axis.Start), alFt, norFt, offM, esp));

                    int totalPiezas = 0;
                    foreach (var cu in lay.CoursesList) totalPiezas += cu.Units.Count;
                    if (totalPiezas <= 0) { t.RollBack(); info = Lang.Get(StringTable.GetString682()); return 0; }
                    onProgress?.Invoke(0, StringTable.GetString683());
                    // Toothing is active only when it is enabled and its depth is above 1e-4 m.
                    bool dent = req.Dentado && req.DentadoM > 1e-4;
                    double lvl = Math.Max(0, req.DentadoM);
                    // Column spans are measured at the wall's mid-height, converted to feet.
                    var obst = GetObstacleSpans(vsBloque, ToRevitXYZ(axis.Start), alFt, norFt, offM, esp, (srad.BaseZ + req.CustomHeight / 2.0) / F2M);
                    double limI = 0, limF = axis.Length;
                    if (embebido) GetAxisRange(solidosHost, ToRevitXYZ(axis.Start), alFt, out limI, out limF);
                    double li = embebido ? limI : 0, lf = embebido ? limF : axis.Length;
                    // A column span ending in the first half of the axis moves the start past it,
                    // and one starting in the second half pulls the end back. For a 4 m axis,
                    // spans 0–0.3 and 3.8–4.2 give li = 0.3 and lf = 3.8.
                    foreach (var o in obst)
                    {
                        if (o.s2 <= axis.Length * 0.5 && o.s2 > li) li = o.s2;
                        if (o.s1 >= axis.Length * 0.5 && o.s1 < lf) lf = o.s1;
                    }

                    if (usaEspacio)
                    {
                        // The panel fills the free width between li and lf; the anchor offsets fix
                        // where the pattern starts inside it.
                        double margen = lf - li;
                        var anc = PatronesLadrillo.Ancla(req.Patron, largoFt, req.JointVertical, margen);
                        double ancV = anc.Item1, ancH = anc.Item2;
                        var plan = PatronesLadrillo.Colocar(req.Patron, largoFt, altoFt, req.JointHorizontal, req.JointVertical, margen, opH, ancV, ancH);
                        // The panel origin is at the axis start at base height, moved li along the
                        // axis and offM across it; both values are in meters and converted to
                        // feet.
                        var muroOri = ToRevitXYZ(new Pt3(axis.Start.X, axis.Start.Y, axis.BaseZ)) + alFt * (li / F2M) + norFt * (offM / F2M);
                        int vpi = 0;
                        foreach (var s in plan.Ladrillos)
                        {
                            // Progress is reported every 32 bricks and capped at 0.55, which
                            // leaves room for the cutting and opening stages.
                            if ((++vpi & 31) == 0)
                                onProgress?.Invoke(Math.Min(0.55, 0.55 * vpi / plan.Ladrillos.Count), StringTable.GetString684());

                            // Each brick is rotated by Giro in the vertical plane of the axis.
                            // Both the length direction and the up vector are turned.
                            double c = Math.Cos(s.Giro), si = Math.Sin(s.Giro);
                            var dirF = alFt * c + XYZ.BasisZ * si;
                            var norF = alFt * (-si) + XYZ.BasisZ * c;
                            var org = muroOri + alFt * (s.Horizontal / F2M) + XYZ.BasisZ * (s.Vertical / F2M);
                            var fX = temp.PlaceInstance(org, alineadoX ? dirF : dirF.CrossProduct(norF), norF);
                            if (fX != null) n++;
                        }
                        // The placed panel, including its anchor and pattern, is stored on the
                        // request in meters so the layout can be rebuilt later.
                        var cv3 = muroOri + alFt * (ancV / F2M) + XYZ.BasisZ * (ancH / F2M);
                        req.Pano = new PanoColocado
                        {
                            Origen = new Pt3(muroOri.X * F2M, muroOri.Y * F2M, muroOri.Z * F2M),
                            Direccion = new Pt3(alFt.X, alFt.Y, 0),
                            Ancho = margen,
                            Alto = opH,
                            Espesor = anchoFt,
                            Aparejo = new AparejoGuardado
                            {
                                Patron = req.Patron, Largo = largoFt, Alto = altoFt,
                                JuntaH = req.JointHorizontal, JuntaV = req.JointVertical,
                                Ancla = new Pt3(cv3.X * F2M, cv3.Y * F2M, cv3.Z * F2M),
                                Direccion = new Pt3(alFt.X, alFt.Y, 0),
                                PanoOrigen = new Pt3(muroOri.X * F2M, muroOri.Y * F2M, muroOri.Z * F2M),
                                PanoAncho = margen,
                                PanoAlto = opH,
                                Espesor = anchoFt
                            }
                        };
                    }
                    var coloCorte = new List<(ElementId src, List<Element> cut)>();
                    int vpb = 0;
                    // When the panel path ran, the course loop is skipped entirely.
                    var cursosBloque = usaEspacio ? (IEnumerable<BrickCourse>)Enumerable.Empty<BrickCourse>() : lay.CoursesList;
                    foreach (var cr in cursosBloque)
                    {
                        if (cr.Patron == null) continue;
                        // Toothing applies to odd course indices only, pulling them back by lvl at
                        // both free ends.
                        bool cortes = dent && (cr.Index % 2 == 1);
                        double eleCurso = cr.Elevation;
                        double limDen = cortes ? li + lvl : double.MinValue;
                        double limDch = cortes ? lf - lvl : double.MaxValue;

                        foreach (var (posLibre, pz) in CourseLayoutEngine.EnumeratePieces(cr.Patron, li, axis.Length))
                        {
                            if ((++vpb & 31) == 0)
                                onProgress?.Invoke(Math.Min(0.55, 0.55 * vpb / totalPiezas), StringTable.GetString684());

                            double finPz = posLibre + pz.Largo;
                            double cenZpz = eleCurso + pz.Alto / 2.0;
                            double altoPz = pz.Alto / F2M;

                            bool recortarIzq = cortes && posLibre < limDen - 1e-6;
                            bool recortarDer = cortes && finPz > limDch + 1e-6;
                            // Free-standing walls drop pieces that cross a toothing limit.
                            // Embedded walls keep them and trim them later against the host.
                            if (!embebido && (recortarIzq || recortarDer)) continue;

                            double limIz = 0, limDr = 0;
                            Element obsIz = null, obsDr = null;
                            bool almohadilla = false;
                            foreach (var o in obst)
                            {
                                // Only column spans whose height range, widened by 0.01, contains
                                // the piece's mid-height affect this piece.
                                if (cenZpz < o.z1 - 0.01 || cenZpz > o.z2 + 0.01) continue;
                                // A piece lying entirely within a column span (0.008 tolerance) is
                                // skipped.
                                if (posLibre >= o.s1 - 0.008 && finPz <= o.s2 + 0.008) { almohadilla = true; break; }
                                // limIz and limDr keep the deepest overlap from the left and from
                                // the right. For a piece at 1.0–1.24 and a column at 0.8–1.1,
                                // limIz is 0.1 and the visible part starts at 1.1.
                                if (o.s1 <= posLibre + 0.008 && o.s2 > posLibre + 0.008 && o.s2 < finPz && (o.s2 - posLibre) > limIz) { limIz = o.s2 - posLibre; obsIz = o.hueco; }
                                if (o.s2 >= finPz - 0.008 && o.s1 > posLibre && o.s1 < finPz - 0.008 && (finPz - o.s1) > limDr) { limDr = finPz - o.s1; obsDr = o.hueco; }
                            }
                            if (almohadilla) continue;
                            double eX = Math.Max(posLibre + limIz, recortarIzq ? limDen : double.MinValue);
                            double eHor = Math.Min(finPz - limDr, recortarDer ? limDch : double.MaxValue);

                            // Slivers narrower than 0.03 m after trimming are not placed.
                            if (eHor - eX < 0.03) continue;
                            double medF = pz.Largo / 2.0 / F2M;
                            double espF = pz.Espesor / 2.0 / F2M;
                            double altF = altoPz / 2.0;

                            // posLibre is along the axis in meters; posCara is the face point at
                            // the piece start, at course height, shifted across by the offset plus
                            // the piece's own Perp.
                            var posInic = axis.Start + axis.Direction * posLibre;

                            var peCara = norFt * ((offM + pz.Perp) / F2M);
                            var posCara = ToRevitXYZ(new Pt3(posInic.X, posInic.Y, eleCurso)) + peCara;
                            var centro = posCara + alFt * medF + XYZ.BasisZ * altF;
                            // Pieces whose centre falls within 0.02 ft of a non-column obstacle
                            // box are dropped; columns were already handled through the spans.
                            if (IsInsideAny(centro, vsBloque, 0.02)) continue;

                            bool huecoParcial = false;
                            if (embebido)
                            {
                                var (lleno, alturaSolido) = CheckHostFill(solidosHost, posCara, alFt, posLibre, finPz, limIz, limDr, altoPz);
                                if (!lleno)
                                {
                                    // Where the host is not solid for the full piece height, a
                                    // piece is kept only if at least 35% of its height has host
                                    // material behind it.
                                    if (alturaSolido < altoPz * 0.35) continue;
                                    huecoParcial = true;
                                }
                            }

                            // World-axis half extents of the piece from its length along the axis
                            // and its thickness across it, used for the box overlap test below.
                            double achF = Math.Abs(alFt.X) * medF + Math.Abs(norFt.X) * espF;
                            double aicF = Math.Abs(alFt.Y) * medF + Math.Abs(norFt.Y) * espF;
                            var colis = new List<Element>();
                            if (limIz > 0.008 && obsIz != null) colis.Add(obsIz);
                            if (limDr > 0.008 && obsDr != null) colis.Add(obsDr);
                            foreach (var ob in vsBloque)
                            {
                                var el = ob.elem;
                                if (IsColumn(el)) continue;
                                // The piece box is shrunk by 0.02 ft on each side, so merely
                                // touching an obstacle does not count as a clash.
                                bool cerca = Overlaps(centro, Math.Max(1e-3, achF - 0.02), Math.Max(1e-3, aicF - 0.02), Math.Max(1e-3, altF - 0.02), ob.box);
                                if (cerca) colis.Add(el);
                            }
                            // A partially filled piece with nothing to cut against is skipped.
                            if (huecoParcial && colis.Count == 0) continue;
                            // An embedded piece with no clash that sticks out of the host's extent
                            // by more than 0.01 m is skipped.
                            if (embebido && colis.Count == 0 && (eX < limI - 0.01 || eHor > limF + 0.01)) continue;

                            var ric = GetOrientation(pz.Colocacion, alFt, norFt, alineadoX);
                            var tz = ric.dir;
                            var hx = ric.up;
                            var fz = temp.PlaceInstance(centro, tz, hx);
                            if (fz == null) continue;
                            // Every clashing piece is queued for a solid cut against its obstacles
                            // after the regenerate.
                            if (colis.Count > 0) coloCorte.Add((fz.Id, colis));
                            if (embebido)
                            {
                                // The opening span uses the trimmed extent and the course height,
                                // clamped to the host's vertical range.
                                huecos.Add((fz.Id, eX, eHor, Math.Max(eleCurso, muroIzq), Math.Min(eleCurso + pz.Alto, muroBase)));
                                if (recortarIzq || recortarDer) partidos.Add(fz.Id);
                            }
                            n++;
                        }
                    }
                    temp.ClearReferencePlanes();
                    onProgress?.Invoke(0.58, StringTable.GetString685());
                    // Regenerating gives the new instances geometry before any solid cuts are
                    // made.
                    doc.Regenerate();
                    int cor = 0;
                    foreach (var (srcId, others) in coloCorte)
                    {
                        if ((++cor & 15) == 0) onProgress?.Invoke(0.58 + 0.1 * cor / Math.Max(1, coloCorte.Count), StringTable.GetString685());
                        var src = doc.GetElement(srcId);
                        if (src == null) continue;
                        // If the piece or any of its obstacles cannot be cut, or a cut throws, the
                        // piece is deleted; cuts already added to it are discarded with it.
                        bool idoneoCut = SolidSolidCutUtils.IsAllowedForSolidCut(src);
                        if (idoneoCut)
                        {
                            foreach (var other in others)
                            {
                                try
                                {
                                    if (SolidSolidCutUtils.IsAllowedForSolidCut(other)) SolidSolidCutUtils.AddCutBetweenSolids(doc, src, other);
                                    else idoneoCut = false;
                                }
                                catch { idoneoCut = false; }
                            }
                        }
                        if (!idoneoCut)
                        {
                            // Each deleted piece lowers the returned count and raises the dropped
                            // count reported in info.
                            try { doc.Delete(srcId); borrados.Add(srcId); n--; omitidos++; }
                            catch (Exception e) { ErrorLogger.LogException(StringTable.GetString670(), StringTable.GetString686(), e); }
                        }
                    }
                    if (omitidos > 0) info = string.Format(Lang.Get(StringTable.GetString687()), omitidos);

                    // A failed commit returns 0 without assimilating the group.
                    if (t.Commit() != TransactionStatus.Committed) return 0;
                }

                if (embebido && (huecos.Count > 0 || partidos.Count > 0))
                {
                    onProgress?.Invoke(0.68, StringTable.GetString688());
                    onProgress?.Invoke(0.85, StringTable.GetString688());
                    using (var tx = new Transaction(doc, Lang.Get(StringTable.GetString677())))
                    {
                        tx.Start(); ConfigureFailureHandling(tx);
                        if (partidos.Count > 0)
                        {
                            doc.Regenerate();
                            // If the host wall cannot take solid cuts, every piece that crosses a
                            // toothing limit is deleted.
                            var zf = SolidSolidCutUtils.IsAllowedForSolidCut(host);
                            int pz = 0;
                            foreach (var idp in partidos)
                            {
                                if ((++pz & 15) == 0) onProgress?.Invoke(0.95 + 0.05 * pz / partidos.Count, StringTable.GetString688());
                                // Pieces deleted in the first transaction are skipped here.
                                if (borrados.Contains(idp)) continue;
                                var src = doc.GetElement(idp);
                                if (src == null) continue;
                                bool iz = zf && SolidSolidCutUtils.IsAllowedForSolidCut(src);
                                if (iz)
                                {
                                    try { SolidSolidCutUtils.AddCutBetweenSolids(doc, src, host); }
                                    catch { iz = false; }
                                }
                                if (!iz)
                                {
                                    try { doc.Delete(idp); borrados.Add(idp); n--; omitidos++; }
                                    catch (Exception e) { ErrorLogger.LogException(StringTable.GetString670(), StringTable.GetString686(), e); }
                                }
                            }
                            if (omitidos > 0) info = string.Format(Lang.Get(StringTable.GetString687()), omitidos);
                        }
                        // Openings are cut only for surviving pieces whose spans are at least 0.01
                        // m wide and tall.
                        var vents = huecos.Where(h => !borrados.Contains(h.hueco) && h.z2 - h.z1 >= 0.01 && h.s2 - h.s1 >= 0.01).Select(h => (h.s1, h.s2, h.z1, h.z2)).ToList();
                        if (vents.Count > 0)
                            CreateOpenings(doc, host, axis, vents, onProgress);
                        tx.Commit();
                    }
                }
                onProgress?.Invoke(1, StringTable.GetString691());
                // Assimilate merges the group's transactions into one undo entry.
                grp.Assimilate();
                return n;
            }
        }

        /// <summary>
        /// Makes failures non-modal, clears them after a rollback and attaches WarningDeleter, so
        /// batch placement does not stop on dialogs.
        /// </summary>
        static void ConfigureFailureHandling(Transaction t)
        {
            var fh = t.GetFailureHandlingOptions();
            fh.SetForcedModalHandling(false);
            fh.SetClearAfterRollback(true);
            t.SetFailureHandlingOptions(fh);
            WarningDeleter.Attach(t);
        }

        /// <summary>
        /// Cuts one rectangular opening in the host wall per span, using corners built from axis
        /// distances and heights in meters. Openings that fail are logged and skipped. The ids of
        /// the openings created are saved on the host.
        /// </summary>
        static void CreateOpenings(Document doc, Wall host, WallAxis axis, List<(double s1, double s2, double z1, double z2)> huecos, Action<double, string> onProgress)
        {
            doc.Regenerate();
            var creados = new List<ElementId>();
            int k = 0;
            foreach (var (s1, s2, z1, z2) in huecos)
            {
                if ((++k & 31) == 0) onProgress?.Invoke(0.85 + 0.10 * k / huecos.Count, StringTable.GetString688());
                try
                {
                    var pA = axis.Start + axis.Direction * s1; var pB = axis.Start + axis.Direction * s2;
                    var op = doc.Create.NewOpening(host, ToRevitXYZ(new Pt3(pA.X, pA.Y, z1)), ToRevitXYZ(new Pt3(pB.X, pB.Y, z2)));
                    if (op != null) creados.Add(op.Id);
                }
                catch (Exception e) { ErrorLogger.LogException(StringTable.GetString670(), StringTable.GetString692(), e); }
            }
            WallOpeningStorage.SaveOpenings(host, creados);
        }

        /// <summary>
        /// Gathers the element's solids with volume above 1e-9, including solids inside geometry
        /// instances. Null geometry or an exception gives an empty list.
        /// </summary>
        static List<Solid> GetSolids(Element el)
        {
            var lista = new List<Solid>();
            try
            {
                var geom = el.get_Geometry(new Options { ComputeReferences = false });
                if (geom == null) return lista;
                foreach (var g in geom)
                {
                    if (g is Solid s && s.Volume > 1e-9) { lista.Add(s); continue; }
                    if (g is GeometryInstance gi)
                        foreach (var gso in gi.GetInstanceGeometry())
                            if (gso is Solid s2 && s2.Volume > 1e-9) lista.Add(s2);
                }
            }
            catch (Exception e) { ErrorLogger.LogException(StringTable.GetString670(), StringTable.GetString694(), e); }
            return lista;
        }

        /// <summary>
        /// Vertical range of all solid boxes in world coordinates. Both outputs are 0 when no box
        /// could be read.
        /// </summary>
        static void GetZRange(List<Solid> solidos, out double minZ, out double maxZ)
        {
            minZ = double.MaxValue; maxZ = double.MinValue;
            foreach (var s in solidos)
            {
                BoundingBoxXYZ bb;
                try { bb = s.GetBoundingBox(); } catch { continue; }
                if (bb == null) continue;
                var tr = bb.Transform;
                // Con giro de la caja, se miran los ocho vértices en mundo, nunca el giro a pelo.
                foreach (var p in GetCorners(bb.Min, bb.Max))
                {
                    double zw = tr.OfPoint(p).Z;
                    if (zw < minZ) minZ = zw;
                    if (zw > maxZ) maxZ = zw;
                }
            }
            if (minZ > maxZ) { minZ = 0; maxZ = 0; }
        }

        /// <summary>
        /// Casts a 20 ft line through the origin along the normal and finds the longest section
        /// inside any solid. It returns that section's centre, as an offset along the normal in
        /// meters, or 0 if nothing is hit. For a section from -0.3 to 0.5 ft, it returns 0.1 ft,
        /// that is 0.03048 m.
        /// </summary>
        static double GetSolidOffset(List<Solid> solidos, XYZ origen, XYZ normal)
        {
            Line recta;
            try { recta = Line.CreateBound(origen - normal * 10, origen + normal * 10); }
            catch { return 0; }
            double bestCen = 0, bestAnc = -1;
            foreach (var s in solidos)
            {
                try
                {
                    var inter = s.IntersectWithCurve(recta, new SolidCurveIntersectionOptions());
                    if (inter == null) continue;
                    for (int i = 0; i < inter.SegmentCount; i++)
                    {
                        var seg = inter.GetCurveSegment(i);
                        double a = (seg.GetEndPoint(0) - origen).DotProduct(normal);
                        double b = (seg.GetEndPoint(1) - origen).DotProduct(normal);
                        double anc = Math.Abs(b - a);
                        if (anc > bestAnc) { bestAnc = anc; bestCen = (a + b) / 2.0; }
                    }
                }
                catch (Exception e) { ErrorLogger.LogException(StringTable.GetString670(), StringTable.GetString695(), e); }
            }
            return bestAnc > 0 ? bestCen * F2M : 0;
        }

        /// <summary>
        /// Projects the world corners of every solid box onto the horizontal axis direction to get
        /// its extent in meters from the origin. Both outputs are 0 when there are no boxes.
        /// </summary>
        static void GetAxisRange(List<Solid> solidos, XYZ origen, XYZ eje, out double minS, out double maxS)
        {
            minS = double.MaxValue; maxS = double.MinValue;
            foreach (var s in solidos)
            {
                BoundingBoxXYZ bb;
                try { bb = s.GetBoundingBox(); } catch { continue; }
                if (bb == null) continue;
                var tr = bb.Transform;
                // Vértices en mundo, como en el cálculo de Z del hueco.
                foreach (var p in GetCorners(bb.Min, bb.Max))
                {
                    var q = tr.OfPoint(p);
                    double sI = ((q.X - origen.X) * eje.X + (q.Y - origen.Y) * eje.Y) * F2M;
                    if (sI < minS) minS = sI;
                    if (sI > maxS) maxS = sI;
                }
            }
            if (minS > maxS) { minS = 0; maxS = 0; }
        }

        static IEnumerable<XYZ> GetCorners(XYZ lo, XYZ hi)
        {
            // Los ocho vértices de la caja.
            double[] xs = { lo.X, hi.X }, ys = { lo.Y, hi.Y }, zs = { lo.Z, hi.Z };
            // X varies fastest, then Y, then Z.
            foreach (var z in zs) foreach (var y in ys) foreach (var x in xs) yield return new XYZ(x, y, z);
        }

        /// <summary>
        /// Height of solid material rising continuously from the origin, capped at claro. It chains
        /// intersection intervals that start within 0.02 of the current top. For intervals [-1, 1]
        /// and [1.01, 2] with claro 3, the top goes 1, then 2, and 2 is returned.
        /// </summary>
        static double GetClearHeight(List<Solid> solidos, XYZ origen, double claro)
        {
            Line recta;
            try { recta = Line.CreateBound(origen - XYZ.BasisZ * 5, origen + XYZ.BasisZ * (claro + 5)); }
            catch { return 0; }
            var segs = new List<(double a, double b)>();
            foreach (var s in solidos)
            {
                try
                {
                    var inter = s.IntersectWithCurve(recta, new SolidCurveIntersectionOptions());
                    if (inter == null) continue;
                    for (int i = 0; i < inter.SegmentCount; i++)
                    {
                        var seg = inter.GetCurveSegment(i);
                        double z1 = seg.GetEndPoint(0).Z, z2 = seg.GetEndPoint(1).Z;
                        segs.Add((Math.Min(z1, z2), Math.Max(z1, z2)));
                    }
                }
                catch (Exception e) { ErrorLogger.LogException(StringTable.GetString670(), StringTable.GetString696(), e); }
            }
            double top = origen.Z;
            bool hubo = true;
            // The outer loop repeats because the intervals are unsorted, so one that links in can
            // be listed before the one that reaches it.
            while (hubo)
            {
                hubo = false;
                foreach (var (a, b) in segs)
                    if (a <= top + 0.02 && b > top) { top = b; hubo = true; }
            }
            // If no interval reaches the origin, the top stays at origin.Z and the result is 0.
            return Math.Max(0.0, Math.Min(top - origen.Z, claro));
        }

        /// <summary>
        /// Samples the clear host height at 8%, 50% and 92% of the piece's visible extent and keeps
        /// the lowest value. The piece counts as full when that value is within 0.02 of the piece
        /// height. Visible extents under 0.02 m return (false, 0).
        /// </summary>
        static (bool lleno, double alturaSolido) CheckHostFill(List<Solid> solidos, XYZ posCara, XYZ alFt, double sIzm, double sDrm, double limI, double limD, double altPzM)
        {
            double ace = sIzm + limI, anc = sDrm - limD;
            if (anc - ace < 0.02) return (false, 0);
            double bestAlt = double.MaxValue;
            foreach (double f in new[] { 0.08, 0.50, 0.92 })
            {
                // For a visible extent of 1.1–1.24, the samples fall at 1.1112, 1.17 and 1.2288.
                double sX = ace + (anc - ace) * f;
                var pX = posCara + alFt * ((sX - sIzm) / F2M);
                double c = GetClearHeight(solidos, pX, altPzM);
                if (c < bestAlt) bestAlt = c;
            }
            return (bestAlt >= altPzM - 0.02, bestAlt == double.MaxValue ? 0 : bestAlt);
        }

        /// <summary>
        /// Search box in feet: the plan box of the axis ends widened by 1 m, and heights from 0.5 m
        /// below the base to 1 m above the top, using a height of at least 0.5 m. For base 0 and
        /// height 2.5, Z spans -0.5 to 3.5 m.
        /// </summary>
        static BoundingBoxXYZ BuildSearchBox(WallAxis axis, double altM)
        {
            var a = ToRevitXYZ(axis.Start); var b = ToRevitXYZ(axis.End);
            double z1 = (axis.BaseZ - 0.5) * MetersToFeet;
            double z2 = (axis.BaseZ + Math.Max(altM, 0.5) + 1.0) * MetersToFeet;
            double mg = 1.0 * MetersToFeet;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(Math.Min(a.X, b.X) - mg, Math.Min(a.Y, b.Y) - mg, z1),
                Max = new XYZ(Math.Max(a.X, b.X) + mg, Math.Max(a.Y, b.Y) + mg, z2)
            };
        }

        /// <summary>
        /// Valid elements that are neither in a secondary design option nor demolished in any
        /// phase.
        /// </summary>
        static bool IsActiveElement(Element e)
        {
            if (e == null || !e.IsValidObject) return false;
            // Solo cuentan los elementos de la opción de diseño principal.
            var d = e.DesignOption;
            if (d != null && !d.IsPrimary) return false;
            // Los elementos derribados en alguna fase no cuentan.
            var pad = e.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED);
            if (pad != null && pad.HasValue && pad.AsElementId() != Autodesk.Revit.DB.ElementId.InvalidElementId) return false;
            return true;
        }

        /// <summary>
        /// Returns active elements and their boxes for column, framing and foundation categories,
        /// plus walls when requested. An error in one category is logged and the remaining
        /// categories are still scanned.
        /// </summary>
        static List<(Element elem, BoundingBoxXYZ box)> CollectObstacles(Document doc, bool incluirMuros, ElementId excludeId, BoundingBoxXYZ zona)
        {
            var cats = new List<BuiltInCategory> { BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralFoundation };
            if (incluirMuros) cats.Add(BuiltInCategory.OST_Walls);
            var res = new List<(Element elem, BoundingBoxXYZ box)>();
            foreach (var cat in cats)
            {
                try
                {
                    var coll = new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType();
                    // The collector filter uses the zone widened by 0.1 ft; BoxesOverlap repeats
                    // the test on the actual element box.
                    if (zona != null)
                        coll = coll.WherePasses(new BoundingBoxIntersectsFilter(new Outline(
                            zona.Min - new XYZ(0.1, 0.1, 0.1), zona.Max + new XYZ(0.1, 0.1, 0.1))));
                    foreach (var e in coll)
                    {
                        if (excludeId != null && e.Id == excludeId) continue;
                        if (!IsActiveElement(e)) continue;
                        var box = e.get_BoundingBox(null);
                        if (box == null) continue;
                        if (zona != null && !BoxesOverlap(box, zona)) continue;
                        res.Add((e, box));
                    }
                }
                catch (Exception e) { ErrorLogger.LogException(StringTable.GetString670(), StringTable.GetString697(), e); }
            }
            return res;
        }

        /// <summary>
        /// Axis-aligned box overlap with 0.1 ft slack on every side, so boxes that merely touch
        /// count as overlapping.
        /// </summary>
        static bool BoxesOverlap(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            return a.Min.X <= b.Max.X + 0.1 && a.Max.X >= b.Min.X - 0.1 &&
                   a.Min.Y <= b.Max.Y + 0.1 && a.Max.Y >= b.Min.Y - 0.1 &&
                   a.Min.Z <= b.Max.Z + 0.1 && a.Max.Z >= b.Min.Z - 0.1;
        }

        static bool IsColumn(Element e)
        {
            var cid = e?.Category?.Id;
            return cid != null && (cid == new Autodesk.Revit.DB.ElementId(BuiltInCategory.OST_StructuralColumns) || cid == new Autodesk.Revit.DB.ElementId(BuiltInCategory.OST_Columns));
        }

        /// <summary>
        /// Columns are ignored here because they are handled as spans along the axis.
        /// </summary>
        static bool IsInsideAny(XYZ centro, List<(Element elem, BoundingBoxXYZ box)> cajas, double tolAmp)
        {
            foreach (var (elem, bb) in cajas)
            {
                if (IsColumn(elem)) continue;
                if (IsInside(centro, bb, tolAmp)) return true;
            }
            return false;
        }

        /// <summary>
        /// Strict inequalities: a point lying exactly on the widened boundary is outside.
        /// </summary>
        static bool IsInside(XYZ centro, BoundingBoxXYZ bb, double tol)
        {
            return centro.X > bb.Min.X - tol && centro.X < bb.Max.X + tol &&
                   centro.Y > bb.Min.Y - tol && centro.Y < bb.Max.Y + tol &&
                   centro.Z > bb.Min.Z - tol && centro.Z < bb.Max.Z + tol;
        }

        /// <summary>
        /// For each column, the stretch of the axis its footprint covers. The footprint is sampled
        /// on three lines parallel to the axis, near each face of the band (0.002 m inside) and at
        /// its centre, and the results are joined. For off 0 and esp 0.12, the lines sit at -0.058,
        /// 0 and 0.058. Columns missed by all three lines are left out.
        /// </summary>
        static List<(double s1, double s2, double z1, double z2, Element hueco)> GetObstacleSpans(List<(Element elem, BoundingBoxXYZ box)> cb, XYZ origen, XYZ al, XYZ norm, double off, double esp, double zMurF)
        {
            var res = new List<(double, double, double, double, Element)>();
            var xy = new XYZ(origen.X, origen.Y, 0);
            foreach (var (elem, bb) in cb)
            {
                if (!IsColumn(elem)) continue;
                var col = ElementFootprint.FromElement(elem);
                if (col == null) continue;
                double s1 = double.MaxValue, s2 = double.MinValue;
                foreach (double sO in new[] { off - esp / 2.0 + 0.002, off, off + esp / 2.0 - 0.002 })
                {
                    var tr = col.IntersectRange(xy + norm * (sO / F2M), al, zMurF);
                    if (tr == null) continue;
                    s1 = Math.Min(s1, tr.Value.Item1 * F2M);
                    s2 = Math.Max(s2, tr.Value.Item2 * F2M);
                }
                if (s1 > s2) continue;
                res.Add((s1, s2, bb.Min.Z * F2M, bb.Max.Z * F2M, elem));
            }
            return res;
        }

        /// <summary>
        /// True when a straight wall runs within about 11.5° of the axis (cosine 0.98) and its
        /// centre line lies close enough across the axis to overlap the brick band. For a 0.2 m
        /// wall and esp 0.12, the limit is 0.16 m from the band centre.
        /// </summary>
        static bool IsParallelWall(Element el, XYZ origen, XYZ adir, XYZ nor, double off, double esp)
        {
            if (!(el is Wall w) || !(w.Location is LocationCurve lc) || !(lc.Curve is Line ln)) return false;
            var dw = new XYZ(ln.Direction.X, ln.Direction.Y, 0);
            if (dw.GetLength() < 1e-9 || Math.Abs(dw.Normalize().DotProduct(adir)) < 0.98) return false;
            var pn = ln.GetEndPoint(0);
            double sW = ((pn.X - origen.X) * nor.X + (pn.Y - origen.Y) * nor.Y) * F2M - off;
            return Math.Abs(sW) < (w.Width * F2M + esp) / 2.0;
        }

        /// <summary>
        /// Chooses the long direction and the up vector for each placement: header across the wall,
        /// Canto along the wall with up across it, Sardinel standing vertically, and stretcher by
        /// default. When the family's long side is its Y axis, the instance X is set to dir × up,
        /// so that the family's Y ends up along the intended direction.
        /// </summary>
        static (XYZ dir, XYZ up) GetOrientation(Colocacion cl, XYZ dirF, XYZ norF, bool alineadoX)
        {
            XYZ exf, ztf;
            switch (cl)
            {
                case Colocacion.Cabeza: exf = norF; ztf = XYZ.BasisZ; break;
                case Colocacion.Canto: exf = dirF; ztf = norF; break;
                case Colocacion.Sardinel: exf = XYZ.BasisZ; ztf = dirF; break;
                default: exf = dirF; ztf = XYZ.BasisZ; break;
            }
            return (alineadoX ? exf : exf.CrossProduct(ztf), ztf);
        }

        /// <summary>
        /// Strict box overlap between a box centred at p, with half sizes sx, sy and sz, and bb.
        /// </summary>
        static bool Overlaps(XYZ p, double sx, double sy, double sz, BoundingBoxXYZ bb)
        {
            return p.X + sx > bb.Min.X && p.X - sx < bb.Max.X &&
                   p.Y + sy > bb.Min.Y && p.Y - sy < bb.Max.Y &&
                   p.Z + sz > bb.Min.Z && p.Z - sz < bb.Max.Z;
        }
    }
}
