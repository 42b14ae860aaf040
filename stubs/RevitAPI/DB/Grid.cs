// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Grid : DatumPlane
    {
        public Curve Curve { get; set; }

        public static Grid Create(Document document, Line line) => document.Add(new Grid { Curve = line });
    }
}
