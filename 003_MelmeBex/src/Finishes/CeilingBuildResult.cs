/*
 * Carries the outcome of one ceiling build: a success flag, counts of elements, pieces, spots and
 * skipped solids, and a message.
 */
using App.Resources;

namespace Finishes
{
    public sealed class CeilingBuildResult
    {
        public bool Ok { get; set; }

        public int Elementos { get; set; }

        public int Piezas { get; set; }

        public int Spots { get; set; }

        public int Omitidas { get; set; }

        public string Mensaje { get; set; } = StringTable.DecodedString195();

        public CeilingBuildResult()
        {
        }
    }
}
