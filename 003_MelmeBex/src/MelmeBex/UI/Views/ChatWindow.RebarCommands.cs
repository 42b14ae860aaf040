/*
 * Handles chat commands that act on the Revit model or open suite modules. Each handler matches
 * keywords in the lower-cased message and returns false when it does not apply. On a match it
 * stores one delegate in _externalEventHandler.RevitAction and raises _externalEvent, so the Revit
 * work runs later in Revit's API context. Its outcome is reported through SetRevitActionResult or
 * SetRevitActionError. Both methods return true as soon as the event is raised, without waiting
 * for that outcome. They share the single RevitAction slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using MelmeBex.Services.SoffIA;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow
    {
        /// <summary>
        /// Entries are checked in order and the first match wins. Each Invoke throws an
        /// InvalidOperationException naming the ribbon command to use, which the launcher passes on
        /// through SetRevitActionError.
        /// </summary>
        private static readonly (string[] Aliases, string[] Synonyms, string Button, string Group, Action<UIApplication> Invoke)[] SuiteModuleLaunchers =
        {
             (new[] { "fachada" }, new[] { "fachadas", "abrir", "iniciar" }, "Fachadas nerviadas", "Modelamiento evvilin Revit",
                 app => throw new InvalidOperationException("Fachadas nerviadas requiere el comando interactivo de colocación del ribbon para conservar el flujo original.")),
             (new[] { "soldar pata", "pata extra" }, new[] { "soldador", "soldar", "pata", "abrir", "iniciar" }, "Colocación pata extra", "Modelamiento evvilin Revit",
                 app => throw new InvalidOperationException("Soldar pata requiere el comando original del ribbon porque depende de la operación de edición en Revit.")),
             (new[] { "limpiar modelo", "limpiar" }, new[] { "limpieza", "limpiar", "modelo", "abrir", "iniciar" }, "Limpiar modelo", "Modelamiento evvilin Revit",
                 app => throw new InvalidOperationException("Limpiar modelo requiere el comando original del ribbon porque depende de la acción de Revit.")),
             (new[] { "flexion de losa", "flexion" }, new[] { "flexión", "losa", "abrir", "iniciar" }, "Momentos flexionantes de losa...", "Análisis estructural evvilin",
                 app => throw new InvalidOperationException("Flexión de losa requiere el comando original del ribbon porque depende de los resultados analíticos de Revit.")),
        };

        /// <summary>
        /// Stirrups take priority: a message mentioning both "estribo" and footing steel only
        /// places stirrups. The bar size and spacing are parsed once and captured by whichever
        /// Revit action is queued.
        /// </summary>
        private async Task<bool> TryRunRebarCommandAsync(string userMessage, string inputLower)
        {
            var wantStirrups = inputLower.Contains("estribo");
            var wantFounding = inputLower.Contains("acero de zapata") || inputLower.Contains("acero en zapata")
                || (inputLower.Contains("zapata") && (inputLower.Contains("acero") || inputLower.Contains("refuerzo")));
            if (!wantStirrups && !wantFounding) return false;

            // Parse a standard bar size from the message: "acero #6", "colocar 6", "con acero 5"
            string barHint = null;
            // The first number from 3 to 14 after a marker becomes the hint. "acero #6" gives
            // "#6", while in "núm. 15 y acero 5" the 15 is skipped and the hint is "#5".
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
                inputLower, @"(?:#|núm\.?|num\.?|n°|acero\s+)#?\s*(\d+)"))
            {
                if (int.TryParse(m.Groups[1].Value, out var n) && n >= 3 && n <= 14) { barHint = "#" + n; break; }
            }

            // Parse spacing in cm: "dejalos a 5 cm", "cada 0.25 m", "a 10cm"
            double? spacing = null;
            // The number may use a comma or a point, and the unit decides the scale. "cada 0,25 m"
            // becomes 0.25, which is 0.25 m and so 25 cm. "a 10cm" is 10 / 100 = 0.1 m, so 10 cm.
            var spM = System.Text.RegularExpressions.Regex.Match(inputLower,
                @"(?:a|cada|espaciad[oa]s?(?:\s+de)?|de)\s*(\d+(?:[.,]\d+)?)\s*(cm|centímetros?|centimetros?|m\b|metros?)");
            if (spM.Success)
            {
                var valor = double.Parse(spM.Groups[1].Value.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
                var unit = spM.Groups[2].Value;
                var meters = unit.StartsWith("cm") || unit.StartsWith("centi") ? valor / 100.0 : valor;
                // Values at or below 0.02 m or at or above 1.5 m are ignored. "a 1 cm" (0.01 m)
                // leaves spacing null, so the defaults apply.
                if (meters > 0.02 && meters < 1.5) spacing = meters * 100.0; // back to cm
            }

            if (wantStirrups)
            {
                ShowTypingIndicator();
                // Runs on Revit's side. Every beam in the model that is a FamilyInstance with a
                // LocationCurve is processed, not only a selection.
                _externalEventHandler.RevitAction = app => ExecuteStirrupPlacement(app, spacing, barHint);
                // The Revit action has not run yet when this returns true. The chat learns the
                // outcome only through the handler's result or error.
                _externalEvent.Raise();

                return true;
            }

            // ----- Foundation rebar (grid of X + Y bars in footings) -----
            if (wantFounding)
            {
                ShowTypingIndicator();
                _externalEventHandler.RevitAction = app => ExecuteFootingRebar(app, spacing, barHint);
                _externalEvent.Raise();

                return true;
            }

            return false;
        }

        /// <summary>Revit side of the stirrup job: every beam of the model, the bar named in the request
        /// (else the first loaded), the spacing in cm (else 20); reports through the event handler.</summary>
        private void ExecuteStirrupPlacement(UIApplication app, double? spacing, string barHint)
        {
            try
            {
                string outcome = null;
                var uiDoc = app.ActiveUIDocument
                    ?? throw new InvalidOperationException("No hay documento activo en Revit.");
                var doc = uiDoc.Document;

                var beams = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_StructuralFraming)
                    .WhereElementIsNotElementType()
                    .Where(e => e is FamilyInstance fi && fi.Location is LocationCurve)
                    .ToList();
                if (beams.Count == 0) throw new InvalidOperationException("No hay vigas en el modelo.");

                var barTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Structure.RebarBarType))
                    .Cast<Autodesk.Revit.DB.Structure.RebarBarType>().ToList();
                if (barTypes.Count == 0) throw new InvalidOperationException("No hay tipos de barra de refuerzo cargados en el proyecto.");

                // Names are compared with spaces removed, so a hint of "#6" matches a type
                // named "# 6". With no hint, or no matching name, the first loaded bar
                // type is used.
                var barType = barHint != null
                    ? (barTypes.FirstOrDefault(b => b.Name.Replace(" ", "").Contains(barHint.Replace(" ", ""))) ?? barTypes[0])
                    : barTypes[0];

                var hookType = new FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Structure.RebarHookType))
                    .Cast<Autodesk.Revit.DB.Structure.RebarHookType>()
                    .FirstOrDefault();

                // The parsed spacing is in cm and the options take metres. Without a
                // spacing, 20 cm gives RestoEspaciado 0.20.
                var restSpacing = (spacing ?? 20.0) / 100.0;

                var handler = new Evvilin.Structural.Helpers.Viga.StirrupPlacementHandler(uiDoc);
                // The handler's completion message, if it raises one, replaces the default
                // summary in the result.
                handler.OnOperationComplete += (ok, msg) => { outcome = msg; };
                handler.SetParameters(new Evvilin.Structural.Helpers.Viga.StirrupPlacementHandler.StirrupParameters
                {
                    SelectedBeams = beams,
                    Recubrimiento = 4,
                    ZonasEspaciado = new List<(int, double)> { (8, 0.10) },
                    RestoEspaciado = restSpacing,
                    TipoBarra = barType,
                    TipoGancho = hookType,
                    OrientacionGanchoI = Autodesk.Revit.DB.Structure.RebarTerminationOrientation.Left,
                    OrientacionGanchoF = Autodesk.Revit.DB.Structure.RebarTerminationOrientation.Left,
                    AmbosSentidos = true
                });
                handler.Execute(app);

                _externalEventHandler.SetRevitActionResult(outcome ?? $"Estribos colocados con {barType.Name} en {beams.Count} viga(s).");
            }
            catch (Exception ex)
            {
                _externalEventHandler.SetRevitActionError(ex);
            }
        }

        /// <summary>Revit side of the footing job: a grid of bars in every footing, in one transaction;
        /// reports through the event handler.</summary>
        private void ExecuteFootingRebar(UIApplication app, double? spacing, string barHint)
        {
            try
            {
                var doc = app.ActiveUIDocument?.Document
                    ?? throw new InvalidOperationException("No hay documento activo en Revit.");

                var footings = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                    .WhereElementIsNotElementType()
                    .ToElements();
                if (footings.Count == 0) throw new InvalidOperationException("No hay zapatas en el modelo.");

                // Resolve bar type
                var barTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Structure.RebarBarType))
                    .Cast<Autodesk.Revit.DB.Structure.RebarBarType>()
                    .ToList();
                if (barTypes.Count == 0) throw new InvalidOperationException("No hay tipos de barra de refuerzo cargados en el proyecto.");

                var barType = barHint != null
                    ? (barTypes.FirstOrDefault(b => b.Name.Replace(" ", "").Contains(barHint.Replace(" ", "")))
                       ?? barTypes[0])
                    : barTypes[0];

                var options = new Evvilin.Structural.Helpers.Zapata.RevitUtils.RebarParameters
                {
                    BarType = barType,
                    IncludeHooks = true,
                };

                // Spacing is applied to both directions only when one was parsed;
                // otherwise the option object's own X and Y values stay.
                if (spacing.HasValue) { options.SpacingXCm = spacing.Value; options.SpacingYCm = spacing.Value; }

                int done = 0;
                int skipped = 0;
                int totalBars = 0;
                // All footings share one transaction, whose failures go through
                // ChatFailuresPreprocessor. Footings whose geometry cannot be analysed, or
                // whose placement fails, are counted as skipped.
                using (var t = new Transaction(doc, "Chat: Acero en Zapatas"))
                {
                    var fho = t.GetFailureHandlingOptions();
                    fho.SetFailuresPreprocessor(new ChatFailuresPreprocessor());
                    t.SetFailureHandlingOptions(fho);
                    t.Start();
                    foreach (var footing in footings)
                    {
                        var analysis = Evvilin.Structural.Helpers.Zapata.RevitUtils.AnalyzeFootingGeometry(footing);
                        if (analysis == null) { skipped++; continue; }
                        var res = Evvilin.Structural.Helpers.Zapata.RevitUtils.PlaceRebarInFooting(doc, analysis, options);
                        if (res.Success) { done++; totalBars += res.TotalBarsPlaced; } else skipped++;
                    }
                    // The transaction commits if at least one footing was reinforced and
                    // rolls back otherwise, so a run where every footing fails leaves the
                    // model untouched.
                    if (done > 0) t.Commit(); else t.RollBack();
                }

                var msg = done > 0
                    ? $"Acero colocado con {barType.Name}: {done} zapata(s) reforzada(s), {totalBars} barra(s)."
                        + (skipped > 0 ? $" {skipped} zapata(s) omitida(s) por geometría no compatible." : "")
                    : "No pude reforzar ninguna zapata: geometrías no compatibles con el motor de refuerzo.";
                _externalEventHandler.SetRevitActionResult(msg);
            }
            catch (Exception ex)
            {
                _externalEventHandler.SetRevitActionError(ex);
            }
        }
    }
}
