/*
 * Builds a decorative suspended ceiling for one room and collects every piece into a single
 * CieloResultado. Generate checks its arguments, transforms the room when rotation is requested
 * and may lay a full base board. It then passes one shared CeilingLayoutBuilder to the chosen
 * option's builder method. Each private Build method reads its sizes from that builder (Height,
 * Band, LedWidth, Liston, Parameters) and adds plates, accents, wood, lattice and LED pieces plus
 * spots. Most designs first look for an inner outline or panel and return early when it is missing
 * or too small, so an undersized room keeps only the pieces added before that point.
 */
using App.Resources;
using MelmeBex.Models.CieloPlafon;
using MelmeBex.Models.PatronMuro;
using System;
using System.Collections.Generic;
using System.Linq;
using ViewTemplateDefaults;

namespace Finishes;

public static class CeilingBuilder
{
    /// <summary>
    /// Builds the ceiling of the given design for a room, optionally rotated, with an optional base board under it.
    /// </summary>
    public static CieloResultado Generate(CeilingOption opcion, Recinto recinto, ParametrosCielo parametros)
    {
        // Both arguments are checked before any geometry is touched, so a null here throws before
        // anything is built.
        if (opcion == null) throw new ArgumentNullException(StringTable.GetCachedString6233());
        if (recinto == null) throw new ArgumentNullException(StringTable.GetCachedString6234());
        // When Rotar is set the design is built on the contour from ReverseRoomContour. The
        // finished result then goes through MirrorCeilingResult on the return line, so the two
        // calls must stay paired.
        var trabajo = parametros.Rotar ? PolygonGeometry.ReverseRoomContour(recinto) : recinto;
        var resultado = new CieloResultado();
        var a = new CeilingLayoutBuilder(trabajo, parametros, resultado);
        if (parametros.PlanchaBase)
        {
            // Both values are entered in centimetres and clamped in metres. The drop is clamped to
            // 0..2 m and the thickness to 0.006..0.05 m, so 15 cm and 1.2 cm become 0.15 and
            // 0.012.
            var descuelgue = CeilingLayoutBuilder.Clamp(parametros.DescuelgueBaseCm / 100d, 0, 2);
            var espesor = CeilingLayoutBuilder.Clamp(parametros.EspesorPlanchaCm / 100d, 0.006, 0.05);
            // The board's loops are the outer contour followed by one loop per hole, so the board
            // covers the room but leaves its openings clear.
            var lazos = new List<Lazo> { Lazo.Poligono(trabajo.Contorno) };
            lazos.AddRange(trabajo.Huecos.Select(hueco => Lazo.Poligono(hueco)));
            a.AddPiece(RolPieza.Plancha, descuelgue, descuelgue + espesor, [.. lazos]);
            // Desfase is set only after the board has been added and before the design runs. With
            // 0.15 and 0.012 it becomes 0.162.
            a.Desfase = descuelgue + espesor;
        }
        // The option's builder runs on the same builder that may already hold the base board, and
        // all of its pieces land in resultado.
        opcion.Construir(a);
        return parametros.Rotar ? PolygonGeometry.MirrorCeilingResult(resultado) : resultado;
    }

    private static void BuildSingleTray(CeilingLayoutBuilder a)
    {
        // FindOutline returns the inner outline of the tray and, through banda, the band width. A
        // null outline means no tray fits, and nothing is added.
        var rej = a.FindOutline(out var banda);
        if (rej == null) return;
        // A ring between the room contour and that outline forms the tray face at full Height.
        a.AddRingPiece(a.Contorno, rej, a.Height, RolPieza.Plancha, 0);
        a.AddLedStrip(rej, 0);
        // Spots sit on a line halfway across the band. They are skipped when that offset cannot be
        // built.
        var spots = a.OffsetOutline(banda / 2);
        if (spots != null) a.AddSpotsAlong(spots, a.Height);
    }

    private static void BuildSteppedTrays(CeilingLayoutBuilder a)
    {
        var rej = a.FindOutline(out var banda);
        if (rej == null) return;
        a.AddRingPiece(a.Contorno, rej, a.Height, RolPieza.Plancha, 0);
        var actual = rej;
        // Niveles is clamped to 2..4, so 6 becomes 4 and the loop adds three inner steps after the
        // first ring.
        var niveles = Math.Max(2, Math.Min(4, a.Parameters.Niveles));
        for (var n = 1; n < niveles; n++)
        {
            // Each step sits one Paso lower than the last. With Height 0.3 and Paso 0.1 the steps
            // fall at 0.2 and 0.1, and the third, at 0.0, is below 0.04 and stops the loop.
            var altura = a.Height - n * a.Paso;
            if (altura < 0.04) break;
            var interior = PolygonGeometry.OffsetPolygon(actual, a.Retiro);
            // The loop also stops when the inset outline collapses or encloses less than 0.3 m².
            if (interior == null || Math.Abs(Lazo.AreaConSigno(interior)) < 0.3) break;
            a.AddRingPiece(actual, interior, altura, RolPieza.Plancha, 0);
            // The LED strip runs along the outer edge of each new step at that step's height. The
            // innermost outline then gets a strip at 0 after the loop.
            a.AddLedStrip(actual, altura);
            actual = interior;
        }
        a.AddLedStrip(actual, 0);
        var spots = a.OffsetOutline(banda / 2);
        if (spots != null) a.AddSpotsAlong(spots, a.Height);
    }

