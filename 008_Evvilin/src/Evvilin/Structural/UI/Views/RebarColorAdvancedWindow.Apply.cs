/*
 * The parameter and value lists and the buttons of the rebar colouring window. CargarParametros
 * lists the instance or type parameters of the bars (without the identity ones in Excluidos) and
 * CargarValores groups the bars visible in the active view by that parameter's text, one row and
 * one palette colour per value. Applying overrides each ticked value's bars in the active view
 * inside one transaction, remembering their previous settings so RestaurarPrevios can put them
 * back. The setup buttons save, copy and delete named setups through ConfigFileWriter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Evvilin.Structural.Localization;
using Color = System.Windows.Media.Color;

namespace Evvilin.Structural.UI.Views
{
    public partial class RebarColorAdvancedWindow
    {
        /// <summary>
        /// Looks up the text under the key, fills it with args, and shows it owned by this window
        /// and titled with the window's title.
        /// </summary>
        private void Aviso(string clave, params object[] args) =>
            MessageBox.Show(this, string.Format(Lang.Get(clave), args), Title);

        /// <summary>
        /// Gives the display text of a parameter, or null when the parameter is missing or has no
        /// value. Unit-formatted text from AsValueString comes first. When that is null, the raw
        /// value is used, and a double keeps at most three decimals in the current culture, for
        /// example 2.5 gives "2.5".
        /// </summary>
        private static string Texto(Parameter p)
        {
            if (p == null || !p.HasValue) return null;
            switch (p.StorageType)
            {
                case StorageType.String: return p.AsString();
                case StorageType.ElementId: return p.AsValueString() ?? p.AsElementId().ToString();
                case StorageType.Integer: return p.AsValueString() ?? p.AsInteger().ToString();
                case StorageType.Double: return p.AsValueString() ?? p.AsDouble().ToString("0.###");
                default: return null;
            }
        }

        /// <summary>
        /// Offers the parameter names found on a sample of bars, then reloads the values. The
        /// preferred name is reselected when it is still listed.
        /// </summary>
        private void CargarParametros(string preferido)
        {
            bool deTipo = rbType.IsChecked == true;
            var nombres = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only the first 200 elements Barras yields are sampled, so a parameter found only on
            // later bars is not offered.
            foreach (Element barra in Barras(_doc, null).Take(200))
            {
                // For type parameters the bar's type is read instead of the bar. GetElement gives
                // null for an id with no element, and such bars are skipped.
                Element fuente = deTipo ? _doc.GetElement(barra.GetTypeId()) : barra;
                if (fuente == null) continue;
                foreach (Parameter p in fuente.Parameters)
                {
                    // Parameters without a definition are left out, and so are parameters whose id
                    // matches an entry of Excluidos. The SortedSet ignores case, so "Mark" and
                    // "MARK" end up as one name.
                    if (p.Definition == null || Excluidos.Any(b => p.Id.Value == (long)b)) continue;
                    nombres.Add(p.Definition.Name);
                }
            }

            // The flag marks the ItemsSource and SelectedItem changes as made here rather than by
            // the user. The finally clears it even if setting them throws. The values are then
            // loaded once, explicitly.
            _cargando = true;
            try
            {
                var lista = nombres.Select(n => new ParametroAcero(n, deTipo)).ToList();
                cbRebarParameter.ItemsSource = lista;
                // The match on preferido is case-sensitive, unlike the set above, so a name that
                // differs only in case falls back to the first entry. With no names at all,
                // nothing is selected.
                cbRebarParameter.SelectedItem = lista.FirstOrDefault(p => p.Nombre == preferido) ?? lista.FirstOrDefault();
            }
            finally
            {
                _cargando = false;
            }
            CargarValores();
        }

        /// <summary>
        /// The rows are cleared first, so with no parameter chosen the list stays empty. Bars whose
        /// value is null are grouped under the empty string, so they form one row.
        /// </summary>
        private void CargarValores()
        {
            _items.Clear();
            if (!(cbRebarParameter.SelectedItem is ParametroAcero parametro)) return;
            View vista = _uidoc.ActiveView;
            var cache = new Dictionary<long, string>();
            // Barras gets the active view only when it can take colours; otherwise it gets null.
            var grupos = Barras(_doc, AdmiteColores(vista) ? vista : null)
                .GroupBy(b => Valor(b, parametro, cache) ?? string.Empty)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Colours are handed out by row position, wrapping round the palette. With a palette
            // of n colours, row n+1 reuses the first colour. Because rows are sorted, a new value
            // shifts the colours of every row after it.
            for (int i = 0; i < grupos.Count; i++)
                _items.Add(new RebarColorItem { Value = grupos[i].Key, Cantidad = grupos[i].Count(), WpfColor = Paleta[i % Paleta.Length] });
        }

        private void BtnAddFilters_Click(object sender, RoutedEventArgs e)
        {
            View vista = _uidoc.ActiveView;
            if (!AdmiteColores(vista)) { Aviso("RC_VistaNoAdmite"); return; }
            if (!(cbRebarParameter.SelectedItem is ParametroAcero parametro)) { Aviso("RC_SinParametros"); return; }
            // Group keys are unique, so ToDictionary meets no duplicate Value here.
            var elegidos = _items.Where(i => i.IsSelected).ToDictionary(i => i.Value, i => i.WpfColor);
            if (elegidos.Count == 0) { Aviso("RC_SeleccionaValores"); return; }

            var cache = new Dictionary<long, string>();
            ElementId solido = PatronSolido(_doc);
            int barras = 0;
            using (var tx = new Transaction(_doc, Lang.Get("RebarColor_Tx")))
            {
                tx.Start();
                foreach (Element barra in Barras(_doc, vista))
                {
                    // Null values map to the empty string, as in CargarValores, so a ticked empty
                    // row colours the bars that have no value.
                    if (!elegidos.TryGetValue(Valor(barra, parametro, cache) ?? string.Empty, out Color color)) continue;
                    // Only the first saved override of a bar is kept. After two applies, restoring
                    // therefore brings back the settings from before any colouring, not the first
                    // colouring.
                    if (!_previos.ContainsKey(barra.Id)) _previos[barra.Id] = vista.GetElementOverrides(barra.Id);
                    vista.SetElementOverrides(barra.Id, Ajustes(color, solido));
                    barras++;
                }
                // If anything throws before this line, disposing the uncommitted transaction rolls
                // its changes back.
                tx.Commit();
            }
            SoltarSeleccionDeAcero();
            // The second message gets the number of bars coloured and the number of values ticked.
            if (barras == 0) Aviso("RC_NoSeAplico");
            else Aviso("RebarColor_Aplicados", barras, elegidos.Count);
        }

        /// <summary>
        /// Writes the saved overrides back into whatever view is active now, in one transaction.
        /// When nothing is saved, or the view cannot take colours, nothing happens and _previos is
        /// kept.
        /// </summary>
        private void RestaurarPrevios()
        {
            View vista = _uidoc.ActiveView;
            if (_previos.Count == 0 || !AdmiteColores(vista)) return;
            using (var tx = new Transaction(_doc, Lang.Get("RebarColor_TxRestablecer")))
            {
                tx.Start();
                foreach (var previo in _previos) vista.SetElementOverrides(previo.Key, previo.Value);
                tx.Commit();
            }
            // Clearing after the commit makes a second restore do nothing.
            _previos.Clear();
        }

        private void BtnRestore_Click(object sender, RoutedEventArgs e)
        {
            // The count is read first because RestaurarPrevios empties _previos.
            int cuantas = _previos.Count;
            RestaurarPrevios();
            Aviso("RebarColor_Restablecidas", cuantas);
        }

        private void BtnSaveConfig_Click(object sender, RoutedEventArgs e)
        {
            if (!(cbRebarParameter.SelectedItem is ParametroAcero parametro)) { Aviso("RC_NadaQueGuardar"); return; }
            var elegidos = _items.Where(i => i.IsSelected).ToDictionary(i => i.Value, i => i.WpfColor);
            if (elegidos.Count == 0) { Aviso("RC_NadaQueGuardar"); return; }
            // Without a selected setup, the parameter's name becomes the setup name. An existing
            // setup of the same name is replaced, and its date is reset to now.
            string nombre = ConfiguracionSeleccionada() ?? parametro.Nombre;
            _configuraciones[nombre] = new RebarColorConfiguration
            {
                Name = nombre,
                ParameterName = parametro.Nombre,
                IsTypeParameter = parametro.DeTipo,
                KeepOverrides = chkKeepOverrides.IsChecked == true,
                CreatedDate = DateTime.Now,
                Items = elegidos
            };
            // The setups are written out, then the list is refreshed with the saved name selected.
            GuardarConfiguraciones();
            RefrescarConfiguraciones(nombre);
            Aviso("RebarColor_Guardada", nombre);
        }

        private void BtnCopyConfig_Click(object sender, RoutedEventArgs e)
        {
            string nombre = ConfiguracionSeleccionada();
            if (nombre == null || !_configuraciones.TryGetValue(nombre, out RebarColorConfiguration cfg)) { Aviso("RC_EligeConfiguracion"); return; }
            // The copy suffix is appended again until the name is free. For a setup "A" with
            // suffix S, this gives "AS", then "ASS" if "AS" exists.
            string copia = nombre + Lang.Get("RebarColor_SufijoCopia");
            while (_configuraciones.ContainsKey(copia)) copia += Lang.Get("RebarColor_SufijoCopia");
            _configuraciones[copia] = new RebarColorConfiguration
            {
                Name = copia,
                ParameterName = cfg.ParameterName,
                IsTypeParameter = cfg.IsTypeParameter,
                KeepOverrides = cfg.KeepOverrides,
                CreatedDate = DateTime.Now,
                Items = new Dictionary<string, Color>(cfg.Items)
            };
            GuardarConfiguraciones();
            RefrescarConfiguraciones(copia);
            Aviso("RebarColor_Copiada", copia);
        }

        private void BtnDeleteConfig_Click(object sender, RoutedEventArgs e)
        {
            string nombre = ConfiguracionSeleccionada();
            // Remove gives false for an unknown name, which shows the same prompt as having no
            // selection.
            if (nombre == null || !_configuraciones.Remove(nombre)) { Aviso("RC_EligeConfiguracion"); return; }
            GuardarConfiguraciones();
            RefrescarConfiguraciones(null);
            Aviso("RebarColor_Eliminada", nombre);
        }
    }
}
