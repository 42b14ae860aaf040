/*
 * Holds the data of a brick bond on a wall panel: pattern pieces and joints in the panel's (S, Z)
 * plane, the bond laid on one panel with its openings, and a stored bond. The stored bond is
 * written out as a flat list of text fields and read back from a given offset. Campos writes the
 * panel block only when the panel has width, and Leer keeps that block only when all six values
 * parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.SmartBrick;

/// <summary>Pieza del patrón: centro, giro y medidas, con la fracción que cae dentro del paño.</summary>
public sealed class PiezaPatron
{
    public double Horizontal { get; set; }
    public double Vertical { get; set; }
    public double Giro { get; set; }
    public double Largo { get; set; }
    public double Alto { get; set; }
    public double FraccionDentro { get; set; }
    /// <summary>
    /// A fraction above 0.999 already counts as whole, which absorbs rounding.
    /// </summary>
    public bool Entera => FraccionDentro > 0.999;

    public List<(double S, double Z)> Esquinas()
    {
        // Half-size offsets are rotated by Giro (radians) about the centre. Example: Giro 0,
        // centre (1, 0.5), Largo 0.24 and Alto 0.05 make the first corner (0.88, 0.475).
        double c = Math.Cos(Giro), s = Math.Sin(Giro);
        var e = new List<(double, double)>();
        foreach (var (ds, dz) in new (double, double)[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
        {
            double hs = ds * Largo / 2, hz = dz * Alto / 2;
            e.Add((Horizontal + hs * c - hz * s, Vertical + hs * s + hz * c));
        }
        return e;
    }
}

/// <summary>Junta del patrón: ancho y contorno, con su área.</summary>
public sealed class JuntaPatron
{
    public double Ancho { get; set; }
    public List<(double S, double Z)> Contorno { get; set; } = [];
    /// <summary>
    /// Recomputed from Contorno on every read.
    /// </summary>
    public double Area => PatronesLadrillo.Area(Contorno);
}

/// <summary>
/// Aparejo de un paño: las piezas y las juntas que salen de aplicar el patrón, y los huecos del paño.
/// </summary>
public sealed class AparejoPano
{
    public List<PiezaPatron> Ladrillos { get; } = [];
    public List<JuntaPatron> Juntas { get; } = [];

    /// <summary>Huecos del paño: posición, ancho, alto y cota inferior.</summary>
    public List<(double Ojo, double Ancho, double Alto, double Z0)> Huecos { get; } = [];
}

/// <summary>
/// Aparejo guardado: patrón, medidas de ladrillo y de junta, ancla y dirección, y opcionalmente el paño
/// de origen. Se guarda y se lee como lista de campos de texto.
/// </summary>
public sealed class AparejoGuardado
{
    public PatronColocacion Patron { get; set; }
    public double Largo { get; set; }
    public double Alto { get; set; }

    /// <summary>Junta horizontal y vertical.</summary>
    public double JuntaH { get; set; }
    public double JuntaV { get; set; }

    public Pt3 Ancla { get; set; }
    public Pt3 Direccion { get; set; } = new(1, 0, 0);

    /// <summary>
    /// Paño de origen: origen, ancho, alto y espesor. Solo se guarda si tiene ancho.
    /// </summary>
    public Pt3 PanoOrigen { get; set; }
    public double PanoAncho { get; set; }
    public double PanoAlto { get; set; }
    public double Espesor { get; set; }

    /// <summary>
    /// Order: pattern name, then nine numbers with no Z for Direccion, then six panel values when
    /// PanoAncho &gt; 0. Round-trip format with the invariant culture keeps the exact value and a
    /// '.' separator whatever the locale.
    /// </summary>
    public IEnumerable<string> Campos() => new[] { Patron.ToString() }
        .Concat(new[] { Largo, Alto, JuntaH, JuntaV, Ancla.X, Ancla.Y, Ancla.Z, Direccion.X, Direccion.Y }
            .Concat(PanoAncho > 0 ? new[] { PanoOrigen.X, PanoOrigen.Y, PanoOrigen.Z, PanoAncho, PanoAlto, Espesor } : [])
            .Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));

    public static AparejoGuardado Leer(string[] campos, int desde)
    {
        // Returns null on a short array, an unknown pattern name or the Hiladas pattern.
        if (campos.Length < desde + 10 || !Enum.TryParse(campos[desde], out PatronColocacion patron) || patron == PatronColocacion.Hiladas) return null;
        var n = new double[9];
        for (int i = 0; i < 9; i++)
            if (!double.TryParse(campos[desde + 1 + i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n[i])) return null;
        var a = new AparejoGuardado { Patron = patron, Largo = n[0], Alto = n[1], JuntaH = n[2], JuntaV = n[3],
            Ancla = new(n[4], n[5], n[6]), Direccion = new(n[7], n[8], 0) };
        var p = new double[6];
        // With fewer than 16 fields, or any panel value unparsable, the panel stays at its
        // defaults with width 0. The bond is still returned.
        bool ok = campos.Length >= desde + 16;
        for (int i = 0; i < 6 && ok; i++) ok = double.TryParse(campos[desde + 10 + i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out p[i]);
        if (ok)
        {
            a.PanoOrigen = new(p[0], p[1], p[2]);
            (a.PanoAncho, a.PanoAlto, a.Espesor) = (p[3], p[4], p[5]);
        }
        return a;
    }
}

/// <summary>
/// Paño en coordenadas del dibujo, con su dirección y su aparejo.
/// </summary>
public sealed class PanoColocado
{
    public Pt3 Origen { get; set; }
    public double Ancho { get; set; }
    public double Alto { get; set; }
    public double Espesor { get; set; }
    public Pt3 Direccion { get; set; } = new(1, 0, 0);
    /// <summary>
    /// Each panel starts with its own empty bond, so Aparejo is not null unless it is set to null.
    /// </summary>
    public AparejoGuardado Aparejo { get; set; } = new();
}