    private static void BuildFloatingPanel(CeilingLayoutBuilder a)
    {
        // A panel is needed with a margin of one band from the walls, and it must pass
        // IsLargeEnough(0.4).
        if (!(a.FindPanel(a.Band) is { } panel) || !panel.IsLargeEnough(0.4)) return;
        var esquinas = panel.ToCorners();
        // The slab is at most 12 cm thick and never more than half of Height, so a Height of 0.2
        // gives 0.1.
        var espesor = Math.Min(0.12, a.Height * 0.5);
        a.AddPiece(RolPieza.Plancha, a.Height - espesor, a.Height, [Lazo.Poligono(esquinas)]);
        if (a.Parameters.Led)
        {
            // The LED ring comes from two successive offsets of the slab corners, first 0.05 and
            // then LedWidth more. It sits directly under the slab, and its length is the perimeter
            // of the first offset.
            var exterior = PolygonGeometry.OffsetPolygon(esquinas, 0.05);
            var interior = exterior == null ? null : PolygonGeometry.OffsetPolygon(exterior, a.LedWidth);
            if (exterior != null && interior != null)
            {
                var led = a.AddPiece(RolPieza.Led, a.Height - espesor - a.LedHeight, a.Height - espesor, [Lazo.Poligono(exterior), Lazo.Poligono(interior)]);
                led.LongitudM = Lazo.Poligono(exterior).Perimetro;
            }
            // The halo width is the smaller of 0.25 m and 80 % of the band.
            a.AddInnerHalo(esquinas, 0, Math.Min(0.25, a.Band * 0.8));
        }
        // The spot grid is inset by the smaller of 0.3 m and a quarter of the panel width.
        a.AddSpotGrid(panel.Inset(Math.Min(0.3, panel.Ancho / 4)), a.Height);
    }

    private static void BuildInterlockingCorners(CeilingLayoutBuilder a)
    {
        if (!(a.FindPanel(0) is { } panel) || !panel.IsLargeEnough(1)) return;
        // The arm width is 75 % of the band, kept between 0.15 m and a quarter of the shorter
        // panel side. A band of 0.4 gives 0.3.
        var ancho = CeilingLayoutBuilder.Clamp(a.Band * 0.75, 0.15, Math.Min(panel.Ancho, panel.Largo) / 4);
        var brazoX = panel.Ancho * 0.45;
        var brazoY = panel.Largo * 0.45;
        // The L-shape has arms that reach 45 % along each side from the corner (X0, Y0). Points
        // 2–3 and 3–4 are its inner edges.
        var escuadra = new List<PuntoXY>
        {
            new(panel.X0, panel.Y0),
            new(panel.X0 + brazoX, panel.Y0),
            new(panel.X0 + brazoX, panel.Y0 + ancho),
            new(panel.X0 + ancho, panel.Y0 + ancho),
            new(panel.X0 + ancho, panel.Y0 + brazoY),
            new(panel.X0, panel.Y0 + brazoY)
        };
        var centro = new PuntoXY(panel.CentroX, panel.CentroY);
        // The second L is the first one turned half a turn about the panel centre, so it fills the
        // opposite corner.
        foreach (var pieza in new[] { escuadra, PolygonGeometry.RotatePoints(escuadra, centro, Math.PI) })
        {
            a.AddPiece(RolPieza.Acento, 0, a.Height, [Lazo.Poligono(PolygonGeometry.EnsureCounterClockwise(pieza))]);
            if (a.Parameters.Led)
            {
                // LED strips follow only the two inner edges of each L. BuildInwardStrip turns
                // each strip toward the panel centre.
                foreach (var (inicio, fin) in new[] { (pieza[2], pieza[3]), (pieza[3], pieza[4]) })
                {
                    var tira = a.AddPiece(RolPieza.Led, 0, a.LedHeight, [Lazo.Poligono(BuildInwardStrip(inicio, fin, a.LedWidth, centro))]);
                    tira.LongitudM = PolygonGeometry.Distance(inicio, fin);
                }
            }
            // Spots run from the middle of the corner square along the centre line of each arm.
            var esquina = Midpoint(pieza[0], pieza[3]);
            a.AddSpotsAlongSegment(esquina, Midpoint(pieza[1], pieza[2]), a.Height);
            a.AddSpotsAlongSegment(esquina, Midpoint(pieza[4], pieza[5]), a.Height);
        }
    }

