// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ViewSet : System.Collections.Generic.List<View>
    {
        public bool Insert(View view) { if (view == null || Contains(view)) return false; Add(view); return true; }
    }
}
