// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class FillPatternElement : Element
    {
        public FillPattern GetFillPattern() => Pattern;
        public FillPattern Pattern { get; set; } = new FillPattern();
    }
}
