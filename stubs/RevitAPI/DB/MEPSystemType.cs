// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>Base of the piping and mechanical system types.</summary>
    public class MEPSystemType : ElementType
    {
        public MEPSystemClassification SystemClassification { get; set; }
    }
}
