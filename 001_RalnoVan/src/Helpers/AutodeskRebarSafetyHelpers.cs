/*
 * Thin wrappers over the host's rebar creation used by ArmaduraSegura: the exact-shape creation
 * from curves, the free-form creation that reports why the host refused the bar instead of
 * throwing, and the bar diameter of a bar type.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace RalnoVan.Helpers
{
    internal static class AutodeskRebarSafetyHelpers
    {
        public static Rebar? CreateFromCurves(Document doc, RebarStyle style, RebarBarType barType,
            RebarHookType? startHook, RebarHookType? endHook, Element host, XYZ normal, IList<Curve> curves,
            RebarHookOrientation startOrient, RebarHookOrientation endOrient, bool useExistingShape, bool createNewShape) =>
            Rebar.CreateFromCurves(doc, style, barType, startHook, endHook, host, normal, curves,
                startOrient, endOrient, useExistingShape, createNewShape);

        /// <summary>
        /// Free-form bar along the curves; when the host refuses it, the validation result is
        /// handed to <paramref name="onRejected"/> and null comes back.
        /// </summary>
        public static Rebar? CreateFreeFormRebarSafely(Document doc, RebarBarType barType, Element host,
            IList<IList<Curve>> curves, Action<string> onRejected)
        {
            Rebar rebar = Rebar.CreateFreeForm(doc, barType, host, curves, out RebarFreeFormValidationResult error);
            if (rebar != null && error == RebarFreeFormValidationResult.Success) return rebar;
            onRejected?.Invoke(error.ToString());
            return null;
        }

        /// <summary>Nominal bar diameter, in feet.</summary>
        public static double BarDiameter(RebarBarType barType) => barType.BarNominalDiameter;
    }
}
