/*
 * Thin adapters over the Revit API: id conversions, tag lookups, string filter rules, family
 * parameters, asset unit conversion, and rebar and curve helpers. Most forward directly to one
 * Revit call. The rebar creators first fill a BarTerminationsData from optional hooks and required
 * orientations. The curve helper turns a detailed intersection into a plain list of overlap
 * points.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Visual;

namespace Core
{
    internal static class RevitApiExtensions
    {
        /// <summary>
        /// Narrows the 64-bit Value with a cast, so the result matches the id only when that value
        /// fits in an int.
        /// </summary>
        internal static int ElementIdToInt(this ElementId id)
        {
            return (int)id.Value;
        }

        internal static int WorksetIdToInt(this WorksetId id)
        {
            return id.IntegerValue;
        }

        /// <summary>
        /// Yields nothing for a null tag and skips null or invalid ids; because this is an
        /// iterator, none of it runs until the result is enumerated.
        /// </summary>
        internal static IEnumerable<ElementId> GetTaggedLocalElementIds(this IndependentTag tag)
        {
            if (tag == null)
            {
                yield break;
            }
            // Instance methods outrank extension methods, so this reaches the tag's own
            // GetTaggedLocalElementIds rather than calling back into this method.
            foreach (ElementId elementId in tag.GetTaggedLocalElementIds())
            {
                if (elementId != null && elementId != ElementId.InvalidElementId)
                {
                    yield return elementId;
                }
            }
            yield break;
        }

        /// <summary>
        /// The end index is handed to Revit as given, with no range check here.
        /// </summary>
        internal static RebarTerminationOrientation GetRebarTerminationOrientation(this Rebar rebar, int end)
        {
            return rebar.GetTerminationOrientation(end);
        }

        internal static long ElementIdToLong(this ElementId id)
        {
            return id.Value;
        }

        /// <summary>
        /// This builder and the six after it pass straight to ParameterFilterRuleFactory, using the
        /// overloads that take no case-sensitivity argument.
        /// </summary>
        internal static FilterRule CreateBeginsWithFilter(ElementId parameterId, string value)
        {
            return ParameterFilterRuleFactory.CreateBeginsWithRule(parameterId, value);
        }

        internal static FilterRule CreateNotBeginsWithFilter(ElementId parameterId, string value)
        {
            return ParameterFilterRuleFactory.CreateNotBeginsWithRule(parameterId, value);
        }

        internal static FilterRule CreateEndsWithFilter(ElementId parameterId, string value)
        {
            return ParameterFilterRuleFactory.CreateEndsWithRule(parameterId, value);
        }

        internal static FilterRule CreateContainsFilter(ElementId parameterId, string value)
        {
            return ParameterFilterRuleFactory.CreateContainsRule(parameterId, value);
        }

        internal static FilterRule CreateNotContainsFilter(ElementId parameterId, string value)
        {
            return ParameterFilterRuleFactory.CreateNotContainsRule(parameterId, value);
        }

        internal static FilterRule CreateEqualsFilter(ElementId parameterId, string value)
        {
            return ParameterFilterRuleFactory.CreateEqualsRule(parameterId, value);
        }

        internal static FilterRule CreateNotEqualsFilter(ElementId parameterId, string value)
        {
            return ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, value);
        }

        internal static double GetModelDiameter(this RebarBarType barType)
        {
            return barType.BarModelDiameter;
        }

        internal static double GetNominalDiameter(this RebarBarType barType)
        {
            return barType.BarNominalDiameter;
        }

        /// <summary>
        /// These three add a family parameter with a fixed group and spec: length under Geometry,
        /// material reference under Materials, Yes/No under Visibility.
        /// </summary>
        internal static FamilyParameter AddLengthParameter(this FamilyManager manager, string name, bool isInstance)
        {
            return manager.AddParameter(name, GroupTypeId.Geometry, SpecTypeId.Length, isInstance);
        }

        internal static FamilyParameter AddMaterialParameter(this FamilyManager manager, string name, bool isInstance)
        {
            return manager.AddParameter(name, GroupTypeId.Materials, SpecTypeId.Reference.Material, isInstance);
        }

        internal static FamilyParameter AddVisibilityParameter(this FamilyManager manager, string name, bool isInstance)
        {
            return manager.AddParameter(name, GroupTypeId.Visibility, SpecTypeId.Boolean.YesNo, isInstance);
        }

        /// <summary>
        /// Converts a metric distance into whatever unit the asset property reports; for example,
        /// if it reports feet, 1.0 becomes about 3.2808.
        /// </summary>
        internal static double ConvertFromMeters(this AssetPropertyDistance property, double meters)
        {
            return UnitUtils.Convert(meters, UnitTypeId.Meters, property.GetUnitTypeId());
        }

        /// <summary>
        /// Writes the same value to both the nominal and model diameters, so the two stay equal
        /// after the call.
        /// </summary>
        internal static void SetDiameter(this RebarBarType barType, double diameter)
        {
            barType.BarNominalDiameter = diameter;
            barType.BarModelDiameter = diameter;
        }

        /// <summary>
        /// Unlike the local-id variant, this has no null guard and no filtering: every linked id is
        /// yielded, and the tag must not be null when the result is enumerated.
        /// </summary>
        internal static IEnumerable<LinkElementId> GetTaggedLinkElementIds(this IndependentTag tag)
        {
            foreach (LinkElementId linkElementId in tag.GetTaggedElementIds())
            {
                yield return linkElementId;
            }
            yield break;
        }

        internal static Rebar CreateRebarFromCurves(Document document, RebarStyle style, RebarBarType barType, RebarHookType startHook, RebarHookType endHook, global::Autodesk.Revit.DB.Element host, XYZ normal, IList<Curve> curves, RebarTerminationOrientation startOrientation, RebarTerminationOrientation endOrientation, bool useExistingShapeIfPossible, bool createNewShape)
        {
            // Hooks are optional: a null hook leaves that end's hook id at whatever the new
            // termination data holds, while both orientations are always set.
            BarTerminationsData barTerminationsData = new BarTerminationsData(document);
            if (startHook != null)
            {
                barTerminationsData.HookTypeIdAtStart = startHook.Id;
            }
            if (endHook != null)
            {
                barTerminationsData.HookTypeIdAtEnd = endHook.Id;
            }
            barTerminationsData.TerminationOrientationAtStart = startOrientation;
            barTerminationsData.TerminationOrientationAtEnd = endOrientation;
            return Rebar.CreateFromCurves(document, style, barType, host, normal, curves, barTerminationsData, useExistingShapeIfPossible, createNewShape);
        }

        /// <summary>
        /// Same termination setup as CreateRebarFromCurves, but creation goes through the overload
        /// that takes an explicit shape and has no shape-reuse flags.
        /// </summary>
        internal static Rebar CreateRebarFromCurvesAndShape(Document document, RebarShape shape, RebarBarType barType, RebarHookType startHook, RebarHookType endHook, global::Autodesk.Revit.DB.Element host, XYZ normal, IList<Curve> curves, RebarTerminationOrientation startOrientation, RebarTerminationOrientation endOrientation)
        {
            BarTerminationsData barTerminationsData = new BarTerminationsData(document);
            if (startHook != null)
            {
                barTerminationsData.HookTypeIdAtStart = startHook.Id;
            }
            if (endHook != null)
            {
                barTerminationsData.HookTypeIdAtEnd = endHook.Id;
            }
            barTerminationsData.TerminationOrientationAtStart = startOrientation;
            barTerminationsData.TerminationOrientationAtEnd = endOrientation;
            return Rebar.CreateFromCurvesAndShape(document, shape, barType, host, normal, curves, barTerminationsData);
        }

        internal static Rebar CreateFreeFormRebar(Document document, RebarBarType barType, global::Autodesk.Revit.DB.Element host, IList<IList<Curve>> curveGroups, System.Action<string> motivo = null)
        {
            // Each inner curve list becomes one CurveLoop, appended in the given order; for
            // example, two groups of four lines give two four-curve loops.
            List<CurveLoop> loops = new List<CurveLoop>();
            foreach (IList<Curve> curveGroup in curveGroups)
            {
                CurveLoop curveLoop = new CurveLoop();
                foreach (Curve curve in curveGroup)
                {
                    curveLoop.Append(curve);
                }
                loops.Add(curveLoop);
            }
            // Style is fixed to Standard, and a null creation result turns into a null return.
            RebarFreeFormCreationResult rebarFreeFormCreationResult = Rebar.CreateFreeForm(document, barType, host, loops, RebarStyle.Standard);
            return (rebarFreeFormCreationResult != null) ? rebarFreeFormCreationResult.Rebar : null;
        }

        internal static SetComparisonResult IntersectWithOverlapPoints(this Curve curve, Curve other, out List<XYZ> overlapPoints)
        {
            // The list is created before the intersection, so on a normal return callers get a
            // non-null list that stays empty unless the curves overlap.
            overlapPoints = new List<XYZ>();
            // Detailed mode is what makes overlap points available; the using block disposes the
            // result after its Result is read.
            using (CurveIntersectResult curveIntersectResult = curve.Intersect(other, CurveIntersectResultOption.Detailed))
            {
                if (curveIntersectResult.Result == SetComparisonResult.Overlap)
                {
                    IList<CurveOverlapPoint> overlaps = curveIntersectResult.GetOverlaps();
                    if (overlaps != null)
                    {
                        foreach (CurveOverlapPoint curveOverlapPoint in overlaps)
                        {
                            overlapPoints.Add(curveOverlapPoint.Point);
                        }
                    }
                }
                return curveIntersectResult.Result;
            }
        }
    }
}
