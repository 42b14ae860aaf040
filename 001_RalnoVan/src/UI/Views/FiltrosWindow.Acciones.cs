/*
 * The rest of FiltrosWindow: loading the create and views tabs, the parameter values, the
 * transaction wrapper and result notes, and the button handlers the window's XAML names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Autodesk.Revit.DB;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.UI.Views
{
    public partial class FiltrosWindow
    {
        /// <summary>Loads the categories once; those of the model selection start marked.</summary>
        private void CargarCrear()
        {
            // The tab is built only once; later calls return at once, so rows and their handlers
            // are never added twice.
            if (_crearCargado) return;
            // Ids of the categories in the current model selection are read before the rows exist,
            // so matching rows can start marked.
            HashSet<long> sel = CategoriasDeSeleccion();
            List<CategoriaFiltrable> cats;
            using (Espera()) cats = DocumentService.Categorias(_doc);

            // _masivo stays true while the rows are created and subscribed, and the finally resets
            // it even if a row throws, so the flag cannot stay on.
            _masivo = true;
            try
            {
                foreach (CategoriaFiltrable c in cats)
                {
                    // Marcado is set in the initializer, before the handler is attached, so this
                    // initial mark raises no Categoria_PropertyChanged call.
                    var f = new FilaCategoria(c) { Marcado = sel.Contains(c.Id) };
                    f.PropertyChanged += Categoria_PropertyChanged;
                    _categorias.Add(f);
                }
            }
            finally { _masivo = false; }

            // Rows are hidden only through the Filter predicates; _categorias and _parametros keep
            // every row.
            _vistaCategorias = new ListCollectionView(_categorias) { Filter = PasaCategoria };
            LstCategorias.ItemsSource = _vistaCategorias;
            _vistaParametros = new ListCollectionView(_parametros) { Filter = PasaParametro };
            LstParametros.ItemsSource = _vistaParametros;
            // The tab counts as loaded only once both list views are bound.
            _crearCargado = true;
            ActualizarParametros();
        }

        /// <summary>Loads the views and templates that take filters, once.</summary>
        private void CargarVistas()
        {
            // Same once-only guard as CargarCrear, through _vistasCargadas.
            if (_vistasCargadas) return;
            List<VistaDestino> vistas;
            using (Espera()) vistas = DocumentService.Vistas(_doc);
            foreach (VistaDestino v in vistas)
            {
                var f = new FilaVista(v);
                f.PropertyChanged += Vista_PropertyChanged;
                _vistas.Add(f);
            }
            _vistaVistas = new ListCollectionView(_vistas) { Filter = PasaVista };
            DgVistas.ItemsSource = _vistaVistas;
            // The combo lists the localized show-all entry first, then each distinct Tipo once,
            // sorted by the current culture; e.g. types Plano, Alzado, Plano give show-all,
            // Alzado, Plano.
            CmbTipoVista.ItemsSource = new[] { Lang.Get("Filtros_ShowAll") }
                .Concat(vistas.Select(v => v.Tipo).Distinct().OrderBy(t => t, StringComparer.CurrentCulture)).ToList();
            // Index 0 picks the show-all entry at first.
            CmbTipoVista.SelectedIndex = 0;
            _vistasCargadas = true;
        }

        /// <summary>Values of the chosen parameter on the marked categories' elements.</summary>
        private void ActualizarValores()
        {
            ParametroFiltrable? p = ParametroElegido();
            _masivo = true;
            try
            {
                _valores.Clear();
                // String is the fallback when no parameter is chosen; otherwise Valores sets
                // _almacen through its out argument.
                _almacen = StorageType.String;
                if (p is not null)
                {
                    List<ValorParametro> valores;
                    // Values come only from elements of the marked categories.
                    using (Espera()) valores = DocumentService.Valores(_doc, CategoriasMarcadas(), p.Id, out _almacen);
                    // Values read from the model start unmarked; only typed values begin marked.
                    foreach (ValorParametro v in valores) AgregarValor(v, false);
                }
            }
            catch (Exception ex) { Log.Error("CJ_FILTROS valores", ex); }
            finally { _masivo = false; }
            // Operators and preview are refreshed even after a failed read, because the catch only
            // logs, so they match the emptied or partial list.
            LlenarOperadores();
            ActualizarPrevia();
        }

        /// <summary>
        /// Every value row gets Valor_PropertyChanged attached, whether it came from the model or
        /// was typed.
        /// </summary>
        private void AgregarValor(ValorParametro v, bool marcado)
        {
            var f = new FilaValor(v, marcado);
            f.PropertyChanged += Valor_PropertyChanged;
            _valores.Add(f);
        }

        private void BtnAgregarValor_Click(object sender, RoutedEventArgs e)
        {
            // Null or whitespace-only input counts as empty and is ignored.
            string t = TxtValorManual.Text?.Trim() ?? string.Empty;
            if (t.Length == 0) return;
            // A typed value takes the current parameter's storage type and keeps its text as both
            // Texto and Cadena; Manual marks it as not read from the model.
            var v = new ValorParametro { Almacen = _almacen, Texto = t, Cadena = t, Manual = true };
            // When Numero accepts the text, both the double and its rounded int are filled;
            // Math.Round rounds halves to even, so 2.5 gives Entero 2 and 3.5 gives 4.
            if (Numero(t, out double d))
            {
                v.Doble = d;
                v.Entero = (int)Math.Round(d);
            }
            AgregarValor(v, true);
            TxtValorManual.Text = string.Empty;
            ActualizarPrevia();
        }

        /// <summary>
        /// Runs the action in one transaction. On success the summary comes back in largo; on
        /// failure the transaction is rolled back and the error shown.
        /// </summary>
        private bool Ejecutar(string nombre, Func<string> accion, out string largo)
        {
            // An out parameter must be assigned on every path; on failure it comes back empty.
            largo = string.Empty;
            // The using disposes the transaction when the method ends, after the commit or the
            // rollback.
            using var t = new Transaction(_doc, nombre);
            try
            {
                t.Start();
                // A throw from the action or from Commit lands in the catch; the transaction's
                // name also tags the log entry.
                using (Espera()) largo = accion();
                t.Commit();
                // HuboCambios is set only after a successful commit.
                HuboCambios = true;
                return true;
            }
            catch (Exception ex)
            {
                // HasStarted guards the rollback, because Start itself may be what threw.
                if (t.HasStarted()) t.RollBack();
                Log.Error("CJ_FILTROS " + nombre, ex);
                EvvilinDialog.Show(Lang.Get("Filtros_Title"), string.Format(Lang.Get("Filtros_Error"), ex.Message));
                return false;
            }
        }

        /// <summary>Writes the summary; warnings, if any, are also shown in a dialog.</summary>
        private void Avisos(string largo, List<string> avisos)
        {
            // The summary is always written; the dialog also lists the warnings, and appears only
            // when there is at least one.
            TxtResumen.Text = largo;
            if (avisos.Count > 0)
                EvvilinDialog.Show(Lang.Get("Filtros_Title"), largo + Environment.NewLine + Environment.NewLine + Listado(avisos));
        }

        /// <summary>
        /// Ids of the rows that Objetivo picks as the target of an action.
        /// </summary>
        private List<long> IdsObjetivo() => Objetivo().Select(f => f.Id).ToList();

        /// <summary>Selects in the model the elements of the active view that the filters take.</summary>
        private void BtnSeleccionar_Click(object sender, RoutedEventArgs e)
        {
            if (_activa is null) return;
            // A HashSet keeps an element matched by several filters only once, so the count shown
            // is of distinct elements.
            var ids = new HashSet<ElementId>();
            foreach (long id in IdsObjetivo())
                foreach (ElementId el in DocumentService.ElementosDelFiltro(_doc, _activa, id.ParaId()))
                    ids.Add(el);
            // SetElementIds replaces the current model selection with the matched elements.
            _uidoc.Selection.SetElementIds(ids.ToList());
            TxtResumen.Text = string.Format(Lang.Get("Filtros_SelectedN"), ids.Count);
        }

        private void BtnAplicarActiva_Click(object sender, RoutedEventArgs e)
        {
            List<long> ids = IdsObjetivo();
            // An active view that admits filters and at least one target filter are both needed;
            // otherwise the click does nothing.
            if (_activa is null || !_activaAdmite || ids.Count == 0) return;
            var avisos = new List<string>();
            // The appearance and primero are read before the transaction starts and reach
            // AplicarAlVistas through the closure.
            OpcionesAspecto aspecto = Aspecto();
            int primero = ColoresYaUsados(ids);
            if (!Ejecutar(Lang.Get("Filtros_TxApply"), () =>
            {
                // The active view goes in as a one-element array of raw ids; the summary shows n
                // next to the number of filters.
                int n = DocumentService.AplicarAlVistas(_doc, ids, new[] { _activa.Id.Valor() }, aspecto, avisos, primero);
                return string.Format(Lang.Get("Filtros_AppliedN"), ids.Count, n);
            }, out string largo))
                return;
            // Reload and header refresh run only after a commit; on failure Ejecutar has already
            // shown the error.
            Recargar();
            EncabezadoVista();
            Avisos(largo, avisos);
        }

        private void BtnQuitarActiva_Click(object sender, RoutedEventArgs e)
        {
            List<long> ids = IdsObjetivo();
            // Same preconditions as applying to the active view.
            if (_activa is null || !_activaAdmite || ids.Count == 0) return;
            var avisos = new List<string>();
            if (!Ejecutar(Lang.Get("Filtros_TxRemove"), () =>
            {
                int n = DocumentService.QuitarDeVistas(_doc, ids, new[] { _activa.Id.Valor() }, avisos);
                return string.Format(Lang.Get("Filtros_RemovedN"), ids.Count, n);
            }, out string largo))
                return;
            Recargar();
            EncabezadoVista();
            Avisos(largo, avisos);
        }

        /// <summary>Copies each rule filter under the first free name; the copies come back marked.</summary>
        private void BtnDuplicar_Click(object sender, RoutedEventArgs e)
        {
            List<FilaFiltro> filas = Objetivo();
            if (filas.Count == 0) return;
            var nuevos = new List<long>();
            var avisos = new List<string>();
            if (!Ejecutar(Lang.Get("Filtros_TxDuplicate"), () =>
            {
                // Names in use are compared with PatronFiltro.Comparador, and each new name joins
                // the set at once, so two copies made in one run never get the same name.
                var usados = new HashSet<string>(_filas.Select(f => f.Nombre), PatronFiltro.Comparador);
                foreach (FilaFiltro f in filas)
                {
                    // A row whose element is not a ParameterFilterElement is skipped with a
                    // warning instead of failing the whole transaction.
                    if (_doc.GetElement(f.Id.ParaId()) is not ParameterFilterElement pf)
                    {
                        avisos.Add(f.Nombre + ": " + Lang.Get("Filtros_StSelectionName"));
                        continue;
                    }
                    string nombre = PatronFiltro.Unico(f.Nombre, usados);
                    usados.Add(nombre);
                    // A filter with no element rule is copied with its categories only; otherwise
                    // the rule goes along.
                    ElementFilter? regla = pf.GetElementFilter();
                    ParameterFilterElement copia = regla is null
                        ? ParameterFilterElement.Create(_doc, nombre, pf.GetCategories())
                        : ParameterFilterElement.Create(_doc, nombre, pf.GetCategories(), regla);
                    nuevos.Add(copia.Id.Valor());
                }
                return string.Format(Lang.Get("Filtros_DuplicatedN"), nuevos.Count);
            }, out string largo))
                return;
            // Existing marks are cleared first, so that after the reload only the copies stand
            // marked.
            Marcar(_filas, false);
            Recargar(nuevos);
            Avisos(largo, avisos);
        }

        private void BtnEliminar_Click(object sender, RoutedEventArgs e)
        {
            List<FilaFiltro> filas = Objetivo();
            if (filas.Count == 0) return;
            // Deleting needs a confirmation that lists every filter's name; cancelling leaves the
            // model untouched.
            if (!EvvilinDialog.Confirm(Lang.Get("Filtros_Title"),
                                       string.Format(Lang.Get("Filtros_ConfirmDelete"), filas.Count) + Environment.NewLine + Listado(filas.Select(f => f.Nombre)),
                                       Lang.Get("Filtros_Delete"), Lang.Get("Filtros_Cancel")))
                return;
            if (!Ejecutar(Lang.Get("Filtros_TxDelete"), () =>
            {
                // All deletions share one transaction, so if any one fails, every deletion is
                // rolled back.
                foreach (FilaFiltro f in filas) _doc.Delete(f.Id.ParaId());
                return string.Format(Lang.Get("Filtros_DeletedN"), filas.Count);
            }, out string largo))
                return;
            Recargar();
            EncabezadoVista();
            // Deleting collects no warnings, so the empty list means only the summary is written.
            Avisos(largo, new List<string>());
        }

        /// <summary>A name edited in the grid is written to the filter when it is valid and free.</summary>
        private void DgFiltros_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Only committed edits of the name column are handled; cancelled edits and other
            // columns pass through.
            if (e.EditAction != DataGridEditAction.Commit || e.Column != ColNombre) return;
            if (e.Row.Item is not FilaFiltro f || e.EditingElement is not TextBox tb) return;
            string nuevo = tb.Text?.Trim() ?? string.Empty;
            // A name that is unchanged after trimming writes nothing.
            if (nuevo == f.Info.Nombre) return;
            // The edited row is left out, so its own name does not count as taken.
            bool ocupado = _filas.Any(o => o.Id != f.Id && PatronFiltro.Comparador.Equals(o.Info.Nombre, nuevo));
            if (!PatronFiltro.Valido(nuevo) || ocupado)
            {
                // Cancelling the edit and resetting the text keeps the old name in the cell; the
                // message checks the taken case first, then the invalid one.
                e.Cancel = true;
                tb.Text = f.Info.Nombre;
                EvvilinDialog.Show(Lang.Get("Filtros_Title"),
                                   Lang.Get(ocupado ? "Filtros_StDuplicate" : "Filtros_StInvalid"));
                return;
            }
            if (Ejecutar(Lang.Get("Filtros_TxRename"), () =>
            {
                // If Revit refuses the name, Ejecutar rolls back and the row keeps its old
                // Info.Nombre.
                _doc.GetElement(f.Id.ParaId()).Name = nuevo;
                return string.Format(Lang.Get("Filtros_RenamedN"), 1);
            }, out string largo))
            {
                // The row's name changes only after the commit, so the grid matches the model.
                f.Info.Nombre = nuevo;
                TxtResumen.Text = largo;
                ActualizarRenombrado();
            }
        }

        /// <summary>Marks the rename rows whose name contains the search text.</summary>
        private void BtnMarcarCoincidencias_Click(object sender, RoutedEventArgs e)
        {
            OpcionesRenombrado op = OpcionesRen();
            // An empty search marks nothing, and an invalid pattern returns quietly before
            // Regex.IsMatch could throw on it.
            if (op.Buscar.Length == 0) return;
            if (op.UsarRegex && !PatronFiltro.RegexValido(op.Buscar)) return;
            var opciones = op.DistinguirMayusculas ? System.Text.RegularExpressions.RegexOptions.None
                                                   : System.Text.RegularExpressions.RegexOptions.IgnoreCase;
            // Plain text is escaped so that characters such as a dot match literally; e.g.
            // searching A.1 without regex matches A.1 but not AX1.
            string patron = op.UsarRegex ? op.Buscar : System.Text.RegularExpressions.Regex.Escape(op.Buscar);
            // Only the rows that pass _vistaRen's filter are tested.
            Marcar(_vistaRen.Cast<FilaFiltro>().Where(f => System.Text.RegularExpressions.Regex.IsMatch(f.Nombre, patron, opciones)), true);
        }

        /// <summary>Writes the Ok proposals; the renamed filters stay marked.</summary>
        private void BtnRenombrar_Click(object sender, RoutedEventArgs e)
        {
            // Only proposals in state Ok are written; the rest stay as they are.
            List<PropuestaRenombrado> listas = _propuestas.Where(p => p.Estado == EstadoRenombrado.Ok).ToList();
            if (listas.Count == 0) return;
            var avisos = new List<string>();
            if (!Ejecutar(Lang.Get("Filtros_TxRename"), () =>
            {
                int n = 0;
                foreach (PropuestaRenombrado p in listas)
                {
                    // Each rename has its own try, so a refused name becomes a warning while the
                    // others still commit; n counts only the successes.
                    try { _doc.GetElement(p.Id.ParaId()).Name = p.Nuevo; n++; }
                    catch (Exception ex) { avisos.Add(p.Actual + ": " + ex.Message); }
                }
                return string.Format(Lang.Get("Filtros_RenamedN"), n);
            }, out string largo))
                return;
            Recargar();
            Avisos(largo, avisos);
        }

        private void BtnMarcarVistaActiva_Click(object sender, RoutedEventArgs e)
        {
            if (_activa is null) return;
            // Rows are matched against the active view's raw id value.
            long id = _activa.Id.Valor();
            MarcarVistas(_vistas.Where(v => v.V.Id == id), true, true);
        }
    }
}
