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

        internal static int ElementIdToInt(this ElementId id)
        {
            return id.IntegerValue;
        }
        internal static int WorksetIdToInt(this WorksetId id)
        {
            return id.IntegerValue;
        }
        /// <summary>
        /// Yields nothing for a null tag and skips null and invalid ids; because this is an
        /// iterator, the null check runs on first enumeration, not at the call.
        /// </summary>
        internal static IEnumerable<ElementId> EnumerateTaggedLocalElementIds(this IndependentTag tag)
        {
            if (tag == null)
                yield break;
            foreach (ElementId id in tag.GetTaggedLocalElementIds())
            {
                if (id != null && id != ElementId.InvalidElementId)
                    yield return id;
            }
        }
        /// <summary>
        /// end selects the bar end, 0 or 1, whose hook orientation is read.
        /// </summary>
        internal static RebarHookOrientation GetRebarHookOrientation(this Rebar rebar, int end)
        {
            return rebar.GetHookOrientation(end);
        }
        internal static long ElementIdToLong(this ElementId id)
        {
            return id.IntegerValue;
        }
        /// <summary>
        /// The false argument makes the rule case-insensitive, as in all the string rules below.
        /// </summary>
        internal static FilterRule CreateBeginsWithFilter(ElementId parameterId, string value)
        {
            return ParameterFilterRuleFactory.CreateBeginsWithRule(parameterId, value, false);
        }
        internal static FilterRule CreateNotBeginsWithFilter(ElementId parameterId, string value)
        {
            return ParameterFilterRuleFactory.CreateNotBeginsWithRule(parameterId, value, false);
        }
        internal static FilterRule CreateEndsWithFilter(ElementId parameterId, string value)
        {
            return ParameterFilterRuleFactory.CreateEndsWithRule(parameterId, value, false);
        }
        internal static FilterRule CreateContainsFilter(ElementId parameterId, string value)
        {
            return ParameterFilterRuleFactory.CreateContainsRule(parameterId, value, false);
        }
        internal static FilterRule CreateNotContainsFilter(ElementId parameterId, string value)
        {
            return ParameterFilterRuleFactory.CreateNotContainsRule(parameterId, value, false);
        }
        internal static FilterRule CreateEqualsFilter(ElementId parameterId, string value)
        {
            return ParameterFilterRuleFactory.CreateEqualsRule(parameterId, value, false);
        }
        internal static FilterRule CreateNotEqualsFilter(ElementId parameterId, string value)
        {
            return ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, value, false);
        }
        internal static double GetBarModelDiameter(this RebarBarType barType)
        {
            return barType.BarModelDiameter;
        }
        internal static double GetBarNominalDiameter(this RebarBarType barType)
        {
            return barType.BarNominalDiameter;
        }
        /// <summary>
        /// The bool is passed as the instance flag; false adds a type parameter.
        /// </summary>
        internal static FamilyParameter AddLengthParameter(this FamilyManager familyManager, string name, bool isInstance)
        {
            return familyManager.AddParameter(name, GroupTypeId.Geometry, SpecTypeId.Length, isInstance);
        }
        internal static FamilyParameter AddMaterialParameter(this FamilyManager familyManager, string name, bool isInstance)
        {
            return familyManager.AddParameter(name, GroupTypeId.Materials, SpecTypeId.Reference.Material, isInstance);
        }
        internal static FamilyParameter AddYesNoParameter(this FamilyManager familyManager, string name, bool isInstance)
        {
            return familyManager.AddParameter(name, GroupTypeId.Visibility, SpecTypeId.Boolean.YesNo, isInstance);
        }
        /// <summary>
        /// Converts a metre value into the asset property's own unit, so 0.5 becomes 500 when that
        /// unit is millimetres.
        /// </summary>
        internal static double ConvertMetersToAssetUnits(this AssetPropertyDistance property, double meters)
        {
            return UnitUtils.Convert(meters, UnitTypeId.Meters, property.GetUnitTypeId());
        }
        /// <summary>
        /// Writes one value to both the nominal and the model diameter.
        /// </summary>
        internal static void SetBarDiameter(this RebarBarType barType, double diameter)
        {
            barType.BarNominalDiameter = diameter;
            barType.BarModelDiameter = diameter;
        }
        internal static IEnumerable<LinkElementId> EnumerateTaggedLinkElementIds(this IndependentTag tag)
        {
            // Yields every id the tag reports, with no filtering.
            foreach (LinkElementId id in tag.GetTaggedElementIds())
                yield return id;
        }
        internal static Rebar CreateRebarFromCurves(Document doc, RebarStyle style, RebarBarType barType, RebarHookType? startHook, RebarHookType? endHook, Element host, XYZ norm, IList<Curve> curves, RebarHookOrientation startHookOrient, RebarHookOrientation endHookOrient, bool useExistingShapeIfPossible, bool createNewShape)
        {
            // Arguments are forwarded in the same order; the two bools follow the hook
            // orientations.
            return Rebar.CreateFromCurves(doc, style, barType, startHook, endHook, host, norm, curves, startHookOrient, endHookOrient, useExistingShapeIfPossible, createNewShape);
        }
        internal static Rebar CreateRebarFromCurvesAndShape(Document doc, RebarShape rebarShape, RebarBarType barType, RebarHookType? startHook, RebarHookType? endHook, Element host, XYZ norm, IList<Curve> curves, RebarHookOrientation startHookOrient, RebarHookOrientation endHookOrient)
        {
            return Rebar.CreateFromCurvesAndShape(doc, rebarShape, barType, startHook, endHook, host, norm, curves, startHookOrient, endHookOrient);
        }
        /// <summary>
        /// Returns the rebar only when validation succeeds; otherwise it reports the result name
        /// through motivo, deletes any rebar Revit still returned, and returns null.
        /// </summary>
        internal static Rebar? CreateFreeFormRebar(Document doc, RebarBarType barType, Element host, IList<IList<Curve>> curves, Action<string>? motivo = null)
        {
            Rebar rebar = Rebar.CreateFreeForm(doc, barType, host, curves, out RebarFreeFormValidationResult result);
            if (result == RebarFreeFormValidationResult.Success)
                return rebar;
            motivo?.Invoke(result.ToString());
            if (rebar != null)
            {
                try
                {
                    // A failure to delete is swallowed so the caller still gets null.
                    doc.Delete(rebar.Id);
                }
                catch
                {
                }
            }
            return null;
        }
        internal static SetComparisonResult IntersectPoints(this Curve a, Curve b, out List<XYZ> puntos)
        {
            // The out list is always created and is filled only when the result is Overlap, so any
            // other result leaves it empty.
            puntos = new List<XYZ>();
            SetComparisonResult result = a.Intersect(b, out IntersectionResultArray results);
            if (result == SetComparisonResult.Overlap && results != null)
            {
                foreach (IntersectionResult item in results)
                    puntos.Add(item.XYZPoint);
            }
            return result;
        }
    }
}
