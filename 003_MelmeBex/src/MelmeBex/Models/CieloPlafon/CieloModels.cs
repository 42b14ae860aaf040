/*
 * Plane geometry and result containers for generated ceilings. Lazo is either a vertex polygon or
 * a true circle; both compute area and perimeter, and polygons use the shared AreaConSigno
 * formula. PiezaCielo stacks loops between two heights, taking the first as the exterior and
 * subtracting the rest as holes. Recinto uses the same signed area to turn its contour
 * counterclockwise and records a bounding box. ParametrosCielo holds design inputs in centimetres,
 * PaletaCielo maps tone choices to RGB, and MetradoCielo and CieloResultado gather the quantities,
 * pieces and spots.
 */
using System;
using System.Collections.Generic;

namespace MelmeBex.Models.CieloPlafon
{
    /// <summary>
    /// Immutable value type; default(PuntoXY) is (0, 0).
    /// </summary>
    public readonly struct PuntoXY
    {
        public PuntoXY(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    /// <summary>Lazo cerrado: polilinea o circulo.</summary>
    public sealed class Lazo
    {
        /// <summary>
        /// A null reference is what marks the loop as a circle; EsCirculo and every property branch
        /// on it.
        /// </summary>
        private readonly IReadOnlyList<PuntoXY> _puntos;

        /// <summary>
        /// Private, so loops come only from Poligono or Circulo, which keeps the null-means-circle
        /// rule consistent.
        /// </summary>
        private Lazo(IReadOnlyList<PuntoXY> puntos, PuntoXY centro, double radio)
        {
            _puntos = puntos;
            Centro = centro;
            Radio = radio;
        }

        /// <summary>Vertices del lazo; null si el lazo es circulo.</summary>
        public IReadOnlyList<PuntoXY> Puntos => _puntos;
        public PuntoXY Centro { get; }
        public double Radio { get; }
        public bool EsCirculo => _puntos == null;

        /// <summary>
        /// Null is refused because it would silently turn the loop into a circle. The list
        /// reference is stored as given, and vertex count is not checked.
        /// </summary>
        public static Lazo Poligono(IReadOnlyList<PuntoXY> puntos) => new Lazo(puntos ?? throw new ArgumentNullException(nameof(puntos)), default, 0);
        public static Lazo Circulo(PuntoXY centro, double radio) => new Lazo(null, centro, radio);

        /// <summary>Discretizacion a poligono de n lados (48 por defecto).</summary>
        public IReadOnlyList<PuntoXY> Muestreo(int segmentos = 48)
        {
            // Polygons return their own vertices whatever segmentos is. Circles get evenly spaced
            // points counterclockwise from angle 0; for example, centro (1,1), radio 2 and
            // segmentos 4 give about (3,1), (1,3), (-1,1), (1,-1). Zero segments gives an empty
            // list, and a negative count throws when the list is created.
            if (_puntos != null) return _puntos;
            var lista = new List<PuntoXY>(segmentos);
            for (int i = 0; i < segmentos; i++)
            {
                double angulo = 2 * Math.PI * i / segmentos;
                lista.Add(new PuntoXY(Centro.X + Radio * Math.Cos(angulo), Centro.Y + Radio * Math.Sin(angulo)));
            }

            return lista;
        }

        /// <summary>
        /// Circles use the exact πr² rather than the 48-sided sample, so Area can differ slightly
        /// from the area of Muestreo().
        /// </summary>
        public double Area => EsCirculo
            ? Math.PI * Radio * Radio
            : Math.Abs(AreaConSigno(Puntos));

        public double Perimetro
        {
            get
            {
                // The modulo adds the closing edge from the last vertex back to the first. A unit
                // square gives 4, and an empty list gives 0.
                if (EsCirculo) return 2 * Math.PI * Radio;
                double suma = 0;
                var puntos = Puntos;
                for (int i = 0; i < puntos.Count; i++)
                {
                    var a = puntos[i];
                    var b = puntos[(i + 1) % puntos.Count];
                    suma += Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
                }

                return suma;
            }
        }

        /// <summary>Area con signo (mitad de la suma cruzada).</summary>
        public static double AreaConSigno(IReadOnlyList<PuntoXY> puntos)
        {
            // Shoelace sum, positive for counterclockwise order. For example,
            // (0,0),(2,0),(2,2),(0,2) gives terms 0, 4, 4 and 0, so 8/2 = 4; the reverse order
            // gives -4. An empty list returns 0 without reaching the modulo.
            double suma = 0;
            for (int i = 0; i < puntos.Count; i++)
            {
                var a = puntos[i];
                var b = puntos[(i + 1) % puntos.Count];
                suma += a.X * b.Y - b.X * a.Y;
            }

            return suma / 2;
        }
    }

    /// <summary>Pieza plana del cielo entre dos alturas.</summary>
    public sealed class PiezaCielo
    {
        public PiezaCielo(RolPieza rol, double arribaM, double abajoM, params Lazo[] lazos)
        {
            Rol = rol;
            // Min and Max let callers pass the heights in either order, so ArribaM ≤ AbajoM and
            // AltoM is never negative.
            ArribaM = Math.Min(arribaM, abajoM);
            AbajoM = Math.Max(arribaM, abajoM);
            // The params array is copied into a new list, and its order matters: index 0 must be
            // the exterior.
            Lazos = new List<Lazo>(lazos);
        }

        public RolPieza Rol { get; }
        public double ArribaM { get; }
        public double AbajoM { get; }
        /// <summary>El primer lazo es el exterior; los demas son huecos.</summary>
        public List<Lazo> Lazos { get; }
        public double LongitudM { get; set; }
        public double AltoM => AbajoM - ArribaM;

        public bool EsHalo { get; set; }

        /// <summary>Area inferior de la pieza: exterior menos cada hueco.</summary>
        public double AreaInferior
        {
            get
            {
                // Holes are subtracted without any overlap check, and the result is clamped at
                // zero. An exterior of 10 with holes of 3 and 4 gives 3; holes totalling 12 give
                // 0.
                if (Lazos.Count == 0) return 0;
                double area = Lazos[0].Area;
                for (int i = 1; i < Lazos.Count; i++) area -= Lazos[i].Area;
                return Math.Max(0, area);
            }
        }

        public double PerimetroTotal
        {
            get
            {
                // Holes count toward the total, so an edge length includes both outer and inner
                // outlines.
                double suma = 0;
                foreach (var lazo in Lazos) suma += lazo.Perimetro;
                return suma;
            }
        }
    }

    public sealed class SpotCielo
    {
        public SpotCielo(PuntoXY centro, double diametroM, double descuelgueM)
        {
            Centro = centro;
            DiametroM = diametroM;
            DescuelgueM = descuelgueM;
        }

        public PuntoXY Centro { get; }
        public double DiametroM { get; }
        public double DescuelgueM { get; }
    }

    /// <summary>Contorno del recinto con huecos opcionales. El contorno se orienta antihorario.</summary>
    public sealed class Recinto
    {
        public Recinto(IReadOnlyList<PuntoXY> contorno, IReadOnlyList<IReadOnlyList<PuntoXY>> huecos = null)
        {
            // The contour is copied, and if its signed area is negative the copy is reversed, so
            // Contorno always runs counterclockwise. Huecos are stored as passed and are not
            // reoriented.
            if (contorno == null || contorno.Count < 3)
                throw new ArgumentException("El recinto necesita al menos 3 vertices");

            var ext = new List<PuntoXY>(contorno);
            if (Lazo.AreaConSigno(ext) < 0) ext.Reverse();
            Contorno = ext;

            Huecos = huecos ?? new List<IReadOnlyList<PuntoXY>>();
            // The bounding box comes from the contour only; Ancho is the X extent and Largo the Y
            // extent. For Rectangular(4, 3), MinX and MinY are 0, Ancho is 4 and Largo is 3.
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach (var p in ext)
            {
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }

            MinX = minX;
            MinY = minY;
            Ancho = maxX - minX;
            Largo = maxY - minY;
        }

        public IReadOnlyList<PuntoXY> Contorno { get; }
        public IReadOnlyList<IReadOnlyList<PuntoXY>> Huecos { get; }
        public double MinX { get; }
        public double MinY { get; }
        public double Ancho { get; }
        public double Largo { get; }

        /// <summary>Area del contorno, sin restar los huecos.</summary>
        public double Area => Math.Abs(Lazo.AreaConSigno(Contorno));

        /// <summary>
        /// Vertices are listed counterclockwise from the origin, so the constructor does not
        /// reverse them for positive sizes.
        /// </summary>
        public static Recinto Rectangular(double ancho, double largo)
            => new Recinto(new List<PuntoXY> { new PuntoXY(0, 0), new PuntoXY(ancho, 0), new PuntoXY(ancho, largo), new PuntoXY(0, largo) });
    }

    /// <summary>Paletas base: drywall, acentos, madera y LED.</summary>
    public static class PaletaCielo
    {
        /// <summary>
        /// Each method returns a byte RGB tuple, and any tone without its own case falls to the
        /// last arm. The ParametrosCielo defaults Grafito, Nogal and Calido are handled that way,
        /// giving (62,64,68), (110,70,42) and (255,224,156).
        /// </summary>
        public static (byte R, byte G, byte B) Drywall => (244, 244, 240);

        public static (byte R, byte G, byte B) Acento(TonoAcento tono) => tono switch
        {
            TonoAcento.Negro => (28, 28, 30),
            TonoAcento.Nogal => (92, 58, 36),
            TonoAcento.Mostaza => (201, 150, 42),
            TonoAcento.Azul => (40, 82, 140),
            TonoAcento.Terracota => (176, 90, 58),
            _ => (62, 64, 68)
        };

        public static (byte R, byte G, byte B) Madera(TonoMadera tono) => tono switch
        {
            TonoMadera.Roble => (176, 134, 86),
            TonoMadera.Cedro => (150, 82, 52),
            TonoMadera.Wengue => (62, 42, 30),
            _ => (110, 70, 42)
        };

        public static (byte R, byte G, byte B) Led(TonoLed tono) => tono switch
        {
            TonoLed.Neutro => (255, 244, 214),
            TonoLed.Frio => (222, 238, 255),
            TonoLed.Ambar => (255, 190, 90),
            TonoLed.Azul => (90, 170, 255),
            _ => (255, 224, 156)
        };
    }

    /// <summary>Parametros de diseno de la plantilla de cielo, en cm.</summary>
    public sealed class ParametrosCielo
    {
        /// <summary>
        /// Defaults for a new template. Lengths are in centimetres, unlike the metre-based geometry
        /// types.
        /// </summary>
        public double DescuelgueCm { get; set; } = 30.0;
        public double AnchoBandaCm { get; set; } = 60.0;
        public int Niveles { get; set; } = 2;
        public double PasoNivelCm { get; set; } = 10.0;
        public double RetiroNivelCm { get; set; } = 35.0;
        public bool Led { get; set; } = true;
        public double AnchoLedCm { get; set; } = 3.0;
        public bool Spots { get; set; } = true;
        public double SeparacionSpotsCm { get; set; } = 120.0;
        public double DiametroSpotCm { get; set; } = 9.0;
        public bool Madera { get; set; } = true;
        public double AnchoListonCm { get; set; } = 10.0;
        public double AltoListonCm { get; set; } = 12.0;
        public int Listones { get; set; } = 5;
        public double DescuelgueBaseCm { get; set; } = 10.0;
        public double EspesorPlanchaCm { get; set; } = 1.25;
        public int Semilla { get; set; } = 7;
        public TonoAcento Acento { get; set; } = TonoAcento.Grafito;
        public bool Rotar { get; set; }
        public bool PlanchaBase { get; set; }
        public TonoMadera TonoMadera { get; set; } = TonoMadera.Nogal;
        public TonoLed TonoLed { get; set; } = TonoLed.Calido;

        /// <summary>
        /// MemberwiseClone is a shallow copy. Because the settings are numbers, flags and tone
        /// values, changes to the clone leave the original unchanged.
        /// </summary>
        public ParametrosCielo Clonar() => (ParametrosCielo)MemberwiseClone();
    }

    /// <summary>Metrado del cielo.</summary>
    public sealed class MetradoCielo
    {
        /// <summary>
        /// Plain totals that default to zero. Areas, lengths and counts are kept apart by the
        /// suffixes M2, M and none.
        /// </summary>
        public double DrywallM2 { get; set; }
        public double AcentoM2 { get; set; }
        public double CaladoM2 { get; set; }
        public double LedM { get; set; }
        public double MaderaM { get; set; }
        public int Spots { get; set; }
        public int Piezas { get; set; }
    }

    public sealed class CieloResultado
    {
        /// <summary>
        /// The lists are get-only and created up front, so they are never null; results are added
        /// to them rather than replaced.
        /// </summary>
        public List<PiezaCielo> Piezas { get; } = new List<PiezaCielo>();
        public List<SpotCielo> Spots { get; } = new List<SpotCielo>();
        public double ProfundidadMaxM { get; set; }
    }
}
