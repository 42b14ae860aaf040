/*
 * Converts phase indices to display names and works with panel slot numbers: it maps a slot to its
 * phase and reads the number at the start of a text.
 */
using System;
using System.Globalization;
using System.Linq;
using App.Text;

namespace CompletenessCheck
{
    public static class PhaseFormatting
    {
        private const string MODULO = "SelreTix";

        public static string PhaseName(int fase)
        {
            // Index 0 and index 1 each have a name. Every other index, including negative ones,
            // gets the third name.
            switch (fase)
            {
                case 0:
                    return StringTable.GetString300();
                case 1:
                    return StringTable.GetString301();
                default:
                    return StringTable.GetString302();
            }
        }

        /// <summary>
        /// One circuit of a panel: its slot is the number its name starts with, and it takes the
        /// phases of that slot and of the following poles.
        /// </summary>
        public static Circuit ToCircuit(Autodesk.Revit.DB.ElementId id, string numero, int polos, double cargaVA, int phases)
        {
            var circuito = new Circuit { Id = id, Circuito = numero ?? string.Empty, Slot = LeadingNumber(numero), Polos = Math.Max(1, polos), CargaVA = cargaVA };
            if (circuito.Slot > 0)
                for (int i = 0; i < circuito.Polos; i++)
                {
                    int fase = PhaseForSlot(circuito.Slot + 2 * i, phases);
                    if (!circuito.Fases.Contains(fase)) circuito.Fases.Add(fase);
                }
            return circuito;
        }

        /// <summary>Spreads each circuit's load evenly over its phases into the panel's per-phase totals.</summary>
        public static void Distribute(Panel panel)
        {
            for (int i = 0; i < panel.PorFase.Length; i++) panel.PorFase[i] = 0;
            foreach (Circuit c in panel.Circuitos)
            {
                if (c.Fases.Count == 0) continue;
                foreach (int fase in c.Fases) panel.PorFase[fase] += c.CargaVA / c.Fases.Count;
            }
        }

        private static int PhaseForSlot(int slot, int phases)
        {
            // Slots are paired before phases rotate. With 3 phases, slots 1–2 give 0, 3–4 give 1,
            // 5–6 give 2 and 7 gives 0 again. A phase count of zero or less is treated as 1.
            return (slot - 1) / 2 % Math.Max(1, phases);
        }

        private static int LeadingNumber(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }
            // Only the digits at the start count. "12A" gives 12, and text starting with a letter
            // gives 0, as does a digit run too large for an int.
            string digits = new string(text.TakeWhile(char.IsDigit).ToArray());
            int number;
            return int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : 0;
        }
    }
}
