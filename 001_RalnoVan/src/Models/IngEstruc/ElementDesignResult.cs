/*
 * Carries one concrete member's flexure and shear design figures, utilisation ratios and section
 * size. The overall pass and the governing ratio are derived from the stored flags and ratios.
 */
using System;

namespace RalnoVan.Models.IngEstruc
{
    /// <summary>
    /// Per-member reinforced-concrete design outcome.
    /// </summary>
    public sealed class ElementDesignResult
    {
        public double Mn    { get; set; }
        public double PhiMn { get; set; }
        public double Mu    { get; set; }
        public double AsReqMm2 { get; set; }
        public double AsMinMm2 { get; set; }
        public double AsMaxMm2 { get; set; }
        public double Vn    { get; set; }
        public double PhiVn { get; set; }
        public double Vu    { get; set; }
        public double Vc    { get; set; }
        public double VsReq { get; set; }
        public double StirrupSpacingMm { get; set; }
        /// <summary>Utilisation Mu/PhiMn (flexure).</summary>
        public double DcFlex { get; set; }
        /// <summary>Utilisation Vu/PhiVn (shear).</summary>
        public double DcShear { get; set; }
        /// <summary>Governing principal direction for the design moment.</summary>
        public string Eje { get; set; } = "y";
        public bool OkFlex { get; set; }
        public bool OkShear { get; set; }
        /// <summary>
        /// Passes only when both checks pass. The flags are set separately from the ratios, so Ok
        /// need not agree with Dc.
        /// </summary>
        public bool Ok => OkFlex && OkShear;
        /// <summary>
        /// Governing utilisation, e.g. DcFlex 0.80 and DcShear 0.95 give 0.95.
        /// </summary>
        public double Dc => Math.Max(DcFlex, DcShear);
        public double AnchoMm { get; set; }
        public double CantoMm { get; set; }
    }
}
