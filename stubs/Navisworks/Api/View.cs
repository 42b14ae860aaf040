// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
namespace Autodesk.Navisworks.Api
{
    /// <summary>Drawing is host-only work: focusing does nothing here.</summary>
    public class View
    {
        public void FocusOnCurrentSelection()
        {
        }
    }
}
