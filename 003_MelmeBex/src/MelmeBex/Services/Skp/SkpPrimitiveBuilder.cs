/*
 * Turns a recognised sphere, cylinder or cone description into a Revit solid by revolving a closed
 * planar profile a full turn about an axis. Build dispatches on the kind and returns null for any
 * other kind, for degenerate sizes, or when Revit throws; only the exception case is logged. Each
 * shape builder draws its profile in the plane of the axis and one perpendicular direction.
 * Revolve then hands the profile to GeometryCreationUtilities, attaching the material when one is
 * given.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using MelmeBex.Models.Skp;

namespace MelmeBex.Services.Skp
{
    /// <summary>
    /// Builds a true B-Rep solid for a recognized analytic primitive — these render as smooth
    /// silhouettes, not faceted triangle fans, so a spotlight's sphere reads as a sphere.
    ///
    /// Each profile is revolved with CreateRevolvedGeometry through a FULL revolution (0 to 2*PI).
    /// </summary>
    internal static class SkpPrimitiveBuilder
    {
        /// <summary>
        /// Length tolerance below which a radius, height or profile segment is treated as zero.
        /// </summary>
        private const double Eps = 1e-7;

        public static Solid Build(SkpPrimitive prim, ElementId materialId)
        {
            try
            {
                switch (prim.Kind)
                {
                    case SkpPrimitiveKind.Sphere:   return BuildSphere(prim, materialId);
                    case SkpPrimitiveKind.Cylinder: return BuildCylinder(prim, materialId);
                    case SkpPrimitiveKind.Cone:     return BuildCone(prim, materialId);
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("MelmeBex", "SkpPrimitiveBuilder.Build",
                    string.Format("[SkpPrimitiveBuilder] {0}: {1}", prim.Kind, ex.Message), ex);
            }
            return null;
        }

        private static Solid Revolve(Frame frame, CurveLoop loop, ElementId materialId)
        {
            var loops = new List<CurveLoop> { loop };
            // SolidOptions carries the material only when a valid id is supplied; otherwise the
            // solid is created without one.
            if (materialId != ElementId.InvalidElementId)
            {
                var opts = new SolidOptions(materialId, ElementId.InvalidElementId);
                // The frame's Z axis is the axis of revolution, so each profile is drawn in the
                // frame's X–Z plane with one side on that axis.
                return GeometryCreationUtilities.CreateRevolvedGeometry(frame, loops, 0.0, 2.0 * Math.PI, opts);
            }
            return GeometryCreationUtilities.CreateRevolvedGeometry(frame, loops, 0.0, 2.0 * Math.PI);
        }

        private static Solid BuildSphere(SkpPrimitive p, ElementId mat)
        {
            XYZ c = p.Center;
            double r = p.Radius;
            if (r < Eps) return null;

            // A sphere needs no orientation, so world axes are used whatever p.Axis holds.
            XYZ ez = XYZ.BasisZ, ex = XYZ.BasisX, ey = XYZ.BasisY;
            var frame = new Frame(c, ex, ey, ez);

            // Semicircular profile from -Ez to +Ez through +Ex, closed by the axis.
            var arc = Arc.Create(c - (ez * r), c + (ez * r), c + (ex * r));
            // The closing line runs along the axis from the top pole back to the bottom pole,
            // which closes the half-disc loop.
            var closing = Line.CreateBound(arc.GetEndPoint(1), arc.GetEndPoint(0));
            var loop = new CurveLoop();
            loop.Append(arc);
            loop.Append(closing);

            return Revolve(frame, loop, mat);
        }

        private static Solid BuildCylinder(SkpPrimitive p, ElementId mat)
        {
            double r = p.Radius, h = p.Height;
            if (r < Eps || h < Eps) return null;

            XYZ uz, ux, uy;
            BuildAxisFrame(p.Axis, out ux, out uy, out uz);
            XYZ bot = p.AxisStart;
            XYZ top = p.AxisStart + (h * uz);

            // A rectangle with one side on the axis from bot to top and the opposite side r away
            // along ux. Revolving it gives the side surface plus both flat caps.
            XYZ p00 = bot;
            XYZ p10 = bot + (r * ux);
            XYZ p11 = top + (r * ux);
            XYZ p01 = top;

            var loop = new CurveLoop();
            loop.Append(Line.CreateBound(p00, p10));
            loop.Append(Line.CreateBound(p10, p11));
            loop.Append(Line.CreateBound(p11, p01));
            loop.Append(Line.CreateBound(p01, p00));

            var frame = new Frame(bot, ux, uy, uz);
            return Revolve(frame, loop, mat);
        }

        private static Solid BuildCone(SkpPrimitive p, ElementId mat)
        {
            double r0 = p.Radius, r1 = p.TopRadius, h = p.Height;
            if (h < Eps) return null;

            double rMax = Math.Max(r0, r1);
            if (rMax < Eps) return null;

            XYZ uz, ux, uy;
            BuildAxisFrame(p.Axis, out ux, out uy, out uz);
            XYZ bot = p.AxisStart;
            XYZ top = p.AxisStart + (h * uz);

            // A zero radius drops that rim point, so the profile becomes a triangle and the
            // revolution ends in an apex. For example, r0 = 0 leaves bot, top + r1·ux and top.
            var pts = new List<XYZ>();
            pts.Add(bot);
            if (r0 > Eps) pts.Add(bot + (r0 * ux));
            if (r1 > Eps) pts.Add(top + (r1 * ux));
            pts.Add(top);

            if (pts.Count < 3) return null;

            var loop = new CurveLoop();
            for (int i = 0; i < pts.Count; i++)
            {
                XYZ a = pts[i];
                XYZ b = pts[(i + 1) % pts.Count];
                // Segments shorter than Eps are skipped so that no zero-length line reaches
                // Line.CreateBound.
                if (a.DistanceTo(b) > Eps) loop.Append(Line.CreateBound(a, b));
            }

            var frame = new Frame(bot, ux, uy, uz);
            return Revolve(frame, loop, mat);
        }

        private static void BuildAxisFrame(XYZ axis, out XYZ ux, out XYZ uy, out XYZ uz)
        {
            uz = axis.Normalize();
            // If the normalized axis is shorter than 0.5, world Z is used instead.
            if (uz.GetLength() < 0.5) uz = XYZ.BasisZ;

            // The helper vector avoids crossing with a nearly parallel direction. World Z is used
            // unless the axis is within about 26 degrees of Z (|Z| ≥ 0.9), in which case world X
            // is used.
            XYZ reference = Math.Abs(uz.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
            ux = uz.CrossProduct(reference).Normalize();
            // Taking uy = uz × ux gives ux × uy = uz, so the three axes form a right-handed
            // orthonormal set.
            uy = uz.CrossProduct(ux).Normalize();
        }
    }
}
