/*
 * Sets up the column placer's canvas and classifies clicks on a footing outline.
 * AnchorZoneDetector decides whether a click is a corner, an edge or the interior, and gives the
 * point to snap to. Its thresholds scale with the outline's minor extent. CadViewport holds Scale
 * and Center and maps between world points and screen pixels, with Y flipped. Fit and FitAll set
 * the view from bounds, while ZoomAt and Pan change it. The canvas size starts at zero, so
 * SetCanvasSize must be called before Fit or any conversion.
 */
using System;
using System.Collections.Generic;

namespace RalnoVan.Helpers.ColumnPlacer
{
    /// <summary>Qué zona de la silueta delata el click.</summary>
    public sealed class AnchorHit
    {
        public AnchorZone Zone { get; set; }
        /// <summary>
        /// -1 means "not set". Only the index that matches Zone is filled in: VertexIndex for a
        /// corner and EdgeIndex for an edge.
        /// </summary>
        public int VertexIndex { get; set; } = -1;
        public int EdgeIndex { get; set; } = -1;

        /// <summary>Punto exacto del click (coordinados del mundo).</summary>
        public Pt2 ClickPoint { get; set; }

        /// <summary>Punto donde conviene fijar el centro de la columna.</summary>
        public Pt2 SnapPoint { get; set; }
    }

    /// <summary>
    /// Decide si el click buscado es una esquina, el centro de un lado o el
    /// interior. Los tamaños salen del recinto, así que el colocador se adapta
    /// a cualquier medida de zapata sin ajustar umbrales por obra.
    /// </summary>
    public static class AnchorZoneDetector
    {
        public static AnchorHit Detect(Poly2 outline, Pt2 click)
        {
            if (outline == null)
                throw new ArgumentNullException(nameof(outline));

            // Both thresholds scale with the outline. A minor extent of 2.0 gives 0.66 for corners
            // and 0.40 for edges.
            double lado = outline.MinorExtent;
            double umbralCentro = 0.33 * lado;
            double umbralLado = 0.20 * lado;

            // Las esquinas mandan sobre los lados: recolocar una por el medio
            // de una arista fuerza el jalón lateral y parece que solo había
            // dos esquinas válidas. Gana la esquina convexa más cercana dentro
            // del umbral (el tamaño se acota a lo que mide cada arista).
            int mejorEsquina = -1;
            double distEsquina = double.MaxValue;
            for (int i = 0; i < outline.Vertices.Count; i++)
            {
                // Re-entrant vertices never attract the column; only convex corners can snap.
                if (!outline.IsConvexVertex(i))
                    continue;

                double d = click.DistanceTo(outline.Vertices[i]);
                // Corners that are not closer than the best match so far are skipped. The nearest
                // convex corner within its threshold therefore wins.
                if (d >= distEsquina)
                    continue;

                // Each corner's reach is also limited to 45% of its shorter adjacent edge. A
                // 0.5-long edge allows only 0.225 even when umbralCentro is 0.66. The two corners
                // of one edge together reach at most 0.9 of its length, so their zones never
                // overlap.
                double umbral = Math.Min(umbralCentro,
                    0.45 * Math.Min(outline.IncomingEdge(i).Length, outline.OutgoingEdge(i).Length));

                if (d <= umbral)
                {
                    distEsquina = d;
                    mejorEsquina = i;
                }
            }

            if (mejorEsquina >= 0)
            {
                return new AnchorHit
                {
                    Zone = AnchorZone.Corner,
                    VertexIndex = mejorEsquina,
                    ClickPoint = click,
                    SnapPoint = outline.Vertices[mejorEsquina],
                };
            }

            // Edges are tried only when no corner matched.
            int arista = outline.NearestEdgeIndex(click);
            var edge = outline.Edges[arista];
            var proy = edge.ClosestPoint(click);

            // The snap point is the closest point on that edge, so the column's centre lands on
            // the edge itself.
            if (click.DistanceTo(proy) <= umbralLado)
            {
                return new AnchorHit
                {
                    Zone = AnchorZone.Edge,
                    EdgeIndex = arista,
                    ClickPoint = click,
                    SnapPoint = proy,
                };
            }

            // In the interior there is no snapping: the snap point is the click itself.
            return new AnchorHit
            {
                Zone = AnchorZone.Interior,
                ClickPoint = click,
                SnapPoint = click,
            };
        }
    }

    /// <summary>
    /// Vista del lienzo del colocador: traduce entre coordenadas del mundo y
    /// píxeles, con encuadre, zoom sobre un punto y desplazamiento.
    /// </summary>
    public sealed class CadViewport
    {
        private const double MinScale = 0.5;
        private const double MaxScale = 20000.0;

