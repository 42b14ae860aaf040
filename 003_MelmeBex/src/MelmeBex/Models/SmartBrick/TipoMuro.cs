/*
 * Describes a brick type and works out, from its sizes, a flat outline of its face, or of its end
 * section when perforation is horizontal, with hole outlines, an optional recess, areas and net
 * volume. Geometria builds the outer loop through Contorno and Lado and lays the hole grid with
 * Rectangulo or Circulo. From the gross volume it subtracts the corner rounding, the grooves, the
 * holes and the recess. Nothing is cached, so PesoKg rebuilds the whole geometry on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace MelmeBex.Models.SmartBrick;

/// <summary>
/// Geometría, en contorno plano, de un ladrillo, con las áreas y el volumen
/// neto que de ella se miden.
/// </summary>
public sealed class GeometriaLadrillo
{
    /// <summary>Si el contorno es la sección (perforación horizontal) en lugar de la cara.</summary>
    public bool EnSeccion { get; set; }

    public List<Tramo2D> Contorno { get; } = [];
    public List<List<Tramo2D>> Huecos { get; } = [];

    public List<Tramo2D> Rebaje { get; } = [];

    /// <summary>Profundidad de los rebajes.</summary>
    public double RebajeProfundidadM { get; set; }

    /// <summary>
    /// Área bruta del rectángulo del contorno, sin descontar nada.
    /// </summary>
    public double AreaBrutaM2 { get; set; }
    public double AreaHuecosM2 { get; set; }
    public double VolumenNetoM3 { get; set; }
    /// <summary>
    /// Example: 0.0117 m² of holes in a 0.0276 m² rectangle gives about 42%; a gross area of zero
    /// or less gives 0 rather than a division by zero.
    /// </summary>
    public double PorcentajeHuecos => AreaBrutaM2 > 0 ? 100 * AreaHuecosM2 / AreaBrutaM2 : 0;
}

/// <summary>
/// Tipo de ladrillo: medidas, perforaciones, rayas, rebaje, material y
/// apariencia.
/// </summary>
public sealed class TipoLadrilloMuro
{
    public double LargoM { get; set; }
    public double AnchoM { get; set; }
    public double AltoM { get; set; }

    public PerforacionLadrillo Perforacion { get; set; }
    public bool HuecosRedondos { get; set; }
    public int HuecosLargo { get; set; }
    public int HuecosAncho { get; set; }
    public int RayasPorCara { get; set; }

    /// <summary>Rayas también en las caras del ancho.</summary>
    public bool RayasEnCuatroCaras { get; set; }

    /// <summary>
    /// Paso entre rayas y ancho de la banda central sin rayas.
    /// </summary>
    public double RayaPasoM { get; set; }
    public double BandaLisaM { get; set; }
    public double RebajeM { get; set; }
    public double PielM { get; set; } = 0.020;
    public double TabiqueM { get; set; } = 0.010;
    public double RadioHuecoM { get; set; } = 0.002;
    public double RadioAristaM { get; set; } = 0.002;
    public double RayaAnchoM { get; set; } = 0.004;
    public double RayaProfundidadM { get; set; } = 0.0015;

    /// <summary>Márgenes entre el borde de la cara y el rebaje.</summary>
    public double RebajeBordeLargoM { get; set; } = 0.035;
    public double RebajeBordeAnchoM { get; set; } = 0.025;

    public string Clave { get; set; } = "";
    public string Nombre { get; set; } = "";

    public string Region { get; set; } = "";

    /// <summary>Aplicación: Cara vista, Tabique, Sótano…</summary>
    public string Uso { get; set; } = "";

    public byte R { get; set; } = 178;
    public byte G { get; set; } = 82;
    public byte B { get; set; } = 52;

    public string Material { get; set; } = "Arcilla cocida";

    /// <summary>
    /// La primera da el color que se añade al nombre del material.
    /// </summary>
    public string[] Apariencias { get; set; } = [];

    public double JuntaM { get; set; } = 0.015;
    public double DensidadKgM3 { get; set; } = 1600;

    /// <summary>
    /// Metres become centimetres with at most two decimals and a period as the decimal separator,
    /// so 0.24, 0.115 and 0.053 give "24×11.5×5.3 cm".
    /// </summary>
    public string Medidas =>
        $"{Cm(LargoM)}×{Cm(AnchoM)}×{Cm(AltoM)} cm";

    /// <summary>
    /// El material con el color de la primera apariencia, si es una conocida.
    /// </summary>
    public string NombreMaterial
    {
        get
        {
            var a = Apariencias.Length > 0 ? Apariencias[0] : "";
            var color = a switch
            {
                "Prism-885" => "claro",
                "Prism-886" => "rojo medio",
                "Prism-887" => "oscuro",
                "Prism-888" => "rojo",
                "Prism-889" => "gris claro",
                "Prism-890" => "marrón",
                "Prism-891" => "crema",
                "Prism-894" => "gris",
                _ => ""
            };
            // Only the first appearance counts; an empty array or an unlisted name gives Material
            // alone, while "Prism-888" first gives "Arcilla cocida · rojo" with the default
            // material.
            return color.Length > 0 ? Material + " · " + color : Material;
        }
    }

    public string MedidasArchivo => $"{Cm(LargoM)}x{Cm(AnchoM)}x{Cm(AltoM)}";

    public double PesoKg => Geometria().VolumenNetoM3 * DensidadKgM3;

    private static string
        Cm(double m) => (m * 100).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Fracción del rectángulo w×h centrado en (cx, cy) que cae dentro de ±rx, ±ry.</summary>
    private static double Dentro(double cx, double cy, double w, double h, double rx, double ry) =>
        w > 0 && h > 0
            ? Math.Max(0, Math.Min(cx + w / 2, rx) - Math.Max(cx - w / 2, -rx))
              * Math.Max(0, Math.Min(cy + h / 2, ry) - Math.Max(cy - h / 2, -ry)) / (w * h)
            : 0;

    /// <summary>
    /// Geometría plana calculada a mano. Con perforación horizontal se dibuja
    /// la sección, con sus rayas; si no, la cara, con su rebaje.
    /// </summary>
    public GeometriaLadrillo Geometria()
    {
        bool seccion =
            Perforacion == PerforacionLadrillo.Horizontal;
        // In section mode x spans the width and y runs from 0 up to the height, extruded along the
        // length; in face mode x spans the length and y the width, both centred on 0, extruded
        // along the height.
        double x0 = seccion ? -AnchoM / 2 : -LargoM / 2;
        double x1 = -x0;
        double y0 = seccion ? 0 : -AnchoM / 2;
        double y1 = seccion ? AltoM : AnchoM / 2;
        double largo = seccion ? LargoM : AltoM;
        var g = new GeometriaLadrillo { EnSeccion = seccion };
        // Capping the radius at a quarter of the shorter side leaves straight runs between the
        // corner arcs; 0.002 on a 0.115×0.053 section stays 0.002.
        double r = Math.Min(RadioAristaM, Math.Min(x1 - x0, y1 - y0) / 4);
        var hx = new List<double>();
        var vy = new List<double>();

        if (seccion && (RayasPorCara > 0 || RayaPasoM > 0))
        {
            // Groove positions count from the end of a corner arc, hence the 2r taken off; hx goes
            // on the two vertical sides, and vy, only with grooves on four faces, on the
            // horizontal ones.
            hx = Rayas(y1 - y0 - 2 * r);
            if (RayasEnCuatroCaras) vy = Rayas(x1 - x0 - 2 * r);
        }
        g.Contorno.AddRange(Contorno(x0, x1, y0, y1, r, vy, hx, RayaAnchoM, RayaProfundidadM));

        double bruta = (x1 - x0) * (y1 - y0);
        // Four rounded corners remove (4 − π)r², about 3.4e-6 m² for r = 0.002; each groove
        // removes one width×depth rectangle on each of two opposite sides.
        double neta = bruta - (4 - System.Math.PI) * r * r
                            - (2 * hx.Count + 2 * vy.Count) * RayaAnchoM * RayaProfundidadM;
        g.AreaBrutaM2 = bruta;
        double rx = (x1 - x0) / 2 - RebajeBordeLargoM, ry = (y1 - y0) / 2 - RebajeBordeAnchoM;
        double huecosRebaje = 0;

        if (Perforacion
             != PerforacionLadrillo.Macizo && HuecosLargo > 0 && HuecosAncho > 0)
        {
            int n = HuecosLargo;
            int m = HuecosAncho;
            // Cells share what is left after two skins and n−1 webs: a 0.24×0.115 face with 3×2
            // holes and the default skin and web gives 0.06×0.0325 cells, the first centred at x =
            // −0.07.
            double hw = (x1 - x0 - 2 * PielM - (n - 1) * TabiqueM) / n;
            double hh = (y1 - y0 - 2 * PielM - (m - 1) * TabiqueM) / m;
            for (int i = 0; i < n; i++)
            for (int j = 0; j < m; j++)
            {
                double cx = x0 + PielM + hw / 2 + i * (hw + TabiqueM);
                double cy = y0 + PielM + hh / 2 + j * (hh + TabiqueM);
                if (HuecosRedondos)
                {
                    double d = Math.Min(hw, hh);
                    g.Huecos.Add(Circulo(cx, cy, d / 2));
                    g.AreaHuecosM2 += System.Math.PI * d * d / 4;
                    huecosRebaje += System.Math.PI * d * d / 4 * Dentro(cx, cy, d, d, rx, ry);
                }
                else
                {
                    // The radius stays 0.5 mm under half the cell's short side, and anything under
                    // 1.5 mm becomes 0, which Rectangulo draws as sharp corners.
                    double rh = Math.Min(RadioHuecoM, Math.Min(hw, hh) / 2 - 0.0005);
                    if (rh < 0.0015) rh = 0;
                    g.Huecos.Add(Rectangulo(cx, cy, hw, hh, rh));
                    g.AreaHuecosM2 += hw * hh - (4 - System.Math.PI) * rh * rh;
                    huecosRebaje += (hw * hh - (4 - System.Math.PI) * rh * rh) * Dentro(cx, cy, hw, hh, rx, ry);
                }
            }
        }
        neta -= g.AreaHuecosM2;
        // The volume is taken before the recess, so the recess comes off afterwards as its own
        // prism.
        g.VolumenNetoM3 = neta * largo;

        if (!seccion && RebajeM > 0)
        {
            // The recess is a centred rectangle inset by the border margins, with corners of up to
            // 8 mm; with the defaults, a 0.24×0.115 face gives 0.17×0.065, and that area, less the
            // holes already taken under it, times RebajeM is subtracted once.
            double hw = x1 - x0 - 2 * RebajeBordeLargoM;
            double hh = y1 - y0 - 2 * RebajeBordeAnchoM;
            double rh = Math.Min(0.008, Math.Min(hw, hh) / 2 - 0.0005);
            g.Rebaje.AddRange(Rectangulo(0, 0, hw, hh, rh));
            g.RebajeProfundidadM = RebajeM;
            g.VolumenNetoM3 -= (hw * hh - (4 - System.Math.PI) * rh * rh - huecosRebaje) * RebajeM;
        }
        return g;
    }

    /// <summary>Posiciones de las rayas: por paso si lo hay; si no, repartidas a partes iguales.</summary>
    private List<double> Rayas(double largo) =>
        RayaPasoM > 0 ? PorPaso(largo, RayaPasoM, BandaLisaM, 0.004) : Repartir(largo, RayasPorCara);

    /// <summary>Una raya cada paso desde el margen. Con banda lisa sólo se llega hasta ella y las rayas se reflejan en la otra mitad.</summary>
    private static List<double> PorPaso(double largo, double paso, double banda, double margen)
    {
        var v = new List<double>();
        // Example with a smooth band: length 0.049, step 0.01, band 0.01 and margin 0.004 reach up
        // to 0.0195 and keep only 0.009, and the mirroring below adds 0.040.
        double hasta = banda > 0 ? largo / 2 - banda / 2 : largo - margen;
        for (double x = margen + paso / 2; x + paso / 2 <= hasta + 1e-9; x += paso)
            v.Add(x);
        if (banda > 0)
            for (int i = v.Count - 1; i >= 0; i--) v.Add(largo - v[i]);
        return v;
    }

    private static List<double> Repartir(double largo, int k)
    {
        var v = new List<double>();
        // k points split the length into k+1 equal parts, so k = 3 on 0.049 gives 0.01225, 0.0245
        // and 0.03675; k of zero or less gives none.
        for (int i = 0; i < k; i++) v.Add(largo * (i + 1) / (k + 1));
        return v;
    }

    private static List<Tramo2D> Contorno(double x0, double x1, double y0, double y1,
        double r, List<double> rayasHoriz, List<double> rayasVert, double ancho, double prof)
    {
        var t = new List<Tramo2D>();
        double c = Math.Sqrt(0.5);
        // The loop runs counterclockwise from the bottom left, with quarter arcs whose middle
        // point lies at 45°. When r is 0 the arcs are left out and the sides meet at the corners.
        // The top and left sides run backwards, so their groove positions count from the right and
        // from the top.
        Lado(t, x0 + r, y0, 1, 0, x1 - x0 - 2 * r, rayasHoriz, ancho, prof);
        if (r > 0) t.Add(Tramo2D.Arco(x1 - r, y0, x1, y0 + r, x1 - r + r * c, y0 + r - r * c));
        Lado(t, x1, y0 + r, 0, 1, y1 - y0 - 2 * r, rayasVert, ancho, prof);
        if (r > 0) t.Add(Tramo2D.Arco(x1, y1 - r, x1 - r, y1, x1 - r + r * c, y1 - r + r * c));
        Lado(t, x1 - r, y1, -1, 0, x1 - x0 - 2 * r, rayasHoriz, ancho, prof);
        if (r > 0) t.Add(Tramo2D.Arco(x0 + r, y1, x0, y1 - r, x0 + r - r * c, y1 - r + r * c));
        Lado(t, x0, y1 - r, 0, -1, y1 - y0 - 2 * r, rayasVert, ancho, prof);
        if (r > 0) t.Add(Tramo2D.Arco(x0, y0 + r, x0 + r, y0, x0 + r - r * c, y0 + r - r * c));
        return t;
    }

    /// <summary>Un lado del contorno con sus rayas; se omiten las que no caben enteras en el tramo.</summary>
    private static void Lado(List<Tramo2D> t, double px, double py, double dx, double dy,
        double largo, List<double> rayas, double ancho, double prof)
    {
        // (nx, ny) turns the direction a quarter to the left, which on a counterclockwise loop
        // points into the material, so grooves cut inwards.
        double nx = -dy; double ny = dx; double pos = 0;
        foreach (var v in rayas.OrderBy(v => v))
        {
            double a = v - ancho / 2, b = v + ancho / 2;
            // Sorting lets pos only move forward; a groove that overlaps the one before it, or
            // reaches the side's start or end, is skipped so the outline never folds back.
            if (a <= pos + 1e-6 || b >= largo - 1e-6) continue;
            double ax = px + dx * a, ay = py + dy * a;
            double bx = px + dx * b, by = py + dy * b;
            t.Add(Tramo2D.Recta(px + dx * pos, py + dy * pos, ax, ay));
            t.Add(Tramo2D.Recta(ax, ay, ax + nx * prof, ay + ny * prof));
            t.Add(Tramo2D.Recta(ax + nx * prof, ay + ny * prof, bx + nx * prof, by + ny * prof));
            t.Add(Tramo2D.Recta(bx + nx * prof, by + ny * prof, bx, by));
            pos = b;
        }
        // This closing run reaches the side's end even when no groove was drawn.
        t.Add(Tramo2D.Recta(px + dx * pos, py + dy * pos, px + dx * largo, py + dy * largo));
    }

    private static List<Tramo2D> Rectangulo(double cx, double cy, double w, double h, double r)
    {
        double x0 = cx - w / 2, x1 = cx + w / 2, y0 = cy - h / 2, y1 = cy + h / 2;
        if (r <= 0)
            return
            [
                Tramo2D.Recta(x0, y0, x1, y0), Tramo2D.Recta(x1, y0, x1, y1),
                Tramo2D.Recta(x1, y1, x0, y1), Tramo2D.Recta(x0, y1, x0, y0)
            ];
        // A rounded hole reuses the outer-loop builder with no grooves, so it is also
        // counterclockwise.
        return Contorno(x0, x1, y0, y1, r, [], [], 0, 0);
    }

    /// <summary>Círculo como dos semicírculos con <see cref="Tramo2D.Arco"/>.</summary>
    private static List<Tramo2D> Circulo(double cx, double cy, double radio) =>
    [
        Tramo2D.Arco(cx - radio, cy, cx + radio, cy, cx, cy - radio),
        Tramo2D.Arco(cx + radio, cy, cx - radio, cy, cx, cy + radio)
    ];
}
