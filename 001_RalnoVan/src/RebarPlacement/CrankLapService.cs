/*
 * Joins picked bars two by two with a cranked lap: the second bar of each pair is moved back
 * over the end of the first by the lap length (diameters x TraslapeDiametros), one bar diameter
 * (plus the clearance) to the side, and returns to its own line through a crank of slope 1:N.
 * The cranked bar is created on the second bar's host with its bar type; the old bar is deleted.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Models;

namespace RebarPlacement
{
    public sealed class CrankLapService
    {
        private const double MmToFt = 1.0 / 304.8;

        private readonly Document _doc;
        private readonly CrankLapConfig _cfg;

        public CrankLapService(Document doc, CrankLapConfig? cfg = null)
        {
            _doc = doc;
            _cfg = cfg ?? new CrankLapConfig();
        }

        /// <summary>
        /// Centre line of a bar running from <paramref name="start"/> to <paramref name="end"/>
        /// once it is lapped onto the end <paramref name="lapEnd"/> of the previous bar: lap leg
        /// beside the previous bar, crank back to the line, then the rest of the bar.
        /// </summary>
        private static List<XYZ> CrankedPath(XYZ lapEnd, XYZ end, XYZ side, double lap, double offset, double slope)
        {
            XYZ dir = (end - lapEnd).Normalize();
            double run = offset * slope;
            return new List<XYZ>
            {
                lapEnd - dir * lap + side * offset,
                lapEnd + side * offset,
                lapEnd + dir * run,
                end
            };
        }

        public void ApplyCrankLap(IList<Rebar> rebars)
        {
            for (int i = 0; i + 1 < rebars.Count; i++)
            {
                Rebar first = rebars[i];
                Rebar second = rebars[i + 1];
                Rebar? cranked = CrankOnto(first, second);
                if (cranked != null) rebars[i + 1] = cranked;
            }
        }

        private Rebar? CrankOnto(Rebar first, Rebar second)
        {
            Curve? a = FirstCurve(first);
            Curve? b = FirstCurve(second);
            if (a == null || b == null) return null;

            // The end of the first bar nearest the second bar is where the lap sits; the far end
            // of the second bar stays where it is.
            XYZ b0 = b.GetEndPoint(0), b1 = b.GetEndPoint(1);
            XYZ a0 = a.GetEndPoint(0), a1 = a.GetEndPoint(1);
            double d00 = a0.DistanceTo(b0), d01 = a0.DistanceTo(b1), d10 = a1.DistanceTo(b0), d11 = a1.DistanceTo(b1);
            double min = Math.Min(Math.Min(d00, d01), Math.Min(d10, d11));
            XYZ lapEnd = (min == d00 || min == d01) ? a0 : a1;
            XYZ far = (min == d00 || min == d10) ? b1 : b0;
            if (lapEnd.DistanceTo(far) < 1e-9) return null;

            var barType = _doc.GetElement(second.GetTypeId()) as RebarBarType;
            Element? host = _doc.GetElement(second.GetHostId());
            if (barType == null || host == null) return null;

            double dia = barType.BarNominalDiameter;
            double lap = _cfg.TraslapeDiametros * dia;
            double offset = dia + _cfg.HolguraMm * MmToFt;

            XYZ dir = (far - lapEnd).Normalize();
            XYZ side = dir.CrossProduct(XYZ.BasisZ);
            if (side.IsZeroLength()) side = dir.CrossProduct(XYZ.BasisX);
            side = side.Normalize();

            List<XYZ> pts = CrankedPath(lapEnd, far, side, lap, offset, _cfg.Pendiente);
            var curves = new List<Curve>();
            for (int k = 0; k + 1 < pts.Count; k++)
                curves.Add(Line.CreateBound(pts[k], pts[k + 1]));

            XYZ normal = dir.CrossProduct(side).Normalize();
            Rebar created = Rebar.CreateFromCurves(_doc, RebarStyle.Standard, barType, null, null, host,
                normal, curves, RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
            _doc.Delete(second.Id);
            RebarLogger.LogInfo($"CrankLapService: bar {second.Id} cranked onto {first.Id}");
            return created;
        }

        private static Curve? FirstCurve(Rebar rebar)
        {
            IList<Curve> curves = rebar.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
            return curves.Count > 0 ? curves[0] : null;
        }
    }
}
