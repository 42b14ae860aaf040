/*
 * Checks the numbers in each kind of rebar configuration and collects one message for each value
 * that is out of range. Each Validate method chooses which fields to check. It skips fields that
 * belong to a disabled layer and lengths set to automatic. It passes every other field to one of
 * four helpers. The helpers apply one rule set: a double sent to Val must lie in 10–200, a spacing
 * in 25–2000, an integer count must be at least 1, and a manual length must be above 0.
 * JoinMessages turns the collected list into one text.
 */
using System.Collections.Generic;
using App.Text;
using RalnoVan.Models;

namespace RebarPlacement;

/// <summary>
/// Validates rebar configuration objects.
/// Returns a list of human-readable error messages (empty = valid).
/// </summary>
public static class RebarConfigValidator
{
    public static List<string> ValidateFooting(FootingRebarConfig c)
    {
        // Every check appends to this one list and none returns early, so a single call reports
        // all failing fields rather than only the first.
        var errors = new List<string>();
        Val(c.TopCover,    StringTable.GetStringResource226(), errors);
        Val(c.SideCover,   StringTable.GetStringResource227(), errors);
        Val(c.BottomCover, StringTable.GetStringResource228(), errors);
        // Spacing is checked only for layers that are turned on, so a disabled layer with a zero
        // spacing still passes.
        if (c.EnableTopLayer)    Vs(c.TopSpacing,    StringTable.GetStringResource229(), errors);
        if (c.EnableBottomLayer) Vs(c.BottomSpacing, StringTable.GetStringResource230(), errors);
        if (c.EnableSideRebar)
        {
            // Which Val or Vs overload runs depends on the field's declared type. A double goes
            // through the 10–200 or 25–2000 range, an int only needs to be at least 1, and a
            // string spacing goes through the pattern parser.
            Val(c.SideNumberOfBars, StringTable.GetStringResource231(), errors);
        }
        if (c.EnableColumnRebar)
        {
            Val(c.ColumnCover, StringTable.GetStringResource232(), errors);
            Val(c.ColumnTotalBars, StringTable.GetStringResource233(), errors);
            Vs(c.ColumnStirrupSpacing, StringTable.GetStringResource234(), errors);
        }
        return errors;
    }

    public static List<string> ValidateColumn(ColumnRebarConfig c)
    {
        var errors = new List<string>();
        Val(c.Cover, StringTable.GetStringResource235(), errors);
        Val(c.NumberOfBars, StringTable.GetStringResource236(), errors);
        Vs(c.StirrupSpacing, StringTable.GetStringResource237(), errors);
        return errors;
    }

    public static List<string> ValidateBeam(BeamRebarConfig c)
    {
        var errors = new List<string>();
        Val(c.Cover, StringTable.GetStringResource235(), errors);
        Val(c.TopMainCount, StringTable.GetStringResource238(), errors);
        Val(c.BotMainCount, StringTable.GetStringResource239(), errors);
        Vs(c.StirrupSpacing, StringTable.GetStringResource237(), errors);
        return errors;
    }

    public static List<string> ValidateSlab(SlabRebarConfig c)
    {
        var errors = new List<string>();
        Val(c.Cover, StringTable.GetStringResource235(), errors);
        if (c.EnableTopLayer) Vs(c.TopSpacing, StringTable.GetStringResource229(), errors);
        if (c.EnableBottomLayer) Vs(c.BotSpacing, StringTable.GetStringResource230(), errors);
        return errors;
    }

    public static List<string> ValidateWall(WallRebarConfig c)
    {
        var errors = new List<string>();
        Val(c.Cover, StringTable.GetStringResource235(), errors);
        Vs(c.Spacing, StringTable.GetStringResource240(), errors);
        return errors;
    }

    public static List<string> ValidateBorePile(BorePileRebarConfig c)
    {
        var errors = new List<string>();
        Val(c.Cover, StringTable.GetStringResource235(), errors);
        Val(c.NumberOfBars, StringTable.GetStringResource236(), errors);
        Vs(c.SpiralSpacing, StringTable.GetStringResource241(), errors);
        return errors;
    }

