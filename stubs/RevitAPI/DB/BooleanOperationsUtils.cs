// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public static class BooleanOperationsUtils
    {
        /// <summary>Geometry booleans are the host's work: the stand-in answers an empty solid.</summary>
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType) => new Solid();
        /// <summary>Stand-in: geometry booleans are the host's work; the original solid stays as it was.</summary>
        public static void ExecuteBooleanOperationModifyingOriginalSolid(Solid solid0, Solid solid1, BooleanOperationsType booleanType) { }
        /// <summary>Stand-in: cutting is the host's work; the solid comes back whole.</summary>
        public static Solid CutWithHalfSpace(Solid solid, Plane plane) => solid;
    }
}
