// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    /// <summary>The host's element factory: what it makes goes into the document; fittings are the host's work (none here).</summary>
    public class Document
    {
        private readonly Autodesk.Revit.DB.Document _document;

        public Document(Autodesk.Revit.DB.Document document) { _document = document; }

        /// <summary>Places a face-based instance at the point on the referenced face (or plane), oriented along the direction.</summary>
        public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol) =>
            _document.Add(new FamilyInstance { Symbol = symbol, TypeId = symbol?.Id ?? ElementId.InvalidElementId, Location = new LocationPoint(location) });

        /// <summary>A reference plane through three points; its normal follows the right-hand rule from bubble end to free end to the third point.</summary>
        public ReferencePlane NewReferencePlane2(XYZ bubbleEnd, XYZ freeEnd, XYZ thirdPnt, View pView) =>
            _document.Add(new ReferencePlane { BubbleEnd = bubbleEnd, FreeEnd = freeEnd, Normal = (freeEnd - bubbleEnd).CrossProduct(thirdPnt - bubbleEnd).Normalize(), OwnerViewId = pView?.Id ?? ElementId.InvalidElementId });

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve) =>
            _document.Add(new DetailCurve { GeometryCurve = geometryCurve, OwnerViewId = view?.Id ?? ElementId.InvalidElementId });

        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane) =>
            _document.Add(new ModelCurve { GeometryCurve = geometryCurve });

        /// <summary>Places an instance of the type at the point on the level.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, Autodesk.Revit.DB.Structure.StructuralType structuralType)
        {
            var instance = _document.Add(new FamilyInstance { Symbol = symbol, TypeId = symbol?.Id ?? ElementId.InvalidElementId, LevelId = level?.Id ?? ElementId.InvalidElementId, StructuralType = structuralType });
            instance.Location = new LocationPoint(location);
            instance.Category = symbol?.Category;
            return instance;
        }

        /// <summary>A reducer between two connectors is the host's work: the stand-in makes none.</summary>
        public FamilyInstance NewTransitionFitting(Connector connector1, Connector connector2) =>
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("No fitting can be routed here.");

        /// <summary>Routing a fitting between connectors is the host's work: the stand-in makes none.</summary>
        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2) =>
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("No fitting can be routed here.");


        /// <summary>A union between two connectors is the host's work: the stand-in makes none.</summary>
        public FamilyInstance NewUnionFitting(Connector connector1, Connector connector2) =>
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("No fitting can be routed here.");

        public Dimension NewDimension(View view, Line line, ReferenceArray references) => _document.Add(new Dimension { OwnerViewId = view.Id, Curve = line });
        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType) => _document.Add(new Dimension { OwnerViewId = view.Id, Curve = line, TypeId = dimensionType.Id });
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, Autodesk.Revit.DB.Structure.StructuralType structuralType) => _document.Add(new FamilyInstance { Symbol = symbol, TypeId = symbol.Id, Host = host, LevelId = level?.Id ?? ElementId.InvalidElementId, StructuralType = structuralType, Location = new LocationPoint(location) });
        public SpotDimension NewSpotElevation(View view, Reference reference, XYZ origin, XYZ bend, XYZ end, XYZ refPt, bool hasLeader) => _document.Add(new SpotDimension { OwnerViewId = view.Id });
        public Autodesk.Revit.DB.Architecture.RoomTag NewRoomTag(LinkElementId roomId, UV point, ElementId viewId) => _document.Add(new Autodesk.Revit.DB.Architecture.RoomTag { OwnerViewId = viewId });
        public Autodesk.Revit.DB.Architecture.Room NewRoom(Level level, UV point) => _document.Add(new Autodesk.Revit.DB.Architecture.Room { Level = level, LevelId = level.Id });
        public Autodesk.Revit.DB.Architecture.Room NewRoom(Phase phase) => _document.Add(new Autodesk.Revit.DB.Architecture.Room());
        public Autodesk.Revit.DB.Architecture.Room NewRoom(Autodesk.Revit.DB.Architecture.Room room, PlanCircuit circuit) => room ?? _document.Add(new Autodesk.Revit.DB.Architecture.Room());
        public FamilyInstance NewFamilyInstance(XYZ origin, FamilySymbol symbol, View specView) => _document.Add(new FamilyInstance { Symbol = symbol, TypeId = symbol.Id, OwnerViewId = specView.Id, Location = new LocationPoint(origin) });
        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, Autodesk.Revit.DB.Structure.StructuralType structuralType) => _document.Add(new FamilyInstance { Symbol = symbol, TypeId = symbol.Id, LevelId = level?.Id ?? ElementId.InvalidElementId, StructuralType = structuralType, Location = new LocationCurve(curve) });
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Autodesk.Revit.DB.Structure.StructuralType structuralType) => _document.Add(new FamilyInstance { Symbol = symbol, TypeId = symbol.Id, StructuralType = structuralType, Location = new LocationPoint(location) });
        /// <summary>The older API's floor: one loop of curves, the type and the level.</summary>
        public Floor NewFloor(CurveArray profile, FloorType floorType, Level level, bool structural)
        {
            var loop = new CurveLoop();
            foreach (Curve c in profile) loop.Append(c);
            return Floor.Create(_document, new System.Collections.Generic.List<CurveLoop> { loop }, floorType.Id, level.Id);
        }
        /// <summary>Stand-in: cutting openings is the host's work; an opening element is returned without a document.</summary>
        /// <summary>An opening cut by a profile through a floor, ceiling or roof.</summary>
        public Autodesk.Revit.DB.Opening NewOpening(Autodesk.Revit.DB.Element hostElement, Autodesk.Revit.DB.CurveArray profile, bool bPerpendicularFace) => _document.Add(new Autodesk.Revit.DB.Opening());
        public Autodesk.Revit.DB.Opening NewOpening(Autodesk.Revit.DB.Wall wall, Autodesk.Revit.DB.XYZ pntStart, Autodesk.Revit.DB.XYZ pntEnd) => new Autodesk.Revit.DB.Opening { IsRectBoundary = true };
        public ExtrusionRoof NewExtrusionRoof(CurveArray profile, ReferencePlane refPlane, Level level, RoofType roofType, double extrusionStart, double extrusionEnd) => _document.Add(new ExtrusionRoof { TypeId = roofType.Id, LevelId = level.Id });
        public FootPrintRoof NewFootPrintRoof(CurveArray footPrint, Level level, RoofType roofType, out ModelCurveArray footPrintToModelCurvesMapping) { footPrintToModelCurvesMapping = new ModelCurveArray(); return _document.Add(new FootPrintRoof { TypeId = roofType.Id, LevelId = level.Id }); }
        public Group NewGroup(System.Collections.Generic.ICollection<ElementId> elementIds) => _document.Add(new Group());
        public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View pView) => _document.Add(new ReferencePlane { BubbleEnd = bubbleEnd, FreeEnd = freeEnd, Normal = (freeEnd - bubbleEnd).CrossProduct(cutVec).Normalize(), OwnerViewId = pView?.Id ?? ElementId.InvalidElementId });
        /// <summary>Boundary lines are the host's sketch work: none are made here.</summary>
        public ModelCurveArray NewRoomBoundaryLines(SketchPlane sketchPlane, CurveArray curves, View pView) => new ModelCurveArray();
        public ModelCurveArray NewSpaceBoundaryLines(SketchPlane sketchPlane, CurveArray curves, View pView) => new ModelCurveArray();
        public Autodesk.Revit.DB.Mechanical.Space NewSpace(Level level, UV point) => _document.Add(new Autodesk.Revit.DB.Mechanical.Space { LevelId = level.Id });
        public Autodesk.Revit.DB.Opening NewOpening(Level bottomLevel, Level topLevel, CurveArray profile) => _document.Add(new Autodesk.Revit.DB.Opening());
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, XYZ referenceDirection, Element host, Autodesk.Revit.DB.Structure.StructuralType structuralType) => _document.Add(new FamilyInstance { Symbol = symbol, TypeId = symbol.Id, Host = host, StructuralType = structuralType, Location = new LocationPoint(location) });
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Autodesk.Revit.DB.Structure.StructuralType structuralType) => _document.Add(new FamilyInstance { Symbol = symbol, TypeId = symbol.Id, Host = host, StructuralType = structuralType, Location = new LocationPoint(location) });
    }
}