    private static PuntoXY Midpoint(PuntoXY p1, PuntoXY p2) => new((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);

    /// <summary>
    /// A strip of the given width on the segment, lying on the side facing the reference point.
    /// </summary>
    private static List<PuntoXY> BuildInwardStrip(PuntoXY p1, PuntoXY p2, double ancho, PuntoXY referencia)
    {
        // The normal (nx, ny) is the unit segment direction turned a quarter turn to the left. A
        // segment of zero length has no direction here.
        var dx = p2.X - p1.X;
        var dy = p2.Y - p1.Y;
        var largo = Math.Sqrt(dx * dx + dy * dy);
        var nx = -dy / largo;
        var ny = dx / largo;
        var medio = new PuntoXY((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);
        // The normal is flipped when the reference point lies behind it. For p1 (0,0), p2 (2,0)
        // and a reference at (1,-3), the dot product is -3, so the strip is built below the
        // segment.
        if ((referencia.X - medio.X) * nx + (referencia.Y - medio.Y) * ny < 0)
        {
            nx = -nx;
            ny = -ny;
        }
        // The flip can reverse the corner order, so the quad is normalised to counter-clockwise.
        return PolygonGeometry.EnsureCounterClockwise(new List<PuntoXY>
        {
            p1,
            p2,
            new(p2.X + nx * ancho, p2.Y + ny * ancho),
            new(p1.X + nx * ancho, p1.Y + ny * ancho)
        });
    }

    private static void BuildTrayWithWoodFrames(CeilingLayoutBuilder a)
    {
        var rej = a.FindOutline(out var banda);
        if (rej == null) return;
        a.AddRingPiece(a.Contorno, rej, a.Height, RolPieza.Plancha, 0);
        a.AddLedStrip(rej, 0);
        var spots = a.OffsetOutline(banda / 2);
        if (spots != null) a.AddSpotsAlong(spots, a.Height);
        // The wood frames need a panel at least 0.35 m inside the band. If none fits, the tray and
        // its spots are still kept.
        if (!(a.FindPanel(banda + 0.35) is { } panel) || !panel.IsLargeEnough(0.8)) return;
        // Both square frames have sides of 62 % of the shorter panel side and are shifted
        // diagonally by 20 % of that side. A 3 × 4 panel gives sides of 1.86 and a shift of 0.372.
        var lado = Math.Min(panel.Ancho, panel.Largo) * 0.62;
        var grosor = CeilingLayoutBuilder.Clamp(a.Liston, 0.05, lado / 5);
        var desplazamiento = lado * 0.2;
        var alto = Math.Min(a.AltoListon, a.Height);
        var colocados = 0;
        foreach (var (dx, dy) in new[] { (-desplazamiento, desplazamiento), (desplazamiento, -desplazamiento) })
        {
            var cx = panel.CentroX + dx;
            var cy = panel.CentroY + dy;
            var marco = new Rect2D(cx - lado / 2, cy - lado / 2, cx + lado / 2, cy + lado / 2);
            // A frame that does not fit inside the panel is skipped, and colocados is not
            // incremented for it.
            if (!PolygonGeometry.RectangleFitsInPolygon(marco, panel.ToCorners())) continue;
            // Each frame that is placed rises 1.5 cm above the one before, so overlapping frames
            // never share a top height.
            var pieza = a.AddPiece(a.RolMadera, 0, alto + colocados * 0.015, [Lazo.Poligono(marco.ToCorners()), Lazo.Poligono(marco.Inset(grosor).ToCorners())]);
            // The length is the outer perimeter of the square.
            pieza.LongitudM = 4 * lado;
            colocados++;
        }
    }

    private static void BuildFracturedPanels(CeilingLayoutBuilder a)
    {
        if (!(a.FindPanel(a.Band) is { } panel) || !panel.IsLargeEnough(0.8)) return;
        a.AddRingPiece(a.Contorno, panel.ToCorners(), a.Height, RolPieza.Plancha, 0);
        // The joint between fragments is 1.5 LED widths, but never less than 3 cm.
        var junta = Math.Max(a.LedWidth * 1.5, 0.03);
        var partes = new List<List<PuntoXY>> { panel.ToCorners() };
        // Every cut splits each current part on both sides of the cut line. After k cuts there can
        // be up to 2^k parts.
        var cortes = a.ClampStripCount(2, 10);
        for (var k = 0; k < cortes; k++)
        {
            // Each cut passes through a random point in the middle 60 % of the panel, at a random
            // angle between 0 and π, both drawn from a.Azar.
            var punto = new PuntoXY(panel.X0 + panel.Ancho * (0.2 + 0.6 * a.Azar.NextDouble()), panel.Y0 + panel.Largo * (0.2 + 0.6 * a.Azar.NextDouble()));
            var angulo = Math.PI * a.Azar.NextDouble();
            var normal = new PuntoXY(Math.Cos(angulo), Math.Sin(angulo));
            var opuesta = new PuntoXY(-normal.X, -normal.Y);
            var nuevas = new List<List<PuntoXY>>();
            foreach (var parte in partes)
            {
                // Halves with fewer than three points or less than 0.04 m² are dropped, so thin
                // slivers never become parts.
                foreach (var mitad in new[] { PolygonGeometry.ClipPolygonByLine(parte, punto, normal), PolygonGeometry.ClipPolygonByLine(parte, punto, opuesta) })
                    if (mitad.Count >= 3 && Math.Abs(Lazo.AreaConSigno(mitad)) > 0.04) nuevas.Add(mitad);
            }
            partes = nuevas;
        }
        // With LED on, a single LED sheet covers the whole panel from 0 to 0.012 and the plates
        // start at 0.012 on top of it. Its length is filled in after the loop.
        var led = a.Parameters.Led ? a.AddPiece(RolPieza.Led, 0, 0.012, [Lazo.Poligono(panel.ToCorners())]) : null;
        var longitud = 0d;
        foreach (var parte in partes)
        {
            // If shrinking a part by half the joint fails, a quarter-joint shrink is tried. A part
            // is skipped when both fail or when the result is under 0.02 m².
            var reducida = PolygonGeometry.OffsetPolygon(parte, junta / 2) ?? PolygonGeometry.OffsetPolygon(parte, junta / 4);
            if (reducida == null || Math.Abs(Lazo.AreaConSigno(reducida)) < 0.02) continue;
            a.AddPiece(RolPieza.Plancha, 0.012, a.Height, [Lazo.Poligono(reducida)]);
            // Each kept part adds half of its shrunk perimeter to the LED length.
            longitud += Lazo.Poligono(reducida).Perimetro / 2;
        }
        if (led != null) led.LongitudM = longitud;
        // When the outline offset fails, spots fall back to the panel corners.
        a.AddSpotsAlong(a.OffsetOutline(Math.Min(a.Band / 2, 0.3)) ?? panel.ToCorners(), a.Height);
    }

    private static void BuildCrossedStrips(CeilingLayoutBuilder a)
    {
        if (!(a.FindPanel(0.3) is { } panel) || !panel.IsLargeEnough(0.8)) return;
        var zona = panel.Inset(0.05);
        // There are 2 to 8 strips per direction, and strip width is clamped to 0.04..0.15 m.
        var tiras = a.ClampStripCount(2, 8);
        var ancho = CeilingLayoutBuilder.Clamp(a.Liston, 0.04, 0.15);
        var alto = Math.Min(0.1, a.Height);
        var cx = zona.CentroX;
        var cy = zona.CentroY;
        var diagonal = Math.Sqrt(zona.Ancho * zona.Ancho + zona.Largo * zona.Largo);
        var capa = 0;
        // There are two layers, at +18° and −18°. The second layer is raised 2.5 cm so it passes
        // over the first.
        foreach (var grados in new[] { 18d, -18d })
        {
            var rad = grados * Math.PI / 180;
            var dir = new PuntoXY(Math.Cos(rad), Math.Sin(rad));
            var normal = new PuntoXY(-dir.Y, dir.X);
            // Strips are spread over 70 % of the shorter zone side. For a 4 × 3 zone with 3
            // strips, paso is 1.05 and the offsets are −1.05, 0 and 1.05.
            var paso = Math.Min(zona.Largo, zona.Ancho) * 0.7 / Math.Max(1, tiras - 1);
            var elevacion = capa * 0.025;
            for (var v = 0; v < tiras; v++)
            {
                var desvio = (v - (tiras - 1) / 2d) * paso;
                // Each line is extended by the zone diagonal on both sides of the centre, so it
                // crosses the whole zone at any offset before it is clipped.
                var p0 = new PuntoXY(cx + normal.X * desvio - dir.X * diagonal, cy + normal.Y * desvio - dir.Y * diagonal);
                var p1 = new PuntoXY(cx + normal.X * desvio + dir.X * diagonal, cy + normal.Y * desvio + dir.Y * diagonal);
                // Clipping to the zone inset by the strip width keeps the thick quad inside the
                // zone. Lines that miss it, or that are shorter than 0.4 m after clipping, are
                // dropped.
                if (!PolygonGeometry.ClipSegmentToRectangle(zona.Inset(ancho), ref p0, ref p1)) continue;
                var largo = PolygonGeometry.Distance(p0, p1);
                if (largo < 0.4) continue;
                var tira = PolygonGeometry.EnsureCounterClockwise(PolygonGeometry.ThickSegmentQuad(p0, p1, ancho));
                if (a.Parameters.Led)
                {
                    // With LED on, the plate stops 1.5 cm short and an LED layer of the same
                    // outline fills the top.
                    a.AddPiece(RolPieza.Plancha, 0, alto - 0.015 + elevacion, [Lazo.Poligono(tira)]);
                    var led = a.AddPiece(RolPieza.Led, alto - 0.015 + elevacion, alto + elevacion, [Lazo.Poligono(tira)]);
                    led.LongitudM = largo;
                }
                else
                {
                    a.AddPiece(RolPieza.Plancha, 0, alto + elevacion, [Lazo.Poligono(tira)]);
                }
            }
            capa++;
        }
        var spots = a.OffsetOutline(0.25);
        // The perimeter spots of this design are placed at height 0 rather than at Height.
        if (spots != null) a.AddSpotsAlong(spots, 0);
    }

    private static void BuildDiagonalSplit(CeilingLayoutBuilder a)
    {
        var centro = PolygonGeometry.Centroid(a.Contorno);
        // The cut follows the room's diagonal. A room 4 wide and 3 long gives atan2(3, 4) ≈ 0.6435
        // rad.
        var angulo = Math.Atan2(a.Room.Largo, a.Room.Ancho);
        var dir = new PuntoXY(Math.Cos(angulo), Math.Sin(angulo));
        var opuesta = new PuntoXY(-dir.X, -dir.Y);
        // The normal is the diagonal direction turned a quarter turn clockwise. It sets where the
        // LED strip and halo lie relative to the cut.
        var normal = new PuntoXY(dir.Y, -dir.X);
        var mitad = PolygonGeometry.ClipPolygonByLine(a.Contorno, centro, dir);
        // The design stops when the kept half is degenerate or smaller than 0.5 m².
        if (mitad.Count < 3 || Math.Abs(Lazo.AreaConSigno(mitad)) < 0.5) return;
        a.AddPiece(RolPieza.Plancha, 0, a.Height, [Lazo.Poligono(PolygonGeometry.EnsureCounterClockwise(mitad))]);
        if (a.Parameters.Led)
        {
            var otra = PolygonGeometry.ClipPolygonByLine(a.Contorno, centro, opuesta);
            // The LED strip is the other half clipped again by a parallel line shifted LedWidth
            // along the normal.
            var borde = new PuntoXY(centro.X + normal.X * a.LedWidth, centro.Y + normal.Y * a.LedWidth);
            var tira = PolygonGeometry.ClipPolygonByLine(otra, borde, dir);
            if (tira.Count >= 3)
            {
                var led = a.AddPiece(RolPieza.Led, 0, a.LedHeight, [Lazo.Poligono(PolygonGeometry.EnsureCounterClockwise(tira))]);
                // The strip is LedWidth wide, so its area divided by that width gives its length.
                // For example, 0.12 m² at 0.03 m gives 4 m.
                led.LongitudM = Math.Abs(Lazo.AreaConSigno(tira)) / a.LedWidth;
            }
            var limite = new PuntoXY(centro.X + normal.X * (a.LedWidth + 0.22), centro.Y + normal.Y * (a.LedWidth + 0.22));
            var halo = PolygonGeometry.ClipPolygonByLine(PolygonGeometry.ClipPolygonByLine(otra, borde, opuesta), limite, dir);
            if (halo.Count >= 3) a.AddPiece(RolPieza.Led, 0, 0.003, [Lazo.Poligono(PolygonGeometry.EnsureCounterClockwise(halo))]).EsHalo = true;
        }
        // Spots follow an offset of 0.35 m from the plated half.
        var spots = PolygonGeometry.OffsetPolygon(mitad, 0.35);
        if (spots != null) a.AddSpotsAlong(spots, a.Height);
    }

    private static void BuildWave(CeilingLayoutBuilder a)
    {
        if (!(a.FindPanel(a.Band * 0.6) is { } panel) || !panel.IsLargeEnough(1)) return;
        a.AddRingPiece(a.Contorno, panel.ToCorners(), a.Height, RolPieza.Plancha, 0);
        // The wave axis sits at 45 % of the panel length, and its amplitude is 16 % of that
        // length.
        var amplitud = panel.Largo * 0.16;
        var eje = panel.Y0 + panel.Largo * 0.45;
        var onda = new List<PuntoXY>(41);
        // 41 samples trace one full sine period across the panel width.
        for (var i = 0; i <= 40; i++)
        {
            var x = panel.X0 + panel.Ancho * i / 40d;
            onda.Add(new PuntoXY(x, eje + amplitud * Math.Sin(2 * Math.PI * i / 40d)));
        }
        // The lower plate runs along the panel's bottom edge and then back along the wave, so the
        // wave forms its top edge.
        var inferior = new List<PuntoXY> { new(panel.X0, panel.Y0), new(panel.X1, panel.Y0) };
        for (var i = 40; i >= 0; i--) inferior.Add(onda[i]);
        a.AddPiece(RolPieza.Plancha, 0, a.Height, [Lazo.Poligono(PolygonGeometry.EnsureCounterClockwise(inferior))]);
        var largo = 0d;
        for (var i = 0; i < 40; i++) largo += PolygonGeometry.Distance(onda[i], onda[i + 1]);
        // The moulding is a 5 cm band just below the wave, sitting 1.2 cm above Height.
        var moldura = BuildBand(onda, -0.05, 0);
        a.AddPiece(RolPieza.Acento, a.Height, a.Height + 0.012, [Lazo.Poligono(moldura)]);
        if (a.Parameters.Led)
        {
            // The LED band lies just above the wave, and the halo extends 0.22 m beyond it. Both
            // are measured along the 40 segments summed into largo.
            var led = a.AddPiece(RolPieza.Led, 0, a.LedHeight, [Lazo.Poligono(BuildBand(onda, 0, a.LedWidth))]);
            led.LongitudM = largo;
            a.AddPiece(RolPieza.Led, 0, 0.003, [Lazo.Poligono(BuildBand(onda, a.LedWidth, a.LedWidth + 0.22))]).EsHalo = true;
        }
        // Spots run midway between the panel bottom and the wave trough. For a length of 4 this is
        // Y0 + 0.58, with the trough at Y0 + 1.16.
        var yMedia = panel.Y0 + (eje - amplitud - panel.Y0) / 2;
        a.AddSpotsAlongSegment(new PuntoXY(panel.X0 + 0.3, yMedia), new PuntoXY(panel.X1 - 0.3, yMedia), a.Height);
    }

    /// <summary>
    /// A closed band between two vertical shifts of a polyline.
    /// </summary>
    private static List<PuntoXY> BuildBand(IReadOnlyList<PuntoXY> linea, double desde, double hasta)
    {
        // The band goes out along the polyline shifted by hasta and back along it shifted by
        // desde. For example, -0.05 and 0 give a 5 cm band directly below the line.
        var banda = linea.Select(p => new PuntoXY(p.X, p.Y + hasta)).ToList();
        var retorno = linea.Select(p => new PuntoXY(p.X, p.Y + desde)).ToList();
        retorno.Reverse();
        banda.AddRange(retorno);
        return PolygonGeometry.EnsureCounterClockwise(banda);
    }

    private static void BuildSpiralDome(CeilingLayoutBuilder a)
    {
        if (!(a.FindPanel(a.Band * 0.5) is { } panel) || !panel.IsLargeEnough(1)) return;
        var centro = new PuntoXY(panel.CentroX, panel.CentroY);
        // The plate covers the room contour with a circular hole of 42 % of the shorter panel
        // side.
        var radio = Math.Min(panel.Ancho, panel.Largo) * 0.42;
        a.AddPiece(RolPieza.Plancha, 0, a.Height, [Lazo.Poligono(a.Contorno), Lazo.Circulo(centro, radio)]);
        a.AddCircularLed(centro, radio, 0, true, 0.05);
        // The arms are 55 % of Height tall, but never under 4 cm.
        var alto = Math.Max(0.04, a.Height * 0.55);
        for (var i = 0; i < 3; i++)
        {
            // There are three arms, starting 120° apart.
            var inicio = 2 * Math.PI * i / 3d;
            var aspa = new List<PuntoXY>(50);
            // The outer edge is 25 samples at 0.9 of the radius. The inner edge comes back over
            // the same sweep while its radius grows from 0.12 to 0.74 of the radius, which makes
            // each arm a closed polygon of 50 points.
            for (var step = 0; step <= 24; step++)
            {
                var t = step / 24d;
                var ang = inicio + 1.801179788058148 * t;
                aspa.Add(new PuntoXY(centro.X + radio * 0.9 * Math.Cos(ang), centro.Y + radio * 0.9 * Math.Sin(ang)));
            }
            for (var step = 24; step >= 0; step--)
            {
                var t = step / 24d;
                var ang = inicio + 1.801179788058148 * t;
                var r = radio * (0.12 + 0.62 * t);
                aspa.Add(new PuntoXY(centro.X + r * Math.Cos(ang), centro.Y + r * Math.Sin(ang)));
            }
            a.AddPiece(RolPieza.Plancha, 0, alto, [Lazo.Poligono(PolygonGeometry.EnsureCounterClockwise(aspa))]);
        }
        var spots = a.OffsetOutline(Math.Min(a.Band * 0.5, 0.35));
        if (spots != null) a.AddSpotsAlong(spots, a.Height);
    }

    private static void BuildConcentricRings(CeilingLayoutBuilder a)
    {
        if (!(a.FindPanel(0.15) is { } panel) || !panel.IsLargeEnough(1)) return;
        var centro = new PuntoXY(panel.CentroX, panel.CentroY);
        var radio = Math.Min(panel.Ancho, panel.Largo) * 0.46;
        a.AddPiece(RolPieza.Plancha, 0, a.Height, [Lazo.Poligono(a.Contorno), Lazo.Circulo(centro, radio)]);
        var actual = radio;
        // Niveles is clamped to 1..4. With 1 the loop adds no rings and only the central LED is
        // placed.
        var niveles = Math.Max(1, Math.Min(4, a.Parameters.Niveles));
        // The step inset is capped so that niveles + 0.5 steps fit in the radius. A radius of 1.38
        // with 3 levels allows at most about 0.394.
        var retiro = Math.Min(a.Retiro, radio / (niveles + 0.5));
        for (var n = 1; n < niveles; n++)
        {
            var altura = a.Height - n * a.Paso;
            var interior = actual - retiro;
            // Rings stop once their height drops below 4 cm or their inner radius falls under 0.2
            // m.
            if (altura < 0.04 || interior < 0.2) break;
            a.AddPiece(RolPieza.Plancha, 0, altura, [Lazo.Circulo(centro, actual), Lazo.Circulo(centro, interior)]);
            a.AddCircularLed(centro, actual, altura, true, interior);
            actual = interior;
        }
        a.AddCircularLed(centro, actual, 0, true, 0.05);
        if (a.Parameters.Spots)
        {
            // Spots sit on a circle 0.25 m outside the hole, resampled at SeparacionSpotsCm
            // converted to metres. For example, 60 cm gives one spot every 0.6 m.
            var radioSpots = radio + 0.25;
            foreach (var punto in PolygonGeometry.ResamplePolygon(PolygonGeometry.CirclePoints(centro, radioSpots, 96), a.Parameters.SeparacionSpotsCm / 100d))
                a.AddSpot(punto, a.Height);
        }
    }

    private static void BuildTrayWithDisc(CeilingLayoutBuilder a)
    {
        var rej = a.FindOutline(out var banda);
        if (rej == null) return;
        a.AddRingPiece(a.Contorno, rej, a.Height, RolPieza.Plancha, 0);
        a.AddLedStrip(rej, 0);
        // The disc needs a panel 0.3 m inside the band. Without one, only the tray and its LED
        // strip remain.
        if (!(a.FindPanel(banda + 0.3) is { } panel) || !panel.IsLargeEnough(0.8)) return;
        var centro = new PuntoXY(panel.CentroX, panel.CentroY);
        var radio = Math.Min(panel.Ancho, panel.Largo) * 0.42;
        var espesor = Math.Min(0.12, a.Height * 0.5);
        a.AddPiece(RolPieza.Plancha, a.Height - espesor, a.Height, [Lazo.Circulo(centro, radio)]);
        if (a.Parameters.Led)
        {
            // The LED ring sits under the disc, from 0.05 to 0.05 + LedWidth inside its edge. Its
            // length is taken from the full disc circumference.
            var led = a.AddPiece(RolPieza.Led, a.Height - espesor - a.LedHeight, a.Height - espesor, [Lazo.Circulo(centro, radio - 0.05), Lazo.Circulo(centro, radio - 0.05 - a.LedWidth)]);
            led.LongitudM = 2 * Math.PI * radio;
            a.AddPiece(RolPieza.Led, 0, 0.003, [Lazo.Circulo(centro, radio + 0.22), Lazo.Circulo(centro, radio)]).EsHalo = true;
        }
        if (a.Parameters.Spots)
        {
            // Six spots are spaced 60° apart at 60 % of the disc radius.
            for (var n = 0; n < 6; n++)
            {
                var ang = 2 * Math.PI * n / 6d;
                a.AddSpot(new PuntoXY(centro.X + radio * 0.6 * Math.Cos(ang), centro.Y + radio * 0.6 * Math.Sin(ang)), a.Height);
            }
        }
    }

    private static void BuildFlowerMedallion(CeilingLayoutBuilder a)
    {
        if (!(a.FindPanel(0.2) is { } panel) || !panel.IsLargeEnough(1)) return;
        var centro = new PuntoXY(panel.CentroX, panel.CentroY);
        var radio = Math.Min(panel.Ancho, panel.Largo) * 0.36;
        var alto = Math.Min(a.Height, 0.15);
        // The plate is a 2 cm rim ring whose height is at most 15 cm.
        a.AddPiece(RolPieza.Plancha, 0, alto, [Lazo.Circulo(centro, radio), Lazo.Circulo(centro, radio - 0.02)]);
        // The flower outline comes from WallPatternBuilder2 at 78 % of the radius, and its U and V
        // values are used as X and Y.
        var flor = WallPatternBuilder2.BuildShape(TipoPatron.Flor, radio * 0.78, radio * 0.78, 0, centro.X, centro.Y)
            .Select(v => new PuntoXY(v.U, v.V)).ToList();
        // The lattice is a 2 cm layer at the top of the rim, with the flower as its second loop.
        a.AddPiece(RolPieza.Calado, alto - 0.02, alto, [Lazo.Circulo(centro, radio - 0.02), Lazo.Poligono(PolygonGeometry.EnsureCounterClockwise(flor))]);
        if (a.Parameters.Led)
        {
            var led = a.AddPiece(RolPieza.Led, 0, 0.01, [Lazo.Circulo(centro, radio - 0.02)]);
            led.LongitudM = 2 * Math.PI * (radio - 0.02);
        }
        if (a.Parameters.Spots)
        {
            // These spots sit at height 0 on a circle 0.45 m outside the rim.
            foreach (var punto in PolygonGeometry.ResamplePolygon(PolygonGeometry.CirclePoints(centro, radio + 0.45, 96), a.Parameters.SeparacionSpotsCm / 100d))
                a.AddSpot(punto, 0);
        }
    }

    private static void BuildWoodSlats(CeilingLayoutBuilder a)
    {
        var rej = a.FindOutline(out var banda);
        if (rej == null) return;
        a.AddRingPiece(a.Contorno, rej, a.Height, RolPieza.Plancha, 0);
        a.AddLedStrip(rej, 0);
        if (!(a.FindPanel(banda + 0.05) is { } panel) || !panel.IsLargeEnough(0.6)) return;
        // There are 2 to 30 slats, spaced evenly across the panel width. With 9 slats on a 3.6 m
        // panel they are 0.4 m apart, starting at X0 + 0.2.
        var listones = a.ClampStripCount(2, 30);
        // Slat width is at least 3 cm and at most 80 % of the spacing, so neighbouring slats never
        // touch.
        var ancho = CeilingLayoutBuilder.Clamp(a.Liston, 0.03, panel.Ancho / listones * 0.8);
        var paso = panel.Ancho / listones;
        var alto = Math.Min(a.AltoListon, a.Height);
        for (var n = 0; n < listones; n++)
        {
            var x = panel.X0 + (n + 0.5) * paso;
            var liston = new Rect2D(x - ancho / 2, panel.Y0, x + ancho / 2, panel.Y1);
            a.AddPiece(a.RolMadera, 0, alto, [Lazo.Poligono(liston.ToCorners())]).LongitudM = panel.Largo;
        }
        var spots = a.OffsetOutline(banda / 2);
        if (spots != null) a.AddSpotsAlong(spots, a.Height);
    }

    private static void BuildBeams(CeilingLayoutBuilder a)
    {
        var rej = a.FindOutline(out var banda);
        if (rej == null) return;
        a.AddRingPiece(a.Contorno, rej, a.Height, RolPieza.Plancha, 0);
        a.AddLedStrip(rej, 0);
        var ancho = CeilingLayoutBuilder.Clamp(a.Liston, 0.06, 0.25);
        // The beams rise 5 cm above Height.
        var alto = a.Height + 0.05;
        var minX = a.Room.MinX;
        var anchoRecinto = a.Room.Ancho;
        foreach (var fraccion in new[] { 0.22, 0.78 })
        {
            for (var m = -1; m <= 1; m++)
            {
                // Three beams are centred at 22 % and three at 78 % of the room width, spaced 2.2
                // beam widths apart. At 0.12 m this means offsets of ±0.264.
                var x = minX + anchoRecinto * fraccion + m * ancho * 2.2;
                // Each beam follows a span where the room is present at that X, so a notch in the
                // room splits a beam into separate pieces.
                foreach (var (y0, y1) in ScanlineIntervals(a.Contorno, x))
                {
                    // Spans under 0.5 m are skipped, each beam is trimmed 1 cm at both ends, and
                    // beams that do not fit inside the room are dropped.
                    if (y1 - y0 < 0.5) continue;
                    var viga = new Rect2D(x - ancho / 2, y0 + 0.01, x + ancho / 2, y1 - 0.01);
                    if (!a.FitsInside(viga.ToCorners(), 0)) continue;
                    a.AddPiece(a.RolMadera, 0, alto, [Lazo.Poligono(viga.ToCorners())]).LongitudM = viga.Largo;
                }
            }
        }
        var spots = a.OffsetOutline(banda / 2);
        if (spots != null) a.AddSpotsAlong(spots, a.Height);
    }

    /// <summary>
    /// The intervals in Y where the vertical line at the given X lies inside the polygon.
    /// </summary>
    public static List<(double, double)> ScanlineIntervals(IReadOnlyList<PuntoXY> cmp, double p1)
    {
        var ddp1 = new List<double>();
        for (var i = 0; i < cmp.Count; i++)
        {
            // An edge counts only when it crosses p1 under a half-open rule. Vertical edges never
            // count, and a vertex exactly at p1 is counted once, which also keeps the division
            // below away from zero.
            var i2 = cmp[i];
            var e2 = cmp[(i + 1) % cmp.Count];
            if ((i2.X <= p1 && p1 < e2.X) || (e2.X <= p1 && p1 < i2.X)) ddp1.Add(i2.Y + (p1 - i2.X) * (e2.Y - i2.Y) / (e2.X - i2.X));
        }
        // Sorted crossings pair up as entry and exit. For a rectangle (0,0)–(4,3) at p1 = 1 the
        // crossings are 0 and 3, giving the interval (0, 3).
        ddp1.Sort();
        var dEj = new List<(double, double)>();
        // If the count is odd, the last crossing has no partner and is ignored.
        for (var j = 0; j + 1 < ddp1.Count; j += 2) dEj.Add((ddp1[j], ddp1[j + 1]));
        return dEj;
    }

    private static void BuildTrayWithWoodFrame(CeilingLayoutBuilder a)
    {
        var rej = a.FindOutline(out var banda);
        if (rej == null) return;
        a.AddRingPiece(a.Contorno, rej, a.Height, RolPieza.Plancha, 0);
        a.AddLedStrip(rej, 0);
        // The trim spans 6 cm on each side of the outline and sits on the tray from Height to
        // Height + 0.04. Its length is the outline perimeter, and it is added only if its outer
        // edge fits in the room.
        var exterior = PolygonGeometry.OffsetPolygon(rej, -0.06);
        var interior = PolygonGeometry.OffsetPolygon(rej, 0.06);
        if (exterior != null && interior != null && a.FitsInside(exterior, 0))
        {
            a.AddPiece(a.RolMadera, a.Height, a.Height + 0.04, [Lazo.Poligono(exterior), Lazo.Poligono(interior)]).LongitudM = Lazo.Poligono(rej).Perimetro;
        }

        // A second frame starts 0.45 m off the outline, with a width between 5 and 20 cm.
        var marco = PolygonGeometry.OffsetPolygon(rej, 0.45);
        var marcoInterior = marco == null ? null : PolygonGeometry.OffsetPolygon(marco, CeilingLayoutBuilder.Clamp(a.Liston, 0.05, 0.2));
        if (marco != null && marcoInterior != null) a.AddPiece(a.RolMadera, 0,
            Math.Min(a.AltoListon, a.Height), [Lazo.Poligono(marco), Lazo.Poligono(marcoInterior)]).LongitudM = Lazo.Poligono(marco).Perimetro;
        var spots = a.OffsetOutline(banda / 2);
        if (spots != null) a.AddSpotsAlong(spots, a.Height);
    }

    private static void BuildStarLattice(CeilingLayoutBuilder a)
    {
        // The panel needs a margin of one band plus 0.2 m and must pass IsLargeEnough(0.6).
        if (!(a.FindPanel(a.Band + 0.2) is { } t) || !t.IsLargeEnough(0.6)) return;
        a.AddRingPiece(a.Contorno, t.ToCorners(), a.Height, RolPieza.Plancha, 0);
        var lazos = new List<Lazo> { Lazo.Poligono(t.ToCorners()) };
        // The lattice keeps the panel rectangle as its first loop, followed by the
        // eight-point-star openings at 0.24. It is 1.8 cm thick at the top.
        lazos.AddRange(a.BuildPatternPaths(t, TipoPatron.EstrellaOcho, 0.24, null, null).Select(Lazo.Poligono));
        a.AddPiece(RolPieza.Calado, a.Height - 0.018, a.Height, [.. lazos]);
        // The LED length is the perimeter of the panel rectangle.
        if (a.Parameters.Led) a.AddPiece(RolPieza.Led, 0, 0.012, [Lazo.Poligono(t.ToCorners())]).LongitudM = 2 * (t.Ancho + t.Largo);
        var spots = a.OffsetOutline(Math.Min(a.Band / 2, 0.35));
        if (spots != null) a.AddSpotsAlong(spots, a.Height);
    }

    private static void BuildDroppedLattice(CeilingLayoutBuilder a)
    {
        var rej = a.FindOutline(out var banda);
        if (rej == null) return;
        // The band drops by at most 10 cm and never more than half of Height. nivel is the height
        // left after that drop.
        var descuelgue = Math.Min(0.1, a.Height * 0.5);
        var nivel = a.Height - descuelgue;
        var exterior = PolygonGeometry.OffsetPolygon(a.Contorno, 0.015);
        var interior = PolygonGeometry.OffsetPolygon(rej, -0.015);
        if (exterior == null || interior == null) return;
        // The band plate sits at nivel. Two 1.5 cm rims, one along the room contour and one along
        // the outline, get nivel as their last argument where other calls pass 0.
        a.AddRingPiece(a.Contorno, rej, nivel, RolPieza.Plancha, 0);
        a.AddRingPiece(a.Contorno, exterior, a.Height, RolPieza.Plancha, nivel);
        a.AddRingPiece(interior, rej, a.Height, RolPieza.Plancha, nivel);
        var descenso = new List<Lazo> { Lazo.Poligono(exterior), Lazo.Poligono(interior) };
        // The pattern is laid over the room's bounding box and limited by the two rims. Its size
        // is at least 0.15 m, or 55 % of the band.
        var limites = new Rect2D(a.Room.MinX, a.Room.MinY, a.Room.MinX + a.Room.Ancho, a.Room.MinY + a.Room.Largo);
        descenso.AddRange(a.BuildPatternPaths(limites, TipoPatron.Cuadrifolio, Math.Max(0.15, banda * 0.55), exterior, interior).Select(Lazo.Poligono));
        a.AddPiece(RolPieza.Calado, a.Height - 0.018, a.Height, [.. descenso]);
        // The LED length is taken from the room contour's perimeter, even though the strip fills
        // the whole dropped band.
        if (a.Parameters.Led) a.AddPiece(RolPieza.Led, nivel, nivel + 0.01, [Lazo.Poligono(exterior), Lazo.Poligono(interior)]).LongitudM = Lazo.Poligono(a.Contorno).Perimetro;
        a.AddLedStrip(rej, 0);
    }

    private static void BuildSpotGrid(CeilingLayoutBuilder a)
    {
        // The spot grid has no size check. Any panel FindPanel returns with a 0.3 m margin gets
        // spots at height 0.
        if (a.FindPanel(0.3) is { } v) a.AddSpotGrid(v, 0);
    }

    private static void BuildLedGrid(CeilingLayoutBuilder a)
    {
        // Without Led this design adds nothing. Its catalogue preset switches Led on.
        if (!a.Parameters.Led) return;
        if (a.FindPanel(Math.Max(0.25, a.Band * 0.5)) is not { } panel || !panel.IsLargeEnough(0.8)) return;
        // The frame is one LED width wide along the panel edge, and its length is the panel
        // perimeter.
        var marco = a.AddPiece(RolPieza.Led, 0, 0.012, [Lazo.Poligono(panel.ToCorners()), Lazo.Poligono(panel.Inset(a.LedWidth).ToCorners())]);
        marco.LongitudM = 2 * (panel.Ancho + panel.Largo);
        var tiras = a.ClampStripCount(1, 12);
        for (var i = 1; i <= tiras; i++)
        {
            // The strips divide the panel length evenly. With 4 strips they sit at 1/5, 2/5, 3/5
            // and 4/5, ending at the frame's inner edge.
            var y = panel.Y0 + panel.Largo * i / (tiras + 1);
            var tira = new Rect2D(panel.X0 + a.LedWidth, y - a.LedWidth / 2, panel.X1 - a.LedWidth, y + a.LedWidth / 2);
            a.AddPiece(RolPieza.Led, 0, 0.012, [Lazo.Poligono(tira.ToCorners())]).LongitudM = tira.Ancho;
        }

        // The spot grid is inset 0.4 m inside the panel.
        a.AddSpotGrid(panel.Inset(0.4), 0);
    }

    /// <summary>
    /// The twenty ceiling designs with their display names, categories, builders and default parameter presets.
    /// </summary>
    public static IReadOnlyList<CeilingOption> Todos { get; } =
    [
        new(StringTable.GetCachedString6235(), CategoriaCielo.Bandejas, BuildSingleTray, null),
        new(StringTable.GetCachedString6236(), CategoriaCielo.Bandejas, BuildSteppedTrays,
            p => { if (p.Niveles < 2) p.Niveles = 2; }),
        new(StringTable.GetCachedString6237(), CategoriaCielo.Bandejas, BuildFloatingPanel, null),
        new(StringTable.GetCachedString6238(), CategoriaCielo.Bandejas, BuildInterlockingCorners, null),
        new(StringTable.GetCachedString6239(), CategoriaCielo.Bandejas, BuildTrayWithWoodFrames, null),
        new(StringTable.GetCachedString6240(), CategoriaCielo.Geometrico, BuildFracturedPanels, p => p.Listones = 4),
        new(StringTable.GetCachedString6241(), CategoriaCielo.Geometrico, BuildCrossedStrips, p => p.Listones = 3),
        new(StringTable.GetCachedString6242(), CategoriaCielo.Geometrico, BuildDiagonalSplit, null),
        new(StringTable.GetCachedString6243(), CategoriaCielo.Geometrico, BuildWave, null),
        new(StringTable.GetCachedString6244(), CategoriaCielo.Geometrico, BuildSpiralDome, null),
        new(StringTable.GetCachedString6245(), CategoriaCielo.Circular, BuildConcentricRings,
            p => { if (p.Niveles < 2) p.Niveles = 3; }),
        new(StringTable.GetCachedString6246(), CategoriaCielo.Circular, BuildTrayWithDisc, null),
        new(StringTable.GetCachedString6247(), CategoriaCielo.Circular, BuildFlowerMedallion, null),
        new(StringTable.GetCachedString6248(), CategoriaCielo.Madera, BuildWoodSlats,
            p => { p.Madera = true; p.Listones = 9; }),
        new(StringTable.GetCachedString6249(), CategoriaCielo.Madera, BuildBeams,
            p => { p.Madera = true; p.AnchoListonCm = 12; }),
        new(StringTable.GetCachedString6250(), CategoriaCielo.Madera, BuildTrayWithWoodFrame, p => p.Madera = true),
        new(StringTable.GetCachedString6251(), CategoriaCielo.Calado, BuildStarLattice, null),
        new(StringTable.GetCachedString6252(), CategoriaCielo.Calado, BuildDroppedLattice, null),
        new(StringTable.GetCachedString6253(), CategoriaCielo.Luz, BuildSpotGrid, p => p.Spots = true),
        new(StringTable.GetCachedString6254(), CategoriaCielo.Luz, BuildLedGrid,
            p => { p.Led = true; p.Listones = 4; })
    ];
}
