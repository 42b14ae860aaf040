/*
 * Checks a settings object for one element type or tool and returns every problem as a readable,
 * bullet-prefixed message instead of stopping at the first. Validate dispatches on the runtime
 * type of the object and runs only the checks that type needs. All checks append to a single list
 * through four small helpers, each adding at most one message. An empty list means the object
 * passed, and FormatErrors turns a non-empty list into one newline-separated string for display.
 * Checks tied to a toggle run only when that toggle is on.
 */
using System.Collections.Generic;
using RalnoVan.Models;

namespace RalnoVan.Helpers
{
    public static class ConfigValidator
    {
        /// <summary>
        /// Returns a new list on every call. A null object yields one message without the bullet.
        /// An object whose type matches no case reaches no check and yields an empty list, so it
        /// reads as valid. Messages appear in the order the checks run.
        /// </summary>
        public static List<string> Validate(object config)
        {
            var errors = new List<string>();
            if (config == null) { errors.Add("Configuration is null"); return errors; }

            // Type patterns are tried from top to bottom and the first matching case wins, so only
            // one set of checks runs per object.
            switch (config)
            {
                case ColumnRebarConfig cfg:
                    // A column needs a main bar type, a stirrup bar type and a valid stirrup
                    // spacing pattern.
                    RequireString(errors, cfg.MainBarType, "Main Bar Type");
                    RequireString(errors, cfg.StirrupBarType, "Stirrup Bar Type");
                    ValidateSpacing(errors, cfg.StirrupSpacing, "Stirrup Spacing");
                    break;
                case BeamRebarConfig cfg:
                    // A beam needs top and bottom main sizes, a stirrup size and a valid stirrup
                    // pattern.
                    RequireString(errors, cfg.TopMainDiameter, "Top Main Diameter");
                    RequireString(errors, cfg.BotMainDiameter, "Bottom Main Diameter");
                    RequireString(errors, cfg.StirrupDiameter, "Stirrup Diameter");
                    ValidateSpacing(errors, cfg.StirrupSpacing, "Stirrup Spacing");
                    break;
                case WallRebarConfig cfg:
                    RequireString(errors, cfg.Diameter, "Diameter");
                    RequirePositiveDouble(errors, cfg.Spacing, "Spacing");
                    RequirePositiveDouble(errors, cfg.Cover, "Cover");
                    break;
                case FootingRebarConfig cfg:
                    // Each footing layer is checked only when it is enabled, so a disabled layer
                    // may keep an empty diameter.
                    if (cfg.EnableTopLayer) RequireString(errors, cfg.TopBarDiameter, "Top Bar Diameter");
                    if (cfg.EnableBottomLayer) RequireString(errors, cfg.BottomBarDiameter, "Bottom Bar Diameter");
                    if (cfg.EnableSideRebar) RequireString(errors, cfg.SideBarDiameter, "Side Bar Diameter");
                    // Column bars inside the footing need a main size, a stirrup size and a
                    // stirrup spacing pattern together.
                    if (cfg.EnableColumnRebar)
                    {
                        RequireString(errors, cfg.ColumnMainBarDia, "Column Main Bar Diameter");
                        RequireString(errors, cfg.ColumnStirrupDia, "Column Stirrup Diameter");
                        RequirePositiveDouble(errors, cfg.ColumnStirrupSpacing, "Column Stirrup Spacing");
                    }
                    break;
                case SlabRebarConfig cfg:
                    RequirePositiveDouble(errors, cfg.Cover, "Cover");
                    if (cfg.EnableTopLayer)
                    {
                        RequireString(errors, cfg.TopDiameter, "Top Diameter");
                        RequirePositiveDouble(errors, cfg.TopSpacing, "Top Spacing");
                    }
                    if (cfg.EnableBottomLayer)
                    {
                        RequireString(errors, cfg.BotDiameter, "Bottom Diameter");
                        RequirePositiveDouble(errors, cfg.BotSpacing, "Bottom Spacing");
                    }
                    if (!cfg.EnableTopLayer && !cfg.EnableBottomLayer)
                        errors.Add("• At least one layer (Top or Bottom) must be enabled");
                    break;
                case BorePileRebarConfig cfg:
                    RequireString(errors, cfg.MainBarType, "Main Bar Type");
                    RequireString(errors, cfg.SpiralBarType, "Spiral Bar Type");
                    // The minimum is 3 bars, so a value of 2 produces "Number of Bars must be at
                    // least 3".
                    RequirePositive(errors, cfg.NumberOfBars, "Number of Bars", 3);
                    RequirePositiveDouble(errors, cfg.SpiralSpacing, "Spiral Spacing");
                    RequirePositiveDouble(errors, cfg.Cover, "Cover");
                    break;
                case RoundColumnRebarConfig cfg:
                    RequireString(errors, cfg.MainBarType, "Main Bar Type");
                    RequireString(errors, cfg.SpiralBarType, "Spiral Bar Type");
                    // Round columns check a spiral bar type, but the spacing pattern is still read
                    // from StirrupSpacing.
                    ValidateSpacing(errors, cfg.StirrupSpacing, "Stirrup Spacing");
                    break;
                case TColumnRebarConfig cfg:
                    RequireString(errors, cfg.MainBarType, "Main Bar Type");
                    RequireString(errors, cfg.StirrupBarType, "Stirrup Bar Type");
                    ValidateSpacing(errors, cfg.StirrupSpacing, "Stirrup Spacing");
                    foreach (var cs in cfg.CustomStirrups)
                        if (cs.Type == TieType.ClosedStirrup)
                        {
                            if (cs.BarIndices.Count < 3) errors.Add("• A closed custom stirrup needs at least 3 bars");
                        }
                        else if (cs.BarIndices.Count != 2) errors.Add("• A tie needs exactly 2 bars");
                    break;
                case LColumnRebarConfig cfg:
                    RequireString(errors, cfg.MainBarType, "Main Bar Type");
                    RequireString(errors, cfg.StirrupBarType, "Stirrup Bar Type");
                    ValidateSpacing(errors, cfg.StirrupSpacing, "Stirrup Spacing");
                    foreach (var cs in cfg.CustomStirrups)
                        if (cs.Type == TieType.ClosedStirrup)
                        {
                            if (cs.BarIndices.Count < 3) errors.Add("• A closed custom stirrup needs at least 3 bars");
                        }
                        else if (cs.BarIndices.Count != 2) errors.Add("• A tie needs exactly 2 bars");
                    break;
                case PinRebarConfig cfg:
                    // Pin settings need a bar size and a stirrup pattern.
                    RequireString(errors, cfg.BarDiameter, "Bar Diameter");
                    ValidateSpacing(errors, cfg.StirrupSpacing, "Stirrup Spacing");
                    break;
                case RecPinRebarConfig cfg:
                    RequireString(errors, cfg.BarDiameter, "Bar Diameter");
                    ValidateSpacing(errors, cfg.StirrupSpacing, "Stirrup Spacing");
                    RequirePositiveDouble(errors, cfg.CoverMm, "Cover");
                    break;
                case PlacaRebarConfig cfg:
                    RequireString(errors, cfg.MainBarType, "Main Bar Type");
                    RequireString(errors, cfg.StirrupBarType, "Stirrup Bar Type");
                    ValidateSpacing(errors, cfg.StirrupSpacing, "Stirrup Spacing");
                    // Web bars are checked only when the web is enabled.
                    if (cfg.WebEnabled)
                    {
                        RequireString(errors, cfg.WebBarType, "Web Bar Type");
                        RequirePositiveDouble(errors, cfg.WebSpacingMm, "Web Spacing");
                    }
                    foreach (var cs in cfg.CustomStirrups)
                        if (cs.Type == TieType.ClosedStirrup)
                        {
                            if (cs.BarIndices.Count < 3) errors.Add("• A closed custom stirrup needs at least 3 bars");
                        }
                        else if (cs.BarIndices.Count != 2) errors.Add("• A tie needs exactly 2 bars");
                    break;
                case EndWallRebarConfig cfg:
                    RequireString(errors, cfg.RebarType, "Rebar Type");
                    RequirePositiveDouble(errors, cfg.Spacing, "Spacing");
                    // Bend length is required only when it is not set to automatic.
                    if (!cfg.AutoBendLength) RequirePositiveDouble(errors, cfg.BendLength, "Bend Length");
                    break;
                case CornerWallRebarConfig cfg:
                    RequireString(errors, cfg.RebarType, "Rebar Type");
                    RequirePositiveDouble(errors, cfg.Spacing, "Spacing");
                    // Leg length is required only when it is not set to automatic.
                    if (!cfg.AutoLegLength) RequirePositiveDouble(errors, cfg.LegLength, "Leg Length");
                    break;
                case StairRebarConfig cfg:
                    if (cfg.EnableLongitudinal)
                    {
                        RequireString(errors, cfg.LongDiameter, "Longitudinal Bar Diameter");
                        RequirePositiveDouble(errors, cfg.LongSpacing, "Longitudinal Spacing");
                    }
                    if (cfg.EnableDistribution)
                    {
                        RequireString(errors, cfg.DistDiameter, "Distribution Bar Diameter");
                        RequirePositiveDouble(errors, cfg.DistSpacing, "Distribution Spacing");
                    }
                    if (cfg.EnableTopBars)
                    {
                        RequireString(errors, cfg.TopDiameter, "Top Bar Diameter");
                        RequirePositiveDouble(errors, cfg.TopSpacing, "Top Bar Spacing");
                    }
                    // Each enabled layer needs a size and a positive spacing, and at least one of
                    // the three layers must be on.
                    if (!cfg.EnableLongitudinal && !cfg.EnableDistribution && !cfg.EnableTopBars)
                        errors.Add("• At least one bar layer must be enabled");
                    RequirePositiveDouble(errors, cfg.Cover, "Cover");
                    RequirePositiveDouble(errors, cfg.FcMpa, "f'c");
                    RequirePositiveDouble(errors, cfg.FyMpa, "fy");
                    // Stock length is needed only when laps are enabled.
                    if (cfg.LapEnabled) RequirePositiveDouble(errors, cfg.StockLengthM, "Stock Bar Length");
                    break;
                case RebarNumberingConfig cfg:
                    RequireString(errors, cfg.TargetParameter, "Target Parameter");
                    // The minimum here is 0, so numbering may start at 0 but not at a negative
                    // number.
                    RequirePositive(errors, cfg.StartNumber, "Start Number", 0);
                    RequirePositiveDouble(errors, cfg.LengthToleranceMm, "Length Tolerance");
                    // Padding width must be between 0 and 8 inclusive; a value of 9 adds a
                    // message.
                    if (cfg.PadWidth < 0 || cfg.PadWidth > 8) errors.Add("• Zero padding must be between 0 and 8");
                    if (!cfg.GroupByShape && !cfg.GroupByDiameter && !cfg.GroupByLength && !cfg.GroupByHost)
                        errors.Add("• At least one grouping criterion must be enabled");
                    break;
                case BbsConfig cfg:
                    // The CSV separator only has to be non-blank; its value is not checked
                    // further.
                    RequireString(errors, cfg.MarkParameter, "Mark Parameter");
                    RequireString(errors, cfg.CsvSeparator, "CSV Separator");
                    // Both decimal counts accept values from 0 to 6 inclusive.
                    if (cfg.LengthDecimals < 0 || cfg.LengthDecimals > 6) errors.Add("• Length decimals must be between 0 and 6");
                    if (cfg.WeightDecimals < 0 || cfg.WeightDecimals > 6) errors.Add("• Weight decimals must be between 0 and 6");
                    break;
                case RebarPartitionConfig cfg:
                    RequireString(errors, cfg.TargetParameter, "Target Parameter");
                    RequireString(errors, cfg.NameTemplate, "Name Template");
                    // The sector parameter name is needed only when sectors come from a parameter.
                    if (cfg.Source == PartitionSource.BySectorParameter)
                        RequireString(errors, cfg.SectorParameter, "Sector Parameter");
                    if (cfg.WritePourDate)
                    {
                        RequireString(errors, cfg.PourDateParameter, "Pour Date Parameter");
                        RequireString(errors, cfg.PourDateTarget, "Pour Date Target");
                    }
                    // When elements without a sector are not skipped, FallbackSector must be
                    // filled in.
                    if (!cfg.SkipWhenNoSector) RequireString(errors, cfg.FallbackSector, "Fallback Sector");
                    break;
                case BvbsConfig cfg:
                    RequireString(errors, cfg.MarkParameter, "Mark Parameter");
                    // Both BVBS fields only have to be non-blank.
                    RequireString(errors, cfg.SteelGrade, "Steel Grade");
                    break;
                case IrregularColumnRebarConfig cfg:
                    RequireString(errors, cfg.MainBarType, "Main Bar Type");
                    RequireString(errors, cfg.StirrupBarType, "Stirrup Bar Type");
                    ValidateSpacing(errors, cfg.StirrupSpacing, "Stirrup Spacing");
                    RequirePositiveDouble(errors, cfg.Cover, "Cover");
                    // At least 3 bars are required, and MaxBarSpacing must also be greater than
                    // zero.
                    RequirePositive(errors, cfg.BarCount, "Bar Count", 3);
                    RequirePositiveDouble(errors, cfg.MaxBarSpacing, "Max Bar Spacing");
                    foreach (var cs in cfg.CustomStirrups)
                        if (cs.Type == TieType.ClosedStirrup)
                        {
                            if (cs.BarIndices.Count < 3) errors.Add("• A closed custom stirrup needs at least 3 bars");
                        }
                        else if (cs.BarIndices.Count != 2) errors.Add("• A tie needs exactly 2 bars");
                    break;
            }
            return errors;
        }

