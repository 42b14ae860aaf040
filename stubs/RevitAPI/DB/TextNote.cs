// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class TextNote : TextElement
    {
        public TextNoteType TextNoteType => Document?.GetElement(TypeId) as TextNoteType;
        /// <summary>
        /// Fixed limits in this stub; Revit derives both from the note's type.
        /// </summary>
        public double GetMinimumAllowedWidth() => 0.002;
        public double GetMaximumAllowedWidth() => 6.0;
        private readonly System.Collections.Generic.List<Leader> _leaders = new System.Collections.Generic.List<Leader>();
        /// <summary>
        /// The leader type argument is ignored in this stub.
        /// </summary>
        public Leader AddLeader(TextNoteLeaderTypes leaderType) { var l = new Leader(); _leaders.Add(l); return l; }
        public void RemoveLeaders() => _leaders.Clear();
        public System.Collections.Generic.IList<Leader> GetLeaders() => _leaders;
        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options) => document.Add(new TextNote { OwnerViewId = viewId, Coord = position, Text = text, TypeId = options?.TypeId ?? ElementId.InvalidElementId });
        public static TextNote Create(Document document, ElementId viewId, XYZ position, double width, string text, TextNoteOptions options) => document.Add(new TextNote { OwnerViewId = viewId, Coord = position, Width = width, Text = text, TypeId = options?.TypeId ?? ElementId.InvalidElementId });

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId) =>
            document.Add(new TextNote { Text = text, Coord = position, OwnerViewId = viewId, TypeId = typeId });
        public static TextNote Create(Document document, ElementId viewId, XYZ position, double width, string text, ElementId typeId) => document.Add(new TextNote { OwnerViewId = viewId, Coord = position, Width = width, Text = text, TypeId = typeId });
    }
}
