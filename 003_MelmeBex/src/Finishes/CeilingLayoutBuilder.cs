/*
 * Builds a suspended ceiling for one room and adds every piece and spot to a shared result object.
 * The constructor clamps the raw centimetre parameters into metre ranges once, and all later calls
 * read those clamped sizes. Drawing helpers add stacked rings, LED strips with their light halos,
 * circular LEDs, spot grids and pattern tiles, each through AddPiece or AddSpot. Those two methods
 * add the current Desfase to every height, so callers set Desfase before drawing each new level.
 * Every LED helper does nothing when the parameters turn LEDs off, and every spot helper does
 * nothing when spots are off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Models.CieloPlafon;
using MelmeBex.Models.PatronMuro;
using ViewTemplateDefaults;

namespace Finishes
{
    /// <summary>
    /// Contexto compartido durante la construcción: área, parámetros aceptados,
    /// tamaños ya acotados y el resultado donde se acumulan las piezas.
    /// </summary>
    public sealed class CeilingLayoutBuilder
    {
        private readonly Recinto _recinto;
        private readonly ParametrosCielo _parametros;
        private readonly CieloResultado _resultado;
        private readonly double _descuelgue, _banda, _anchoLed, _altoLed, _paso, _retiro;
        private readonly Random _azar;
        /// <summary>
        /// Mutable vertical offset that AddPiece and AddSpot add to every height they record; it
        /// stays at zero until a caller sets it.
        /// </summary>
        private double _desfase;

        public CeilingLayoutBuilder(Recinto recinto, ParametrosCielo parametros, CieloResultado resultado)
        {
            _recinto = recinto; _parametros = parametros; _resultado = resultado;
            // The shorter side of the room limits the band width. For a 2.0 by 4.0 m room the band
            // may reach at most 2/2 − 0.25 = 0.75 m, so a 100 cm request becomes 0.75.
            double lado = Math.Min(recinto.Ancho, recinto.Largo);
            // Tamaños acotados SIEMPRE dentro del rango de cada control del módulo:
            // un valor de dibujo nunca puede exceder el límite del panel.
            _descuelgue = Clamp(parametros.DescuelgueCm / 100.0, 0.06, 1.50);
            _banda = Clamp(parametros.AnchoBandaCm / 100.0, 0.15, Math.Max(0.15, lado / 2 - 0.25));
            _anchoLed = Clamp(parametros.AnchoLedCm / 100.0, 0.01, 0.10);
            // LED height is a third of the drop, capped at 3 cm. A 6 cm drop gives a 2 cm LED.
            _altoLed = Math.Min(0.03, _descuelgue / 3.0);    // resalte del LED: discreto
            // Each step must leave 3 cm of drop. With a 6 cm drop both limits meet at 0.03, so the
            // step is always 3 cm.
            _paso = Clamp(parametros.PasoNivelCm / 100.0, 0.03, Math.Max(0.03, _descuelgue - 0.03));
            _retiro = Clamp(parametros.RetiroNivelCm / 100.0, 0.10, 3.0);
            // A fixed seed makes every random choice repeat for the same parameters.
            _azar = new Random(parametros.Semilla);
        }

        public Recinto Room => _recinto;
        public ParametrosCielo Parameters => _parametros;
        public CieloResultado Salida => _resultado;
        public double Height => _descuelgue;             // descuelgue acotado
        public double Band => _banda;              // banda acotada
        public double LedWidth => _anchoLed;              // anchura LED acotada
        public double LedHeight => _altoLed;
        public double Paso => _paso;
        public double Retiro => _retiro;
        public Random Azar => _azar;
        /// <summary>Desplazamiento vertical de cada nivel nuevo (para los anillos).</summary>
        public double Desfase { get => _desfase; set => _desfase = value; }
        public IReadOnlyList<PuntoXY> Contorno => Room.Contorno;

        /// <summary>Anchura del listón, acotada entre 3 y 40 cm.</summary>
        public double Liston => Clamp(Parameters.AnchoListonCm / 100.0, 0.03, 0.4);

        /// <summary>Alto del listón, acotado al descuelgue más 20 cm.</summary>
        public double AltoListon => Clamp(Parameters.AltoListonCm / 100.0, 0.03,
            Math.Max(0.03, Height + 0.2));

        /// <summary>Número de listones de los parámetros, acotado al rango dado.</summary>
        public int ClampStripCount(int minimo, int maximo) => Math.Max(minimo, Math.Min(maximo, Parameters.Listones));

        public static double Clamp(double valor, double minimo, double maximo) => valor < minimo ? minimo : valor > maximo ? maximo : valor;

        /// <summary>
        /// Heights are taken relative to Desfase. ProfundidadMaxM keeps a running maximum of each
        /// piece's AbajoM.
        /// </summary>
        public PiezaCielo AddPiece(RolPieza rol, double inferiorM, double superiorM, params Lazo[] lazos)
        {
            PiezaCielo pieza = new PiezaCielo(rol, Desfase + inferiorM, Desfase + superiorM, lazos);
            Salida.Piezas.Add(pieza);
            Salida.ProfundidadMaxM = Math.Max(Salida.ProfundidadMaxM, pieza.AbajoM);
            return pieza;
        }

        public List<PuntoXY> OffsetOutline(double b) => PolygonGeometry.OffsetPolygon(Room.Contorno, b);
        public Rect2D? FindPanel(double b) => PolygonGeometry.FindLargestRectangle(Room.Contorno, b);
        /// <summary>
        /// Tries the band width first, then 80% of it each round, and stops below 15 cm. The 1e-9
        /// lets exactly 0.15 still be tried. A 0.5 band tries 0.5, 0.4, 0.32, 0.256, 0.205 and
        /// 0.164. The first offset outline enclosing more than 0.5 m² is returned with its width in
        /// b. If none qualifies, it returns null and b is 0.
        /// </summary>
        public List<PuntoXY> FindOutline(out double b)
        {
            for (double b1 = Band; b1 >= 0.15 - 1e-9; b1 *= 0.8)
            {
                List<PuntoXY> b2 = OffsetOutline(b1);
                if (b2 != null && Math.Abs(Lazo.AreaConSigno(b2)) > 0.5) { b = b1; return b2; }
            }
            b = 0; return null;
        }
        /// <summary>
        /// A ring is the outer loop plus a hole loop, and it rises from abajo (by default the
        /// level's base) up to arriba.
        /// </summary>
        public void AddRingPiece(IReadOnlyList<PuntoXY> exterior, IReadOnlyList<PuntoXY> interior, double arriba, RolPieza rol = RolPieza.Plancha, double abajo = 0) =>
            AddPiece(rol, abajo, arriba, Lazo.Poligono(exterior), Lazo.Poligono(interior));
        public void AddLedStrip(IReadOnlyList<PuntoXY> externo, double look)
        {
            if (!Parameters.Led) return;
            // The inner edge of the strip is the outline offset by the LED width. If that offset
            // fails, no strip and no halo are added.
            List<PuntoXY> interno = PolygonGeometry.OffsetPolygon(externo, LedWidth);
            if (interno == null) return;
            PiezaCielo luz = AddPiece(RolPieza.Led, look, look + LedHeight,
                Lazo.Poligono(externo), Lazo.Poligono(interno));
            // The strip length is the perimeter of the outer loop, not of the inner one.
            luz.LongitudM = Lazo.Poligono(externo).Perimetro;
            AddOuterHalo(interno, look, 0.22);
        }

        /// <summary>
        /// Baño de luz: anillo fino entre el contorno dado y su compensación; si la
        /// compensación falla se reduce la anchura hasta un mínimo de 5 cm.
        /// </summary>
        public void AddOuterHalo(IReadOnlyList<PuntoXY> interno, double look, double bano)
        {
            if (!Parameters.Led) return;
            // Each failed offset shrinks the width to 70%. A 0.22 start tries 0.22, 0.154, 0.108,
            // 0.0755 and 0.053, then gives up without adding a halo. A halo is a 3 mm thick LED
            // piece marked EsHalo.
            double b = bano;
            while (b >= 0.05)
            {
                List<PuntoXY> b1 = PolygonGeometry.OffsetPolygon(interno, b);
                if (b1 == null) { b *= 0.7; continue; }
                PiezaCielo b2 = AddPiece(RolPieza.Led, look, look + 0.003,
                    Lazo.Poligono(interno), Lazo.Poligono(b1));
                b2.EsHalo = true;
                return;
            }
        }
        /// <summary>
        /// Baño de luz hacia el otro lado del contorno: solo se crea si el anillo
        /// compensado queda dentro del recinto; si no, se reduce la anchura.
        /// </summary>
        public void AddInnerHalo(IReadOnlyList<PuntoXY> externo, double look, double bano)
        {
            if (!Parameters.Led) return;
            double b = bano;
            while (b >= 0.05)
            {
                // A negative offset grows the ring on the opposite side. A result is accepted only
                // if all its vertices lie inside the room with at least 1 cm of clearance.
                List<PuntoXY> b1 = PolygonGeometry.OffsetPolygon(externo, -b);
                if (b1 == null || !FitsInside(b1, 0.01)) { b *= 0.7; continue; }
                PiezaCielo b2 = AddPiece(RolPieza.Led, look, look + 0.003,
                    Lazo.Poligono(b1), Lazo.Poligono(externo));
                b2.EsHalo = true;
                return;
            }
        }
        public void AddCircularLed(PuntoXY punto, double radioArco, double look,
                              bool hacia, double bano = 0.05)
        {
            // The radius must exceed the LED width plus 5 cm. With a 3 cm LED the radius must be
            // over 0.08 m.
            if (!Parameters.Led || radioArco <= LedWidth + 0.05) return;
            PiezaCielo arco = AddPiece(RolPieza.Led, look, look + LedHeight,
                Lazo.Circulo(punto, radioArco), Lazo.Circulo(punto, radioArco - LedWidth));
            arco.LongitudM = 2 * Math.PI * radioArco;
            // El arco de baño es CONCÉNTRICO con el de la luz y se separa hacia
            // dentro o hacia fuera según el indicador.
            double externo = hacia ? radioArco - LedWidth : radioArco + 0.2;
            double interno = hacia
                ? Math.Max(Math.Max(0.05, bano), radioArco - LedWidth - 0.2)
                : radioArco;
            // Halos thinner than 2 cm are left out. For r = 0.2 inward, 0.17 against 0.05 still
            // passes.
            if (externo > interno + 0.02)
            {
                PiezaCielo halo = AddPiece(RolPieza.Led, look, look + 0.003,
                    Lazo.Circulo(punto, externo), Lazo.Circulo(punto, interno));
                halo.EsHalo = true;
            }
        }
        /// <summary>
        /// Only the vertices are tested: each must lie inside the room outline and, when margen is
        /// positive, at least margen from its edge.
        /// </summary>
        public bool FitsInside(IReadOnlyList<PuntoXY> anillo, double margen)
        {
            foreach (PuntoXY punto in anillo)
            {
                if (!PolygonGeometry.ContainsPoint(Room.Contorno, punto)) return false;
                if (margen > 0 && PolygonGeometry.DistanceToBoundary(Room.Contorno, punto) < margen) return false;
            }
            return true;
        }


        /// <summary>Spots siguiendo un anillo.</summary>
        public void AddSpotsAlong(IReadOnlyList<PuntoXY> anillo, double altura)
        {
            if (!Parameters.Spots) return;
            // Points are placed along the ring at the spot spacing, and each one still passes
            // through AddSpot's containment filter.
            foreach (PuntoXY punto in PolygonGeometry.ResamplePolygon(anillo,
                Parameters.SeparacionSpotsCm / 100.0)) this.AddSpot(punto, altura);
        }

        /// <summary>
        /// Rejilla de spots: filas y columnas equidistantes dentro del rectángulo,
        /// en ancho y largo por separado.
        /// </summary>
        public void AddSpotGrid(Rect2D marco, double altura)
        {
            if (!Parameters.Spots || !marco.IsLargeEnough(0.05)) return;
            double separacion = Math.Max(0.3, Parameters.SeparacionSpotsCm / 100.0);
            // Spacing has a 30 cm floor, and counts are rounded with at least one per axis. A 2.0
            // m width at 0.6 spacing gives round(3.33) = 3 columns centred at 0.333, 1.0 and 1.667
            // m from X0.
            int columnas = Math.Max(1, (int)Math.Round(marco.Ancho / separacion));
            int filas = Math.Max(1, (int)Math.Round(marco.Largo / separacion));
            for (int i = 0; i < columnas; i++)
            {
                for (int j = 0; j < filas; j++)
                    this.AddSpot(new PuntoXY(marco.X0 + (i + 0.5) * (marco.Ancho / columnas),
                                           marco.Y0 + (j + 0.5) * (marco.Largo / filas)), altura);
            }
        }

        /// <summary>
        /// Spots repartidos a lo largo de un segmento según la separación de los
        /// parámetros (mínimo 30 cm).
        /// </summary>
        public void AddSpotsAlongSegment(PuntoXY desde, PuntoXY hasta, double altura)
        {
            if (!Parameters.Spots) return;
            double largo = PolygonGeometry.Distance(desde, hasta);
            // The count is the length divided by the spacing (at least 0.3), rounded, with at
            // least one spot.
            int puntos = Math.Max(1, (int)Math.Round(largo / Math.Max(0.3, Parameters.SeparacionSpotsCm / 100.0)));
            for (int i = 0; i < puntos; i++)
            {
                // The (i+0.5)/n fractions centre each spot in its share. A 1.2 m segment at 0.4
                // spacing gets spots at 0.2, 0.6 and 1.0 m.
                double k = (i + 0.5) / puntos;
                this.AddSpot(new PuntoXY(desde.X + (hasta.X - desde.X) * k, desde.Y + (hasta.Y - desde.Y) * k), altura);
            }
        }

        /// <summary>Un spot, solo si cabe entero dentro del contorno del recinto.</summary>
        public void AddSpot(PuntoXY punto, double altura)
        {
            if (!Parameters.Spots) return;
            // The diameter is clamped to 4–30 cm. A spot is dropped if it lies outside the room or
            // if its distance to the edge is less than a full diameter.
            double diametro = Clamp(Parameters.DiametroSpotCm / 100.0, 0.04, 0.3);
            if (!PolygonGeometry.ContainsPoint(Room.Contorno, punto)) return;
            if (PolygonGeometry.DistanceToBoundary(Room.Contorno, punto) < diametro) return;
            // The stored height includes the current Desfase.
            Salida.Spots.Add(new SpotCielo(punto, diametro, Desfase + altura));
        }

        /// <summary>Rol de una pieza temática: madera si los parámetros lo piden; si no, plancha.</summary>
        public RolPieza RolMadera => Parameters.Madera ? RolPieza.Madera : RolPieza.Plancha;

        /// <summary>
        /// Teselas del patrón 2D generadas sobre el panel y llevadas a planta;
        /// con contornos dados solo se conservan las que quedan dentro del exterior
        /// y fuera del interior.
        /// </summary>
        public List<List<PuntoXY>> BuildPatternPaths(
            Rect2D panel, TipoPatron tipo, double escala,
            IReadOnlyList<PuntoXY> exterior = null,
            IReadOnlyList<PuntoXY> interior = null)
        {
            List<List<PuntoXY>> teselas = new List<List<PuntoXY>>();
            if (!panel.IsLargeEnough(0.2)) return teselas;
            // The pattern step is the scale divided by 0.20, with a 0.4 m floor, so a 0.1 scale
            // gives a 0.5 m step.
            double paso = Math.Max(0.4, escala / 0.20);            // pocas repeticiones y legibles
            double area = panel.Ancho * panel.Largo;
            double teselasObjetivo = area / (escala * escala);
            // If more than 600 tiles would fit, the step grows by the square root of the excess.
            // For a 4 by 5 m panel at 0.1 scale, 2000 tiles give a factor of about 1.83, so the
            // step becomes about 0.91 m.
            if (teselasObjetivo > 600) paso *= Math.Sqrt(teselasObjetivo / 600.0); // caras muy grandes
            PatronMuroConfig config = new PatronMuroConfig
            {
                Tipo = tipo, Distribucion = DistribucionPatron.Rejilla,
                EscalaBase = paso, Relleno = 0.72, MargenCm = 4, RespetarVanos = false
            };
            PatronMuroPreview preview = WallPatternBuilder2.CreatePreview(config, panel.Ancho, panel.Largo);
            foreach (CeldaPatron celda in preview.Celdas)
            {
                // Cell coordinates are relative to the panel, so they are shifted by its X0 and Y0
                // into plan position.
                var interno = celda.Puntos.Select(punto =>
                    new PuntoXY(panel.X0 + punto.U, panel.Y0 + punto.V)).ToList();
                // When an exterior is given, every vertex must be inside it with more than 2.5 cm
                // clearance. If an interior is also given, every vertex must be outside it with
                // the same clearance. An interior alone, without an exterior, filters nothing.
                if (exterior != null && !(interno.All(punto =>
                    PolygonGeometry.ContainsPoint(exterior, punto)
                    && PolygonGeometry.DistanceToBoundary(exterior, punto) > 0.025)
                    && (interior == null || interno.All(punto =>
                    !PolygonGeometry.ContainsPoint(interior, punto)
                    && PolygonGeometry.DistanceToBoundary(interior, punto) > 0.025))))
                { continue; }
                // Kept tiles are returned in counter-clockwise order.
                teselas.Add(PolygonGeometry.EnsureCounterClockwise(interno));
            }
            return teselas;
        }
    }
}
