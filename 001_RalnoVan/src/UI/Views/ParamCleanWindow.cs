/*
 * Shows the parameter candidates from a snapshot as checkable rows and lets the user narrow them
 * by text, origin and unused status. When the dialog closes with a true result, the checked
 * candidates are available through Elegidos. Each row wraps one ParamCandidato and raises a change
 * event when its mark flips. The window listens to every row and recounts the marks, which keeps
 * the delete button's label and enabled state current. Filtering runs through the default
 * collection view, so the bulk buttons touch only rows that pass the filters, while Elegidos reads
 * every row, hidden ones included.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// Filtro y borrado de parámetros. Lista única plana; se borra lo que esté marcado en la
    /// casilla de la izquierda.
    /// </summary>
    public partial class ParamCleanWindow : Window
    {
        /// <summary>
        /// Holds every row for the dialog's lifetime; no row is added or removed after
        /// construction, so the handlers attached in the constructor cover them all.
        /// </summary>
        private readonly ObservableCollection<Fila> _filas;
        private readonly ICollectionView _vista;

        internal ParamCleanWindow(ParamCleanSnapshot snap)
        {
            InitializeComponent();

            // Rows are ordered by the origin enum, then by family with null sorted as empty, then
            // by name ignoring case in the current culture.
            _filas = new ObservableCollection<Fila>(
                snap.Parametros
                    .OrderBy(p => p.Origen)
                    .ThenBy(p => p.Familia ?? string.Empty)
                    .ThenBy(p => p.Nombre, StringComparer.CurrentCultureIgnoreCase)
                    .Select(p => new Fila(p)));
            // Every mark change recounts all rows, so a bulk button over n visible rows can
            // trigger n full recounts.
            foreach (var f in _filas)
                f.PropertyChanged += (_, _) => Refrescar();

            _vista = CollectionViewSource.GetDefaultView(_filas);
            _vista.Filter = Pasa;
            DgParametros.ItemsSource = _vista;

            // The item order must match the switch in Pasa: index 0 shows all, 1 project, 2
            // family, 3 global.
            CmbOrigen.ItemsSource = new[]
            {
                Lang.Get("ParamClean_FilterAll"),
                Lang.Get("ParamClean_OriginProject"),
                Lang.Get("ParamClean_OriginFamily"),
                Lang.Get("ParamClean_OriginGlobal"),
            };
            CmbOrigen.SelectedIndex = 0;

            // Sets the initial label from the default marks, e.g. 4 unused rows without
            // EsDeEvvilin give a count of 4 and an enabled button.
            Refrescar();
        }

        /// <summary>
        /// Los parámetros marcados para borrar.
        /// </summary>
        internal List<ParamCandidato> Elegidos => _filas
            .Where(f => f.Marcado)
            .Select(f => f.Candidato)
            .ToList();

        /// <summary>
        /// Filter predicate for the view; all three tests must pass. The text test is a
        /// case-insensitive substring match on name, family or module after trimming, so a blank or
        /// all-space query passes every row.
        /// </summary>
        private bool Pasa(object o)
        {
            if (!(o is Fila f)) return false;

            if (ChkSinUso.IsChecked == true && !f.Candidato.SinUso) return false;

            switch (CmbOrigen.SelectedIndex)
            {
                case 1: if (f.Candidato.Origen != ParamOrigen.Proyecto) return false; break;
                case 2: if (f.Candidato.Origen != ParamOrigen.Familia) return false; break;
                case 3: if (f.Candidato.Origen != ParamOrigen.Global) return false; break;
            }

            string q = TxtBuscar.Text.Trim();
            return q.Length == 0 ||
                   f.Nombre.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                   f.Familia.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                   f.Modulo.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Filas visibles tras el filtro. Los botones de marcado actúan sobre lo visible.
        /// </summary>
        private IEnumerable<Fila> Visibles() => _vista.Cast<Fila>();

        /// <summary>
        /// Counts marks across all rows, hidden ones too, so the label matches what Elegidos will
        /// return rather than what the grid shows.
        /// </summary>
        private void Refrescar()
        {
            int n = _filas.Count(f => f.Marcado);
            BtnEliminar.Content = string.Format(Lang.Get("ParamClean_GoN"), n);
            BtnEliminar.IsEnabled = n > 0;
        }

        // ================================================================== Eventos

        private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e)
        {
            PhBuscar.Visibility = TxtBuscar.Text.Length == 0
                ? Visibility.Visible : Visibility.Collapsed;
            // _vista is null until the constructor assigns it, so the ?. keeps an early text
            // change from throwing.
            _vista?.Refresh();
        }

        private void Filtro_Changed(object sender, RoutedEventArgs e) => _vista?.Refresh();

        private void BtnMarcarSinUso_Click(object sender, RoutedEventArgs e)
        {
            // Visible rows that are not SinUso are unmarked, not left as they were; hidden rows
            // keep their marks.
            foreach (var f in Visibles()) f.Marcado = f.Candidato.SinUso;
        }

        private void BtnAjenos_Click(object sender, RoutedEventArgs e)
        {
            // Marks visible rows without EsDeEvvilin and unmarks those that have it.
            foreach (var f in Visibles()) f.Marcado = !f.Candidato.EsDeEvvilin;
        }

        private void BtnTodos_Click(object sender, RoutedEventArgs e)
        {
            foreach (var f in Visibles()) f.Marcado = true;
        }

        private void BtnNinguno_Click(object sender, RoutedEventArgs e)
        {
            foreach (var f in Visibles()) f.Marcado = false;
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnEliminar_Click(object sender, RoutedEventArgs e)
        {
            DgParametros.CommitEdit();   // por si hay edición de celda en curso
            var elegidos = Elegidos;
            // The button is disabled at zero marks, but the list is checked again here after the
            // commit.
            if (elegidos.Count == 0) return;

            // Dos razones para pedir confirmación: los que están en uso y los que son de Evvilin.
            int enUso = elegidos.Count(c => c.Usos > 0);
            // Only Usos above zero counts as in use, so a negative (unknown) count alone does not
            // prompt. Modules are deduplicated: two chosen rows from one module list it once,
            // while the count passed alongside is 2.
            var ajenos = elegidos.Where(c => c.EsDeEvvilin).Select(c => c.Modulo).Distinct().ToList();

            if (enUso > 0 || ajenos.Count > 0)
            {
                var razones = new List<string>();
                if (enUso > 0)
                    razones.Add(string.Format(Lang.Get("ParamClean_ConfirmInUse"), enUso));
                if (ajenos.Count > 0)
                {
                    razones.Add(string.Format(Lang.Get("ParamClean_SumEvvilin"),
                        elegidos.Count(c => c.EsDeEvvilin), string.Join(", ", ajenos)));
                    razones.Add(Lang.Get("ParamClean_WarnEvvilin"));
                }
                // The general warning always comes last, and the message joins the reasons with
                // blank lines.
                razones.Add(Lang.Get("ParamClean_Warn"));

                // If the confirmation returns false the dialog stays open with all marks intact.
                if (!EvvilinDialog.Confirm(Title,
                        string.Join("\n\n", razones),
                        string.Format(Lang.Get("ParamClean_GoN"), elegidos.Count),
                        Lang.Get("ParamClean_Cancel")))
                    return;
            }

            DialogResult = true;
            Close();
        }

        // ================================================================== Fila

        /// <summary>
        /// Fila de la lista. Marcados por defecto: sin uso y que no son de Evvilin.
        /// </summary>
        internal sealed class Fila : INotifyPropertyChanged
        {
            private bool _marcado;

            internal Fila(ParamCandidato c)
            {
                Candidato = c;
                _marcado = c.SinUso && !c.EsDeEvvilin;
            }

            internal ParamCandidato Candidato { get; }

            public string Nombre => Candidato.Nombre;

            /// <summary>
            /// Any origin other than family or global is shown as project.
            /// </summary>
            public string Origen =>
                Candidato.Origen == ParamOrigen.Familia ? Lang.Get("ParamClean_OriginFamily") :
                Candidato.Origen == ParamOrigen.Global  ? Lang.Get("ParamClean_OriginGlobal") :
                                                          Lang.Get("ParamClean_OriginProject");

            public string Familia => Candidato.Familia ?? string.Empty;

            public string Dato => Candidato.TipoEtiqueta;

            public string Vinculacion => Candidato.Vinculacion;

            public string Categorias
            {
                get
                {
                    // One or two categories are listed by name; three or more collapse to a
                    // counted label, e.g. five categories give the ParamClean_NCategories text
                    // with 5.
                    int n = Candidato.Categorias.Count;
                    if (n == 0) return string.Empty;
                    return n <= 2
                        ? string.Join(", ", Candidato.Categorias.Select(c => c.Nombre))
                        : string.Format(Lang.Get("ParamClean_NCategories"), Candidato.Categorias.Count);
                }
            }

            /// <summary>"?" cuando no se conoce el número de usos.</summary>
            public string UsosTexto => Candidato.Usos < 0 ? "?"
                : Candidato.Usos >= 500 ? "500+"
                : Candidato.Usos.ToString();

            /// <summary>
            /// Sorting uses the raw count rather than the text, so "500+" orders above 499 and
            /// unknown (negative) counts sort below zero.
            /// </summary>
            public int UsosOrden => Candidato.Usos;

            public string Modulo => Candidato.Modulo;

            /// <summary>Marcado para borrar.</summary>
            public bool Marcado
            {
                get => _marcado;
                // Raising only on a real change keeps bulk buttons from recounting for rows
                // already at the target value.
                set { if (_marcado == value) return; _marcado = value; Avisar(); }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// CallerMemberName supplies "Marcado" from the setter, which the grid's CheckBox
            /// binding needs to show marks set by the buttons.
            /// </summary>
            private void Avisar([System.Runtime.CompilerServices.CallerMemberName] string p = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        }
    }
}
