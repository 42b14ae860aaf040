/*
 * Thin extension and factory wrappers over the Revit API for reading ids as numbers, listing
 * tagged elements, building case-insensitive string filter rules, adding family parameters, sizing
 * rebar bar types and creating rebar. Most members forward their arguments unchanged. The ones
 * with extra logic filter tag ids, clean up a failed free-form rebar and collect curve
 * intersection points.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Visual;

namespace Annotations
{
    internal static class ModelExtensions
    {
        /// <summary>
        /// Returns the integer value; ElementIdToLong widens the same value.
        /// </summary>
        /// <summary>
        /// Intersects two curves and returns the comparison result with the intersection points
        /// (empty when the curves do not meet in points).
        /// </summary>
        internal static SetComparisonResult IntersectCurves(Curve a, Curve b, out List<XYZ> puntos)
        {
            puntos = new List<XYZ>();
            SetComparisonResult resultado = a.Intersect(b, out IntersectionResultArray cruces);
            if (cruces != null)
                foreach (IntersectionResult cruce in cruces)
                    puntos.Add(cruce.XYZPoint);
            return resultado;
        }

        internal static int ElementIdToInt(this ElementId a)
        {
            return a.IntegerValue;
        }
        internal static int WorksetIdToInt(this WorksetId a)
        {
            return a.IntegerValue;
        }
        /// <summary>
        /// Yields nothing for a null tag and skips null and invalid ids; because this is an
        /// iterator, the null check runs on first enumeration, not at the call.
        /// </summary>
        internal static IEnumerable<ElementId> EnumerateTaggedLocalElementIds(this IndependentTag a)
        {
            if (a == null)
                yield break;
            foreach (ElementId id in a.GetTaggedLocalElementIds())
            {
                if (id != null && id != ElementId.InvalidElementId)
                    yield return id;
            }
        }
        /// <summary>
        /// b selects the bar end, 0 or 1, whose hook orientation is read.
        /// </summary>
        internal static RebarHookOrientation GetRebarHookOrientation(this Rebar a, int b)
        {
            return a.GetHookOrientation(b);
        }
        internal static long ElementIdToLong(this ElementId a)
        {
            return a.IntegerValue;
        }
        /// <summary>
        /// The false argument makes the rule case-insensitive, as in all the string rules below.
        /// </summary>
        internal static FilterRule CreateBeginsWithFilter(ElementId a, string b)
        {
            return ParameterFilterRuleFactory.CreateBeginsWithRule(a, b, false);
        }
        internal static FilterRule CreateNotBeginsWithFilter(ElementId a, string b)
        {
            return ParameterFilterRuleFactory.CreateNotBeginsWithRule(a, b, false);
        }
        internal static FilterRule CreateEndsWithFilter(ElementId a, string b)
        {
            return ParameterFilterRuleFactory.CreateEndsWithRule(a, b, false);
        }
        internal static FilterRule CreateContainsFilter(ElementId a, string b)
        {
            return ParameterFilterRuleFactory.CreateContainsRule(a, b, false);
        }
        internal static FilterRule CreateNotContainsFilter(ElementId a, string b)
        {
            return ParameterFilterRuleFactory.CreateNotContainsRule(a, b, false);
        }
        internal static FilterRule CreateEqualsFilter(ElementId a, string b)
        {
            return ParameterFilterRuleFactory.CreateEqualsRule(a, b, false);
        }
        internal static FilterRule CreateNotEqualsFilter(ElementId a, string b)
        {
            return ParameterFilterRuleFactory.CreateNotEqualsRule(a, b, false);
        }
        internal static double GetBarModelDiameter(this RebarBarType a)
        {
            return a.BarModelDiameter;
        }
        internal static double GetBarNominalDiameter(this RebarBarType a)
        {
            return a.BarNominalDiameter;
        }
        /// <summary>
        /// The bool is passed as the instance flag; false adds a type parameter.
        /// </summary>
        internal static FamilyParameter AddLengthParameter(this FamilyManager a, string b, bool c)
        {
            return a.AddParameter(b, GroupTypeId.Geometry, SpecTypeId.Length, c);
        }
        internal static FamilyParameter AddMaterialParameter(this FamilyManager a, string b, bool c)
        {
            return a.AddParameter(b, GroupTypeId.Materials, SpecTypeId.Reference.Material, c);
        }
        internal static FamilyParameter AddYesNoParameter(this FamilyManager a, string b, bool c)
        {
            return a.AddParameter(b, GroupTypeId.Visibility, SpecTypeId.Boolean.YesNo, c);
        }
        /// <summary>
        /// Converts a metre value into the asset property's own unit, so 0.5 becomes 500 when that
        /// unit is millimetres.
        /// </summary>
        internal static double ConvertMetersToAssetUnits(this AssetPropertyDistance a, double b)
        {
            return UnitUtils.Convert(b, UnitTypeId.Meters, a.GetUnitTypeId());
        }
        /// <summary>
        /// Writes one value to both the nominal and the model diameter.
        /// </summary>
        internal static void SetBarDiameter(this RebarBarType a, double b)
        {
            a.BarNominalDiameter = b;
            a.BarModelDiameter = b;
        }
        internal static IEnumerable<LinkElementId> EnumerateTaggedLinkElementIds(this IndependentTag a)
        {
            // Yields every id the tag reports, with no filtering.
            foreach (LinkElementId id in a.GetTaggedElementIds())
                yield return id;
        }
        internal static Rebar CreateRebarFromCurves(Document a, RebarStyle b, RebarBarType c, RebarHookType? startHook, RebarHookType? endHook, Element d, XYZ e, IList<Curve> f, RebarHookOrientation g, RebarHookOrientation h, bool i, bool j)
        {
            // Arguments are forwarded in the same order; the two bools follow the hook
            // orientations.
            return Rebar.CreateFromCurves(a, b, c, startHook, endHook, d, e, f, g, h, i, j);
        }
        internal static Rebar CreateRebarFromCurvesAndShape(Document a, RebarShape b, RebarBarType c, RebarHookType? startHook, RebarHookType? endHook, Element d, XYZ e, IList<Curve> f, RebarHookOrientation g, RebarHookOrientation h)
        {
            return Rebar.CreateFromCurvesAndShape(a, b, c, startHook, endHook, d, e, f, g, h);
        }
        /// <summary>
        /// Returns the rebar only when validation succeeds; otherwise it reports the result name
        /// through motivo, deletes any rebar Revit still returned, and returns null.
        /// </summary>
        internal static Rebar? CreateFreeFormRebar(Document a, RebarBarType b, Element c, IList<IList<Curve>> d, Action<string>? motivo = null)
        {
            Rebar rebar = Rebar.CreateFreeForm(a, b, c, d, out RebarFreeFormValidationResult result);
            if (result == RebarFreeFormValidationResult.Success)
                return rebar;
            motivo?.Invoke(result.ToString());
            if (rebar != null)
            {
                try
                {
                    // A failure to delete is swallowed so the caller still gets null.
                    a.Delete(rebar.Id);
                }
                catch
                {
                }
            }
            return null;
        }
        internal static SetComparisonResult IntersectPoints(this Curve a, Curve b, out List<XYZ> c)
        {
            // The out list is always created and is filled only when the result is Overlap, so any
            // other result leaves it empty.
            c = new List<XYZ>();
            SetComparisonResult result = a.Intersect(b, out IntersectionResultArray results);
            if (result == SetComparisonResult.Overlap && results != null)
            {
                foreach (IntersectionResult item in results)
                    c.Add(item.XYZPoint);
            }
            return result;
        }
    }
}