        public double CanvasWidth { get; private set; }
        public double CanvasHeight { get; private set; }

        /// <summary>Píxeles por unidad del mundo.</summary>
        public double Scale { get; private set; } = 1.0;

        /// <summary>Punto del mundo que queda en el centro del lienzo.</summary>
        public Pt2 Center { get; private set; } = Pt2.Zero;

        public void SetCanvasSize(double width, double height)
        {
            CanvasWidth = width;
            CanvasHeight = height;
        }

        /// <summary>Encuadra el rectángulo dado dejando un margen en píxeles.</summary>
        public void Fit(double minX, double minY, double maxX, double maxY, double paddingPx = 28.0)
        {
            // The padding is taken off both sides. If the canvas is too small for it, the view is
            // left unchanged.
            double anchoUtil = CanvasWidth - 2.0 * paddingPx;
            double altoUtil = CanvasHeight - 2.0 * paddingPx;
            if (anchoUtil <= 1.0 || altoUtil <= 1.0)
                return;

            // A flat or zero-size box is widened to 1e-6 so the division cannot be by zero. The
            // scale is then capped at MaxScale.
            double anchoMundo = Math.Max(maxX - minX, 1e-6);
            double altoMundo = Math.Max(maxY - minY, 1e-6);
            // The tighter axis sets the scale. A 856×456 canvas with 28 px padding leaves 800×400
            // px. A 10×10 world box then gives min(80, 40) = 40 px per unit.
            Scale = Clamp(Math.Min(anchoUtil / anchoMundo, altoUtil / altoMundo), MinScale, MaxScale);
            Center = new Pt2((minX + maxX) / 2.0, (minY + maxY) / 2.0);
        }

        /// <summary>Encuadra todos los contornos; sin contornos no cambia nada.</summary>
        public void FitAll(IEnumerable<Poly2> outlines, double paddingPx = 28.0)
        {
            // The bounds start at the opposite extremes so the first outline replaces them. The
            // flag keeps an empty sequence from fitting to those sentinel values.
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            bool alguno = false;

            foreach (var outline in outlines)
            {
                alguno = true;
                minX = Math.Min(minX, outline.MinX);
                minY = Math.Min(minY, outline.MinY);
                maxX = Math.Max(maxX, outline.MaxX);
                maxY = Math.Max(maxY, outline.MaxY);
            }

            if (alguno)
                Fit(minX, minY, maxX, maxY, paddingPx);
        }

        /// <summary>El eje Y de pantalla crece hacia abajo.</summary>
        public Pt2 WorldToScreen(Pt2 world) => new Pt2(
            CanvasWidth / 2.0 + (world.X - Center.X) * Scale,
            CanvasHeight / 2.0 - (world.Y - Center.Y) * Scale);

        /// <summary>
        /// This is the inverse of WorldToScreen. On an 800×600 canvas with centre (0, 0) and scale
        /// 10, world (1, 2) maps to pixel (410, 280), and that pixel maps back to (1, 2).
        /// </summary>
        public Pt2 ScreenToWorld(Pt2 screen) => new Pt2(
            Center.X + (screen.X - CanvasWidth / 2.0) / Scale,
            Center.Y - (screen.Y - CanvasHeight / 2.0) / Scale);

        public double LengthToScreen(double worldLength) => worldLength * Scale;

        /// <summary>Zoom que deja fijo bajo el cursor el punto del mundo que había.</summary>
        public void ZoomAt(Pt2 screenPoint, double factor)
        {
            // If clamping leaves the scale where it was, for example already at MaxScale, nothing
            // moves.
            double nueva = Clamp(Scale * factor, MinScale, MaxScale);
            if (Math.Abs(nueva - Scale) < 1e-12)
                return;

            // The world point under the cursor is read before Scale changes, because ScreenToWorld
            // uses the current Scale. Center is then solved so that the same world point maps back
            // to screenPoint.
            var fijo = ScreenToWorld(screenPoint);
            Scale = nueva;
            Center = new Pt2(
                fijo.X - (screenPoint.X - CanvasWidth / 2.0) / Scale,
                fijo.Y + (screenPoint.Y - CanvasHeight / 2.0) / Scale);
        }

        public void Pan(double dxScreen, double dyScreen)
        {
            // Dragging moves the centre the opposite way in world units. Y is added because screen
            // Y grows downward.
            Center = new Pt2(Center.X - dxScreen / Scale, Center.Y + dyScreen / Scale);
        }

        private static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;
    }
}
