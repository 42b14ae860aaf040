// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public class Wall : HostObject
    {
        public WallType WallType { get; set; }
        public bool Flipped { get; private set; }
        public void Flip() { Flipped = !Flipped; }
        /// <summary>Stand-in: null unless a caller set one (the host gives it for curtain walls).</summary>
        public CurtainGrid CurtainGrid { get; set; }
        public StructuralWallUsage StructuralUsage { get; set; }
        public double Width => WallType?.Width ?? 0;
        public XYZ Orientation { get; set; } = XYZ.BasisY;
        /// <summary>The profile sketch of a wall drawn by profile; invalid for walls drawn by a line.</summary>
        public ElementId SketchId { get; set; } = ElementId.InvalidElementId;
        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural) => document.Add(new Wall { TypeId = wallTypeId, WallType = document.GetElement(wallTypeId) as WallType, LevelId = levelId, Location = new LocationCurve(curve) });

        /// <summary>Doors, windows and openings hosted by the wall; the stand-in finds the family instances whose Host is it.</summary>
        public System.Collections.Generic.IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(new FilteredElementCollector(Document).OfClass(typeof(FamilyInstance)), e => ((FamilyInstance)e).Host == this), e => e.Id));
        /// <summary>Puts a wall drawn by its profile into the document (normal taken as the profile's plane, unknown here).</summary>
        public static Wall Create(Document document, System.Collections.Generic.IList<Curve> profile, ElementId wallTypeId, ElementId levelId, bool structural) =>
        Create(document, profile, wallTypeId, levelId, structural, XYZ.BasisY);
        /// <summary>Puts a wall drawn by its profile into the document.</summary>
        public static Wall Create(Document document, System.Collections.Generic.IList<Curve> profile, ElementId wallTypeId, ElementId levelId, bool structural, XYZ normal) =>
        document.Add(new Wall { Location = profile.Count > 0 ? new LocationCurve(profile[0]) : null, TypeId = wallTypeId, LevelId = levelId, WallType = document.GetElement(wallTypeId) as WallType, Orientation = normal });
        public bool IsStackedWallMember { get; set; }
    }
}
