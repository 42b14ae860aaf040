// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Lookup by name returns the first element in the in-memory document whose name and pattern
    /// target both match.
    /// </summary>
    public class FillPatternElement : Element
    {
        public FillPattern GetFillPattern() => Pattern;
        public FillPattern Pattern { get; set; } = new FillPattern();
        public static FillPatternElement GetFillPatternElementByName(Document document, FillPatternTarget target, string name) =>
            System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<FillPatternElement>(new FilteredElementCollector(document)), e => e.Name == name && e.Pattern.Target == target);
        public static FillPatternElement Create(Document document, FillPattern fillPattern) => (FillPatternElement)document.Add(new FillPatternElement { Name = fillPattern.Name, Pattern = fillPattern });
        public void SetFillPattern(FillPattern fillPattern) => Pattern = fillPattern;
    }
}
