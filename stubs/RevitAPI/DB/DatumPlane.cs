// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class DatumPlane : Element
    {
        private readonly System.Collections.Generic.HashSet<(DatumEnds, long)> _bubbles = new System.Collections.Generic.HashSet<(DatumEnds, long)>();
        public bool IsBubbleVisibleInView(DatumEnds datumEnd, View view) => _bubbles.Contains((datumEnd, view.Id.Value));
        public void ShowBubbleInView(DatumEnds datumEnd, View view) => _bubbles.Add((datumEnd, view.Id.Value));
        public void HideBubbleInView(DatumEnds datumEnd, View view) => _bubbles.Remove((datumEnd, view.Id.Value));
    }
}
