// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class FillPatternElement : Element
    {
        public FillPattern GetFillPattern() => Pattern;
        public FillPattern Pattern { get; set; } = new FillPattern();
        public void SetFillPattern(FillPattern fillPattern) => Pattern = fillPattern;
        public static FillPatternElement Create(Document document, FillPattern fillPattern) => document.Add(new FillPatternElement { Pattern = fillPattern, Name = fillPattern.Name });
        public static FillPatternElement GetFillPatternElementByName(Document document, FillPatternTarget target, string name)
        {
            foreach (var e in document.Elements)
                if (e is FillPatternElement f && f.Pattern.Target == target && f.Name == name) return f;
            return null;
        }
    }
}