    public static List<string> ValidateRoundColumn(RoundColumnRebarConfig c)
    {
        var errors = new List<string>();
        Val(c.Cover, StringTable.GetStringResource235(), errors);
        Val(c.NumberOfBars, StringTable.GetStringResource236(), errors);
        Vs(c.StirrupSpacing, StringTable.GetStringResource237(), errors);
        return errors;
    }

    public static List<string> ValidateEndWall(EndWallRebarConfig c)
    {
        var errors = new List<string>();
        Val(c.Cover, StringTable.GetStringResource235(), errors);
        Vs(c.Spacing, StringTable.GetStringResource240(), errors);
        // With the automatic length on, BendLength is not checked at all, so any value, including
        // 0, passes.
        if (!c.AutoBendLength)
        {
            Vp(c.BendLength, StringTable.GetStringResource242(), errors);
        }
        return errors;
    }

    public static List<string> ValidateCornerWall(CornerWallRebarConfig c)
    {
        var errors = new List<string>();
        Val(c.Cover, StringTable.GetStringResource235(), errors);
        Vs(c.Spacing, StringTable.GetStringResource240(), errors);
        if (!c.AutoLegLength)
        {
            // Checked only when the automatic leg length is off, so with it on LegLength may hold
            // any value.
            Vp(c.LegLength, StringTable.GetStringResource243(), errors);
        }
        return errors;
    }

    public static List<string> ValidatePin(PinRebarConfig c)
    {
        var errors = new List<string>();
        // Only the spacing is checked here; no cover or count rule applies to this configuration.
        Vs(c.StirrupSpacing, StringTable.GetStringResource240(), errors);
        return errors;
    }

    // ── Helpers ──────────────────────────────────────────────────────────

    private static void Val(double v, string name, List<string> errors)
    {
        // Both bounds are inclusive: 10 and 200 pass, while 9.9 and 200.1 fail. The message places
        // the field name and the rejected value between two fixed texts.
        if (v < 10d || v > 200d)
            errors.Add($"{name}{StringTable.GetStringResource244()}{v}{StringTable.GetStringResource225()}");
    }

    private static void Vs(double v, string name, List<string> errors)
    {
        // Both bounds are inclusive: 25 and 2000 pass, while 24 fails.
        if (v < 25d || v > 2000d)
            errors.Add($"{name}{StringTable.GetStringResource245()}{v}{StringTable.GetStringResource225()}");
    }

    private static void Vs(string pattern, string name, List<string> errors)
    {
        // A stirrup spacing is a pattern such as "4@0.05, R@0.20" in metres: each spacing is
        // checked in mm, and a pattern with no readable spacing is reported as 0.
        var segments = RalnoVan.Helpers.RebarUtils.ParseSpacingPattern(pattern);
        // Because 0 is below 25, an empty or unreadable pattern always adds exactly one error.
        if (segments.Count == 0) Vs(0d, name, errors);
        foreach (var seg in segments) Vs(seg.SpacingM * 1000d, name, errors);
    }

    private static void Val(int v, string name, List<string> errors)
    {
        // Only a lower bound applies, so any count of 1 or more passes.
        if (v < 1)
            errors.Add($"{name}{StringTable.GetStringResource246()}{v}{StringTable.GetStringResource225()}");
    }

    private static void Vp(double v, string name, List<string> errors)
    {
        // Zero itself fails, and there is no upper bound.
        if (v <= 0d)
            errors.Add($"{name}{StringTable.GetStringResource247()}{v}{StringTable.GetStringResource225()}");
    }

    /// <summary>Join error messages into one text; return "" if there are none.</summary>
    public static string JoinMessages(List<string> errors)
    {
        // No prefix is produced when there are no errors, so the result is empty exactly when the
        // list is.
        if (errors.Count == 0) return string.Empty;
        // The fixed prefix comes first. The messages follow in the order they were added, joined
        // by a fixed separator.
        return StringTable.GetStringResource249() + string.Join(StringTable.GetStringResource250(), errors);
    }
}
