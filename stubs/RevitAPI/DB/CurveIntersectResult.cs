// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class CurveIntersectResult : IDisposable
    {
        private readonly List<CurveOverlapPoint> _overlaps;
        public CurveIntersectResult(SetComparisonResult result, List<CurveOverlapPoint> overlaps) { Result = result; _overlaps = overlaps; }
        public SetComparisonResult Result { get; }
        public IList<CurveOverlapPoint> GetOverlaps() => _overlaps;
        public void Dispose() { }
    }
}
