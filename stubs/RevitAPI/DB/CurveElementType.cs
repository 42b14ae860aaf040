// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum CurveElementType { Invalid = -1, ModelCurve = 0, DetailCurve = 1, SymbolicCurve = 2, ReferenceLine = 3, RoomSeparation = 4, AreaSeparation = 5, SpaceSeparation = 6 }
}
