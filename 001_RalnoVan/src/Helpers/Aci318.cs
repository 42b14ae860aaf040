/*
 * Computes ACI 318 anchorage and lap lengths in millimetres from bar diameter, steel yield
 * strength and concrete strength. TensionLapSplice builds on TensionLd. Every method clamps its
 * result to a fixed minimum, so a short computed length is raised to its floor.
 */
using System;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// ACI 318 development and splice helpers (metric units: lengths in mm,
    /// stress in MPa). √f'c is capped at 8.3 MPa.
    /// </summary>
    public static class Aci318
    {
        /// <summary>
        /// These floors are applied after each formula: tension l_d, compression l_dc and both lap
        /// splices.
        /// </summary>
        private const double MinTensionLd = 300d;
        private const double MinCompLdc   = 200d;
        private const double MinLap       = 300d;
        private const double SqrtFcMax    = 8.3;
        /// <summary>
        /// In TensionLd, bars with a diameter up to this value get ψ_s = 0.8; larger bars get 1.0.
        /// </summary>
        private const double No19Db       = 19.1;

        /// <summary>Reinforcement grade factor ψ_g: 1.0 up to 420 MPa, 1.15 up to 550 MPa, 1.3 above.</summary>
        public static double GradeFactorPsiG(double fy) => fy <= 420d ? 1d : fy <= 550d ? 1.15 : 1.3;

        // ─────────────── Development length of straight bars ───────────────

        /// <summary>Tensile development length l_d [mm]:
        /// l_d = f_y/(1.1·λ·√f'c) · (ψ_t·ψ_e·ψ_g·ψ_s)/((c_b+K_tr)/d_b) · d_b,
        /// with ψ_t·ψ_e ≤ 1.7 and (c_b+K_tr)/d_b limited to 0.1…2.5.</summary>
        public static double TensionLd(double db, double fy, double fc,
                                       CastingPosition pos = CastingPosition.Other,
                                       BarCoating coating = BarCoating.Uncoated,
                                       ConcreteWeight wt = ConcreteWeight.Normal,
                                       double cbPlusKtrOverDb = 1.5)
        {
            // An f'c at or below zero is raised to 1e-6 so the square root stays defined; the
            // length then comes out very large instead of failing. An f'c of 100 MPa gives √100 =
            // 10, which is capped to 8.3.
            double sqrtFc = Math.Min(Math.Sqrt(Math.Max(fc, 1e-6)), SqrtFcMax);
            double psiT = pos == CastingPosition.Top ? 1.3 : 1.0;
            double psiE;
            switch (coating)
            {
                case BarCoating.EpoxyClose: psiE = 1.5; break;
                case BarCoating.EpoxyOther: psiE = 1.2; break;
                default:                    psiE = 1.0; break;
            }
            // Top-cast bars with EpoxyClose coating would give 1.3 × 1.5 = 1.95, which is cut to
            // 1.7.
            double psiTE = Math.Min(psiT * psiE, 1.7);
            double psiG = GradeFactorPsiG(fy);
            double psiS = db <= No19Db ? 0.8 : 1.0;
            double lambda = wt == ConcreteWeight.Lightweight ? 0.75 : 1.0;
            double confinement = Math.Max(0.1, Math.Min(2.5, cbPlusKtrOverDb));
            // Worked case with defaults, d_b 16, f_y 420 and f'c 28: √28 ≈ 5.29, ψ_s 0.8 and
            // confinement 1.5. Then 420/(1.1·5.29) ≈ 72.2, × 0.8/1.5 ≈ 38.5, × 16 ≈ 616 mm, which
            // is above the 300 mm floor.
            double ld = fy / (1.1 * lambda * sqrtFc) * (psiTE * psiG * psiS / confinement) * db;
            return Math.Max(ld, MinTensionLd);
        }

        /// <summary>Development length l_dh for hooked bars in tension [mm]:
        /// l_dh = 0.24·f_y·d_b/(λ·√f'c), at least 8·d_b and 150 mm.</summary>
        public static double HookedLdh(double db, double fy, double fc,
                                       ConcreteWeight wt = ConcreteWeight.Normal)
        {
            double sqrtFc = Math.Min(Math.Sqrt(Math.Max(fc, 1e-6)), SqrtFcMax);
            double lambda = wt == ConcreteWeight.Lightweight ? 0.75 : 1.0;
            double ldh = 0.24 * fy / (lambda * sqrtFc) * db;
            // The same inputs give 0.24·420/5.29·16 ≈ 305 mm, which beats both 8·16 = 128 mm and
            // 150 mm.
            return Math.Max(Math.Max(ldh, 8.0 * db), 150.0);
        }

        /// <summary>Compressive development length l_dc [mm]: the larger of
        /// 0.24·f_y·d_b/(λ·√f'c) and 0.043·f_y·d_b, ×0.75 when confined.</summary>
        public static double CompressionLdc(double db, double fy, double fc,
                                            ConcreteWeight wt = ConcreteWeight.Normal,
                                            bool confinedByTiesOrSpirals = false)
        {
            double sqrtFc = Math.Min(Math.Sqrt(Math.Max(fc, 1e-6)), SqrtFcMax);
            double lambda = wt == ConcreteWeight.Lightweight ? 0.75 : 1.0;
            double confinement = confinedByTiesOrSpirals ? 0.75 : 1.0;
            // The 0.75 factor scales both candidates before the larger is taken. With d_b 16, f_y
            // 420 and f'c 28 they come to about 305 mm and 289 mm, so 305 mm governs.
            double viaFcAndFy = 0.24 * fy * confinement / (lambda * sqrtFc) * db;
            double viaFyOnly  = 0.043 * fy * confinement * db;
            return Math.Max(Math.Max(viaFcAndFy, viaFyOnly), MinCompLdc);
        }

        /// <summary>Tension lap splice [mm]: l_d × 1.3 for Class B, l_d for Class A.</summary>
        public static double TensionLapSplice(double db, double fy, double fc,
                                              TensionSpliceClass cls = TensionSpliceClass.B,
                                              CastingPosition pos = CastingPosition.Other,
                                              BarCoating coating = BarCoating.Uncoated,
                                              ConcreteWeight wt = ConcreteWeight.Normal,
                                              double cbPlusKtrOverDb = 1.5)
        {
            double ld = TensionLd(db, fy, fc, pos, coating, wt, cbPlusKtrOverDb);
            // Any class other than B gets 1.0. For example, the 616 mm l_d above becomes about 800
            // mm as Class B.
            double classMultiplier = cls == TensionSpliceClass.B ? 1.3 : 1.0;
            return Math.Max(ld * classMultiplier, MinLap);
        }

        /// <summary>Compression lap splice [mm]: 0.071·f_y·d_b (f_y ≤ 420) or
        /// (0.13·f_y − 24)·d_b for f_y > 420, ×4/3 when f'c &lt; 21 MPa.</summary>
        public static double CompressionLapSplice(double db, double fy, double fc)
        {
            // f'c enters only through the 4/3 factor below. With d_b 16 this gives 0.071·420·16 ≈
            // 477 mm at f_y 420, and (0.13·500 − 24)·16 = 656 mm at f_y 500.
            double ldSplice = fy <= 420
                ? 0.071 * fy * db
                : (0.13 * fy - 24.0) * db;
            if (fc < 21) ldSplice *= 4.0 / 3.0;
            return Math.Max(ldSplice, MinLap);
        }
    }
}
