/*
 * Describes one panel circuit, with its slot, pole count, load in VA and phase indices, plus
 * display text for each. Phase indices are shown as phase names in ascending order, and a
 * placeholder is used when no phase or slot is known.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Text;
using Autodesk.Revit.DB;

namespace CompletenessCheck
{
    public sealed class Circuit
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string Circuito { get; set; } = StringTable.GetString56();
        public int Slot { get; set; }
        public int Polos { get; set; }
        public double CargaVA { get; set; }
        /// <summary>
        /// Phase indices are added by callers. The list is never replaced, only filled.
        /// </summary>
        public List<int> Fases { get; } = new List<int>();
        public string FasesTexto
        {
            get
            {
                if (Fases.Count != 0)
                {
                    // Sorting gives a stable display order whatever order the phases were added
                    // in.
                    return string.Join(StringTable.GetString56(), Fases.OrderBy(fase => fase)
                                                                       .Select(PhaseFormatting.PhaseName));
                }
                return StringTable.GetString268();
            }
        }
        public string CargaTexto
        {
            get => CargaVA.ToString(StringTable.GetString285(), CultureInfo.CurrentCulture) + StringTable.GetString299();
        }
        public string SlotTexto
        {
            // A slot of zero or less counts as unknown and shows the placeholder.
            get => (Slot > 0) ? Slot.ToString(CultureInfo.CurrentCulture) : StringTable.GetString268();
        }
    }
}
