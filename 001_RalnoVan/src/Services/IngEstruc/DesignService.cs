/*
 * Gives a preliminary reinforced-concrete check for every frame element from its stored internal
 * forces. ComputeElementDesign(model) runs the per-element method, stores the result and a pass or
 * revise label on each element, and marks the model as designed. EnsureDesigned reruns the whole
 * pass when that flag is off or any element lacks a result. Each element is checked about both
 * bending axes through Verificar, which derives required steel, nominal moment, shear capacity and
 * stirrup spacing; the axis with the larger demand/capacity governs.
 */
using System;
using RalnoVan.Models.IngEstruc;

namespace RalnoVan.Services.IngEstruc
{
    /// <summary>
    /// Diseño preliminar de concreto reforzado.
    /// Flexión: bloque rectangular de esfuerzos, Φ=0.9 → As requerido, As mín/máx.
    /// Cortante: Vc = 0.17·(1 + Nu/(14·Ag))·√f'c·bw·d, Φ=0.75,
    /// separación de estribos A_v·fy·d/Vs con Av=2Φ3/8pulg (142 mm²), máximo d/2 y 600 mm. En columnas Nu = |N|.
    /// </summary>
    public static class DesignService
    {
        private const double PhiFlex = 0.90;
        private const double PhiShear = 0.75;
        /// <summary>
        /// Steel area of the two stirrup legs in mm², used in the spacing formula.
        /// </summary>
        private const double StirrupAvMm2 = 142.0; // 2 ramas Φ 3/8 pulg

        /// <summary>Calcula el diseño de todos los elementos y lo deja en cada StructuralElement.</summary>
        public static void ComputeElementDesign(StructuralModel model)
        {
            foreach (var el in model.Elements)
            {
                var r = ComputeElementDesign(el);
                el.Design = r;
                el.UtilizationRatio = r.Dc;
                el.IsDesigned = true;
                el.DesignStatus = r.Ok ? $"Cumple (D/C={r.Dc:F2})" : $"Revise (D/C={r.Dc:F2})";
            }
            // An empty model stays not designed, so EnsureDesigned runs again on it.
            model.IsDesigned = model.Elements.Count > 0;
        }

        /// <summary>Si el modelo no tiene diseño vigente lo calcula; así las lecturas siempre tienen con qué responder.</summary>
        public static void EnsureDesigned(StructuralModel model)
        {
            if (!model.IsDesigned || System.Linq.Enumerable.Any(model.Elements, e => e.Design == null))
                ComputeElementDesign(model);
        }

        public static ElementDesignResult ComputeElementDesign(StructuralElement el)
        {
            var sec = el.Section;
            var mat = el.Material;
            // Non-positive strengths fall back to 25 MPa for f'c and 420 MPa for fy.
            double fc = mat.Fc > 0 ? mat.Fc : 25.0;   // MPa
            double fy = mat.Fy > 0 ? mat.Fy : 420.0;  // MPa

            // Bending about y uses MomentYMax with ShearZ, over width B and depth H; bending about
            // z swaps the two section sides.
            var rZ = Verificar(el, fc, fy, el.MomentYMax, Math.Abs(el.ShearZ), sec.B, sec.H, "y");
            var rY = Verificar(el, fc, fy, el.MomentZMax, Math.Abs(el.ShearY), sec.H, sec.B, "z");
            // Ties go to the y-axis result.
            return rZ.Dc >= rY.Dc ? rZ : rY;
        }

