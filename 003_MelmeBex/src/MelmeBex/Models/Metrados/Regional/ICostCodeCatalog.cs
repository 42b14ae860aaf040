/*
 * Cost-code catalog under a named edition. It resolves an entry per discipline and element kind,
 * lists all entries and separately lists the unverified ones.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Metrados.Regional
{
    /// <summary>Catalog of cost codes per discipline and element kind.</summary>
    public interface ICostCodeCatalog
    {
        string Edition { get; }

        CostCodeEntry Resolve(Discipline discipline, ElementKind kind);

        IReadOnlyList<CostCodeEntry> AllEntries { get; }

        IReadOnlyList<CostCodeEntry> UnverifiedEntries();
    }
}
