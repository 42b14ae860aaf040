/*
 * Designs column formwork. The code computes the lateral pressure of fresh concrete, turns it into
 * a uniform load on a 1 m strip of sheathing, and asks VigaContinua.SeparacionMaxima for the
 * largest yoke spacing that sheathing can span. Disenar is the only entry point and runs these
 * steps in a fixed order: pressure, line load, spacing, report. ConstruirMemoria and Es only
 * format values that have already been computed. No state is kept between calls.
 */
using System;
using System.Globalization;
using System.Text;

namespace MelmeBex.Models.Encofra.Diseno;

/// <summary>
/// Resultado del diseño del encofrado de una columna: presión + separación máxima de
/// barrotes/yugos. Lo produce <see cref="DisenoEncofradoColumna.Disenar"/>.
/// </summary>
public sealed class ResultadoDisenoColumna
{
    /// <summary>Presión lateral del concreto fresco (ACI 347R).</summary>
    public ResultadoPresion Presion { get; set; } = null!;

    /// <summary>
    /// Separación máxima de barrotes/yugos en la columna [m] (forro como viga continua).
    /// </summary>
    public double SepBarrotesM { get; set; }

    /// <summary>Criterio que gobierna la separación de barrotes/yugos.</summary>
    public CriterioGobierna GobiernaForro { get; set; }

    /// <summary>Memoria del diseño paso a paso.</summary>
    public string Memoria { get; set; } = "";
}

/// <summary>
/// Diseño del encofrado de una <b>columna</b>: presión lateral del concreto fresco (ACI 347R)
/// y separación máxima de barrotes/yugos tratando el forro como una
/// <b>viga continua uniformemente cargada</b> en una franja de 1 m.
/// </summary>
public static class DisenoEncofradoColumna
{
    /// <summary>
    /// Diseña el forro de la columna bajo las condiciones de vaciado dadas (presión de
    /// concreto fresco ACI 347R + separación máxima de barrotes/yugos).
    /// </summary>
    /// <param name="sis">Sistema de columna: forro, material y relación de deflexión.</param>
    /// <param name="cond">Condiciones de vaciado (densidad, R, T, alturas, ...).</param>
    public static ResultadoDisenoColumna Disenar(SistemaColumna sis, CondicionesVaciado cond)
    {
        // Both inputs are checked before any calculation, so PresionConcreto.Calcular and the
        // spacing routine never receive null.
        if (sis == null) throw new ArgumentNullException(nameof(sis));
        if (cond == null) throw new ArgumentNullException(nameof(cond));

        ResultadoPresion presion = PresionConcreto.Calcular(cond);
        // PresionKPa is in kPa and the spacing routine works in newtons and metres, so it is
        // multiplied by 1000. For example, 50 kPa becomes 50 000 Pa, which on the 1 m strip is 50
        // 000 N/m.
        double pPa = presion.PresionKPa * 1000.0;

        // Carga lineal sobre el forro [N/m]: presión [Pa] por una franja de 1 m.
        double carga = pPa * 1.0;

        // Separación máxima de barrotes/yugos = luz del forro como viga continua
        ResultadoTramo forro = VigaContinua.SeparacionMaxima(
            carga, sis.Forro, sis.MaterialForro, sis.RelacionDeflexion);

        // The report is built only after the spacing result exists, because it prints the spacing
        // and its governing criterion from forro.
        string memoria = ConstruirMemoria(cond, presion, forro);

        // The result copies the spacing and criterion out of ResultadoTramo and keeps the whole
        // pressure result, so callers can read Cw, Cc and the applied formula without recomputing.
        return new ResultadoDisenoColumna
        {
            Presion = presion,
            SepBarrotesM = forro.SeparacionMaxM,
            GobiernaForro = forro.Gobierna,
            Memoria = memoria,
        };
    }

    // ----------------------------- helpers -----------------------------

    /// <summary>
    /// Recorrido del cálculo: presión del concreto fresco con los valores numéricos y
    /// la separación de barrotes/yugos.
    /// </summary>
    private static string ConstruirMemoria(CondicionesVaciado cond, ResultadoPresion p, ResultadoTramo forro)
    {
        // Invariant culture makes every number print with a decimal point, whatever the machine's
        // locale, so the report reads the same everywhere.
        CultureInfo inv = CultureInfo.InvariantCulture;
        StringBuilder sb = new StringBuilder();

        sb.AppendLine("MEMORIA DE CÁLCULO — ENCOFRADO DE COLUMNA (ACI 347R)");
        sb.AppendLine("================================================================");
        sb.AppendLine();

        sb.AppendLine("1. PRESIÓN LATERAL DEL CONCRETO FRESCO (columna, tope 3000 psf)");
        sb.AppendLine("   Vaciado: R = " + cond.VelocidadVaciadoMH.ToString("0.##", inv)
            + " m/h, T = " + cond.TemperaturaC.ToString("0.#", inv)
            + " °C, h = " + cond.AlturaVaciadoM.ToString("0.##", inv)
            + " m, ρ = " + cond.DensidadKgM3.ToString("0", inv) + " kg/m³");
        sb.AppendLine("   Cw = " + p.Cw.ToString("0.###", inv) + ", Cc = " + p.Cc.ToString("0.###", inv));
        sb.AppendLine("   " + p.FormulaAplicada);
        sb.AppendLine("   → p = " + p.PresionKPa.ToString("0.0", inv) + " kPa (" + p.PresionTfM2.ToString("0.00", inv) + " tf/m²)  [gobierna: " + p.Gobierna + "]");
        sb.AppendLine();

        sb.AppendLine("2. SEPARACIÓN DE BARROTES/YUGOS (tablón como viga continua)");
        // Spacing is stored in metres but shown in whole millimetres. For example, 0.4567 m prints
        // as "457".
        sb.AppendLine("   → s ≤ " + (forro.SeparacionMaxM * 1000).ToString("0", inv) + " mm  [gobierna: " + Es(forro.Gobierna) + "]");

        return sb.ToString();
    }

    /// <summary>Nombre en castellano del criterio que gobierna una separación.</summary>
    private static string Es(CriterioGobierna c)
        => c switch
        {
            CriterioGobierna.Flexion => "flexión",
            CriterioGobierna.Corte => "corte",
            CriterioGobierna.Deflexion => "deflexión",
            _ => c.ToString(),
        };
}