        /// <summary>Verificación flexión+cortante para un eje de flexión dado.
        /// b = ancho (perpendicular a la flexión, sobre el que corta), canto = altura en el plano de flexión.
        /// Mu en kN·m, Vu en kN, dims en mm.</summary>
        private static ElementDesignResult Verificar(StructuralElement el, double fc, double fy,
                                                     double Mu, double Vu, double b, double h, string eje)
        {
            // The effective depth is taken as 90% of the depth in the bending plane.
            double d = 0.9 * h;                       // peralte efectivo
            // Converts kN·m to N·mm.
            double Mu_Nmm = Mu * 1e6;

            // ---- Demanda de acero por flexión ----
            double rho_min = Math.Max(0.25 * Math.Sqrt(fc) / fy, 1.4 / fy);
            double As_min = rho_min * b * d;
            double beta1 = fc <= 28 ? 0.85 : Math.Max(0.65, 0.85 - 0.05 * (fc - 28.0) / 7.0);
            double As_max = 0.85 * beta1 * (fc / fy) * 0.375 * b * d;

            double denom = PhiFlex * b * d * d;
            double Rn = Mu_Nmm / denom;
            double disc = 1.0 - 2.0 * Rn / (0.85 * fc);
            bool viable = disc >= 0;
            // Sin solución de la cuadrática, la demanda se toma como el doble del máximo.
            double RedistAs = viable ? 0.85 * fc / fy * (1.0 - Math.Sqrt(disc)) * b * d : As_max * 2.0;
            // Clamps the demand to As_min..As_max, so an unsolvable case ends at As_max.
            double AsReq = Math.Max(Math.Min(Math.Max(RedistAs, As_min), As_max), As_min);

            // ---- Momento nominal con As provisto ----
            double a = AsReq * fy / (0.85 * fc * b);
            double MnLb_mm = AsReq * fy * (d - a / 2.0);
            double Mn = MnLb_mm / 1e6;
            double PhiMn = PhiFlex * Mn;
            // In the example, a ≈ 62 mm and Mn ≈ 166.6 kN·m, so ΦMn ≈ 150 and D/C ≈ 1.00.
            double DcF = PhiMn > 1e-6 ? Mu / PhiMn : 0.0;
            // Flexure fails when the quadratic has no root or the required steel exceeds As_max by
            // more than 0.01%.
            bool okF = viable && RedistAs <= As_max * 1.0001;

            // ---- Cortante ----
            double Ag = b * h;
            // Only columns get an axial term, taken as a positive magnitude; Nu in N over Ag in
            // mm² gives the factor's ratio in MPa.
            double Nu = el.Type == ElementType.Column ? Math.Abs(el.AxialForce) * 1000.0 : 0.0; // kN→N
            double vcFactor = 1.0 + Nu / (14.0 * Ag);
            double VcKn = 0.17 * vcFactor * Math.Sqrt(fc) * b * d / 1000.0;     // kN
            double VcMaxKn = 0.66 * Math.Sqrt(fc) * b * d / 1000.0;             // kN
            double VsReqKn = Math.Max(0.0, Vu / PhiShear - VcKn);
            // The steel shear used for capacity is capped at 0.66·√f'c·bw·d, and okS fails when
            // the requirement exceeds that cap.
            double VsKn = Math.Min(VsReqKn, VcMaxKn);
            double VnKn = VcKn + VsKn;
            double PhiVnKn = PhiShear * VnKn;
            double DcS = PhiVnKn > 1e-6 ? Vu / PhiVnKn : 0.0;
            bool okS = VsReqKn <= VcMaxKn * 1.0001;

            double sMax = Math.Min(d / 2.0, 600.0);
            // Example: Vs = 100 kN, fy = 420 and d = 450 give 142·420·450/100000 ≈ 268 mm, capped
            // at d/2 = 225 mm; when no steel shear is needed, the maximum spacing is used.
            double s = VsReqKn > 1e-6 ? Math.Min(StirrupAvMm2 * fy * d / (VsReqKn * 1000.0), sMax) : sMax;
            // The spacing never drops below 50 mm.
            s = Math.Max(s, 50.0);

            return new ElementDesignResult
            {
                Mn = Mn, PhiMn = PhiMn, Mu = Mu,
                AsReqMm2 = AsReq, AsMinMm2 = As_min, AsMaxMm2 = As_max,
                Vn = VnKn, PhiVn = PhiVnKn, Vu = Vu,
                Vc = VcKn, VsReq = VsReqKn, StirrupSpacingMm = s,
                DcFlex = DcF, DcShear = DcS, OkFlex = okF, OkShear = okS,
                Eje = eje, AnchoMm = b, CantoMm = h,
            };
        }
    }
}
