// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol { get; set; }
        /// <summary>Stand-in: the family's own geometry, before cuts and joins: the element's geometry here.</summary>
        public GeometryElement GetOriginalGeometry(Options options) => Geometry;
        public Element Host { get; set; }
        /// <summary>Whether the instance geometry differs from its type's (cuts, joins); none here.</summary>
        public bool HasModifiedGeometry() => false;
        public Structure.StructuralType StructuralType { get; set; }
        public Structure.StructuralMaterialType StructuralMaterialType { get; set; }
        public FamilyInstance SuperComponent { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;
        public Transform GetTransform() => Transform;
        public XYZ HandOrientation => Transform.BasisX;
        public MEPModel MEPModel { get; set; }
        public XYZ FacingOrientation { get; set; } = XYZ.BasisY;
        public bool CanFlipFacing { get; set; }
        public bool CanFlipHand { get; set; }
        public bool flipFacing() { if (!CanFlipFacing) return false; FacingOrientation = FacingOrientation.Negate(); return true; }
        /// <summary>Stand-in: the hand side follows the instance transform; flipping it is the host's work.</summary>
        public bool flipHand() => CanFlipHand;
        public Autodesk.Revit.DB.Mechanical.Space Space { get; set; }
        public Autodesk.Revit.DB.Architecture.Room Room { get; set; }
    public Transform GetTotalTransform() => Transform;

    public bool CanSplit { get; set; } = true;

    /// <summary>Stand-in: cuts the instance at a ratio of its height; the lower piece becomes a new instance of the same type, whose id is returned.</summary>
    public ElementId Split(double param)
    {
        var lower = Document.Add(new FamilyInstance { Symbol = Symbol, Category = Category, LevelId = LevelId, TypeId = TypeId, Name = Name, StructuralType = StructuralType });
        foreach (var p in Parameters) lower.Parameters.Add(p.Copy());
        if (BoundingBox != null)
        {
            double cutZ = BoundingBox.Min.Z + (BoundingBox.Max.Z - BoundingBox.Min.Z) * param;
            lower.BoundingBox = new BoundingBoxXYZ { Min = BoundingBox.Min, Max = new XYZ(BoundingBox.Max.X, BoundingBox.Max.Y, cutZ) };
            BoundingBox = new BoundingBoxXYZ { Min = new XYZ(BoundingBox.Min.X, BoundingBox.Min.Y, cutZ), Max = BoundingBox.Max };
        }
        return lower.Id;
    }
        /// <summary>Stand-in: the host gives the family's named references; here those a caller put in References (none by default).</summary>
        public System.Collections.Generic.IList<Reference> References { get; set; } = new System.Collections.Generic.List<Reference>();
        public System.Collections.Generic.IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType) => new System.Collections.Generic.List<Reference>(References);
        public Structure.StructuralInstanceUsage StructuralUsage { get; set; }
        public ElementId StructuralMaterialId { get; set; } = ElementId.InvalidElementId;
        public bool HandFlipped { get; set; }
        public bool FacingFlipped { get; set; }
    }
}
