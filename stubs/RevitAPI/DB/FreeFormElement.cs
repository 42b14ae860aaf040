// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>A free-form solid of a family document; the stand-in keeps the solid it was made from.</summary>
    public class FreeFormElement : GenericForm
    {
        public Solid Solid { get; private set; }
        public static FreeFormElement Create(Document document, Solid solid) => document.Add(new FreeFormElement { Solid = solid });
    }
}
