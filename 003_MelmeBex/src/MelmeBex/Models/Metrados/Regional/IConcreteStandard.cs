/*
 * Concrete strength standard that keeps grades as integers in kgf/cm². It converts MPa and psi
 * inputs into that unit, snaps raw values to an integer grade and formats a canonical grade as
 * text.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Metrados.Regional
{
    /// <summary>Concrete standard: display unit, canonical grades and strength conversions.</summary>
    public interface IConcreteStandard
    {
        StrengthUnit DisplayUnit { get; }

        IReadOnlyList<int> CanonicalGradesKgfCm2 { get; }

        int DefaultStrengthKgfCm2 { get; }

        int SnapKgfCm2(double kgfcm2);

        int FromMPa(double mpa);

        int FromPsi(double psi);

        string Format(int canonicalKgfCm2);
    }
}
