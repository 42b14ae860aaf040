// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ViewSection : View
    {
        public static ViewSection CreateDetail(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox) => document.Add(new ViewSection { TypeId = viewFamilyTypeId, CropBox = sectionBox, ViewType = ViewType.Detail });
        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox) => document.Add(new ViewSection { TypeId = viewFamilyTypeId, CropBox = sectionBox, ViewType = ViewType.Section });
    }
}
