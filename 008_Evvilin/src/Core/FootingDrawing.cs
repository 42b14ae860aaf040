/*
 * Renders a rectangular reinforced footing into frozen WPF DrawingGroups: a top-down plan and a
 * vertical cross-section, each fitted and centred in the caller's canvas size. Each public builder
 * computes one uniform scale in pixels per centimetre from the padded canvas and derives the
 * footing box from it. It then layers body, hatching, cover outline, bars and dimensions in that
 * order, so later items paint over earlier ones. Both builders share the input properties, the
 * static frozen brushes and typefaces, and the private helpers for pens, centred text and
 * arrowheads.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Core;

/// <summary>
/// Every Build call reads the properties at draw time and records the result into the returned
/// group, so changing a property later does not alter a group already returned.
/// </summary>
public class FootingDrawing
{
    // Modern macOS-style palette
    private static readonly Brush FootingFill = Frozen(new SolidColorBrush(Color.FromRgb(228, 228, 232)));
    /// <summary>
    /// Static brushes are shared by every instance, so they are frozen once through Frozen, which
    /// makes them read-only and usable from any thread.
    /// </summary>
    private static readonly Brush FootingStroke = Frozen(new SolidColorBrush(Color.FromRgb(120, 120, 130)));
    private static readonly Brush BottomRebarBrush = Frozen(new SolidColorBrush(Color.FromRgb(0, 122, 255)));
    private static readonly Brush TopRebarBrush = Frozen(new SolidColorBrush(Color.FromRgb(255, 59, 48)));
    private static readonly Brush DimensionBrush = Frozen(new SolidColorBrush(Color.FromRgb(110, 110, 115)));
    private static readonly Brush CoverAreaBrush = Frozen(new SolidColorBrush(Color.FromArgb(25, 255, 149, 0)));
    private static readonly Brush CoverDashBrush = Frozen(new SolidColorBrush(Color.FromArgb(100, 255, 149, 0)));
    private static readonly Brush AxisBrush = Frozen(new SolidColorBrush(Color.FromArgb(60, 0, 122, 255)));
    private static readonly Brush GroundBrush = Frozen(new SolidColorBrush(Color.FromRgb(160, 140, 100)));
    /// <summary>
    /// Dimension text uses the Medium weight and labels drawn with bold set use SemiBold, both in
    /// Arial.
    /// </summary>
    private static readonly Typeface DimTypeface = new Typeface(new FontFamily("Arial"), FontStyles.Normal,
        FontWeights.Medium, FontStretches.Normal);

    private static readonly Typeface BoldTypeface = new Typeface(new FontFamily("Arial"), FontStyles.Normal,
        FontWeights.SemiBold, FontStretches.Normal);

    // Input properties
    public double FootingLengthCm { get; set; } = 150;
    public double FootingWidthCm { get; set; } = 150;
    public double FootingHeightCm { get; set; } = 60;
    public double CoverCm { get; set; } = 7.5;
    public double SpacingXCm { get; set; } = 20;
    public double SpacingYCm { get; set; } = 20;
    /// <summary>
    /// Only this input is in millimetres; the drawing code divides it by 10 before multiplying by
    /// the cm-based scale.
    /// </summary>
    public double BarDiameterMm { get; set; } = 12.7;
    public bool ShowBottomRebar { get; set; } = true;
    public bool ShowTopRebar { get; set; }
    public bool ShowDimensions { get; set; } = true;
    /// <summary>
    /// Degrees, applied only to the plan view and ignored when its magnitude is 0.1 or less.
    /// </summary>
    public double RotationAngle { get; set; }

    /// <summary>
    /// Freezes the brush in place and hands back the same instance, so it can be used inside static
    /// field initialisers.
    /// </summary>
    private static Brush Frozen(SolidColorBrush b)
    {
        b.Freeze();
        return b;
    }

    // ==================== PLAN VIEW ====================

    public DrawingGroup BuildFootingDrawing(double width, double height)
    {
        // A canvas below 50 px in either direction yields an empty but still frozen group, so
        // callers always get a usable, immutable result.
        var group = new DrawingGroup();
        if (width < 50 || height < 50)
        {
            group.Freeze();
            return group;
        }

        // With 50 px padding per side a canvas of 50 to 100 px still passes the first check but
        // leaves no drawing room, which this second check catches.
        const double pad = 50;
        var avW = width - 2 * pad;
        var avH = height - 2 * pad;
        if (avW <= 0 || avH <= 0)
        {
            group.Freeze();
            return group;
        }

        using (var dc = group.Open())
        {
            // One scale for both axes keeps the footing proportional; e.g. a 400×400 canvas and a
            // 150×150 footing give min(300/150, 300/150) = 2 px/cm, a 300 px box at (50, 50).
            var scale = Math.Min(avW / FootingLengthCm, avH / FootingWidthCm);
            var bw = FootingLengthCm * scale;
            var bh = FootingWidthCm * scale;
            var ox = (width - bw) / 2;
            var oy = (height - bh) / 2;

            // The rotation is pushed before any drawing and pivots on the canvas centre, so the
            // axes, body, bars, dimensions and the info text all turn together.
            var rotate = Math.Abs(RotationAngle) > 0.1;
            if (rotate) dc.PushTransform(new RotateTransform(RotationAngle, width / 2, height / 2));

            // Center axes
            var axisPen = Pen(AxisBrush, .7, DashStyles.DashDot);
            // Both centre axes overshoot the footing edges by 8 px so they read as axes rather
            // than as part of the outline.
            dc.DrawLine(axisPen, new Point(ox - 8, oy + bh / 2), new Point(ox + bw + 8, oy + bh / 2));
            dc.DrawLine(axisPen, new Point(ox + bw / 2, oy - 8), new Point(ox + bw / 2, oy + bh + 8));

            // Footing body
            var pen = Pen(FootingStroke, 1.8);
            var rect = new Rect(ox, oy, bw, bh);
            dc.DrawRectangle(FootingFill, pen, rect);

            // Hatching
            DrawSemicircularEnds(dc, ox, oy, bw, bh);

            // Cover indicator
            var coverPx = CoverCm * scale;
            // The cover rectangle is drawn only when twice the cover fits in both directions;
            // otherwise its width or height would be zero or negative.
            if (coverPx * 2 < bw && coverPx * 2 < bh)
            {
                var coverRect = new Rect(ox + coverPx, oy + coverPx, bw - 2 * coverPx, bh - 2 * coverPx);
                dc.DrawRectangle(CoverAreaBrush, Pen(CoverDashBrush, .8, DashStyles.Dash), coverRect);
            }

            // The counts stay zero when a layer is hidden and are only used for the info text
            // below.
            var bottomRows = 0;
            var bottomCols = 0;
            if (ShowBottomRebar)
            {
                (bottomRows, bottomCols) = DrawFootingRebar(dc, ox, oy, bw, bh, coverPx, scale, BottomRebarBrush);
            }

            var topRows = 0;
            var topCols = 0;
            // The top layer uses exactly the same grid geometry as the bottom one, so when both
            // are shown the top lines paint over the bottom lines.
            if (ShowTopRebar)
            {
                (topRows, topCols) = DrawFootingRebar(dc, ox, oy, bw, bh, coverPx, scale, TopRebarBrush);
            }

            if (ShowDimensions)
                DrawFootingDimensions(dc, ox, oy, bw, bh, coverPx);

            DrawFootingAxis(dc, ox, oy, bw, bh);

            // Quantity info
            var info = new List<string>();
            // The summary reports the number of lines actually drawn per layer and sits 30 px
            // above the box, above the label drawn 16 px above it.
            if (ShowBottomRebar)
                info.Add($"Bottom: {bottomRows} rows × {bottomCols} cols");
            if (ShowTopRebar)
                info.Add($"Top: {topRows} rows × {topCols} cols");
            if (info.Count > 0)
                DrawText(dc, string.Join("  |  ", info), ox + bw / 2, oy - 30, 9, DimensionBrush);

            // This Pop matches the rotation push and must stay the last call inside the using
            // block, or the context is closed with a transform still pushed.
            if (rotate) dc.Pop();
        }

        // Freezing the finished group makes it read-only and lets it be handed across threads.
        group.Freeze();
        return group;
    }

    private void DrawSemicircularEnds(DrawingContext dc, double x, double y, double w, double h)
    {
        // A nearly transparent black brush keeps the hatch faint over the footing fill; it is
        // built and frozen on each call.
        var hatchBrush = new SolidColorBrush(Color.FromArgb(18, 0, 0, 0));
        hatchBrush.Freeze();
        var hatchPen = Pen(hatchBrush, .5);
        var spacing = 12.0;

        var clipRect = new RectangleGeometry(new Rect(x, y, w, h));
        dc.PushClip(clipRect);
        // Starting at minus the larger side makes lines that begin left of the box still cross its
        // lower-left corner. The upper bound of twice that side reaches past the right edge; the
        // clip trims everything outside.
        var maxRadius = Math.Max(w, h);

        // 45-degree hatching lines
        for (var d = -maxRadius; d < maxRadius * 2; d += spacing)
        {
            // Each line drops h while moving h to the right, giving a 45° stroke from the top edge
            // to the bottom edge, spaced 12 px apart horizontally.
            dc.DrawLine(hatchPen, new Point(x + d, y), new Point(x + d + h, y + h));
        }

        // Removes the clip pushed above so later drawing is not confined to the footing box.
        dc.Pop();
    }

    private (int rows, int cols) DrawFootingRebar(DrawingContext dc, double fx, double fy, double fw, double fh,
        double coverPx, double scale, Brush barBrush)
    {
        var barDiaMm = BarDiameterMm / 10.0; // mm to cm
        // Line thickness is the bar size on screen clamped to 1.2–3.5 px; e.g. 12.7 mm at 2 px/cm
        // gives 1.27 × 2 × 0.35 ≈ 0.89, raised to 1.2.
        var barRadius = Math.Max(1.2, Math.Min(3.5, barDiaMm * scale * 0.35));
        var barPen = Pen(barBrush, barRadius, null, PenLineCap.Round);

        var innerW = fw - 2 * coverPx;
        var innerH = fh - 2 * coverPx;
        // When cover consumes the whole width or height no bars are drawn and (0, 0) is reported.
        if (innerW <= 0 || innerH <= 0) return (0, 0);

        var sxPx = SpacingXCm * scale;
        var syPx = SpacingYCm * scale;

        var rows = 0;
        var cols = 0;

        // Longitudinal bars: horizontal lines running along the length direction
        if (syPx > 1)
        {
            // Spacing at or under 1 px, including zero or negative input, skips this direction.
            // Otherwise e.g. a 270 px inner height at 40 px spacing gives floor(6.75) + 1 = 7
            // rows, the first on the cover line.
            var barRows = (int)Math.Floor(innerH / syPx) + 1;
            for (var r = 0; r < barRows; r++)
            {
                var y = fy + coverPx + r * syPx;
                if (y > fy + fh - coverPx + 0.5) break; // Don't exceed bottom cover
                dc.DrawLine(barPen, new Point(fx + coverPx, y), new Point(fx + fw - coverPx, y));
                rows++;
            }
        }

        // Transverse bars: vertical lines spaced along the length
        if (sxPx > 1)
        {
            // The same count rule applies across the length, so the 150 cm default with 20 cm
            // spacing also yields 7 columns.
            var barCols = (int)Math.Floor(innerW / sxPx) + 1;
            for (var c = 0; c < barCols; c++)
            {
                var x = fx + coverPx + c * sxPx;
                if (x > fx + fw - coverPx + 0.5) break; // Don't exceed end cover
                dc.DrawLine(barPen, new Point(x, fy + coverPx), new Point(x, fy + fh - coverPx));
                cols++;
            }
        }

        return (rows, cols);
    }

    private void DrawFootingDimensions(DrawingContext dc, double x, double y, double w, double h, double cp)
    {
        var pen = Pen(DimensionBrush, .8);
        var thin = Pen(DimensionBrush, .5);
        // The label size follows the box width, clamped to 8–11; a 300 px box gives 10.
        var ts = Math.Max(8, Math.Min(11, w / 30));

        // Length dimension (bottom)
        var dy = y + h + 16;
        // The length dimension sits 16 px below the box, with extension lines that start 3 px off
        // the edge and run 4 px past the dimension line.
        dc.DrawLine(pen, new Point(x, dy), new Point(x + w, dy));
        dc.DrawLine(thin, new Point(x, y + h + 3), new Point(x, dy + 4));
        dc.DrawLine(thin, new Point(x + w, y + h + 3), new Point(x + w, dy + 4));
        DrawTick(dc, pen, x, dy, true);
        DrawTick(dc, pen, x + w, dy, false);
        DrawText(dc, $"{FootingLengthCm:G}cm", x + w / 2, dy + 3, ts, DimensionBrush);

        // Width dimension (left)
        var dx = x - 16;
        dc.DrawLine(pen, new Point(dx, y), new Point(dx, y + h));
        dc.DrawLine(thin, new Point(x - 3, y), new Point(dx - 4, y));
        dc.DrawLine(thin, new Point(x - 3, y + h), new Point(dx - 4, y + h));
        DrawTickDown(dc, pen, dx, y, true);
        DrawTickDown(dc, pen, dx, y + h, false);

        // The text is rotated -90° about a point just left of the line, so the width reads
        // bottom-to-top beside the dimension.
        dc.PushTransform(new RotateTransform(-90, dx - 4, y + h / 2));
        DrawText(dc, $"{FootingWidthCm:G}cm", dx - 4, y + h / 2 - ts - 1, ts, DimensionBrush);
        dc.Pop();

        // Cover dimension
        if (cp > 12 && w > 100)
        {
            // The cover callout sits below the length dimension and is shown only when it is over
            // 12 px wide and the box is wider than 100 px, so the label fits.
            var cy = y + h + 30;
            dc.DrawLine(thin, new Point(x, y + h + 18), new Point(x, cy + 3));
            dc.DrawLine(thin, new Point(x + cp, y + h + 18), new Point(x + cp, cy + 3));
            dc.DrawLine(pen, new Point(x, cy), new Point(x + cp, cy));
            DrawText(dc, $"C={CoverCm:G0}", x + cp / 2, cy + 2, Math.Max(7, ts - 2), CoverDashBrush);
        }
    }

    private void DrawFootingAxis(DrawingContext dc, double x, double y, double w, double h)
    {
        // These labels are placed right of the box and above it, outside the dimension lines drawn
        // on the bottom and left.
        var ts = 9.0;
        DrawText(dc, "L (Length)", x + w + 12, y + h / 2 - 5, ts, AxisBrush, true);
        DrawText(dc, "B (Width)", x + w / 2, y - 16, ts, AxisBrush, true);
    }

    // ==================== SECTION VIEW ====================

    public DrawingGroup BuildSectionDrawing(double width, double height)
    {
        var group = new DrawingGroup();
        // The section accepts a shorter canvas than the plan (40 px high) and uses smaller 35 px
        // padding, since a footing section is usually wide and low.
        if (width < 50 || height < 40)
        {
            group.Freeze();
            return group;
        }

        const double pad = 35;
        var avW = width - 2 * pad;
        var avH = height - 2 * pad;
        if (avW <= 0 || avH <= 0)
        {
            group.Freeze();
            return group;
        }

        using (var dc = group.Open())
        {
            // Length and height set the scale here; e.g. a 400×200 canvas gives min(330/150,
            // 130/60) ≈ 2.17 px/cm, a 325×130 px box.
            var scale = Math.Min(avW / FootingLengthCm, avH / FootingHeightCm);
            var bw = FootingLengthCm * scale;
            var bh = FootingHeightCm * scale;
            var ox = (width - bw) / 2;
            // The extra 4 px moves the box down to leave room for the ground line drawn 3 px above
            // its top face.
            var oy = (height - bh) / 2 + 4;

            // Ground
            var gndPen = Pen(GroundBrush, 1.2);
            var gndY = oy - 3;
            // The ground line runs 30 px past each side of the footing but stops 10 px short of
            // the canvas edges.
            var gndX1 = Math.Max(10, ox - 30);
            var gndX2 = Math.Min(width - 10, ox + bw + 30);
            dc.DrawLine(gndPen, new Point(gndX1, gndY), new Point(gndX2, gndY));
            // Hatching
            var hatchBrush = new SolidColorBrush(Color.FromRgb(160, 140, 100));
            hatchBrush.Freeze();
            var hatchPen = Pen(hatchBrush, .5);
            // Short strokes every 6 px rise up and to the left from the ground line, marking the
            // soil side above it.
            for (double x = gndX1; x < gndX2; x += 6) dc.DrawLine(hatchPen, new Point(x, gndY), new Point(x - 4, gndY - 5));

            // Footing body
            var pen = Pen(FootingStroke, 1.8);
            var rect = new Rect(ox, oy, bw, bh);
            dc.DrawRectangle(FootingFill, pen, rect);

            DrawSemicircularEnds(dc, ox, oy, bw, bh);

            // Cover lines
            var coverPx = CoverCm * scale;
            // Bars are drawn as dots with a radius clamped to 2.5–5 px, larger than the plan lines
            // so single dots stay visible.
            var barRadius = Math.Max(2.5, Math.Min(5, BarDiameterMm / 10.0 * scale * .6));
            if (coverPx * 2 < bw && coverPx * 2 < bh)
            {
                var coverPen = Pen(CoverDashBrush, .6, DashStyles.Dot);
                var coverRect = new Rect(ox + coverPx, oy + coverPx, bw - 2 * coverPx, bh - 2 * coverPx);
                dc.DrawRectangle(null, coverPen, coverRect);
            }

            // Bottom layer of steel
            if (ShowBottomRebar)
            {
                // Dot centres sit on the bottom cover line, and their horizontal positions follow
                // the same count rule as the plan columns.
                var barY = oy + bh - coverPx;
                var sxPx = SpacingXCm * scale;
                if (sxPx > 1)
                {
                    var numBars = (int)Math.Floor((bw - 2 * coverPx) / sxPx) + 1;
                    // This darker brush only outlines each dot; the fill is the shared bottom-bar
                    // brush.
                    var basePen = new SolidColorBrush(Color.FromRgb(0, 90, 200));
                    basePen.Freeze();
                    var barPen = Pen(basePen, .8);
                    for (var i = 0; i < numBars; i++)
                    {
                        var bx = ox + coverPx + i * sxPx;
                        if (bx > ox + bw - coverPx + 0.5) break;
                        dc.DrawEllipse(BottomRebarBrush, barPen, new Point(bx, barY), barRadius, barRadius);
                    }
                }
            }

            // Top layer of steel
            if (ShowTopRebar)
            {
                // The top layer mirrors the bottom one on the top cover line, spaced by SpacingXCm
                // as well.
                var barY = oy + coverPx;
                var sxPx = SpacingXCm * scale;
                if (sxPx > 1)
                {
                    var numBars = (int)Math.Floor((bw - 2 * coverPx) / sxPx) + 1;
                    var topBrush = new SolidColorBrush(Color.FromRgb(200, 40, 30));
                    topBrush.Freeze();
                    var barPen = Pen(topBrush, .8);
                    for (var i = 0; i < numBars; i++)
                    {
                        var bx = ox + coverPx + i * sxPx;
                        if (bx > ox + bw - coverPx + 0.5) break;
                        dc.DrawEllipse(TopRebarBrush, barPen, new Point(bx, barY), barRadius, barRadius);
                    }
                }
            }

            if (ShowDimensions)
                DrawSectionDimensions(dc, ox, oy, bw, bh, coverPx);
        }

        group.Freeze();
        return group;
    }

    private void DrawSectionDimensions(DrawingContext dc, double x, double y, double w, double h, double cp)
    {
        var pen = Pen(DimensionBrush, .7);
        var thin = Pen(DimensionBrush, .4);
        // The text size is clamped to 7–10 from the width divided by 35, slightly smaller than in
        // the plan.
        var ts = Math.Max(7, Math.Min(10, w / 35));

        // Length dimension (bottom)
        var dy = y + h + 12;
        dc.DrawLine(pen, new Point(x, dy), new Point(x + w, dy));
        dc.DrawLine(thin, new Point(x, y + h + 2), new Point(x, dy + 3));
        dc.DrawLine(thin, new Point(x + w, y + h + 2), new Point(x + w, dy + 3));
        DrawTick(dc, pen, x, dy, true);
        DrawTick(dc, pen, x + w, dy, false);
        DrawText(dc, $"{FootingLengthCm:G}cm", x + w / 2, dy + 2, ts, DimensionBrush);

        // Height dimension (right)
        var dx = x + w + 12;
        dc.DrawLine(pen, new Point(dx, y), new Point(dx, y + h));
        dc.DrawLine(thin, new Point(x + w + 2, y), new Point(dx + 3, y));
        dc.DrawLine(thin, new Point(x + w + 2, y + h), new Point(dx + 3, y + h));
        DrawTickDown(dc, pen, dx, y, true);
        DrawTickDown(dc, pen, dx, y + h, false);

        // The height label is rotated -90° about a point 5 px right of the height dimension line.
        dc.PushTransform(new RotateTransform(-90, dx + 5, y + h / 2));
        DrawText(dc, $"{FootingHeightCm:G}cm", dx + 5, y + h / 2 - ts - 1, ts, DimensionBrush);
        dc.Pop();

        // Cover
        if (cp > 8)
        {
            var cy = x - 8;
            dc.DrawLine(thin, new Point(x - 2, y + h - cp), new Point(cy - 2, y + h - cp));
            dc.DrawLine(thin, new Point(x - 2, y + h), new Point(cy - 2, y + h));
            dc.DrawLine(pen, new Point(cy, y + h - cp), new Point(cy, y + h));
            DrawText(dc, "C", cy - 8, y + h - cp / 2 - 4, Math.Max(6, ts - 2), CoverDashBrush);
        }

        // Labels
        DrawText(dc, "Width (B)", x + w / 2, y - 16, Math.Max(7, ts - 1), DimensionBrush, true);
    }

    // ==================== HELPERS ====================

    private static Pen Pen(Brush brush, double t, DashStyle dash = null, PenLineCap cap = PenLineCap.Flat)
    {
        // Pens are frozen before use like the brushes; the same cap is applied to both ends, so
        // rebar lines get rounded ends while other lines stay flat.
        var pen = new Pen(brush, t);
        if (dash != null) pen.DashStyle = dash;
        pen.StartLineCap = cap;
        pen.EndLineCap = cap;
        pen.Freeze();
        return pen;
    }

    private void DrawText(DrawingContext dc, string text, double cx, double top, double size, Brush brush,
        bool bold = false)
    {
        // The text is measured with the current culture, and its measured width is used to centre
        // it on cx, with top as its upper edge.
        var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            bold ? BoldTypeface : DimTypeface, size, brush, 96);
        dc.DrawText(ft, new Point(cx - ft.Width / 2, top));
    }

    private static void DrawTick(DrawingContext dc, Pen pen, double x, double y, bool left)
    {
        // left = true opens the two strokes to the right, forming an arrowhead that points left at
        // the start of a horizontal dimension line.
        var d = left ? 1 : -1;
        dc.DrawLine(pen, new Point(x, y), new Point(x + 4 * d, y - 2.5));
        dc.DrawLine(pen, new Point(x, y), new Point(x + 4 * d, y + 2.5));
    }

    private static void DrawTickDown(DrawingContext dc, Pen pen, double x, double y, bool top)
    {
        // top = true sends both strokes downward, forming an arrowhead that points up at the top
        // end of a vertical dimension line.
        var d = top ? 1 : -1;
        dc.DrawLine(pen, new Point(x, y), new Point(x - 2.5, y + 4 * d));
        dc.DrawLine(pen, new Point(x, y), new Point(x + 2.5, y + 4 * d));
    }
}
