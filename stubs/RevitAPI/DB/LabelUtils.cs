// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public static class LabelUtils
    {
        // The host gives the localized display name; here the enum's own name stands for it.
        public static string GetLabelFor(BuiltInCategory category) => category.ToString();
    }
}
