/*
 * Finishes catalog that gives paint coverage per paint type using a caller-supplied fallback
 * value, plus the finish materials and a gallon label.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Metrados.Regional
{
    /// <summary>Finishes catalog: paint coverage and finish materials.</summary>
    public interface IFinishesCatalog
    {
        string GallonLabel { get; }

        double PaintCoverageM2PerGallon(string paintType, double fallback);

        IReadOnlyList<FinishMaterial> Materials { get; }
    }
}
