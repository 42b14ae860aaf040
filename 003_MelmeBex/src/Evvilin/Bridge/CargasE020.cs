/*
 * Estimates floor live loads from room names and partition loads from wall type and size, and
 * locates a wall along a beam. Room names are matched by keyword against Tabla after lowercasing
 * and stripping accents, and SobrecargaDeLosa takes the heaviest room and converts kgf/m² to kPa
 * with KgfM2AKPa. PesoUnitarioTabique and CargaTabique turn wall type, thickness and height into a
 * load, and TramoSobreViga finds the part of a beam a wall runs along.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Evvilin.Bridge
{
    public static class CargasE020
    {
        public const string PatronMuerta = "CM";

        public const string PatronViva = "CV";

        public const double KgfM2AKPa = 0.00980665;

        public const double PisoTerminadoKgfM2 = 100.0;

        public const double AzoteaKgfM2 = 100.0;

        public const double ViviendaKgfM2 = 200.0;

        /// <summary>
        /// Rows are tried in Tabla order and the first keyword found as a substring wins, so
        /// "Comedor público" hits Restaurante before the plain "comedor" of Vivienda. Unmatched or
        /// empty names give 200 as the default Vivienda.
        /// </summary>
        public static (double Kgfm2, string Ambiente) SobrecargaDeAmbiente(string nombre)
        {
            string s = SinTildes(nombre);
            (string[], double, string)[] tabla = Tabla;
            foreach ((string[], double, string) tuple in tabla)
            {
                var (array, item, item2) = (ValueTuple<string[], double, string>)tuple;
                // Keywords also pass through SinTildes, so "Almacén" matches "almacen" and "Baño"
                // matches "bano".
                if (array.Any((string c) => s.Contains(SinTildes(c))))
                {
                    return (item, item2);
                }
            }
            return (200.0, "Vivienda (por defecto)");
        }

        private static string SinTildes(string texto)
        {
            // FormD splits accented letters into a base letter plus combining marks, which the
            // loop then drops.
            string text = (texto ?? string.Empty).ToLowerInvariant().Normalize(NormalizationForm.FormD);
            StringBuilder stringBuilder = new StringBuilder(text.Length);
            string text2 = text;
            foreach (char c in text2)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    stringBuilder.Append(c);
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Example: Dormitorio (200) and Pasillo (400) give 400 × 0.00980665 = 3.92266 kPa,
        /// Corredores y escaleras. A roof or an empty list returns AzoteaKgfM2 or ViviendaKgfM2
        /// already converted; ties keep the first room listed.
        /// </summary>
        public static (double Pakpa, string Ambiente) SobrecargaDeLosa(IEnumerable<string> ambientes, bool esAzotea)
        {
            if (esAzotea)
            {
                return (0.980665, "Azotea");
            }
            List<(double, string)> list = (ambientes ?? Enumerable.Empty<string>()).Select(SobrecargaDeAmbiente).ToList();
            if (list.Count == 0)
            {
                return (1.9613300000000001, "Vivienda (sin ambientes)");
            }
            var tuple = list.OrderByDescending(((double Kgfm2, string Ambiente) u) => u.Kgfm2).First();
            return (tuple.Item1 * 0.00980665, tuple.Item2);
        }

        public static double PesoUnitarioTabique(string tipo)
        {
            // Lowercased only, accents kept; lightweight boards are checked first, then hollow
            // units, then concrete, and anything else gets the default weight.
            string text = (tipo ?? string.Empty).ToLowerInvariant();
            if (text.Contains("drywall") || text.Contains("superboard") || text.Contains("yeso") || text.Contains("gypsum"))
            {
                return 0.0;
            }
            if (text.Contains("pandereta") || text.Contains("hueco") || text.Contains("hollow") || text.Contains("bloqueta"))
            {
                return 13.238977500000001;
            }
            if (text.Contains("concreto") || text.Contains("concrete"))
            {
                return 23.535959999999999;
            }
            return 17.651969999999999;
        }

        /// <summary>
        /// Unit weight times thickness times height, e.g. concreto 0.15 by 2.5 gives 23.53596 ×
        /// 0.375 ≈ 8.826. A zero unit weight gives 0.5 times the height, so drywall 2.5 high gives
        /// 1.25; non-positive sizes give 0.
        /// </summary>
        public static double CargaTabique(string tipo, double espesorM, double alturaM)
        {
            if (espesorM <= 0.0 || alturaM <= 0.0)
            {
                return 0.0;
            }
            double num = PesoUnitarioTabique(tipo);
            if (!(num > 0.0))
            {
                return 0.5 * alturaM;
            }
            return num * espesorM * alturaM;
        }

        /// <summary>
        /// Returns the wall's span on the beam as fractions 0 to 1 from (vx1, vy1), or null for a
        /// degenerate beam or wall, an angle over angMaxGrados, a wall midpoint farther than
        /// distanciaMaxM from the beam line, or an overlap under 0.1. Example: beam (0,0)-(10,0),
        /// wall (2,0.1)-(12,0.1), distance 0.2 gives (0.2, 1.0).
        /// </summary>
        public static (double T0, double T1)? TramoSobreViga(double vx1, double vy1, double vx2, double vy2, double tx1, double ty1, double tx2, double ty2, double distanciaMaxM, double angMaxGrados = 10.0)
        {
            double num = vx2 - vx1;
            double num2 = vy2 - vy1;
            double num3 = num * num + num2 * num2;
            if (num3 < 1e-9)
            {
                return null;
            }
            double num4 = Math.Sqrt(num3);
            double ux = num / num4;
            double uy = num2 / num4;
            double num5 = tx2 - tx1;
            double num6 = ty2 - ty1;
            double num7 = Math.Sqrt(num5 * num5 + num6 * num6);
            if (num7 < 1e-6)
            {
                return null;
            }
            // Absolute cosine of the angle between the lines, so either wall direction counts; 10
            // degrees needs about 0.985 or more.
            double val = Math.Abs((num5 * ux + num6 * uy) / num7);
            if (val < Math.Cos(angMaxGrados * Math.PI / 180.0))
            {
                return null;
            }
            if (Distancia((tx1 + tx2) / 2.0, (ty1 + ty2) / 2.0) > distanciaMaxM)
            {
                return null;
            }
            double val2 = ((tx1 - vx1) * ux + (ty1 - vy1) * uy) / num4;
            double val3 = ((tx2 - vx1) * ux + (ty2 - vy1) * uy) / num4;
            double num8 = Math.Max(0.0, Math.Min(val2, val3));
            double num9 = Math.Min(1.0, Math.Max(val2, val3));
            if ((num9 - num8) * num4 < 0.1)
            {
                return null;
            }
            return (num8, num9);

            // Perpendicular distance from a point to the infinite beam line, via the cross product
            // with the unit direction.
            double Distancia(double px, double py)
            {
                return Math.Abs((px - vx1) * uy - (py - vy1) * ux);
            }
        }

        /// <summary>
        /// At most three decimals with a dot, e.g. 1.96133 gives 1.961.
        /// </summary>
        public static string Texto(double v)
        {
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static readonly (string[] Palabras, double Kgfm2, string Ambiente)[] Tabla = new(string[], double, string)[11]
        {
            (new string[6] { "deposit", "almacen", "almacén", "archivo", "storage", "bodega" }, 500.0, "Almacenaje / archivo"),
            (new string[6] { "tienda", "comercio", "local comercial", "shop", "retail", "venta" }, 500.0, "Tiendas"),
            (new string[9] { "corredor", "pasadizo", "pasillo", "hall", "escalera", "circulac", "corridor", "stair", "lobby" }, 400.0, "Corredores y escaleras"),
            (new string[3] { "gimnasio", "gym", "baile" }, 400.0, "Gimnasio"),
            (new string[4] { "restaurante", "comedor público", "cafeteria", "cafetería" }, 400.0, "Restaurante"),
            (new string[5] { "auditorio", "teatro", "cine", "sala de usos multiples", "usos múltiples" }, 400.0, "Lugares de asamblea"),
            (new string[6] { "biblioteca", "lectura", "laboratorio", "lab", "quirofano", "quirófano" }, 300.0, "Bibliotecas / laboratorios"),
            (new string[5] { "estacionamiento", "garaje", "garage", "cochera", "parking" }, 250.0, "Estacionamiento"),
            (new string[6] { "oficina", "office", "despacho", "aula", "clase", "classroom" }, 250.0, "Oficinas / aulas"),
            (new string[16]
            {
                "dormitorio", "habitac", "sala", "comedor", "cocina", "baño", "bano", "estar", "vivienda", "departamento",
                "bedroom", "living", "kitchen", "bath", "estudio", "lavander"
            }, 200.0, "Vivienda"),
            (new string[3] { "azotea", "techo", "roof" }, 100.0, "Azotea")
        };
    }
}
