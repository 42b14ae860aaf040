/*
 * Holds a 3D camera viewpoint and converts it to and from a string dictionary payload. DesdeCamara
 * builds it from an eye point and a quaternion, rotating a default view direction and up vector
 * with Rotar. APayload writes every vector as semicolon-separated round-trip numbers and
 * DesdePayload reads them back with Vec, which tolerates short or bad values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvilin.Bridge
{
    public sealed class VistaNavis
    {
        public string Nombre = "Navisworks";

        public double[] CajaMin;

        public double[] CajaMax;

        public double[] Ojo = new double[3];

        public double[] Direccion = new double[3] { 0.0, 0.0, -1.0 };

        public double[] Arriba = new double[3] { 0.0, 1.0, 0.0 };

        public bool Perspectiva = true;

        public double DistanciaFocalM;

        /// <summary>
        /// qd is passed as the scalar part w; before rotation the camera looks along -Z with +Y up.
        /// </summary>
        public static VistaNavis DesdeCamara(string nombre, double ox, double oy, double oz, double qa, double qb, double qc, double qd, bool perspectiva, double focal)
        {
            return new VistaNavis
            {
                Nombre = (string.IsNullOrWhiteSpace(nombre) ? "Navisworks" : nombre.Trim()),
                Ojo = new double[3] { ox, oy, oz },
                Direccion = Rotar(qa, qb, qc, qd, 0.0, 0.0, -1.0),
                Arriba = Rotar(qa, qb, qc, qd, 0.0, 1.0, 0.0),
                Perspectiva = perspectiva,
                DistanciaFocalM = focal
            };
        }

        /// <summary>
        /// Normalizes the quaternion, then applies v + 2w(q×v) + 2q×(q×v); a near-zero quaternion
        /// leaves v unchanged. Example: (0, 0, 0.7071, 0.7071) turns (0,1,0) into (-1,0,0).
        /// </summary>
        public static double[] Rotar(double x, double y, double z, double w, double vx, double vy, double vz)
        {
            double num = Math.Sqrt(x * x + y * y + z * z + w * w);
            if (num < 1E-12)
            {
                return new double[3] { vx, vy, vz };
            }
            x /= num;
            y /= num;
            z /= num;
            w /= num;
            double num2 = y * vz - z * vy;
            double num3 = z * vx - x * vz;
            double num4 = x * vy - y * vx;
            double num5 = y * num4 - z * num3;
            double num6 = z * num2 - x * num4;
            double num7 = x * num3 - y * num2;
            return new double[3]
            {
                vx + 2.0 * (w * num2 + num5),
                vy + 2.0 * (w * num3 + num6),
                vz + 2.0 * (w * num4 + num7)
            };
        }

        /// <summary>
        /// Eye plus direction times the focal distance, or times 10 when that is not positive; eye
        /// (0,0,5) with direction (0,0,-1) gives (0,0,-5).
        /// </summary>
        public double[] Objetivo()
        {
            double num = ((DistanciaFocalM > 0.0) ? DistanciaFocalM : 10.0);
            return new double[3]
            {
                Ojo[0] + Direccion[0] * num,
                Ojo[1] + Direccion[1] * num,
                Ojo[2] + Direccion[2] * num
            };
        }

        public Dictionary<string, string> APayload()
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>
            {
                ["kind"] = "viewpoint",
                ["name"] = Nombre,
                ["eye"] = Txt(Ojo),
                ["dir"] = Txt(Direccion),
                ["up"] = Txt(Arriba),
                ["persp"] = (Perspectiva ? "1" : "0"),
                ["focal"] = Num(DistanciaFocalM)
            };
            if (CajaMin != null && CajaMax != null)
            {
                // Six numbers in one string, min then max, which DesdePayload reads back with
                // Vec(…, 6).
                dictionary["box"] = Txt(CajaMin) + ";" + Txt(CajaMax);
            }
            return dictionary;
        }

        /// <summary>
        /// Null without eye and dir. A missing up defaults to (0,0,1), unlike the field's (0,1,0),
        /// and perspective stays on unless persp is exactly "0".
        /// </summary>
        public static VistaNavis DesdePayload(IDictionary<string, string> p)
        {
            if (p == null || !p.TryGetValue("eye", out string value) || !p.TryGetValue("dir", out string value2))
            {
                return null;
            }
            VistaNavis vistaNavis = new VistaNavis
            {
                Nombre = (p.TryGetValue("name", out string value3) && !string.IsNullOrWhiteSpace(value3)) ? value3 : "Navisworks",
                Ojo = Vec(value, 3),
                Direccion = Vec(value2, 3),
                Arriba = (p.TryGetValue("up", out string value4) ? Vec(value4, 3) : new double[3] { 0.0, 0.0, 1.0 }),
                Perspectiva = (!p.TryGetValue("persp", out string value5) || value5 != "0"),
                DistanciaFocalM = (p.TryGetValue("focal", out string value6) ? Vec(value6, 1)[0] : 0.0)
            };
            if (p.TryGetValue("box", out string value7))
            {
                double[] array = Vec(value7, 6);
                vistaNavis.CajaMin = new double[3] { array[0], array[1], array[2] };
                vistaNavis.CajaMax = new double[3] { array[3], array[4], array[5] };
            }
            return vistaNavis;
        }

        private static string Num(double v)
        {
            // The R format writes enough digits for parsing to restore the same double.
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        private static string Txt(double[] v)
        {
            return string.Join(";", v.Select(Num));
        }

        /// <summary>
        /// Always returns n values: missing entries stay 0, unparsable ones become 0 and extra ones
        /// are ignored.
        /// </summary>
        private static double[] Vec(string s, int n)
        {
            double[] array = new double[n];
            string[] array2 = (s ?? string.Empty).Split(';');
            for (int i = 0; i < n && i < array2.Length; i++)
            {
                double.TryParse(array2[i], NumberStyles.Float, CultureInfo.InvariantCulture, out array[i]);
            }
            return array;
        }
    }
}
