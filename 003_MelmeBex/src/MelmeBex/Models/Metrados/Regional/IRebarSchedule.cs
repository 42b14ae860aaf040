/*
 * Reinforcing steel schedule: the norm, the default grade, the commercial bar length in metres,
 * the lap in bar diameters and the list of sizes. It also gives the weight per metre from a
 * diameter in mm and looks up a size by designation or name.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Metrados.Regional
{
    /// <summary>Reinforcing steel schedule: norm, default grade, commercial length, lap and sizes.</summary>
    public interface IRebarSchedule
    {
        string Norma { get; }

        string GradoPorDefecto { get; }

        double LongitudComercialM { get; }

        double TraslapeDiametros { get; }

        IReadOnlyList<RebarSize> Sizes { get; }

        double WeightKgPerM(double diameterMm);

        RebarSize Match(string designationOrName);
    }
}
