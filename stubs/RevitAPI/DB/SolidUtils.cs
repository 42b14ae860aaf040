// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public static class SolidUtils
    {
        /// <summary>A copy carrying the same measures; the box is moved by the transform.</summary>
        public static Solid CreateTransformed(Solid solid, Transform transform)
        {
            var copy = Clone(solid);
            if (solid.BoundingBox?.Min != null && solid.BoundingBox.Max != null)
                copy.BoundingBox = new BoundingBoxXYZ { Min = transform.OfPoint(solid.BoundingBox.Min), Max = transform.OfPoint(solid.BoundingBox.Max) };
            return copy;
        }
        /// <summary>A copy with the same measures, faces and edges.</summary>
        public static Solid Clone(Solid solid)
        {
            var copy = new Solid { Volume = solid.Volume, SurfaceArea = solid.SurfaceArea, BoundingBox = solid.BoundingBox };
            foreach (var f in solid.Faces) copy.Faces.Append(f);
            foreach (var e in solid.Edges) copy.Edges.Append(e);
            return copy;
        }
        /// <summary>Stand-in: splitting is the host's work; the solid comes back whole.</summary>
        public static IList<Solid> SplitVolumes(Solid solid) => new List<Solid> { solid };
        /// <summary>Stand-in: tessellating a solid is the host's work; the stand-in refuses, as the host does for solids it cannot tessellate.</summary>
        public static TriangulatedSolidOrShell TessellateSolidOrShell(Solid solidOrShell, SolidOrShellTessellationControls controls) =>
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("tessellation is not available in the stand-in");
    }
}
