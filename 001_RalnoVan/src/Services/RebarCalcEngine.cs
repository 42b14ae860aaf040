/*
 * The sloped-beam rebar engine behind CmdInclinedBeamRebar. Beams whose location lines meet end to
 * end on one straight line form a group (a continuous beam); each beam of a group gets its bars in
 * the beam's own frame, so on a slope the longitudinal bars follow the slope and the stirrups
 * stand square to the beam axis. The location line is taken as the top centre line of the beam
 * (Revit's default top justification); the section is the type's b and h, else the bounding box.
 * All lengths of BeamRebarConfig are millimetres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Helpers;
using RalnoVan.Models;
using RebarPlacement;

namespace RalnoVan.Services
{
    public sealed class RebarCalcEngine
    {
        private const double MmToFt = 1.0 / 304.8;
        private const double Tol = 1e-3;

        private readonly Document _doc;
        private readonly bool _detalle;

        /// <param name="detalle">Logs every bar layer placed when true.</param>
        public RebarCalcEngine(Document doc, bool detalle)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _detalle = detalle;
        }

        /// <summary>
        /// Minimum clear spacing between longitudinal bars, in mm: the larger of 25 mm and the
        /// largest main bar diameter the config names; bar types missing from the project count as 0.
        /// </summary>
        public double CalcularEspaciadoMinimo(Element beam, BeamRebarConfig c)
        {
            if (beam == null) throw new ArgumentNullException(nameof(beam));
            double db = new[] { c.TopMainDiameter, c.TopAddDiameter, c.BotMainDiameter, c.BotAddDiameter }
                .Select(n => DialogExtensions.FindRebarBarType(_doc, n))
                .Where(t => t != null)
                .Select(t => t.BarModelDiameter / MmToFt)
                .DefaultIfEmpty(0)
                .Max();
            return Math.Max(25.0, db);
        }

        /// <summary>
        /// Splits the beams into continuous runs: two beams join when an end of one meets an end of
        /// the other and both lines are collinear. Beams without a location line stay alone.
        /// </summary>
        public static List<List<Element>> GroupBeams(List<Element> beams)
        {
            var grupos = new List<List<Element>>();
            var pendientes = new List<Element>(beams.Where(b => b != null));
            while (pendientes.Count > 0)
            {
                var grupo = new List<Element> { pendientes[0] };
                pendientes.RemoveAt(0);
                bool crecio = true;
                while (crecio)
                {
                    crecio = false;
                    for (int i = pendientes.Count - 1; i >= 0; i--)
                    {
                        if (grupo.Any(g => Continuas(g, pendientes[i])))
                        {
                            grupo.Add(pendientes[i]);
                            pendientes.RemoveAt(i);
                            crecio = true;
                        }
                    }
                }
                grupos.Add(grupo);
            }
            return grupos;
        }

        private static bool Continuas(Element a, Element b)
        {
            if (!(a.Location is LocationCurve la) || !(b.Location is LocationCurve lb)) return false;
            XYZ a0 = la.Curve.GetEndPoint(0), a1 = la.Curve.GetEndPoint(1);
            XYZ b0 = lb.Curve.GetEndPoint(0), b1 = lb.Curve.GetEndPoint(1);
            bool tocan = a0.DistanceTo(b0) < Tol || a0.DistanceTo(b1) < Tol || a1.DistanceTo(b0) < Tol || a1.DistanceTo(b1) < Tol;
            if (!tocan) return false;
            XYZ da = (a1 - a0).Normalize(), dbv = (b1 - b0).Normalize();
            return da.CrossProduct(dbv).GetLength() < Tol;
        }

        /// <summary>Places the config's bars on every beam of the group.</summary>
        public void GenerateGroup(List<Element> group, BeamRebarConfig c)
        {
            foreach (var beam in group)
                ArmarViga(beam, c);
        }

        private void ArmarViga(Element beam, BeamRebarConfig c)
        {
            if (!(beam.Location is LocationCurve lc))
                throw new InvalidOperationException($"Beam {beam.Id} has no location line.");
            XYZ p1 = lc.Curve.GetEndPoint(0), p2 = lc.Curve.GetEndPoint(1);
            double largo = p1.DistanceTo(p2);
            if (largo < 0.1) throw new InvalidOperationException($"Beam {beam.Id} is too short.");

            // Beam frame: t along the axis (up or down the slope), lat horizontal across, up square
            // to both in the vertical plane of the beam.
            XYZ t = (p2 - p1).Normalize();
            XYZ lat = t.CrossProduct(XYZ.BasisZ);
            if (lat.IsZeroLength()) throw new InvalidOperationException($"Beam {beam.Id} is vertical.");
            lat = lat.Normalize();
            XYZ up = lat.CrossProduct(t).Normalize();
            if (up.Z < 0) up = -up;

            Seccion(beam, t, largo, out double b, out double h);
            double cover = c.Cover * MmToFt;
            double medioAncho = b / 2 - cover;
            if (medioAncho <= 0 || h <= 2 * cover)
                throw new InvalidOperationException($"Beam {beam.Id}: the cover leaves no room for bars.");

            RebarBarType topMain = DialogExtensions.FindRebarBarType(_doc, c.TopMainDiameter);
            RebarBarType botMain = DialogExtensions.FindRebarBarType(_doc, c.BotMainDiameter);
            double dTop = topMain?.BarModelDiameter ?? 0, dBot = botMain?.BarModelDiameter ?? 0;
            double cuarto = largo / 4;

            // Top layers hang one cover under the top line, bottom layers sit one cover over the soffit.
            Capa(beam, topMain, c.TopMainCount, c.TopMainShape, p1, largo, t, lat, up, medioAncho, -cover, cover, largo - cover);
            var topAdd = DialogExtensions.FindRebarBarType(_doc, c.TopAddDiameter);
            Capa(beam, topAdd, c.TopAddCount, c.TopAddShape, p1, largo, t, lat, up, medioAncho, -cover - dTop, cover, cuarto);
            Capa(beam, topAdd, c.TopAddCount, c.TopAddShape, p1, largo, t, lat, up, medioAncho, -cover - dTop, largo - cuarto, largo - cover);
            Capa(beam, botMain, c.BotMainCount, c.BotMainShape, p1, largo, t, lat, up, medioAncho, -h + cover, cover, largo - cover);
            var botAdd = DialogExtensions.FindRebarBarType(_doc, c.BotAddDiameter);
            Capa(beam, botAdd, c.BotAddCount, c.BotAddShape, p1, largo, t, lat, up, medioAncho, -h + cover + dBot, cuarto, largo - cuarto);

            RebarBarType estribo = DialogExtensions.FindRebarBarType(_doc, c.StirrupDiameter);
            if (estribo == null) return;
            foreach (double s in DialogExtensions.ComputeSpacingPositions(c.StirrupSpacing, c.StirrupBothSides, largo, cover))
            {
                XYZ o = p1 + t * s;
                XYZ a = o - lat * medioAncho - up * (h - cover), bq = o + lat * medioAncho - up * (h - cover);
                XYZ cc = o + lat * medioAncho - up * cover, d = o - lat * medioAncho - up * cover;
                var lazo = new List<Curve> { Line.CreateBound(a, bq), Line.CreateBound(bq, cc), Line.CreateBound(cc, d), Line.CreateBound(d, a) };
                var r = Rebar.CreateFromCurves(_doc, RebarStyle.StirrupTie, estribo, null, null, beam, t, lazo,
                    RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
                DialogExtensions.AssignRebarShape(r, _doc, c.StirrupShape);
            }
        }

        /// <summary>One layer of straight bars parallel to the axis, spread across the width.</summary>
        private void Capa(Element beam, RebarBarType tipo, int n, string forma, XYZ p1, double largo,
            XYZ t, XYZ lat, XYZ up, double medioAncho, double altura, double desde, double hasta)
        {
            if (tipo == null || n <= 0 || hasta - desde < 0.01) return;
            for (int i = 0; i < n; i++)
            {
                double y = n == 1 ? 0 : -medioAncho + 2 * medioAncho * i / (n - 1);
                XYZ baseP = p1 + lat * y + up * altura;
                var barra = new List<Curve> { Line.CreateBound(baseP + t * desde, baseP + t * hasta) };
                var r = Rebar.CreateFromCurves(_doc, RebarStyle.Standard, tipo, null, null, beam, lat, barra,
                    RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
                DialogExtensions.AssignRebarShape(r, _doc, forma);
            }
            if (_detalle) Log.Debug($"RebarCalcEngine: {n} x {tipo.Name} on {beam.Id} from {desde:F3} to {hasta:F3} ft");
        }

        /// <summary>Width b and depth h square to the axis, in feet.</summary>
        private void Seccion(Element beam, XYZ t, double largo, out double b, out double h)
        {
            Element tipo = _doc.GetElement(beam.GetTypeId());
            b = Doble(tipo, "b") ?? Doble(beam, "b") ?? 0;
            h = Doble(tipo, "h") ?? Doble(beam, "h") ?? 0;
            if (b > 0 && h > 0) return;
            BoundingBoxXYZ box = beam.get_BoundingBox(null)
                ?? throw new InvalidOperationException($"Beam {beam.Id} has no section size.");
            XYZ lat = t.CrossProduct(XYZ.BasisZ).Normalize();
            XYZ ext = box.Max - box.Min;
            if (b <= 0) b = Math.Abs(ext.X * lat.X) + Math.Abs(ext.Y * lat.Y);
            // The box height holds the rise of the axis plus the depth measured plumb (h / cos).
            double cos = Math.Sqrt(t.X * t.X + t.Y * t.Y);
            if (h <= 0) h = Math.Max(0, ext.Z - largo * Math.Abs(t.Z)) * cos;
        }

        private static double? Doble(Element e, string nombre)
        {
            var p = e?.LookupParameter(nombre);
            if (p == null || !p.HasValue || p.StorageType != StorageType.Double) return null;
            double v = p.AsDouble();
            return v > 0 ? v : (double?)null;
        }
    }
}
