/*
 * Read-only command that gets rebar statistics for the current or picked bars from the service and
 * shows them as a text report in one dialog. The report lists the set and bar counts, the total
 * length in metres and the weight in kilograms, both to two decimals. It then adds an optional
 * breakdown by diameter, up to ten shapes and up to fourteen marks, each part only when its
 * collection is non-empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.RebarDetailing
{
    /// <summary>
    /// Reporte informativo de las armaduras seleccionadas:
    /// conteo, longitud total, peso estimado, diámetros, formas y marcas.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class CmdRebarInfo : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
            => SelectionToolBase.Run(data, ref message, "CmdRebarInfo", (uidoc, svc) =>
            {
                List<ElementId> sel = SelectionToolBase.RebarSelectionOrPick(
                    uidoc, Localization.Lang.Get("SelR_PickRebar"));
                // Unlike the other rebar commands, an empty result is explained to the user before
                // the command cancels.
                if (sel.Count == 0)
                {
                    EvvilinDialog.Show(
                        Localization.Lang.Get("SelR_InfoTitle"),
                        Localization.Lang.Get("SelR_NoSelection"));
                    return Result.Cancelled;
                }

                SelectionToolBase.RebarStats stats = svc.GetStats(sel);

                StringBuilder sb = new StringBuilder();
                sb.AppendLine($"{Localization.Lang.Get("SelR_InfoSets")}: {stats.Sets}");
                sb.AppendLine($"{Localization.Lang.Get("SelR_InfoBars")}: {stats.Bars}");
                sb.AppendLine($"{Localization.Lang.Get("SelR_InfoLength")}: {stats.TotalLengthM:F2}");
                sb.AppendLine($"{Localization.Lang.Get("SelR_InfoWeight")}: {stats.WeightKg:F2}");

                if (stats.ByDiameter.Count > 0)
                {
                    sb.AppendLine();
                    // Diameters are listed in ascending order, each with its own bar count and
                    // weight. The 0.# format drops a zero decimal, so 12.0 prints as Ø12 and 12.5
                    // as Ø12.5. The bar label is reused in lower case.
                    foreach (KeyValuePair<double, (int bars, double kg)> kv in stats.ByDiameter
                                 .OrderBy(k => k.Key))
                        sb.AppendLine($"  Ø{kv.Key:0.#}  —  {kv.Value.bars} {Localization.Lang.Get("SelR_InfoBars").ToLowerInvariant()}, {kv.Value.kg:F2} kg");
                }
                // The leading newline puts a blank line before the shapes. Only the first ten are
                // listed, and any beyond that are dropped with no marker.
                if (stats.Shapes.Count > 0)
                    sb.AppendLine("\n" + Localization.Lang.Get("SelR_InfoShapes") + ": " + string.Join(", ", stats.Shapes.Take(10)));
                // Marks follow on the next line and are cut off at fourteen in the same way.
                if (stats.Marks.Count > 0)
                    sb.AppendLine(Localization.Lang.Get("SelR_InfoMarks") + ": " + string.Join(", ", stats.Marks.Take(14)));

                // Reading data and showing a dialog change nothing in the document, which is why
                // the read-only mode fits.
                EvvilinDialog.Show(Localization.Lang.Get("SelR_InfoTitle"), sb.ToString());
                return Result.Succeeded;
            });
    }
}
