// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Floor : HostObject
    {
        public ElementId FloorTypeId { get; set; } = ElementId.InvalidElementId;
        public FloorType FloorType => Document?.GetElement(FloorTypeId) as FloorType;
        public IList<CurveLoop> Profile { get; private set; } = new List<CurveLoop>();
    
        /// <summary>Stand-in: puts a floor holding its profile into the document.</summary>
        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            var floor = document.Add(new Floor { Profile = profile, FloorTypeId = floorTypeId, LevelId = levelId });
            floor.Category = new Category { Id = new ElementId(BuiltInCategory.OST_Floors) };
            return floor;
        }
    
        /// <summary>Stand-in: the slope is the host's work; the floor holds its profile only.</summary>
        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId, bool isStructural, Line slopeArrow, double slope) =>
            Create(document, profile, floorTypeId, levelId);

        public SlabShapeEditor GetSlabShapeEditor() => new SlabShapeEditor();
        public SlabShapeEditor SlabShapeEditor { get; } = new SlabShapeEditor();
    }
}
