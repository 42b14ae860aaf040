/*
 * Thin wrappers over the Revit API that give the add-in one fixed call surface for ids, tags,
 * filter rules, family parameters, rebar and curves. Most methods pass their arguments straight
 * through, and only the tag lookups, free-form rebar creation and curve intersection add logic.
 * Nothing is shared between calls, so call order does not matter. Methods that create or change
 * elements still need the open Revit transaction that any model change requires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CompletenessCheck
{
    static class RevitExtensions
    {
        /// <summary>
        /// Returns the 32-bit IntegerValue as is, and WorksetIdValue below does the same for
        /// worksets.
        /// </summary>
        internal static int ElementIdValue(this Autodesk.Revit.DB.ElementId id)
        {
            return id.IntegerValue;
        }
        internal static int WorksetIdValue(this Autodesk.Revit.DB.WorksetId id)
        {
            return id.IntegerValue;
        }
        /// <summary>
        /// Yields at most one id. A null tag gives an empty sequence, and so does a tag whose
        /// TaggedLocalElementId is null or InvalidElementId, so callers can iterate without
        /// checking first.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<Autodesk.Revit.DB.ElementId> GetTaggedElementIds(this Autodesk.Revit.DB.IndependentTag tag)
        {
            if (tag == null) yield break;

            var taggedElementId = tag.TaggedLocalElementId;
            if (taggedElementId != null && taggedElementId != Autodesk.Revit.DB.ElementId.InvalidElementId)
                yield return taggedElementId;
        }
        internal static Autodesk.Revit.DB.Structure.RebarHookOrientation GetRebarHookOrientation(this Autodesk.Revit.DB.Structure.Rebar rebar, int end)
        {
            return rebar.GetHookOrientation(end);
        }
        /// <summary>
        /// Widens IntegerValue to long, so the result always lies within int range even though the
        /// return type is long.
        /// </summary>
        internal static long GetElementIdLong(this Autodesk.Revit.DB.ElementId id)
        {
            return id.IntegerValue;
        }
        /// <summary>
        /// The false argument is the caseSensitive flag of ParameterFilterRuleFactory, so this rule
        /// and the six text rules after it all match without regard to case. For example, a
        /// begins-with rule for "wall" also matches "Wall-01".
        /// </summary>
        internal static Autodesk.Revit.DB.FilterRule BeginsWithFilter(Autodesk.Revit.DB.ElementId parameterId, string value)
        {
            return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateBeginsWithRule(parameterId, value, false);
        }
        internal static Autodesk.Revit.DB.FilterRule NotBeginsWithFilter(Autodesk.Revit.DB.ElementId parameterId, string value)
        {
            return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateNotBeginsWithRule(parameterId, value, false);
        }
        internal static Autodesk.Revit.DB.FilterRule EndsWithFilter(Autodesk.Revit.DB.ElementId parameterId, string value)
        {
            return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateEndsWithRule(parameterId, value, false);
        }
        internal static Autodesk.Revit.DB.FilterRule ContainsFilter(Autodesk.Revit.DB.ElementId parameterId, string value)
        {
            return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateContainsRule(parameterId, value, false);
        }
        internal static Autodesk.Revit.DB.FilterRule NotContainsFilter(Autodesk.Revit.DB.ElementId parameterId, string value)
        {
            return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateNotContainsRule(parameterId, value, false);
        }
        internal static Autodesk.Revit.DB.FilterRule EqualsFilter(Autodesk.Revit.DB.ElementId parameterId, string value)
        {
            return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateEqualsRule(parameterId, value, false);
        }
        internal static Autodesk.Revit.DB.FilterRule NotEqualsFilter(Autodesk.Revit.DB.ElementId parameterId, string value)
        {
            return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, value, false);
        }
        /// <summary>
        /// Returns the bar type's BarDiameter in Revit internal units. ReadBarDiameter below is an
        /// identical second entry point.
        /// </summary>
        internal static double GetBarDiameter(this Autodesk.Revit.DB.Structure.RebarBarType barType)
        {
            return barType.BarDiameter;
        }
        internal static double ReadBarDiameter(this Autodesk.Revit.DB.Structure.RebarBarType barType)
        {
            return barType.BarDiameter;
        }
        /// <summary>
        /// The parameter group comes from casting a raw negative integer to BuiltInParameterGroup,
        /// and isInstance goes to AddParameter as it is. The two methods that follow differ
        /// only in the group value and in the parameter type they use, Material and YesNo.
        /// </summary>
        internal static Autodesk.Revit.DB.FamilyParameter AddFamilyParameterGroupOne(this Autodesk.Revit.DB.FamilyManager familyManager, string parameterName, bool isInstance)
        {
            return familyManager.AddParameter(parameterName, (Autodesk.Revit.DB.BuiltInParameterGroup)(-5000101), Autodesk.Revit.DB.ParameterType.Length, isInstance);
        }
        internal static Autodesk.Revit.DB.FamilyParameter AddFamilyParameterGroupTwo(this Autodesk.Revit.DB.FamilyManager familyManager, string parameterName, bool isInstance)
        {
            return familyManager.AddParameter(parameterName, (Autodesk.Revit.DB.BuiltInParameterGroup)(-5000105), Autodesk.Revit.DB.ParameterType.Material, isInstance);
        }
        internal static Autodesk.Revit.DB.FamilyParameter AddFamilyParameterGroupThree(this Autodesk.Revit.DB.FamilyManager familyManager, string parameterName, bool isInstance)
        {
            return familyManager.AddParameter(parameterName, (Autodesk.Revit.DB.BuiltInParameterGroup)(-5000186), Autodesk.Revit.DB.ParameterType.YesNo, isInstance);
        }
        /// <summary>
        /// Treats value as meters and converts it to the asset property's own display unit. For
        /// example, 2.5 becomes 2500 when the property displays millimeters.
        /// </summary>
        internal static double ConvertToDisplayUnit(this Autodesk.Revit.DB.Visual.AssetPropertyDistance property, double value)
        {
            return Autodesk.Revit.DB.UnitUtils.Convert(value, Autodesk.Revit.DB.DisplayUnitType.DUT_METERS, property.DisplayUnitType);
        }
        /// <summary>
        /// Writes the diameter directly in internal units, so the call must run inside an open
        /// transaction.
        /// </summary>
        internal static void SetBarDiameter(this Autodesk.Revit.DB.Structure.RebarBarType barType, double diameter)
        {
            barType.BarDiameter = diameter;
        }
        /// <summary>
        /// Unlike GetTaggedElementIds, this yields TaggedElementId whenever it is non-null and does
        /// not check whether the id is valid.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<Autodesk.Revit.DB.LinkElementId> GetTaggedLinkElementIds(this Autodesk.Revit.DB.IndependentTag tag)
        {
            if (tag == null) yield break;

            var linkedElementId = tag.TaggedElementId;
            if (linkedElementId != null)
                yield return linkedElementId;
        }
        /// <summary>
        /// Pure pass-through to Rebar.CreateFromCurves, where the last two are its
        /// useExistingShapeIfPossible and createNewShape flags in that order.
        /// </summary>
        internal static Autodesk.Revit.DB.Structure.Rebar CreateRebarFromCurves(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Structure.RebarStyle style, Autodesk.Revit.DB.Structure.RebarBarType barType, Autodesk.Revit.DB.Structure.RebarHookType startHook, Autodesk.Revit.DB.Structure.RebarHookType endHook, Autodesk.Revit.DB.Element host, Autodesk.Revit.DB.XYZ norm, System.Collections.Generic.IList<Autodesk.Revit.DB.Curve> curves, Autodesk.Revit.DB.Structure.RebarHookOrientation startHookOrient, Autodesk.Revit.DB.Structure.RebarHookOrientation endHookOrient, bool useExistingShapeIfPossible, bool createNewShape)
        {
            return Autodesk.Revit.DB.Structure.Rebar.CreateFromCurves(doc, style, barType, startHook, endHook, host, norm, curves, startHookOrient, endHookOrient, useExistingShapeIfPossible, createNewShape);
        }
        internal static Autodesk.Revit.DB.Structure.Rebar CreateRebarFromCurvesAndShape(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Structure.RebarShape rebarShape, Autodesk.Revit.DB.Structure.RebarBarType barType, Autodesk.Revit.DB.Structure.RebarHookType startHook, Autodesk.Revit.DB.Structure.RebarHookType endHook, Autodesk.Revit.DB.Element host, Autodesk.Revit.DB.XYZ norm, System.Collections.Generic.IList<Autodesk.Revit.DB.Curve> curves, Autodesk.Revit.DB.Structure.RebarHookOrientation startHookOrient, Autodesk.Revit.DB.Structure.RebarHookOrientation endHookOrient)
        {
            return Autodesk.Revit.DB.Structure.Rebar.CreateFromCurvesAndShape(doc, rebarShape, barType, startHook, endHook, host, norm, curves, startHookOrient, endHookOrient);
        }
        /// <summary>
        /// Returns either a rebar that passed validation or null. On any result other than Success,
        /// the validation result's name goes to motivo if a callback was given, and any rebar that
        /// was still created is deleted, so no unvalidated bar stays in the model.
        /// </summary>
        internal static Autodesk.Revit.DB.Structure.Rebar? CreateFreeFormRebar(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Structure.RebarBarType barType, Autodesk.Revit.DB.Element host, System.Collections.Generic.IList<System.Collections.Generic.IList<Autodesk.Revit.DB.Curve>> curves, System.Action<string>? motivo = null)
        {
            var rebar = Autodesk.Revit.DB.Structure.Rebar.CreateFreeForm(doc, barType, host, curves, out var validationResult);
            if (validationResult != Autodesk.Revit.DB.Structure.RebarFreeFormValidationResult.Success)
            {
                motivo?.Invoke(validationResult.ToString());
                if (rebar != null)
                {
                    // A failed delete is ignored, so the reason already reported through motivo
                    // remains the only outcome the caller sees.
                    try { doc.Delete(rebar.Id); } catch { }
                }
                return null;
            }
            return rebar;
        }
        /// <summary>
        /// points is always a new, non-null list, filled only when the result is Overlap.
        /// Disjoint, Equal or subset results return an empty list. For example, two lines crossing
        /// in an X give Overlap and one point.
        /// </summary>
        internal static Autodesk.Revit.DB.SetComparisonResult IntersectCurvesPoints(this Autodesk.Revit.DB.Curve curve, Autodesk.Revit.DB.Curve other, out System.Collections.Generic.List<Autodesk.Revit.DB.XYZ> points)
        {
            points = new System.Collections.Generic.List<Autodesk.Revit.DB.XYZ>();
            var r = curve.Intersect(other, out var resultArray);
            if (r == Autodesk.Revit.DB.SetComparisonResult.Overlap && resultArray != null)
            {
                foreach (Autodesk.Revit.DB.IntersectionResult ir in resultArray)
                    points.Add(ir.XYZPoint);
            }
            return r;
        }
    }
}
