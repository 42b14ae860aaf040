/*
 * Ramp rebar settings reuse the stair settings and switch on a long top hook and full-length top
 * bars in the constructor.
 */
namespace RalnoVan.Models
{
    // ── RAMPA ────────────────────────────────────────────────────────────────
    // Una rampa se arma como una escalera, con gancho largo arriba y barras superiores
    // a todo lo largo.
    public class RampRebarConfig : StairRebarConfig
    {
        public RampRebarConfig()
        {
            LongHookAtTop        = true;
            TopBarsFullLength    = true;
        }
    }
}
