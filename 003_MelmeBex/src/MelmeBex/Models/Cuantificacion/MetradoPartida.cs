/*
 * The quantity of one category's item: the sum, over the exported rows, of the column whose
 * magnitude the item's unit calls for (m³ → volume, m² → area, m → length, und → count). No value,
 * with a note, when the unit is not physical or no column carries that magnitude.
 */
using System.Linq;

namespace MelmeBex.Models.Cuantificacion
{
    public static class MetradoPartida
    {
        public sealed class Resultado
        {
            public double? Valor { get; set; }
            public string Nota { get; set; } = string.Empty;
        }

        public static Resultado Calcular(CategoriaExportData cat)
        {
            var partida = cat?.Partida();
            var magnitud = UnidadesMetrado.MagnitudDe(partida?.Unidad);
            if (cat == null || magnitud == null)
                return new Resultado { Nota = "Unidad sin magnitud física: " + (partida?.Unidad ?? string.Empty) };

            // Count items with no count column count the elements themselves.
            int col = cat.CamposConfig.FindIndex(c => c.Magnitud == magnitud.Value);
            if (col < 0)
                return magnitud == MagnitudTipo.Conteo
                    ? new Resultado { Valor = cat.TotalElementos, Nota = "Conteo de elementos" }
                    : new Resultado { Nota = "Sin columna de " + magnitud.Value };

            double total = cat.Filas.Where(f => col < f.Count && f[col].Numero.HasValue).Sum(f => f[col].Numero.Value);
            return new Resultado { Valor = total, Nota = cat.CamposConfig[col].EtiquetaEfectiva };
        }
    }
}
