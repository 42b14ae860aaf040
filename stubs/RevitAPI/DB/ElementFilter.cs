// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>Base of element filters; the stand-in collector asks each one whether an element passes.</summary>
    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
    }
}
