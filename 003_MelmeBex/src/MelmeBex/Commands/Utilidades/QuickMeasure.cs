/*
 * Measures the total area, volume, length, picked-face area or mass of model elements and shows
 * the sum, with a per-category breakdown, in a modal result window. Each one-click command class
 * passes its metric to Run. Run checks the service and the active document, sends face area to
 * RunFaceArea, and otherwise uses the current selection or a multi-pick. For each element,
 * ValueFor calls a metric helper that returns internal units (feet, square feet, cubic feet) or
 * kilograms. Conversion to SI happens only when values are formatted for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelmeBex.Localization;
using MelmeBex.UI.Views;
using ContractDocuments;

namespace MelmeBex.Commands.Utilidades
{
    // =====================================================================
    //  MEDICIONES RÁPIDAS — áreas / volúmenes / largos / caras / masa.
    //  Revit calcula, nosotros sumamos.
    //   · Respeta la selección si ya hay; si no, pick múltiple (Finish).
    //   · Cara (Face): PickObjects(ObjectType.Face) — selecciona CARAS del
    //     modelo, no elementos, y suma sus áreas.
    //
    //  ÁREA / VOLUMEN / LARGO: parámetros del elemento; sin volumen → suma
    //  de geometría sólida; sin largo → largo del LocationCurve. CARA: m²
    //  vía Face.Area (pies²). MASA: masa = Σ (volumen de material ×
    //  densidad estructural del material). BuiltInParameters como int
    //  literal.
    // =====================================================================

    public static class QuickMeasure
    {
        // Factores desde unidades internas (pies) → SI.
        private const double Ft2ToM2 = 0.09290304;
        /// <summary>
        /// These are the square and cube of 0.3048 m per foot, rounded, so 0.3048³ ≈ 0.0283168.
        /// Ft3ToM3 also turns material volumes into m³ before they are multiplied by a density in
        /// kg/m³.
        /// </summary>
        private const double Ft3ToM3 = 0.0283168466;
        private const double FtToM = 0.3048;

        /// <summary>
        /// Returns Cancelled when the service stays inactive, no document is open, the pick is
        /// cancelled or the pick yields no elements. Returns Succeeded once a result window has
        /// been shown, even when nothing could be measured.
        /// </summary>
        public static Result Run(UIApplication uiApp, MeasureMetric metric)
        {
            // All of Run's work, including the face-area branch and the modal result dialog, sits
            // inside this using block, so the busy indicator is disposed on every return path.
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                // When the service is inactive, the portal is offered once and the state is
                // checked again. A user who activates it there carries on without rerunning the
                // command.
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                UIDocument? uiDoc = uiApp.ActiveUIDocument;
                Document? doc = uiDoc?.Document;
                if (doc == null)
                {
                    Diagnostics2.Dialogs.ShowPretty("Evvilin", Lang.Get("Common_NoDocument"),
                        (Diagnostics2.Dialogs.MessageIcon?)null);
                    return Result.Cancelled;
                }

                // Face area picks faces rather than elements, so it skips the pre-selection logic
                // entirely.
                if (metric == MeasureMetric.FaceArea)
                    return RunFaceArea(uiApp, uiDoc!, doc);

                // 1) Selección previa si la hay; si no, pick múltiple.
                ICollection<ElementId> preId = uiDoc!.Selection.GetElementIds();
                List<Element> elements;
                // A non-empty pre-selection wins and no pick prompt appears. Ids that no longer
                // resolve to an element are dropped.
                if (preId.Count > 0)
                {
                    elements = preId.Select(id => doc.GetElement(id))
                                    .Where(e => e != null).ToList()!;
                }
                else
                {
                    try
                    {
                        // Pressing Escape during the pick throws OperationCanceledException, which
                        // becomes a Cancelled result rather than an error.
                        IList<Reference> picked = uiDoc.Selection.PickObjects(
                            ObjectType.Element,
                            Lang.Get("Util_PickPrompt"));
                        elements = picked.Select(r => doc.GetElement(r))
                                         .Where(e => e != null).ToList()!;
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        return Result.Cancelled;
                    }
                }
                if (elements.Count == 0) return Result.Cancelled;

                // 2) Recorrido con conteo honesto (nunca cero silencioso).
                double total = 0;
                int counted = 0, skipped = 0;
                var porCategoria = new Dictionary<string, double>();
                // An exception on one element is logged and that element counts as skipped, so a
                // single failing element does not abort the whole measurement.
                foreach (Element el in elements)
                {
                    double v;
                    bool medido;
                    try { v = ValueFor(doc, el, metric, out medido); }
                    catch (Exception ex)
                    { Diagnostics2.ErrorLogger.LogException("Utilidades", "QuickMeasure.Run", ex); v = 0; medido = false; }
                    // A value of zero or less counts as not measured. For example, an element with
                    // no area parameter returns 0 with medido true, and it still lands in skipped
                    // instead of adding a silent zero.
                    if (!medido || v <= 0) { skipped++; continue; }
                    total += v; counted++;
                    // Elements without a category are grouped under a dash. Values add up per
                    // category, so two walls of 10 and 5 ft² give Walls → 15.
                    string cat = el.Category?.Name ?? "—";
                    porCategoria[cat] = porCategoria.TryGetValue(cat, out double c)
                        ? c + v : v;
                }

                // 3) Resultado legible.
                if (counted == 0)
                {
                    // When nothing was measured, the big value is a dash and the no-measure
                    // message is shown, but the run still returns Succeeded.
                    ShowResult(uiApp, TitleFor(metric), "—", Lang.Get("Util_NoMeasure"), null);
                    return Result.Succeeded;
                }
                // Categories are sorted largest first. Values stay in internal units until
                // FormatScalar converts each one.
                List<UI.Views.UtilResultWindow.Row> rows = porCategoria
                    .OrderByDescending(k => k.Value)
                    .Select(k => new UI.Views.UtilResultWindow.Row
                    {
                        Label = k.Key,
                        Value = FormatScalar(k.Value, metric)
                    }).ToList();
                // The skipped-count row uses the missing-density label for mass and the
                // missing-data label for every other metric.
                if (skipped > 0)
                    rows.Add(new UI.Views.UtilResultWindow.Row
                    { Label = Lang.Get(metric == MeasureMetric.Mass
                          ? "Util_NoDensity" : "Util_NoData"), Value = skipped.ToString("N0") });

                // The sub-line fills the localized count format with the number of measured
                // elements only, not the skipped ones.
                ShowResult(uiApp, TitleFor(metric),
                    FormatScalar(total, metric),
                    string.Format(Lang.Get("Util_NElements"), counted), rows);
                return Result.Succeeded;
            }
        }

        /// <summary>Medición de área por CARAS (m²).
        /// PickObjects(ObjectType.Face) → Reference → GetGeometryObjectFromReference.</summary>
        private static Result RunFaceArea(UIApplication uiApp, UIDocument uiDoc, Document doc)
        {
            IList<Reference> refs;
            try
            {
                refs = uiDoc.Selection.PickObjects(ObjectType.Face,
                    Lang.Get("Util_PickFaces"));
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            // An empty pick returns Cancelled, the same as pressing Escape.
            if (refs.Count == 0) return Result.Cancelled;

            double total = 0;
            int counted = 0;
            var porCategoria = new Dictionary<string, double>();
            foreach (Reference r in refs)
            {
                try
                {
                    Element? el = doc.GetElement(r);
                    // Each reference is resolved to its element and then to its geometry object.
                    // References that don't give an element and a Face are ignored without being
                    // counted.
                    if (el?.GetGeometryObjectFromReference(r) is Face f)
                    {
                        // Face.Area is in square feet. It is summed raw and converted with Ft2ToM2
                        // only when the rows and total are formatted.
                        total += f.Area;
                        counted++;
                        string cat = el.Category?.Name ?? "—";
                        porCategoria[cat] = porCategoria.TryGetValue(cat, out double c)
                            ? c + f.Area : f.Area;
                    }
                }
                catch (Exception ex)
                { Diagnostics2.ErrorLogger.LogException("Utilidades", "QuickMeasure.RunFaceArea", ex); }
            }
            // When no face could be read, Succeeded is returned without opening a window.
            if (counted == 0) return Result.Succeeded;

            List<UI.Views.UtilResultWindow.Row> rows = porCategoria
                .OrderByDescending(k => k.Value)
                .Select(k => new UI.Views.UtilResultWindow.Row
                {
                    Label = k.Key,
                    Value = (k.Value * Ft2ToM2).ToString("F3") + " m²"
                }).ToList();
            ShowResult(uiApp, Lang.Get("Util_FaceArea"),
                (total * Ft2ToM2).ToString("F3") + " m²",
                string.Format(Lang.Get("Util_NFaces"), counted), rows);
            return Result.Succeeded;
        }

        /// <summary>Valor SI-convertible (pies internos / masa) de un elemento
        /// para la métrica. medido=false si esa métrica no aplica a ese
        /// elemento (p. ej. área de una luminaria).</summary>
        private static double ValueFor(Document doc, Element el,
            MeasureMetric metric, out bool medido)
        {
            // medido starts true, so the three parameter-based metrics always report as measured
            // and Run's zero check catches empty values. Only mass sets medido itself. FaceArea
            // reaches the default branch only if ValueFor is called directly, since Run diverts it
            // earlier.
            medido = true;
            switch (metric)
            {
                case MeasureMetric.Area: return AreaFt2(el);
                case MeasureMetric.Volume: return VolumeFt3(el);
                case MeasureMetric.Length: return LengthFt(el);
                case MeasureMetric.Mass: return MasaKg(doc, el, out medido);
                default: medido = false; return 0;
            }
        }

        /// <summary>
        /// Tries three built-in parameters in order and returns the first positive value; a missing
        /// parameter counts as 0. The third value is returned even when it is 0, and Run then
        /// counts the element as skipped.
        /// </summary>
        private static double AreaFt2(Element el)
        {
            double a = el.get_Parameter((BuiltInParameter)(-1012805))?.AsDouble() ?? 0;
            if (a > 0) return a;
            a = el.get_Parameter((BuiltInParameter)(-1006902))?.AsDouble() ?? 0;
            if (a > 0) return a;
            return el.get_Parameter((BuiltInParameter)(-1012601))?.AsDouble() ?? 0;
        }

        /// <summary>Volumen en pies³: parámetro de volumen → geometría
        /// sólida. 0 si no se pudo medir sólido.</summary>
        private static double VolumeFt3(Element el)
        {
            // A positive volume parameter is used directly. Only when it is missing or not
            // positive is the element's solid geometry summed.
            double v = el.get_Parameter((BuiltInParameter)(-1012806))?.AsDouble() ?? 0;
            if (v > 0) return v;
            try
            {
                double sum = 0;
                // References are not computed because only volumes are read. Geometry is requested
                // at Fine detail level.
                Options opt = new Options
                {
                    ComputeReferences = false,
                    DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine
                };
                GeometryElement? geo = el.get_Geometry(opt);
                if (geo != null) sum = SumSolidVolume(geo);
                return sum;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Recursively sums positive solid volumes, going into geometry instances through their
        /// instance geometry. For example, an instance holding solids of 1 and 2 ft³ gives 3.
        /// Solids with zero volume add nothing.
        /// </summary>
        private static double SumSolidVolume(GeometryElement geo)
        {
            double sum = 0;
            foreach (GeometryObject go in geo)
            {
                if (go is Solid s && s.Volume > 0) sum += s.Volume;
                else if (go is Autodesk.Revit.DB.GeometryInstance inst)
                    sum += SumSolidVolume(inst.GetInstanceGeometry());
            }
            return sum;
        }

        /// <summary>
        /// Tries two length parameters in order, then falls back to the length of the element's
        /// location curve. Elements placed by a point, or without a location, give 0.
        /// </summary>
        private static double LengthFt(Element el)
        {
            double l = el.get_Parameter((BuiltInParameter)(-1004005))?.AsDouble() ?? 0;
            if (l > 0) return l;
            l = el.get_Parameter((BuiltInParameter)(-1001375))?.AsDouble() ?? 0;
            if (l > 0) return l;
            return (el.Location is LocationCurve lc && lc.Curve != null)
                ? lc.Curve.Length : 0;
        }

        /// <summary>Masa = Σ (volumen de cada material × densidad estructural
        /// del material, convertida a kg/m³). Recorre todos los materiales del
        /// elemento via GetMaterialIds(false) + GetMaterialVolume. Si un
        /// material no tiene densidad, ese material aporta 0 silencioso y
        /// el total refleja solo los materiales medibles.</summary>
        private static double MasaKg(Document doc, Element el, out bool medido)
        {
            // medido stays false until at least one material contributes, and that decides whether
            // the parameter-based fallback below runs.
            medido = false;
            double kg = 0;
            try
            {
                // Each material with both a positive density and a positive volume adds to the
                // total. For example, 2 ft³ of a 2400 kg/m³ material gives 2 × 0.0283168 × 2400 ≈
                // 135.92 kg.
                foreach (ElementId matId in el.GetMaterialIds(false))
                {
                    double density = DensidadKgM3(doc, matId);
                    if (density <= 0) continue;
                    double volFt3 = el.GetMaterialVolume(matId);
                    if (volFt3 <= 0) continue;
                    // GetMaterialVolume devuelve pies³ interno — convertir a m³ ANTES
                    // de multiplicar por kg/m³.
                    kg += volFt3 * Ft3ToM3 * density;
                    medido = true;
                }
            }
            catch (Exception ex)
            { Diagnostics2.ErrorLogger.LogException("Utilidades", "QuickMeasure.MasaKg", ex); }
            // If the loop threw after some materials had already contributed, the partial sum is
            // returned. The fallback runs only when no material contributed.
            if (medido) return kg;
            // Alternativa: material del parámetro del elemento × volumen total.
            try
            {
                // The fallback reads a material id from one element parameter and multiplies its
                // density by the element's whole volume from VolumeFt3.
                ElementId? matId = el.get_Parameter(
                    (BuiltInParameter)(-1005500))?.AsElementId();
                double density = (matId != null && matId != ElementId.InvalidElementId)
                    ? DensidadKgM3(doc, matId) : 0;
                if (density <= 0) return 0;
                double vol = VolumeFt3(el);
                if (vol <= 0) return 0;
                medido = true;
                return vol * Ft3ToM3 * density;
            }
            catch (Exception ex)
            { Diagnostics2.ErrorLogger.LogException("Utilidades", "QuickMeasure.MasaKg", ex); return 0; }
        }

        /// <summary>
        /// Follows material → structural asset id → property set element → asset density. Returns 0
        /// at any missing link or non-positive density, and callers treat 0 as having no density. A
        /// density that is found is converted from internal units to kg/m³.
        /// </summary>
        private static double DensidadKgM3(Document doc, ElementId materialId)
        {
            try
            {
                if (materialId == null || materialId == ElementId.InvalidElementId)
                    return 0;
                if (doc.GetElement(materialId) is not Material mat)
                    return 0;
                ElementId assetId = mat.StructuralAssetId;
                if (assetId == null || assetId == ElementId.InvalidElementId)
                    return 0;
                if (doc.GetElement(assetId) is not PropertySetElement pse)
                    return 0;
                StructuralAsset asset = pse.GetStructuralAsset();
                if (asset == null || asset.Density <= 0) return 0;
                return UnitUtils.ConvertFromInternalUnits(
                    asset.Density, UnitTypeId.KilogramsPerCubicMeter);
            }
            catch (Exception ex)
            { Diagnostics2.ErrorLogger.LogException("Utilidades", "QuickMeasure.DensidadKgM3", ex); return 0; }
        }

        /// <summary>
        /// Converts internal values to SI with three decimals. Mass is already in kg and switches
        /// to tonnes from 1000 upward, so 1500 gives "1.500 t" and 950 gives "950.00 kg".
        /// </summary>
        private static string FormatScalar(double internalValue, MeasureMetric metric)
        {
            switch (metric)
            {
                case MeasureMetric.Area:
                    return (internalValue * Ft2ToM2).ToString("F3") + " m²";
                case MeasureMetric.Volume:
                    return (internalValue * Ft3ToM3).ToString("F3") + " m³";
                case MeasureMetric.Length:
                    return (internalValue * FtToM).ToString("F3") + " m";
                case MeasureMetric.Mass:
                    return internalValue >= 1000
                        ? (internalValue / 1000).ToString("F3") + " t"
                        : internalValue.ToString("F2") + " kg";
                default: return internalValue.ToString("F2");
            }
        }

        /// <summary>
        /// Face area has no entry here because RunFaceArea passes its own title.
        /// </summary>
        private static string TitleFor(MeasureMetric m) => m switch
        {
            MeasureMetric.Area => Lang.Get("Util_Area"),
            MeasureMetric.Volume => Lang.Get("Util_Volume"),
            MeasureMetric.Length => Lang.Get("Util_Length"),
            MeasureMetric.Mass => Lang.Get("Util_Mass"),
            _ => "Evvilin"
        };

        /// <summary>
        /// Parents the WPF window to the host's main window through WindowInteropHelper when a
        /// handle exists, then blocks in ShowDialog until the user closes it.
        /// </summary>
        private static void ShowResult(UIApplication uiApp, string title, string big,
            string sub, List<UI.Views.UtilResultWindow.Row>? rows)
        {
            var win = new UI.Views.UtilResultWindow(title, big, sub, rows);
            IntPtr owner = uiApp.MainWindowHandle;
            if (owner != IntPtr.Zero)
                new WindowInteropHelper(win).Owner = owner;
            win.ShowDialog();
        }
    }

    // =====================================================================
    //  Comandos de un clic, uno por métrica.
    // =====================================================================

    [Transaction(TransactionMode.ReadOnly)]
    public sealed class CmdQuickArea : IExternalCommand
    {
        /// <summary>
        /// Each command only passes its metric to Run. ReadOnly matches the shown code, which opens
        /// no transaction and changes nothing in the model.
        /// </summary>
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e)
            => QuickMeasure.Run(c.Application, MeasureMetric.Area);
    }

    [Transaction(TransactionMode.ReadOnly)]
    public sealed class CmdQuickVolume : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e)
            => QuickMeasure.Run(c.Application, MeasureMetric.Volume);
    }

    [Transaction(TransactionMode.ReadOnly)]
    public sealed class CmdQuickLength : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e)
            => QuickMeasure.Run(c.Application, MeasureMetric.Length);
    }

    [Transaction(TransactionMode.ReadOnly)]
    public sealed class CmdQuickFaceArea : IExternalCommand
    {
        /// <summary>
        /// Face area uses the same entry point, and Run sends it on to face picking.
        /// </summary>
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e)
            => QuickMeasure.Run(c.Application, MeasureMetric.FaceArea);
    }

    [Transaction(TransactionMode.ReadOnly)]
    public sealed class CmdQuickMass : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e)
            => QuickMeasure.Run(c.Application, MeasureMetric.Mass);
    }
}
