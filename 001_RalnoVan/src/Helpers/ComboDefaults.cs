/*
 * Chooses the starting item of a bar-size ComboBox in three passes. Each pass returns as soon as
 * it sets SelectedIndex, so a later pass runs only when the earlier ones found nothing.
 */
using System;
using System.Windows.Controls;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// Elige el elemento inicial de un ComboBox de barras.
    ///
    /// Mira primero el valor que llego y, en su defecto, uno preferido por nombre.
    /// El indice 0 queda solo como ultimo recurso, no como punto de partida.
    /// </summary>
    public static class ComboDefaults
    {
        /// <summary>
        /// Common preferred names for longitudinal bars and stirrups. When passed as preferido,
        /// each one matches any item whose text contains it.
        /// </summary>
        public const string Longitudinal = "5/8";
        public const string Estribo = "3/8";

        public static void Elegir(ComboBox cmb, string valor, string preferido = "")
        {
            if (cmb == null || cmb.Items.Count == 0) return;

            // 1) el valor que llego gana
            if (!string.IsNullOrWhiteSpace(valor))
            {
                // Each item's ToString is compared exactly and case-sensitively. Null items are
                // skipped, and the first match wins.
                for (int i = 0; i < cmb.Items.Count; i++)
                    if (cmb.Items[i]?.ToString() == valor) { cmb.SelectedIndex = i; return; }
            }

            // 2) un preferido por nombre
            if (!string.IsNullOrWhiteSpace(preferido))
            {
                for (int i = 0; i < cmb.Items.Count; i++)
                    if (cmb.Items[i]?.ToString()?.IndexOf(preferido,
                        StringComparison.OrdinalIgnoreCase) >= 0)
                    { cmb.SelectedIndex = i; return; }
            }

            // 3) recurso final
            cmb.SelectedIndex = 0;
        }
    }
}
