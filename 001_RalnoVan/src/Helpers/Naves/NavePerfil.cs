/*
 * Holds a steel section's catalogue dimensions in millimetres and derives model values from them:
 * sizes in feet, a representative thickness, a perimeter and closed 2D outlines. Every outline
 * builder works in local millimetre coordinates. Perfil2D maps those points onto the plane given
 * by an origin and two direction vectors, converting to feet only at that step. Circular and
 * rectangular tubes become an outer loop plus an optional inner loop; the other shapes come from
 * Contorno2D, which PerimetroMm also reuses. Plancha builds flat plates and computes their mass
 * per metre.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace RalnoVan.Helpers.Naves
{
    // ── Perfil de sección ──────────────────────────────────────────────────
    // Dimensiones de CATÁLOGO en milímetros. Se convierten a pies SOLO al llegar a la API de Revit.
    /// <summary>Perfil de sección transversal en mm de catálogo (p. ej. DobleT 400).
    /// La conversión a pies se hace solo al llegar al modelo de Revit.</summary>
    public sealed class NavePerfil
    {
        /// <summary>Conversión fija milímetros → pies de Revit.</summary>
        public const double MmToFt = 0.0032808398950131233;

        /// <summary>Nombre de catálogo (p. ej. "IPE 300").</summary>
        public string Nombre { get; set; } = string.Empty;
        /// <summary>Código de familia de sección (taxonomía de este programa).</summary>
        public string Familia { get; set; } = string.Empty;
        /// <summary>Geometría con la que se dibuja el perfil.</summary>
        public PerfilForma Forma { get; set; }

        /// <summary>Altura total en mm.</summary>
        public double HMm { get; set; }
        /// <summary>Ancho de cabeza en mm.</summary>
        public double BMm { get; set; }
        /// <summary>Espesor de ala en mm.</summary>
        public double TfMm { get; set; }
        /// <summary>Espesor de alma en mm.</summary>
        public double TwMm { get; set; }
        /// <summary>Longitud de rigidizador/labio en mm (canales C y Z).</summary>
        public double LabioMm { get; set; }
        /// <summary>Masa por metro en kg/m.</summary>
        public double KgPorMetro { get; set; }

        /// <summary>Altura total en pies de Revit.</summary>
        public double AltoFt { get { return HMm * MmToFt; } }
        /// <summary>Ancho de la cabeza en pies de Revit.</summary>
        public double AnchoFt { get { return BMm * MmToFt; } }
        /// <summary>Espesor representativo (mínimo entre ala y alma) en pies de Revit.</summary>
        public double EspesorFt
        {
            get
            {
                // Takes the smaller of flange and web, with the web replaced by the flange when it
                // is not positive: Tf 10.7, Tw 7.1 gives 7.1 mm; Tw 0 gives 10.7 mm.
                double e = Math.Min(TfMm, TwMm > 0 ? TwMm : TfMm);
                // The 0.1 mm floor keeps the result positive even for a zero-thickness profile: 0
                // becomes 0.1 mm, about 0.000328 ft.
                return Math.Max(e, 0.1) * MmToFt;
            }
        }

        /// <summary>Nombre del perfil.</summary>
        public override string ToString() { return Nombre; }

        /// <summary>Descripción del perfil: nombre y masa por metro.</summary>
        public string Descripcion => $"{Nombre}  ·  {KgPorMetro:0.0} kg/m";

        /// <summary>Perímetro de la sección en milímetros.</summary>
        public double PerimetroMm
        {
            get
            {
                // HMm is used as the diameter for round shapes: H 100 gives about 314.16 mm. Tubes
                // count only the outer boundary. Polygon shapes sum the edges of their own
                // outline.
                switch (Forma)
                {
                    case PerfilForma.BarraRedonda: return Math.PI * HMm;
                    case PerfilForma.TubularCirc: return Math.PI * HMm;
                    case PerfilForma.TubularRect: return 2 * (HMm + BMm);
                    case PerfilForma.Plancha: return 2 * (HMm + BMm);
                    default: return PerimetroPoligono(Contorno2D());
                }
            }
        }

        /// <summary>CurveLoops 2D (en plano local: x = dirección derecha, y = dirección arriba).</summary>
        public IList<CurveLoop> Perfil2D(XYZ origen, XYZ derecha, XYZ arriba)
        {
            List<CurveLoop> loops = new List<CurveLoop>();
            // The first loop is always the outer boundary; a hollow section adds one inner loop.
            switch (Forma)
            {
                case PerfilForma.BarraRedonda:
                    loops.Add(Circulo(origen, derecha, arriba, HMm / 2.0));
                    break;
                case PerfilForma.TubularCirc:
                    loops.Add(Circulo(origen, derecha, arriba, HMm / 2.0));
                    // The wall is TfMm, so H 60 and Tf 3 give radii 30 and 27. No inner loop is
                    // added when the inner radius is 0.2 mm or less, which leaves a solid circle.
                    double ri = HMm / 2.0 - TfMm;
                    if (ri > 0.2) loops.Add(Circulo(origen, derecha, arriba, ri));
                    break;
                case PerfilForma.TubularRect:
                    loops.Add(Poligono(Rect(BMm, HMm), origen, derecha, arriba));
                    // The wall TfMm is taken off both sides: B 100, H 50, Tf 4 gives an inner 92 ×
                    // 42 rectangle.
                    double bi = BMm - 2 * TfMm, hi = HMm - 2 * TfMm;
                    if (bi > 0.2 && hi > 0.2)
                        loops.Add(Poligono(Rect(bi, hi), origen, derecha, arriba));
                    break;
                default:
                    loops.Add(Poligono(Contorno2D(), origen, derecha, arriba));
                    break;
            }
            return loops;
        }

        /// <summary>
        /// Returns the outline in millimetres, with vertices in order around the boundary. The
        /// plate and unknown shapes fall back to the B × H rectangle.
        /// </summary>
        private List<(double x, double y)> Contorno2D()
        {
            switch (Forma)
            {
                case PerfilForma.DobleT: return DobleT();
                case PerfilForma.CanalC: return CanalC();
                case PerfilForma.ZetaZ: return ZetaZ();
                case PerfilForma.AnguloL: return AnguloL();
                case PerfilForma.Plancha: return Rect(BMm, HMm);
                default: return Rect(BMm, HMm);
            }
        }

        /// <summary>
        /// Centred on the origin, with b along x and h along y, starting bottom-left and running
        /// counter-clockwise.
        /// </summary>
        private static List<(double x, double y)> Rect(double b, double h)
        {
            return new List<(double x, double y)> {
                (-b / 2, -h / 2), (b / 2, -h / 2), (b / 2, h / 2), (-b / 2, h / 2)
            };
        }

        private List<(double x, double y)> DobleT()
        {
            // Traces twelve points: the bottom flange, the right face of the web, the top flange,
            // then back down the left side. The web thickness falls back to the flange thickness
            // when zero.
            double b = BMm, h = HMm, tf = TfMm, tw = TwMm > 0 ? TwMm : TfMm;
            return new List<(double x, double y)> {
                (-b / 2, -h / 2), (b / 2, -h / 2), (b / 2, -h / 2 + tf),
                (tw / 2, -h / 2 + tf), (tw / 2, h / 2 - tf), (b / 2, h / 2 - tf),
                (b / 2, h / 2), (-b / 2, h / 2), (-b / 2, h / 2 - tf),
                (-tw / 2, h / 2 - tf), (-tw / 2, -h / 2 + tf), (-b / 2, -h / 2 + tf)
            };
        }

        private List<(double x, double y)> CanalC()
        {
            // The lip defaults to 4 × tf when LabioMm is not positive (tf 2 gives 8 mm). The web
            // sits at the left edge, and both flanges end in lips turned toward the centre.
            double b = BMm, h = HMm, tf = TfMm, lb = LabioMm > 0 ? LabioMm : tf * 4;
            double x0 = -b / 2;
            return new List<(double x, double y)> {
                (x0, -h / 2), (x0 + b, -h / 2), (x0 + b, -h / 2 + lb),
                (x0 + b - tf, -h / 2 + lb), (x0 + b - tf, -h / 2 + tf),
                (x0 + tf, -h / 2 + tf), (x0 + tf, h / 2 - tf),
                (x0 + b - tf, h / 2 - tf), (x0 + b - tf, h / 2 - lb),
                (x0 + b, h / 2 - lb), (x0 + b, h / 2), (x0, h / 2)
            };
        }

        private List<(double x, double y)> ZetaZ()
        {
            // Same lip default. The web lies between x = 0 and x = tf rather than being centred;
            // the bottom flange runs to +b and the top one to −b, so the outline spans −b to b.
            double b = BMm, h = HMm, tf = TfMm, lb = LabioMm > 0 ? LabioMm : tf * 4;
            return new List<(double x, double y)> {
                (0, -h / 2), (b, -h / 2), (b, -h / 2 + lb),
                (b - tf, -h / 2 + lb), (b - tf, -h / 2 + tf), (tf, -h / 2 + tf),
                (tf, h / 2),
                (-b, h / 2), (-b, h / 2 - lb),
                (-b + tf, h / 2 - lb), (-b + tf, h / 2 - tf), (0, h / 2 - tf)
            };
        }

        private List<(double x, double y)> AnguloL()
        {
            double b = BMm, h = HMm, tf = TfMm;
            // Both legs are tf thick. The outer corner sits at the bottom-left of a bounding box
            // centred on the origin.
            double x0 = -b / 2, y0 = -h / 2;
            return new List<(double x, double y)> {
                (x0, y0), (x0 + b, y0), (x0 + b, y0 + tf),
                (x0 + tf, y0 + tf), (x0 + tf, y0 + h), (x0, y0 + h)
            };
        }

        //  Auxiliares de geometría 
        private static double PerimetroPoligono(List<(double x, double y)> pts)
        {
            // The modulo wraps the last vertex back to the first so the closing edge is counted:
            // Rect(100, 50) gives 100+50+100+50 = 300.
            double s = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % pts.Count];
                s += Math.Sqrt((b.x - a.x) * (b.x - a.x) + (b.y - a.y) * (b.y - a.y));
            }
            return s;
        }

        private static CurveLoop Poligono(List<(double x, double y)> pts, XYZ o, XYZ r, XYZ u)
        {
            // Each local point (x, y) in mm becomes o + r·x + u·y after scaling to feet, so r and
            // u fix the drawing plane.
            List<XYZ> xyz = pts.Select(p => o + r * (p.x * MmToFt) + u * (p.y * MmToFt)).ToList();
            CurveLoop cl = new CurveLoop();
            for (int i = 0; i < xyz.Count; i++)
            {
                XYZ a = xyz[i];
                XYZ b = xyz[(i + 1) % xyz.Count];
                // Skips edges under 1e-7 ft. Coincident neighbouring vertices, for example a C
                // channel whose lip equals its thickness, would otherwise give a zero-length line
                // that Line.CreateBound rejects.
                if (a.DistanceTo(b) < 1e-07) continue;
                cl.Append(Line.CreateBound(a, b));
            }
            return cl;
        }

        private static CurveLoop Circulo(XYZ o, XYZ r, XYZ u, double radioMm)
        {
            // The circle is built from two half arcs: a to b through o + u·R, then b back to a
            // through o − u·R. This closes the loop; R is in feet.
            double R = radioMm * MmToFt;
            XYZ a = o + r * R;
            XYZ b = o - r * R;
            CurveLoop cl = new CurveLoop();
            cl.Append(Arc.Create(a, b, o + u * R));
            cl.Append(Arc.Create(b, a, o - u * R));
            return cl;
        }

        /// <summary>Plancha rectangular de ancho × espesor (en mm).</summary>
        public static NavePerfil Plancha(double anchoMm, double espesorMm, string nombre)
        {
            // Width is stored in B and thickness in H. Mass is width × thickness × 1e-6 (m²) ×
            // 7850 (kg/m³), giving kg/m: 200 × 10 gives 0.002 m² and 15.7 kg/m.
            return new NavePerfil
            {
                Nombre = nombre,
                Familia = "PL",
                Forma = PerfilForma.Plancha,
                BMm = anchoMm,
                HMm = espesorMm,
                TfMm = espesorMm,
                TwMm = espesorMm,
                KgPorMetro = anchoMm * espesorMm * 1e-6 * 7850
            };
        }
    }
}
