/*
 * Collects the counters, flags and timing of one brick and reinforcement placement run, and turns
 * them into two texts for the user. The properties are filled in from outside, and then
 * BuildSummary or BuildReport reads them with no further state. BuildSummary gives a one-line list
 * that leaves out every zero counter. BuildReport prints a fixed block with every counter,
 * including zeros, plus a bricks-per-second figure.
 */
#nullable enable
using System;
using System.Collections.Generic;

namespace Addin.BrickPlacement
{
    /// <summary>
    /// Resultado de la colocación de ladrillos y armaduras.
    /// Captura contadores y avisos para mostrarse al usuario.
    /// </summary>
    public class PlacementReport
    {
        /// <summary>
        /// When false, BuildSummary returns only the error text, while BuildReport still prints
        /// every counter and adds the error at the end.
        /// </summary>
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = "";

        public int BricksPlaced { get; set; }
        public int BricksCut { get; set; }
        public int BricksSkipped { get; set; }
        public int SlabCuts { get; set; }
        /// <summary>
        /// Only BuildSummary reads this flag: with bricks placed, SlabCuts at zero and this true,
        /// it adds a warning item in place of the cut count.
        /// </summary>
        public bool VaciadoPedido { get; set; }
        public int RebarsPlaced { get; set; }
        public int RebarSegments { get; set; }
        public int PositivesPlaced { get; set; }
        public int BastonsPlaced { get; set; }
        public int BalancinsPlaced { get; set; }
        public int VoladosPlaced { get; set; }
        public int TemperaturePlaced { get; set; }
        public int PositivosContinuos { get; set; }
        public int PositivosDelVecino { get; set; }

        public int DadosPlaced { get; set; }
        public int DadosTemperaturaPlaced { get; set; }
        public int BarTypesCreated { get; set; }

        public int WarningsSuppressed { get; set; }
        /// <summary>
        /// Serves both as the seconds that are shown and as the divisor for the bricks-per-second
        /// metric.
        /// </summary>
        public TimeSpan Duration { get; set; }
        public string Direccion { get; set; } = "";
        public List<string> Avisos { get; } = new();

        /// <summary>Mensaje corto con los contadores.</summary>
        public string BuildSummary()
        {
            if (!Success) return "Error: " + ErrorMessage;

            var lineas = new List<string>();
            if (BricksPlaced > 0) lineas.Add($"{BricksPlaced} ladrillos");
            if (BricksCut > 0) lineas.Add($"{BricksCut} cortados a lo ancho");
            if (BricksSkipped > 0) lineas.Add($"{BricksSkipped} saltados en esquinas");
            // The else keeps the slab-cut count and the uncut-slab warning from both appearing.
            if (SlabCuts > 0) lineas.Add($"{SlabCuts} cortes con forjado");
            else if (BricksPlaced > 0 && VaciadoPedido) lineas.Add("⚠ forjado sin cortar");

            if (RebarsPlaced > 0) lineas.Add($"{RebarsPlaced} barras longitudinales");
            if (BastonsPlaced > 0) lineas.Add($"{BastonsPlaced} bastones");
            if (BalancinsPlaced > 0) lineas.Add($"{BalancinsPlaced} balancines");
            if (VoladosPlaced > 0) lineas.Add($"{VoladosPlaced} voladizos");
            if (TemperaturePlaced > 0) lineas.Add($"{TemperaturePlaced} temperatura");
            // Dados from both kinds are added into one shown figure, here and in BuildReport.
            if (DadosPlaced + DadosTemperaturaPlaced > 0)
                lineas.Add($"{DadosPlaced + DadosTemperaturaPlaced} dados");
            // Added on every successful run, so a run with all counters at zero still returns
            // something like "0.0s".
            lineas.Add($"{Duration.TotalSeconds:F1}s");

            return string.Join(" · ", lineas);
        }

        /// <summary>Resumen detallado en texto.</summary>
        public string BuildReport()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("VIGASMATIC V8 — RESUMEN");
            sb.AppendLine(new string('─', 60));
            // PadRight(63) widens short lines to 63 characters before the border character. Longer
            // lines are not cut, so their border moves right. Separator lines are 60 characters
            // wide and have no border.
            sb.AppendLine($"Estado: {(Success ? "OK" : "ERROR")}".PadRight(63) + "║");
            sb.AppendLine($"Duración: {Duration.TotalSeconds:F1} s".PadRight(63) + "║");
            sb.AppendLine(new string('─', 60));
            sb.AppendLine($"LADRILLOS".PadRight(63) + "║");
            sb.AppendLine($"  · Colocados:  {BricksPlaced}".PadRight(63) + "║");
            sb.AppendLine($"  · Cortados:   {BricksCut}".PadRight(63) + "║");
            sb.AppendLine($"  · Saltados:   {BricksSkipped}".PadRight(63) + "║");
            sb.AppendLine(new string('─', 60));
            sb.AppendLine($"ARMADURAS".PadRight(63) + "║");
            sb.AppendLine($"  · Barras:     {RebarsPlaced}".PadRight(63) + "║");
            sb.AppendLine($"  · Segmentos:  {RebarSegments}".PadRight(63) + "║");
            sb.AppendLine($"  · Bastones:   {BastonsPlaced}".PadRight(63) + "║");
            sb.AppendLine($"  · Balancines: {BalancinsPlaced}".PadRight(63) + "║");
            sb.AppendLine($"  · Dados:      {DadosPlaced + DadosTemperaturaPlaced}".PadRight(63) + "║");
            sb.AppendLine(new string('─', 60));
            sb.AppendLine($"MÉTRICAS".PadRight(63) + "║");
            // This guard avoids dividing by zero. For example, 120 bricks in 8.0 s gives 15.00.
            if (Duration.TotalSeconds > 0)
            {
                double ladrillosPorSeg = BricksPlaced / Duration.TotalSeconds;
                sb.AppendLine($"  · Ladrillos/seg: {ladrillosPorSeg:F2}".PadRight(63) + "║");
            }
            sb.AppendLine($"  · Avisos suprimidos: {WarningsSuppressed}".PadRight(63) + "║");
            sb.AppendLine(new string('─', 60));
            // The error text is printed only after all the counters, so a failed run still shows
            // whatever was counted.
            if (!Success) sb.AppendLine("ERROR: " + ErrorMessage);
            return sb.ToString();
        }
    }
}
