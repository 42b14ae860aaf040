// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class LinePatternElement : Element
    {
        /// <summary>The solid line pattern has a fixed id of its own (stand-in value).</summary>
        public static ElementId GetSolidPatternId() => new ElementId(-3000010L);
        public static LinePatternElement GetLinePatternElementByName(Document document, string name) =>
            System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<LinePatternElement>(new FilteredElementCollector(document).OfClass(typeof(LinePatternElement))), e => e.Name == name);
    }
}
