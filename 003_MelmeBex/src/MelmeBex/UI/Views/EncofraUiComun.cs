/*
 * Helpers shared by the encofra windows. CargarTipos fills the wall and floor combos from
 * EncofraFlujo and preselects a default in each. Mostrar turns a modelling result into one summary
 * line and shows it as information or as a warning.
 */
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using MelmeBex.Helpers.EncofraModelado;
using MelmeBex.Localization;
using MelmeBex.Models.EncofraModelado;
using static Diagnostics2.Dialogs;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Ayudantes compartidos entre las ventanas de encofra — evita duplicar la carga de combos
    /// y la generación del mensaje resumen.
    /// </summary>
    internal static class EncofraUiComun
    {
        public static void CargarTipos(ComboBox muros, ComboBox suelos)
        {
            // The type sequence is turned into a list once, so the combo and the default search
            // use the same items.
            System.Collections.Generic.List<EncofraTipoItem> tiposMuro = EncofraFlujo.TiposMuro.ToList();
            muros.ItemsSource = tiposMuro;
            muros.SelectedItem = Preferido(tiposMuro);

            System.Collections.Generic.List<EncofraTipoItem> tiposSuelo = EncofraFlujo.TiposSuelo.ToList();
            suelos.ItemsSource = tiposSuelo;
            suelos.SelectedItem = Preferido(tiposSuelo);
        }

        /// <summary>
        /// Every name is searched for ENCOFRA first, case-insensitively, and only then for TARRAJE.
        /// For example, in ["Muro 20", "Tarrajeo 2cm", "Encofrado A"] the pick is "Encofrado A". If
        /// neither text appears, the first item is used, and an empty list gives no selection.
        /// </summary>
        private static EncofraTipoItem Preferido(System.Collections.Generic.List<EncofraTipoItem> lista)
        {
            if (lista.Count == 0) return null;
            foreach (EncofraTipoItem t in lista)
                if (t.Nombre.IndexOf("ENCOFRA", System.StringComparison.OrdinalIgnoreCase) >= 0) return t;
            foreach (EncofraTipoItem t in lista)
                if (t.Nombre.IndexOf("TARRAJE", System.StringComparison.OrdinalIgnoreCase) >= 0) return t;
            return lista[0];
        }

        public static void Mostrar(EncofraModeladoResultado r, string titulo)
        {
            // A null result shows nothing; a successful one gets the information dialog, any other
            // the warning dialog.
            if (r == null) return;
            if (r.Exito) ShowInfo(Resumen(r), titulo);
            else Warning(Resumen(r), titulo);
        }

        public static string Resumen(EncofraModeladoResultado r)
        {
            if (r == null) return Lang.Get("Common_Ready");
            // A failure that carries its own message shows only that message; a failure with a
            // blank message falls through to the counts.
            if (!r.Exito && !string.IsNullOrWhiteSpace(r.Mensaje)) return r.Mensaje;
            string s = string.Format(CultureInfo.CurrentCulture, Lang.Get("EncofraM_Summary"),
                r.Creados, r.AreaTotalM2, r.Recortes, r.CarasOmitidas);
            // Each extra count is appended with " · " only when it is above zero, and after them
            // every warning from Avisos is appended in order.
            if (r.Reemplazadas > 0) s += " · " + string.Format(CultureInfo.CurrentCulture, Lang.Get("EncofraM_Replaced"), r.Reemplazadas);
            if (r.Duplicadas > 0) s += " · " + string.Format(CultureInfo.CurrentCulture, Lang.Get("EncofraM_Skipped"), r.Duplicadas);
            if (r.CarasLiberadas > 0) s += " · " + string.Format(CultureInfo.CurrentCulture, Lang.Get("EncofraM_TopFaceSkipped"), r.CarasLiberadas);
            if (r.ChoquesResueltos > 0) s += " · " + string.Format(CultureInfo.CurrentCulture, Lang.Get("EncofraM_ChoquesResueltos"), r.ChoquesResueltos);
            if (r.ChoquesPendientes > 0) s += " · " + string.Format(CultureInfo.CurrentCulture, Lang.Get("EncofraM_ChoquesPendientes"), r.ChoquesPendientes);
            foreach (string a in r.Avisos) s += " · " + a;
            return s;
        }
    }
}
