/*
 * Keeps the record of an opening cut into a brick wall: each removed brick's type id, origin,
 * oriented axes and edge flag, plus the ids of pieces created for it, stored as one text string.
 * Serializar and Leer must agree on that layout: a header, a q: section of semicolon-separated
 * bricks with comma-separated fields, and a p: section of ids. GiroLadrillo turns a brick's
 * initial and final axis triads into one axis and angle, and can rotate a vector by them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.SmartBrick;

/// <summary>Un ladrillo quitado del muro.</summary>
public sealed class LadrilloQuitado
{
    /// <summary>Identificador del tipo de ladrillo.</summary>
    public long Tipo { get; set; }

    /// <summary>Origen del ladrillo.</summary>
    public Pt3 Origen { get; set; }

    /// <summary>Base orientada X.</summary>
    public Pt3 EjeX { get; set; } = new(1, 0, 0);
    /// <summary>Base orientada Y.</summary>
    public Pt3 EjeY { get; set; } = new(0, 1, 0);
    /// <summary>Base orientada Z.</summary>
    public Pt3 EjeZ { get; set; } = new(0, 0, 1);

    /// <summary>Verdadero si el ladrillo tocaba un borde.</summary>
    public bool Borde { get; set; }
}

/// <summary>
/// Registro de un vano en el muro: los ladrillos quitados y las piezas creadas, guardable
/// como cadena.
/// </summary>
public sealed class RegistroVano
{
    /// <summary>
    /// Written as the leading section; Leer never checks it, because it matches neither the q: nor
    /// the p: prefix.
    /// </summary>
    private const string Version = "v1";

    /// <summary>
    /// Both lists are fixed instances filled in place, so Leer adds to a fresh record.
    /// </summary>
    public List<LadrilloQuitado> Quitados { get; } = new();
    public List<long> Piezas { get; } = new();

    /// <summary>Forma la cadena del registro.</summary>
    public string Serializar()
    {
        var t = new System.Text.StringBuilder(Version);
        t.Append("|q:");
        // Each brick gives thirteen comma fields, type then origin and the three axes as x,y,z,
        // plus 'b' on an edge; e.g. type 7 at (1,2,0) with the default axes on an edge gives
        // 7,1,2,0,1,0,0,0,1,0,0,0,1,b.
        t.Append(string.Join(";", Quitados.Select(q =>
            // El 'b' del borde es el decimocuarto campo.
            string.Join(",", new[] { q.Tipo.ToString(System.Globalization.CultureInfo.InvariantCulture) }
                .Concat(new[] { q.Origen, q.EjeX, q.EjeY, q.EjeZ }
                    .SelectMany(p => new[] { p.X, p.Y, p.Z }).Select(Num))
                .Concat(q.Borde ? new[] { "b" } : System.Array.Empty<string>())))));
        t.Append("|p:");
        t.Append(string.Join(",", Piezas.Select(p => p.ToString(System.Globalization.CultureInfo.InvariantCulture))));
        return t.ToString();
    }

    /// <summary>Recupera un registro, o uno vacío si el texto no es suyo.</summary>
    public static RegistroVano Leer(string? texto)
    {
        var r = new RegistroVano();
        // Null or empty text gives an empty record instead of failing.
        if (string.IsNullOrEmpty(texto)) return r;
        foreach (var parte in texto.Split('|'))
        {
            if (parte.StartsWith("q:", StringComparison.Ordinal))
            {
                foreach (var uno in parte.Substring(2).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var v = uno.Split(',');
                    // An entry of the wrong length, with a bad type id or any unparsable number is
                    // skipped alone, so the rest of the record still loads.
                    if (v.Length < 13 || v.Length > 14) continue;
                    if (!long.TryParse(v[0], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out long tipo)) continue;
                    var d = new double[12];
                    bool ok = true;
                    for (int i = 0; i < 12 && ok; i++)
                        ok = double.TryParse(v[i + 1], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out d[i]);
                    if (!ok) continue;
                    r.Quitados.Add(new LadrilloQuitado
                    {
                        Tipo = tipo,
                        Origen = new Pt3(d[0], d[1], d[2]),
                        EjeX = new Pt3(d[3], d[4], d[5]),
                        EjeY = new Pt3(d[6], d[7], d[8]),
                        EjeZ = new Pt3(d[9], d[10], d[11]),
                        // Sin borde, la cadena tiene trece campos.
                        Borde = v.Length == 14 && v[13] == "b",
                    });
                }
            }
            else if (parte.StartsWith("p:", StringComparison.Ordinal))
            {
                // Piece ids that fail to parse are skipped.
                foreach (var uno in parte.Substring(2).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    if (long.TryParse(uno, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out long id))
                        r.Piezas.Add(id);
            }
        }
        return r;
    }

    /// <summary>
    /// Round-trip format in invariant culture, so Leer gets back the same doubles and no comma ever
    /// appears inside a number.
    /// </summary>
    private static string Num(double v) =>
        v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Giro entre la terna inicial y la final de un ladrillo, expresado como eje y ángulo.
/// </summary>
public static class GiroLadrillo
{
    /// <summary>
    /// Builds R = Σ fin_k·ini_kᵀ; when the initial triad is orthonormal, R carries each initial
    /// axis onto its final one, and its axis and angle are returned.
    /// </summary>
    public static (Pt3 eje, double angulo) Entre(
        Pt3 iniX, Pt3 iniY, Pt3 iniZ, Pt3 finX, Pt3 finY, Pt3 finZ)
    {
        var ini = new[] { iniX, iniY, iniZ };
        var fin = new[] { finX, finY, finZ };
        var giro = new double[3, 3];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
            {
                double s = 0;
                // Entry (i, j) sums component i of each final axis times component j of the
                // matching initial axis.
                for (int k = 0; k < 3; k++) s += C(fin[k], i) * C(ini[k], j);
                giro[i, j] = s;
            }
        return EjeAngulo(giro);
    }

    /// <summary>
    /// Eje y ángulo de una matriz de giro, con el ángulo entre 0 y 180°. A 180° el eje sale
    /// de la diagonal y los signos de los términos fuera de ella.
    /// </summary>
    public static (Pt3 eje, double angulo) EjeAngulo(double[,] r)
    {
        double tr = r[0, 0] + r[1, 1] + r[2, 2];
        // The trace gives cos θ = (tr − 1)/2, clamped so rounding cannot push Acos out of range; a
        // 90° turn about Z has trace 1, so θ = 90°.
        double ang = Math.Acos(Math.Max(-1, Math.Min(1, (tr - 1) / 2)));
        if (ang < 1e-9) return (new Pt3(0, 0, 1), 0);    // sin giro
        // Away from 180° the axis comes from the antisymmetric part over 2·sin θ; for that 90° Z
        // turn r[1,0] − r[0,1] = 2 and s2 = 2, giving (0,0,1).
        if (Math.PI - ang > 1e-6)
        {
            double s2 = 2 * Math.Sin(ang);
            return (new Pt3((r[2, 1] - r[1, 2]) / s2,
                            (r[0, 2] - r[2, 0]) / s2,
                            (r[1, 0] - r[0, 1]) / s2).Normalized(), ang);
        }
        // A 180°, R = 2·n·nᵀ − I y la diagonal da n² en cada eje.
        double x = Math.Sqrt(Math.Max(0, (r[0, 0] + 1) / 2));
        double y = Math.Sqrt(Math.Max(0, (r[1, 1] + 1) / 2));
        double z = Math.Sqrt(Math.Max(0, (r[2, 2] + 1) / 2));
        // Keeps the largest component positive and gives the others the signs of their
        // off-diagonal entries with it, since r[i,j] = 2·nᵢ·nⱼ at 180°; using the largest avoids
        // taking signs from a near-zero value.
        if (x >= y && x >= z)      { y = Math.Sign(r[0, 1]) * y; z = Math.Sign(r[0, 2]) * z; }
        else if (y >= z)           { x = Math.Sign(r[0, 1]) * x; z = Math.Sign(r[1, 2]) * z; }
        else                       { x = Math.Sign(r[0, 2]) * x; y = Math.Sign(r[1, 2]) * y; }
        return (new Pt3(x, y, z).Normalized(), ang);
    }

    /// <summary>
    /// Rotates v about eje by angulo with Rodrigues' formula, v·cos + (k×v)·sin + k·(k·v)(1 − cos),
    /// after normalizing the axis.
    /// </summary>
    public static Pt3 Girar(Pt3 v, Pt3 eje, double angulo)
    {
        var k = eje.Normalized();
        double c = Math.Cos(angulo), s = Math.Sin(angulo);
        double kv = k.X * v.X + k.Y * v.Y + k.Z * v.Z;
        var kxv = new Pt3(k.Y * v.Z - k.Z * v.Y, k.Z * v.X - k.X * v.Z, k.X * v.Y - k.Y * v.X);
        return v * c + kxv * s + k * (kv * (1 - c));
    }

    /// <summary>
    /// Index 0 gives X, 1 gives Y, any other value gives Z.
    /// </summary>
    private static double C(Pt3 p, int i) => i == 0 ? p.X : (i == 1 ? p.Y : p.Z);
}
