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

        public static string PhaseName(int a)
        {
            // Index 0 and index 1 each have a name. Every other index, including negative ones,
            // gets the third name.
            switch (a)
            {
                case 0:
                    return StringTable.GetString300();
                case 1:
                    return StringTable.GetString301();
                default:
                    return StringTable.GetString302();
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