        /// <summary>
        /// Returns an empty string for null or empty input; otherwise it returns the messages
        /// joined by newlines in list order.
        /// </summary>
        public static string FormatErrors(List<string> errors)
            => errors == null || errors.Count == 0 ? "" : string.Join("\n", errors);

        /// <summary>
        /// Text made only of whitespace counts as missing.
        /// </summary>
        private static void RequireString(List<string> errors, string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value)) errors.Add($"• {name} is required");
        }

        /// <summary>
        /// Adds a message when the value is below the minimum. The default of 1 makes this a
        /// positivity check for ints; callers raise the minimum to 3 for bar counts and lower it to
        /// 0 for start numbers.
        /// </summary>
        private static void RequirePositive(List<string> errors, int value, string name, int minimum = 1)
        {
            if (value < minimum) errors.Add($"• {name} must be at least {minimum}");
        }

        /// <summary>
        /// Zero fails as well as negative values.
        /// </summary>
        private static void RequirePositiveDouble(List<string> errors, double value, string name)
        {
            if (value <= 0) errors.Add($"• {name} must be greater than 0");
        }

        /// <summary>
        /// An empty pattern gets the same "required" message as a string. Otherwise
        /// RebarUtils.IsValidSpacingPattern judges the pattern, and a failure shows the accepted
        /// format.
        /// </summary>
        private static void ValidateSpacing(List<string> errors, string pattern, string name)
        {
            if (string.IsNullOrWhiteSpace(pattern)) errors.Add($"• {name} is required");
            else if (!RebarUtils.IsValidSpacingPattern(pattern)) errors.Add($"• {name}: invalid pattern. Use format like 4@0.05, 3@0.10, 2@0.15, R@0.20");
        }
    }
}
