// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.Creation
{
    /// <summary>The host's element factory; nothing is created here.</summary>
    public class Document
    {
    }
}
