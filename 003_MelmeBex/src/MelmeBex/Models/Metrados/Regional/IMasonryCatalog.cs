/*
 * Masonry catalog of named units. The unit count per m² and the mortar volume per m² depend on the
 * aparejo, and both take a fallback value from the caller.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Metrados.Regional
{
    /// <summary>Masonry catalog: named units, units per m² and mortar consumption.</summary>
    public interface IMasonryCatalog
    {
        IReadOnlyList<MasonryUnit> Units { get; }

        MasonryUnit Find(string name);

        double UnitsPerM2(string unitName, string aparejo, double fallback);

        double MortarM3PerM2(string aparejo, double fallback);
    }
}
