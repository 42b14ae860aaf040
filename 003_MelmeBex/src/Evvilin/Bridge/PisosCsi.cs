/*
 * Turns named level elevations into story names and story heights measured from the lowest level.
 * Desde sorts, filters and names the levels, using Limpio to make each name usable; an instance
 * with no names means there were fewer than two levels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Evvilin.Bridge
{
    public sealed class PisosCsi
    {
        public string[] Nombres = Array.Empty<string>();

        public double[] Alturas = Array.Empty<double>();

        public double Base;

        public const double ToleranciaM = 0.001;

        public bool Validos
        {
            get
            {
                return Nombres.Length != 0;
            }
        }

        /// <summary>
        /// Example: (Base,0), (N1,3.0), (N1,3.0005), (n1,6.2) gives names N1 and n1_2 with heights
        /// 3.0 and 3.2; the level 0.5 mm above N1 is skipped and does not move the reference
        /// elevation.
        /// </summary>
        public static PisosCsi Desde(IEnumerable<(string Nombre, double CotaM)> niveles)
        {
            List<(string, double)> niveles2 = (from n in niveles ?? Enumerable.Empty<(string, double)>()
                                               orderby n.CotaM
                                               select n).ToList();
            PisosCsi pisosCsi = new PisosCsi();
            if (niveles2.Count < 2)
            {
                return pisosCsi;
            }
            // The base level's name is reserved first so no story can take it; suffixes start at
            // _2 and names compare without regard to case.
            HashSet<string> hashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Limpio(niveles2[0].Item1) };
            List<string> list = new List<string>();
            List<double> list2 = new List<double>();
            pisosCsi.Base = niveles2[0].Item2;
            double num = pisosCsi.Base;
            for (int i = 1; i < niveles2.Count; i++)
            {
                double num2 = niveles2[i].Item2 - num;
                if (num2 < ToleranciaM)
                {
                    continue;
                }
                string text = Limpio(niveles2[i].Item1);
                string item = text;
                int num3 = 2;
                while (!hashSet.Add(item))
                {
                    item = text + "_" + num3.ToString(CultureInfo.InvariantCulture);
                    num3++;
                }
                list.Add(item);
                list2.Add(num2);
                num = niveles2[i].Item2;
            }
            pisosCsi.Nombres = list.ToArray();
            pisosCsi.Alturas = list2.ToArray();
            return pisosCsi;
        }

        /// <summary>
        /// Example: "Nivel 1 (+3.00)" becomes "Nivel 1 __3_00_"; blank input gives "Piso", and the
        /// result is cut to 48 characters.
        /// </summary>
        public static string Limpio(string nombre)
        {
            StringBuilder stringBuilder = new StringBuilder();
            string text = (nombre ?? string.Empty).Trim();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                stringBuilder.Append((char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_') ? c : '_');
            }
            string text2 = stringBuilder.ToString().Trim();
            if (text2.Length == 0)
            {
                text2 = "Piso";
            }
            return (text2.Length <= 48) ? text2 : text2.Substring(0, 48);
        }
    }
}
