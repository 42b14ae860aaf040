/*
 * Carries data into and out of the closure-wall command. WallRequest names the two columns, the
 * wall type, the side and the height mode, and WallResult gathers created wall ids, errors and the
 * message for the caller. HeightRange describes one vertical band of a wall as base and top
 * profiles over a position t from 0 to 1 along the wall. It answers the height at any t by linear
 * interpolation, falling back to straight lines between its four end values when a profile has
 * fewer than two points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ViewTemplateDefaults
{
    /// <summary>Parámetros para crear un muro de cierre entre pilares.</summary>
    public class WallRequest
    {
        public ElementId Column1Id { get; set; }
        public ElementId Column2Id { get; set; }
        public ElementId WallTypeId { get; set; }
        /// <summary>
        /// By default the wall is centred and heights are detected, since custom and advanced modes
        /// are both off; 1.2 m applies only once custom mode is switched on.
        /// </summary>
        public WallSide Side { get; set; } = WallSide.Centro;
        public ElementId LevelId { get; set; }
        public bool UseCustomHeight { get; set; } = false;
        public double CustomHeightMeters { get; set; } = 1.2;

        // Modo avanzado — niveles Base/Tope independientes
        public bool UseAdvanced { get; set; } = false;
        public ElementId TopLevelId { get; set; }
        public double ExtraHeightMeters { get; set; } = 0.0;
        public double DepthMeters { get; set; } = 0.0;
    }

    /// <summary>Resultado de la operación.</summary>
    public class WallResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public List<ElementId> CreatedWallIds { get; set; } = new List<ElementId>();
        public int IntermediateColumnsCut { get; set; } = 0;
        public List<string> Errors { get; set; } = new List<string>();
    }

    public sealed class HeightRange
    {
        public double BaseIni { get; set; }
        public double BaseFin { get; set; }
        public double TopeIni { get; set; }
        public double TopeFin { get; set; }

        /// <summary>perfil de la base a lo largo del muro: (t 0..1, z)</summary>
        public List<(double, double)> PerfilBase { get; set; } = new List<(double, double)>();
        public List<(double, double)> PerfilTope { get; set; } = new List<(double, double)>();

        /// <summary>
        /// A profile with more than two points means the band bends between its ends.
        /// </summary>
        public bool Quebrada => PerfilBase.Count > 2 || PerfilTope.Count > 2;
        /// <summary>
        /// The band also counts as sloped when either its base ends or its top ends differ by more
        /// than a small fixed tolerance.
        /// </summary>
        public bool Inclinada => Quebrada
            || Math.Abs(BaseIni - BaseFin) > 0.09842519685039369
            || Math.Abs(TopeIni - TopeFin) > 0.09842519685039369;

        /// <summary>
        /// Both read through the profile getters, which supply two end points when the stored list
        /// is short, so Min and Max never see an empty sequence.
        /// </summary>
        public double BaseMin => GetBaseProfile().Min(p => p.Item2);
        public double TopeMax => GetTopeProfile().Max(p => p.Item2);
        /// <summary>
        /// Smallest height of the band, sampled at every vertex of both profiles and reading the
        /// opposite profile by interpolation at that t.
        /// </summary>
        public double AlturaMin => Math.Min(GetBaseProfile().Min(AlturaEnPuntoBase),
                                            GetTopeProfile().Min(AlturaEnPuntoTope));

        public IReadOnlyList<(double t, double z)> GetBaseProfile()
            => PerfilBase.Count < 2 ? new List<(double, double)> { (0, BaseIni), (1, BaseFin) } : PerfilBase;
        public IReadOnlyList<(double t, double z)> GetTopeProfile()
            => PerfilTope.Count < 2 ? new List<(double, double)> { (0, TopeIni), (1, TopeFin) } : PerfilTope;

        public double BaseHeightAt(double t) => PerfilEn(GetBaseProfile(), t);
        public double TopeHeightAt(double t) => PerfilEn(GetTopeProfile(), t);

        /// <summary>Segmento plano constante (altura objetivo fija).</summary>
        public static HeightRange FromBaseAndTope(double baseZ, double topeZ)
            => new HeightRange { BaseIni = baseZ, BaseFin = baseZ, TopeIni = topeZ, TopeFin = topeZ };

        /// <summary>
        /// Expects points in ascending t and clamps values before the first point or after the last
        /// one to the end heights. For example, points (0,0) and (1,10) at t 0.25 give 2.5. Two
        /// points at the same t return the later height instead of dividing by zero.
        /// </summary>
        private static double PerfilEn(IReadOnlyList<(double t, double z)> perfil, double t)
        {
            if (t <= perfil[0].t) return perfil[0].z;
            for (int i = 0; i + 1 < perfil.Count; i++)
            {
                double ta = perfil[i].t, za = perfil[i].z;
                double tb = perfil[i + 1].t, zb = perfil[i + 1].z;
                if (t <= tb)
                    return tb - ta < 1e-9 ? zb : za + (zb - za) * (t - ta) / (tb - ta);
            }
            return perfil[perfil.Count - 1].z;
        }

        private double AlturaEnPuntoBase((double, double) p) => TopeHeightAt(p.Item1) - p.Item2;
        private double AlturaEnPuntoTope((double, double) p) => p.Item2 - BaseHeightAt(p.Item1);
    }
}
