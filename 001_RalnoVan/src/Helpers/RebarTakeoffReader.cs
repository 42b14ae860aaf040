/*
 * Reads what a schedule or a fabrication file needs from one rebar set: its mark (from the named
 * parameter, falling back to the built-in Mark), bar type and nominal diameter in millimetres,
 * shape name, number of bars, the length of one bar and its straight segments in millimetres, the
 * host name and the partition. Lengths come from the centre line: with bends and hooks when the
 * cutting length is asked for, else the straight legs only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace RalnoVan.Helpers
{
    public sealed class RebarTakeoffReader
    {
        private const double FtToMm = 304.8;
        private readonly Document _doc;

        public RebarTakeoffReader(Document doc) { _doc = doc; }

        /// <summary>One rebar set as read for the takeoff.</summary>
        public sealed class TakeoffItem
        {
            public string Mark { get; set; } = "";
            public string BarTypeName { get; set; } = "";
            public double DiameterMm { get; set; }
            public string ShapeName { get; set; } = "";
            public int Count { get; set; } = 1;
            public double LengthMm { get; set; }
            public List<double> SegmentsMm { get; set; } = new List<double>();
            /// <summary>Turn between one straight leg and the next, in degrees (0 for a straight bar).</summary>
            public List<double> BendAnglesDeg { get; set; } = new List<double>();
            public string HostName { get; set; } = "";
            public string Partition { get; set; } = "";
        }

        public TakeoffItem Read(Rebar rebar, string markParameter, bool cuttingLength = true)
        {
            var type = _doc.GetElement(rebar.GetTypeId()) as RebarBarType;
            var host = _doc.GetElement(rebar.GetHostId());
            // Straight legs only (hooks and bend radii suppressed) give the segment dimensions.
            IList<Curve> legs = rebar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
            IList<Curve> full = cuttingLength
                ? rebar.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, 0)
                : legs;
            return new TakeoffItem
            {
                Mark = ReadMark(rebar, markParameter),
                BarTypeName = type?.Name ?? "",
                DiameterMm = Math.Round((type?.BarNominalDiameter ?? 0) * FtToMm, 1),
                ShapeName = _doc.GetElement(rebar.GetShapeId())?.Name ?? "",
                Count = Math.Max(1, rebar.NumberOfBarPositions),
                LengthMm = Math.Round(full.Sum(c => c.Length) * FtToMm, 0),
                SegmentsMm = legs.Select(c => Math.Round(c.Length * FtToMm, 0)).ToList(),
                BendAnglesDeg = Bends(legs),
                HostName = host?.Name ?? "",
                Partition = rebar.get_Parameter(BuiltInParameter.NUMBER_PARTITION_PARAM)?.AsString() ?? "",
            };
        }

        private static List<double> Bends(IList<Curve> legs)
        {
            var angles = new List<double>();
            for (int i = 0; i + 1 < legs.Count; i++)
            {
                XYZ u = (legs[i].GetEndPoint(1) - legs[i].GetEndPoint(0)).Normalize();
                XYZ v = (legs[i + 1].GetEndPoint(1) - legs[i + 1].GetEndPoint(0)).Normalize();
                double cos = Math.Max(-1.0, Math.Min(1.0, u.DotProduct(v)));
                angles.Add(Math.Round(Math.Acos(cos) * 180.0 / Math.PI, 0));
            }
            return angles;
        }

        private static string ReadMark(Rebar rebar, string markParameter)
        {
            Parameter? p = string.IsNullOrWhiteSpace(markParameter) ? null : rebar.LookupParameter(markParameter);
            p ??= rebar.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            if (p == null || !p.HasValue) return "";
            return (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString())?.Trim() ?? "";
        }
    }
}
