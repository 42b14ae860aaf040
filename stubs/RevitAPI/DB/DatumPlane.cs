// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class DatumPlane : Element
    {
        private readonly System.Collections.Generic.HashSet<(DatumEnds, long)> _bubbles = new System.Collections.Generic.HashSet<(DatumEnds, long)>();
        public bool IsBubbleVisibleInView(DatumEnds datumEnd, View view) => _bubbles.Contains((datumEnd, view.Id.Value));
        public void ShowBubbleInView(DatumEnds datumEnd, View view) => _bubbles.Add((datumEnd, view.Id.Value));
        public void HideBubbleInView(DatumEnds datumEnd, View view) => _bubbles.Remove((datumEnd, view.Id.Value));
        private readonly System.Collections.Generic.Dictionary<(DatumEnds, long), DatumExtentType> _extents = new System.Collections.Generic.Dictionary<(DatumEnds, long), DatumExtentType>();
        public DatumExtentType GetDatumExtentTypeInView(DatumEnds datumEnd, View view) => _extents.TryGetValue((datumEnd, view.Id.Value), out var t) ? t : DatumExtentType.Model;
        public void SetDatumExtentType(DatumEnds datumEnd, View view, DatumExtentType extentMode) => _extents[(datumEnd, view.Id.Value)] = extentMode;
        /// <summary>Stand-in: the datum's curves in a view are the host's; none here.</summary>
        public System.Collections.Generic.IList<Curve> GetCurvesInView(DatumExtentType extentMode, View view) => new System.Collections.Generic.List<Curve>();
        /// <summary>
        /// Empty body, so the curve is not kept and GetCurvesInView still returns none; Revit
        /// changes the datum's extent in that view.
        /// </summary>
        public void SetCurveInView(DatumExtentType extentMode, View view, Curve curve) { }
    }
}
