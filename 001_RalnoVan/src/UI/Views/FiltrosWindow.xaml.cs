/*
 * Drives a filter-management window whose four tabs share one collection of filter rows. The tabs
 * list and mark filters, create filters from marked categories, a parameter and its values,
 * batch-rename the marked filters, and apply or remove the marked filters on chosen views with
 * appearance options. Model work is handed to DocumentService and PatronFiltro; this class gathers
 * control state, builds previews and reloads rows after each change. Two flags coordinate the
 * handlers: _listo stays false until construction ends, and _masivo silences per-row notifications
 * during bulk changes, after which the caller runs one refresh. Marks on filter rows are the
 * shared selection the rename and views tabs act on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// Administrador de filtros de vista: listado y marca, alta desde categorías y un parámetro,
    /// renombrado en lote y aplicación o retiro en las vistas elegidas, con su aspecto.
    /// </summary>
    public partial class FiltrosWindow : Window
    {
        // Pestañas, en el orden de la ventana.
        internal const int PestanaFiltros = 0;
        internal const int PestanaCrear = 1;
        internal const int PestanaRenombrar = 2;
        /// <summary>
        /// PestanaVistas is also the upper bound the constructor clamps the requested tab to, so
        /// these indices must follow the order of the TabItems in the window.
        /// </summary>
        internal const int PestanaVistas = 3;

        /// <summary>
        /// Number of names Listado shows before the rest collapse into one count line.
        /// </summary>
        private const int MaxListado = 12;

        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        /// <summary>
        /// Null when the document has no active view; code that uses it checks it or _activaAdmite
        /// first.
        /// </summary>
        private readonly View? _activa;
        /// <summary>
        /// Computed once in the constructor. It enables the active-view buttons and the
        /// apply-on-create box, and ColoresYaUsados returns 0 when it is false.
        /// </summary>
        private readonly bool _activaAdmite;

        internal bool HuboCambios { get; private set; }

        // ---- pestañas de filtros y renombrado ----------------------------------------
        private readonly ObservableCollection<FilaFiltro> _filas = new();
        /// <summary>
        /// Two independent views over the same _filas, so searching in the rename tab does not
        /// change the list in the filters tab. Marks stay shared because they live on the rows
        /// themselves.
        /// </summary>
        private readonly ListCollectionView _vistaGestor;
        private readonly ListCollectionView _vistaRen;
        /// <summary>
        /// Proposals from PatronFiltro.Renombrar, aligned by index with the list MarcadosEnOrden
        /// returned at the last refresh. It is replaced with an empty list when the regex is
        /// invalid.
        /// </summary>
        private List<PropuestaRenombrado> _propuestas = new();

        // ---- pestaña crear -----------------------------------------------------------
        private readonly ObservableCollection<FilaCategoria> _categorias = new();
        private readonly ObservableCollection<FilaParametro> _parametros = new();
        private readonly ObservableCollection<FilaValor> _valores = new();
        private readonly ObservableCollection<FilaPrevia> _previa = new();
        private ListCollectionView? _vistaCategorias;
        private ListCollectionView? _vistaParametros;
        /// <summary>
        /// Storage type of the chosen parameter. LlenarOperadores picks the operator list from it,
        /// and the String default gives the text operators.
        /// </summary>
        private StorageType _almacen = StorageType.String;
        private ForgeTypeId? _unidad;
        /// <summary>
        /// Crear_Changed does nothing until this is true, so control changes made before the create
        /// tab is loaded build no preview.
        /// </summary>
        private bool _crearCargado;
        /// <summary>
        /// Set while ActualizarParametros refills the list, so the selection changes the refill
        /// causes do not each call ActualizarValores.
        /// </summary>
        private bool _cargandoParametros;

        // ---- pestaña vistas ----------------------------------------------------------
        private readonly ObservableCollection<FilaVista> _vistas = new();
        private ListCollectionView? _vistaVistas;
        private bool _vistasCargadas;

        // ---- estado común ------------------------------------------------------------
        private bool _masivo;
        /// <summary>
        /// False during construction and during RestablecerRenombrado, so handlers fired by setting
        /// control values skip their refreshes.
        /// </summary>
        private bool _listo;

        internal FiltrosWindow(UIDocument uidoc, int pestana)
        {
            InitializeComponent();

            _uidoc   = uidoc;
            _doc     = uidoc.Document;
            _activa  = uidoc.ActiveView;
            _activaAdmite = _activa is not null && DocumentService.EsVistaConFiltros(_activa);

            _vistaGestor = new ListCollectionView(_filas) { Filter = PasaGestor };
            DgFiltros.ItemsSource = _vistaGestor;
            _vistaRen = new ListCollectionView(_filas) { Filter = PasaRenombrar };
            DgRenombrar.ItemsSource = _vistaRen;

            DgValores.ItemsSource = _valores;
            DgPrevia.ItemsSource  = _previa;

            // PasaGestor's index switch relies on this order: 0 all, 1 unused, 2 on the active
            // view, 3 rule filters, 4 selection filters.
            CmbVer.ItemsSource = new[]
            {
                Lang.Get("Filtros_ShowAll"), Lang.Get("Filtros_ShowUnused"),
                Lang.Get("Filtros_ShowActive"), Lang.Get("Filtros_ShowRules"),
                Lang.Get("Filtros_ShowSelection")
            };
            CmbVer.SelectedIndex = 0;

            // Omitir is index 0, so existing names are skipped unless the user chooses to update
            // their rules.
            CmbSiExiste.ItemsSource = new[]
            {
                new Opcion<SiExisteFiltro>(SiExisteFiltro.Omitir,          Lang.Get("Filtros_ExistsSkip")),
                new Opcion<SiExisteFiltro>(SiExisteFiltro.ActualizarReglas, Lang.Get("Filtros_ExistsUpdate"))
            };
            CmbSiExiste.SelectedIndex = 0;

            CmbRenCaso.ItemsSource = new[]
            {
                new Opcion<CasoRenombrado>(CasoRenombrado.SinCambio,  Lang.Get("Filtros_CaseKeep")),
                new Opcion<CasoRenombrado>(CasoRenombrado.Mayusculas, Lang.Get("Filtros_CaseUpper")),
                new Opcion<CasoRenombrado>(CasoRenombrado.Minusculas, Lang.Get("Filtros_CaseLower")),
                new Opcion<CasoRenombrado>(CasoRenombrado.Titulo,     Lang.Get("Filtros_CaseTitle"))
            };
            CmbRenCaso.SelectedIndex = 0;

            // True puts the number at the start of the name and false at the end; index 0 selects
            // the start.
            CmbRenPosicion.ItemsSource = new[]
            {
                new Opcion<bool>(true,  Lang.Get("Filtros_NumberStart")),
                new Opcion<bool>(false, Lang.Get("Filtros_NumberEnd"))
            };
            CmbRenPosicion.SelectedIndex = 0;

            // Runs before anything reads Operador, and gives the combo the text operators of the
            // String default.
            LlenarOperadores();
            EncabezadoVista();
            // Recargar runs while _listo is still false, so TrasMarcar only writes the summary
            // here. The three updates below then run once, with _listo true.
            Recargar();

            _listo = true;
            ActualizarRenombrado();
            ActualizarMuestras();
            ActualizarBotonesVistas();

            // Clamps the requested tab into 0..PestanaVistas, so 7 becomes 3 and -1 becomes 0.
            // _listo is already true, so an actual tab change here goes through
            // Tabs_SelectionChanged and loads that tab.
            Tabs.SelectedIndex = Math.Max(0, Math.Min(PestanaVistas, pestana));
        }

        /// <summary>
        /// Returns a CursorEspera for a using block, so the wait cursor is undone even when the
        /// call inside throws.
        /// </summary>
        private static IDisposable Espera() => new CursorEspera();

        /// <summary>
        /// Case-insensitive substring test under the current culture; null or empty text never
        /// matches. Callers only pass a non-empty trimmed search, because an empty search string
        /// would match every text.
        /// </summary>
        private static bool Contiene(string? texto, string buscado)
            => !string.IsNullOrEmpty(texto) && texto!.IndexOf(buscado, StringComparison.CurrentCultureIgnoreCase) >= 0;

        // Qué admite la vista, dicho al lado de cada control.
        private void EncabezadoVista()
        {
            if (_activa is null)
            {
                TxtVista.Text     = Lang.Get("Filtros_NoActiveView");
                TxtVistaNota.Text = string.Empty;
            }
            else
            {
                TxtVista.Text = string.Format(Lang.Get("Filtros_ActiveView"), _activa.Name);
                if (!_activaAdmite)
                {
                    TxtVistaNota.Text = Lang.Get("Filtros_ActiveNoFilters");
                }
                else
                {
                    // The governing view can differ from the active one; the note then names it
                    // and gives its filter count. The count stays 0 if GetFilters throws, after
                    // the error is logged.
                    View vigente = DocumentService.VistaQueGobierna(_doc, _activa);
                    int n = 0;
                    try { n = vigente.GetFilters().Count; }
                    catch (Exception ex) { Log.Debug("CJ_FILTROS encabezado: " + ex.Message); }
                    TxtVistaNota.Text = vigente.Id != _activa.Id
                        ? string.Format(Lang.Get("Filtros_ActiveTemplate"), vigente.Name, n)
                        : string.Format(Lang.Get("Filtros_ActiveCount"), n);
                }
            }

            // These three buttons act on the active view, so they follow _activaAdmite. The
            // apply-on-create box is also unchecked and disabled when the view takes no filters.
            BtnSeleccionar.IsEnabled    = _activaAdmite;
            BtnAplicarActiva.IsEnabled  = _activaAdmite;
            BtnQuitarActiva.IsEnabled   = _activaAdmite;
            if (!_activaAdmite)
            {
                ChkAplicarAlCrear.IsChecked = false;
                ChkAplicarAlCrear.IsEnabled = false;
            }
        }

        /// <summary>
        /// Rebuilds every row from DocumentService.Filtros. Marks survive by filter id: ids marked
        /// before the reload stay marked, and any ids in marcar are added, such as filters just
        /// created. Marked ids that are no longer returned simply find no row.
        /// </summary>
        private void Recargar(IEnumerable<long>? marcar = null)
        {
            HashSet<long> antes = new(_filas.Where(f => f.Marcado).Select(f => f.Id));
            if (marcar is not null) foreach (long id in marcar) antes.Add(id);

            List<FiltroInfo> infos;
            using (Espera()) infos = DocumentService.Filtros(_doc, _activa);

            _masivo = true;
            try
            {
                // Handlers are removed from the old rows before Clear, so discarded rows no longer
                // reach Fila_PropertyChanged.
                foreach (FilaFiltro x in _filas) x.PropertyChanged -= Fila_PropertyChanged;
                _filas.Clear();
                foreach (FiltroInfo i in infos)
                {
                    // The mark goes in through the constructor, and the handler is attached
                    // afterwards, so no change event fires for it.
                    var f = new FilaFiltro(i, antes.Contains(i.Id));
                    f.PropertyChanged += Fila_PropertyChanged;
                    _filas.Add(f);
                }
            }
            finally { _masivo = false; }

            // One summary and one dependent refresh for the whole reload.
            TrasMarcar();
        }

        private void Fila_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Reacts only to single Marcado changes, such as a checkbox click. Bulk changes and
            // changes during construction are refreshed by whoever made them.
            if (_masivo || !_listo || e.PropertyName != nameof(FilaFiltro.Marcado)) return;
            TrasMarcar();
        }

        private void TrasMarcar()
        {
            // The summary gets the total number of rows, the number of rows with zero uses and the
            // number of marked rows. It is written even before _listo; the refreshes of the other
            // tabs wait for _listo.
            int total   = _filas.Count;
            int usados  = _filas.Count(f => f.Info.Usos == 0);
            int marc    = _filas.Count(f => f.Marcado);
            TxtResumen.Text = string.Format(Lang.Get("Filtros_Summary"), total, usados, marc);

            if (!_listo) return;
            ActualizarRenombrado();
            ActualizarMuestras();
            ActualizarBotonesVistas();
        }

        private void Marcar(IEnumerable<FilaFiltro> filas, bool valor, bool limpiarAntes = false)
        {
            // The sequence is copied first, so a lazy query over _filas or a collection view is
            // evaluated before any mark changes, not while limpiarAntes is clearing.
            var lista = filas.ToList();
            _masivo = true;
            try
            {
                // With limpiarAntes, every row is cleared first, so only the given rows end up
                // marked. BtnCrear passes an empty list this way to clear all marks.
                if (limpiarAntes) foreach (FilaFiltro f in _filas) f.Marcado = false;
                foreach (FilaFiltro f in lista) f.Marcado = valor;
            }
            finally { _masivo = false; }
            TrasMarcar();
        }

        // De qué filtros hablan los botones: la marca, y si no hay, la selección de la fila.
        private List<FilaFiltro> Objetivo()
        {
            var marca = _filas.Where(f => f.Marcado).ToList();
            // Marks take priority over the grid selection even when the marked rows are hidden by
            // the current search.
            return marca.Count > 0 ? marca : DgFiltros.SelectedItems.OfType<FilaFiltro>().ToList();
        }

        private static string Listado(IEnumerable<string> nombres)
        {
            // Example with MaxListado 12: fifteen names give twelve "· name" lines followed by the
            // Filtros_AndMore line with 3. Twelve or fewer names give only the bullet lines.
            var l = nombres.ToList();
            string cuerpo = string.Join("\n", l.Take(MaxListado).Select(n => "· " + n));
            return l.Count > MaxListado
                ? cuerpo + "\n" + string.Format(Lang.Get("Filtros_AndMore"), l.Count - MaxListado)
                : cuerpo;
        }

        /// <summary>
        /// Reads the appearance controls; transparency is the slider value rounded to an int, from
        /// 0 to 100 in steps of 5.
        /// </summary>
        private OpcionesAspecto Aspecto() => new()
        {
            Visible         = ChkVisible.IsChecked == true,
            Colorear        = ChkColorear.IsChecked == true,
            RellenoSuperficie = ChkSuperficie.IsChecked == true,
            RellenoCorte    = ChkCorte.IsChecked == true,
            ColorLineas     = ChkLineas.IsChecked == true,
            Transparencia   = (int)Math.Round(SldTransparencia.Value),
            MedioTono       = ChkMedioTono.IsChecked == true
        };

        /// <summary>
        /// Counts filters on the view that governs the active view whose ids are not in propios, so
        /// filters just created or updated are left out. Returns 0 when no active view takes
        /// filters or the lookup throws. BtnCrear passes this count to AplicarAlVistas;
        /// BtnAplicarVistas passes 0 instead.
        /// </summary>
        private int ColoresYaUsados(IEnumerable<long> propios)
        {
            if (_activa is null || !_activaAdmite) return 0;
            var mios = new HashSet<long>(propios);
            try
            {
                return DocumentService.VistaQueGobierna(_doc, _activa).GetFilters()
                                      .Count(id => !mios.Contains(id.Valor()));
            }
            catch { return 0; }
        }

        #region Pestañas

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event, so selection changes in the combo boxes, lists
            // and grids inside the tabs bubble up to this handler. Comparing OriginalSource with
            // Tabs keeps only real tab switches.
            if (!ReferenceEquals(e.OriginalSource, Tabs) || !_listo) return;
            switch (Tabs.SelectedIndex)
            {
                // Opening the create or views tab calls its loader, and the rename and views
                // previews are rebuilt because marks may have changed in another tab.
                case PestanaCrear:    CargarCrear();     break;
                case PestanaRenombrar: ActualizarRenombrado(); break;
                case PestanaVistas:   CargarVistas(); ActualizarMuestras(); ActualizarBotonesVistas(); break;
            }
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();

        #endregion

        #region Pestaña filtros

        /// <summary>
        /// A row passes when the search text, if any, appears in its name, its rule text or any
        /// category name, and when it also fits the view mode chosen in CmbVer.
        /// </summary>
        private bool PasaGestor(object o)
        {
            if (o is not FilaFiltro f) return false;
            string t = TxtBuscar.Text?.Trim() ?? string.Empty;
            if (t.Length > 0 && !Contiene(f.Nombre, t) && !Contiene(f.Info.Reglas, t)
                             && !f.Info.Categorias.Any(c => Contiene(c, t)))
                return false;
            return CmbVer.SelectedIndex switch
            {
                1 => f.Info.Usos == 0,
                2 => f.Info.EnVistaActiva,
                3 => f.Info.Tipo == FiltroTipo.Reglas,
                4 => f.Info.Tipo == FiltroTipo.Seleccion,
                _ => true,
            };
        }

        private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder shows only while the box is empty; the other search boxes repeat
            // this pattern.
            PhBuscar.Visibility = string.IsNullOrEmpty(TxtBuscar.Text) ? Visibility.Visible : Visibility.Collapsed;
            if (_listo) _vistaGestor.Refresh();
        }

        private void CmbVer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_listo) _vistaGestor.Refresh();
        }

        /// <summary>
        /// Marks exactly the unused filters and clears every other mark, including marks on rows
        /// hidden by the search.
        /// </summary>
        private void BtnMarcarSinUso_Click(object sender, RoutedEventArgs e)
            => Marcar(_filas.Where(f => f.Info.Usos == 0), true, true);

        /// <summary>
        /// Marks only the rows the current search and view mode let through, while Ninguno clears
        /// all rows, whether visible or not.
        /// </summary>
        private void BtnMarcarTodos_Click(object sender, RoutedEventArgs e)
            => Marcar(_vistaGestor.Cast<FilaFiltro>(), true);

        private void BtnMarcarNinguno_Click(object sender, RoutedEventArgs e)
            => Marcar(_filas, false);

        // Supr fuera de un texto en edición elimina como el botón.
        private void DgFiltros_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // A Delete typed while a name cell is being edited is left to the text box.
            if (e.Key != Key.Delete || e.OriginalSource is System.Windows.Controls.TextBox) return;
            e.Handled = true;
            BtnEliminar_Click(sender, e);
        }

        // Si no hay nada marcado, las filas seleccionadas quedan marcadas.
        private void MarcarSeleccionSiNoHay()
        {
            if (_filas.Any(f => f.Marcado)) return;
            var sel = DgFiltros.SelectedItems.OfType<FilaFiltro>().ToList();
            if (sel.Count > 0) Marcar(sel, true);
        }

        // Estos botones llevan la selección, como marca, a la otra pestaña.
        private void BtnIrRenombrar_Click(object sender, RoutedEventArgs e)
        {
            MarcarSeleccionSiNoHay();
            Tabs.SelectedIndex = PestanaRenombrar;
        }

        private void BtnIrVistas_Click(object sender, RoutedEventArgs e)
        {
            MarcarSeleccionSiNoHay();
            Tabs.SelectedIndex = PestanaVistas;
        }

        #endregion

        #region Pestaña crear

        // Categorías de los elementos seleccionados en el modelo.
        private HashSet<long> CategoriasDeSeleccion()
        {
            // Collects the distinct category ids of the model selection, skipping elements without
            // a category. On an exception it logs and returns the ids gathered so far.
            var r = new HashSet<long>();
            try
            {
                foreach (ElementId id in _uidoc.Selection.GetElementIds())
                {
                    Category? c = _doc.GetElement(id)?.Category;
                    if (c is not null) r.Add(c.Id.Valor());
                }
            }
            catch (Exception ex) { Log.Debug("CJ_FILTROS seleccion: " + ex.Message); }
            return r;
        }

        private bool PasaCategoria(object o)
        {
            if (o is not FilaCategoria f) return false;
            if (f.Marcado) return true;        // lo marcado no se pierde al filtrar
            string t = TxtBuscarCat.Text?.Trim() ?? string.Empty;
            if (t.Length > 0 && !Contiene(f.Nombre, t)) return false;
            // With "Solo con elementos" checked, categories with no elements are hidden unless
            // they are marked.
            return ChkSoloConElementos.IsChecked != true || f.Cat.Elementos > 0;
        }

        private bool PasaParametro(object o)
        {
            if (o is not FilaParametro f) return false;
            // The no-parameter row has a null Info and stays visible whatever the search.
            if (f.Info is null) return true;
            string t = TxtBuscarParam.Text?.Trim() ?? string.Empty;
            return t.Length == 0 || Contiene(f.Info.Nombre, t);
        }

        private List<ElementId> CategoriasMarcadas()
            => _categorias.Where(c => c.Marcado).Select(c => c.Cat.Id.ParaId()).ToList();

        private void Categoria_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Each single mark change reloads the parameter list, because the filterable
            // parameters depend on which categories are marked.
            if (_masivo || e.PropertyName != nameof(FilaCategoria.Marcado)) return;
            ActualizarParametros();
        }

        private void TxtBuscarCat_TextChanged(object sender, TextChangedEventArgs e)
        {
            PhBuscarCat.Visibility = string.IsNullOrEmpty(TxtBuscarCat.Text) ? Visibility.Visible : Visibility.Collapsed;
            _vistaCategorias?.Refresh();
        }

        private void ChkSoloConElementos_Click(object sender, RoutedEventArgs e)
        {
            _vistaCategorias?.Refresh();
        }

        private void BtnCatNinguna_Click(object sender, RoutedEventArgs e)
        {
            _masivo = true;
            // Clears under _masivo so ActualizarParametros runs once rather than once per
            // category. The refresh then hides rows that only their mark kept visible.
            try { foreach (FilaCategoria c in _categorias) c.Marcado = false; }
            finally { _masivo = false; }
            _vistaCategorias?.Refresh();
            ActualizarParametros();
        }

        private void TxtBuscarParam_TextChanged(object sender, TextChangedEventArgs e)
        {
            PhBuscarParam.Visibility = string.IsNullOrEmpty(TxtBuscarParam.Text) ? Visibility.Visible : Visibility.Collapsed;
            _vistaParametros?.Refresh();
        }

        private void ActualizarParametros()
        {
            List<ElementId> cats = CategoriasMarcadas();
            // The id of the selected parameter is kept so that parameter stays selected after the
            // rebuild, if it is still offered.
            long? anterior = (LstParametros.SelectedItem as FilaParametro)?.Info?.Id;

            List<ParametroFiltrable> parametros;
            try
            {
                // A failed lookup is logged and treated as no parameters. With categories marked,
                // this leaves only the no-parameter row.
                using (Espera()) parametros = DocumentService.ParametrosFiltrables(_doc, cats);
            }
            catch (Exception ex)
            {
                Log.Error("CJ_FILTROS parametros", ex);
                parametros = new List<ParametroFiltrable>();
            }

            _cargandoParametros = true;
            try
            {
                _parametros.Clear();
                // Sin parámetro = filtro solo de categorías.
                if (cats.Count > 0) _parametros.Add(new FilaParametro(null));
                foreach (ParametroFiltrable p in parametros) _parametros.Add(new FilaParametro(p));
                // Selects the previous parameter by id, or else the first row. With categories
                // marked, that first row is the no-parameter one.
                LstParametros.SelectedItem = anterior is { } a
                                               ? (_parametros.FirstOrDefault(p => p.Info?.Id == a)
                                                 ?? _parametros.FirstOrDefault())
                                               : _parametros.FirstOrDefault();
            }
            finally { _cargandoParametros = false; }

            // Shows the number of parameters found and the number of marked categories, and is
            // blank when no category is marked.
            TxtParamNota.Text = cats.Count == 0
                ? string.Empty
                : string.Format(Lang.Get("Filtros_ParamCount"), parametros.Count, cats.Count);
            // Runs once here, because the selection changes made during the refill were ignored.
            ActualizarValores();
        }

        private void LstParametros_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_cargandoParametros) return;
            ActualizarValores();
        }

        /// <summary>
        /// Null both when nothing is selected and when the no-parameter row is selected. Planear
        /// and BtnCrear treat both cases as a categories-only filter.
        /// </summary>
        private ParametroFiltrable? ParametroElegido() => (LstParametros.SelectedItem as FilaParametro)?.Info;

        private void Valor_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Value marks affect only the preview.
            if (_masivo || e.PropertyName != nameof(FilaValor.Marcado)) return;
            ActualizarPrevia();
        }

        private void MarcarValores(bool valor)
        {
            _masivo = true;
            // Bulk set under _masivo, then a single preview rebuild.
            try { foreach (FilaValor v in _valores) v.Marcado = valor; }
            finally { _masivo = false; }
            ActualizarPrevia();
        }

        private void BtnValTodos_Click(object sender, RoutedEventArgs e)   => MarcarValores(true);
        private void BtnValNinguno_Click(object sender, RoutedEventArgs e) => MarcarValores(false);

        private void LlenarOperadores()
        {
            OperadorFiltro? anterior = (CmbOperador.SelectedItem as Opcion<OperadorFiltro>)?.Valor;
            // Integer and Double parameters get comparison operators, ElementId gets only equal
            // and not equal, and anything else, including the String default, gets the text
            // operators.
            OperadorFiltro[] ops = _almacen switch
            {
                StorageType.Integer or StorageType.Double
                                      => new[] { OperadorFiltro.Igual, OperadorFiltro.Distinto,
                                                 OperadorFiltro.Mayor, OperadorFiltro.MayorIgual,
                                                 OperadorFiltro.Menor, OperadorFiltro.MenorIgual },
                StorageType.ElementId => new[] { OperadorFiltro.Igual, OperadorFiltro.Distinto },
                _ => new[] { OperadorFiltro.Igual, OperadorFiltro.Distinto,
                             OperadorFiltro.Contiene, OperadorFiltro.NoContiene,
                             OperadorFiltro.EmpiezaCon, OperadorFiltro.TerminaCon },
            };

            var items = ops.Select(o => new Opcion<OperadorFiltro>(o, OperadorTexto(o))).ToList();
            CmbOperador.ItemsSource = items;
            // Keeps the previous operator when the new list still offers it, or else takes the
            // first, Igual. Example: Mayor on a Double parameter becomes Igual once an ElementId
            // parameter is chosen. The list is never empty, so items[0] exists.
            CmbOperador.SelectedItem = items.FirstOrDefault(o => o.Valor == anterior) ?? items[0];
        }

        /// <summary>
        /// Igual has no case of its own and falls to the default arm.
        /// </summary>
        private static string OperadorTexto(OperadorFiltro o) => o switch
        {
            OperadorFiltro.Distinto    => Lang.Get("Filtros_OpNotEquals"),
            OperadorFiltro.Contiene    => Lang.Get("Filtros_OpContains"),
            OperadorFiltro.NoContiene  => Lang.Get("Filtros_OpNotContains"),
            OperadorFiltro.EmpiezaCon  => Lang.Get("Filtros_OpBegins"),
            OperadorFiltro.TerminaCon  => Lang.Get("Filtros_OpEnds"),
            OperadorFiltro.Mayor       => Lang.Get("Filtros_OpGreater"),
            OperadorFiltro.MayorIgual  => Lang.Get("Filtros_OpGreaterEq"),
            OperadorFiltro.Menor       => Lang.Get("Filtros_OpLess"),
            OperadorFiltro.MenorIgual  => Lang.Get("Filtros_OpLessEq"),
            _                          => Lang.Get("Filtros_OpEquals"),
        };

        /// <summary>
        /// Falls back to Igual when nothing is selected, and SiExiste on the next line falls back
        /// to Omitir.
        /// </summary>
        private OperadorFiltro Operador() => (CmbOperador.SelectedItem as Opcion<OperadorFiltro>)?.Valor ?? OperadorFiltro.Igual;

        private SiExisteFiltro SiExiste() => (CmbSiExiste.SelectedItem as Opcion<SiExisteFiltro>)?.Valor ?? SiExisteFiltro.Omitir;

        private void Crear_Changed(object sender, RoutedEventArgs e)
        {
            if (_listo && _crearCargado) ActualizarPrevia();
        }

        private void BtnToken_Click(object sender, RoutedEventArgs e)
        {
            // Tag holds the token text of the button, such as {Valor} or {N}, which is inserted
            // into the name pattern that Planear passes to PatronFiltro.Expandir.
            if (sender is not Button b || b.Tag is not string tok) return;
            // The caret is clamped to the text length before inserting and then placed after the
            // token. Setting Text raises TextChanged, which rebuilds the preview through
            // Crear_Changed.
            int pos = Math.Min(TxtPatron.CaretIndex, TxtPatron.Text.Length);
            TxtPatron.Text = TxtPatron.Text.Insert(pos, tok);
            TxtPatron.CaretIndex = pos + tok.Length;
            TxtPatron.Focus();
        }

        private void TxtValorManual_TextChanged(object sender, TextChangedEventArgs e)
            => PhValorManual.Visibility = string.IsNullOrEmpty(TxtValorManual.Text) ? Visibility.Visible : Visibility.Collapsed;

        private void TxtValorManual_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the manual value box works like the Agregar button.
            if (e.Key != Key.Return) return;
            e.Handled = true;
            BtnAgregarValor_Click(sender, e);
        }

        // Número inicial del texto escrito a mano.
        private static bool Numero(string texto, out double valor)
        {
            valor = 0;
            // Takes only the leading number of the trimmed text and accepts a comma or a point as
            // the decimal mark. "12,5 mm" matches "12,5", which is read as 12.5 under the
            // invariant culture; "mm 12" does not match and returns false with valor 0.
            Match m = Regex.Match(texto.Trim(), @"^[-+]?\d+([.,]\d+)?");
            return m.Success && double.TryParse(m.Value.Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out valor);
        }

        // Una fila de la previa por filtro a crear; cada una con sus valores y con su nombre ya
        // expandido, porque las etiquetas dependen de los valores.
        private List<(string Nombre, List<ValorParametro> Valores, string Detalle)> Planear()
        {
            var filas = new List<(string Nombre, List<ValorParametro> Valores, string Detalle)>();

            // With no category marked, nothing is planned and the preview stays empty.
            List<string> nombresCat = _categorias.Where(c => c.Marcado).Select(c => c.Nombre).ToList();
            if (nombresCat.Count == 0) return filas;

            ParametroFiltrable? p   = ParametroElegido();
            string              pat = TxtPatron.Text;
            // Category label for names and rules: up to two names joined with " + ", such as
            // "Walls + Doors"; three or more give the short count text.
            string catTxt = nombresCat.Count <= 2 ? string.Join(" + ", nombresCat)
                                                  : string.Format(Lang.Get("Filtros_NCategoriesShort"), nombresCat.Count);
            string parTxt = p?.Nombre ?? string.Empty;

            if (p is null)
            {
                // Sin parámetro: un solo filtro, de categorías.
                filas.Add((PatronFiltro.Expandir(pat, catTxt, parTxt, catTxt, 1), new List<ValorParametro>(),
                           string.Format(Lang.Get("Filtros_RuleOnlyCategories"), catTxt)));
                return filas;
            }

            // With a parameter chosen but no value marked, nothing is planned.
            List<ValorParametro> elegidos = _valores.Where(v => v.Marcado).Select(v => v.V).ToList();
            if (elegidos.Count == 0) return filas;

            string op = OperadorTexto(Operador());

            // One filter per value, each holding just its own value. The counter n runs 1, 2, 3 in
            // value order, so values A and B are expanded as A with 1 and B with 2.
            if (RbPorValor.IsChecked == true)
            {
                int n = 1;
                foreach (ValorParametro v in elegidos)
                    filas.Add((PatronFiltro.Expandir(pat, v.Texto, parTxt, catTxt, n++),
                               new List<ValorParametro> { v },
                               parTxt + " " + op + " " + v.Texto));
                return filas;
            }

            // "Uno por condición": todos los elegidos en un solo filtro, con la misma regla para
            // cada valor, unidas por O o por Y.
            string txt  = RbUnoO.IsChecked == true ? Lang.Get("Filtros_Or") : Lang.Get("Filtros_And");
            // Values are joined with " + ". Past 80 characters the label is cut to 77 characters
            // plus "...", exactly 80 in all.
            string todo = string.Join(" + ", elegidos.Select(v => v.Texto));
            if (todo.Length > 80) todo = todo.Substring(0, 77) + "...";
            // The detail repeats the rule once per value and joins the copies with the localized
            // or/and word.
            filas.Add((PatronFiltro.Expandir(pat, todo, parTxt, catTxt, 1), elegidos,
                       string.Join(txt, elegidos.Select(v => parTxt + " " + op + " " + v.Texto))));
            return filas;
        }

        private void ActualizarPrevia()
        {
            // The preview is rebuilt from scratch on every change.
            _previa.Clear();

            // Existing names are split by filter type and compared with PatronFiltro.Comparador. A
            // rule filter with the same name can be skipped or updated; a selection filter with
            // the same name is an error.
            var existentes = new HashSet<string>(
                _filas.Where(f => f.Info.Tipo == FiltroTipo.Reglas).Select(f => f.Info.Nombre),
                PatronFiltro.Comparador);
            var existentesSel = new HashSet<string>(
                _filas.Where(f => f.Info.Tipo == FiltroTipo.Seleccion).Select(f => f.Info.Nombre),
                PatronFiltro.Comparador);
            // propias holds the names already planned in this pass. Each planned name goes through
            // PatronFiltro.Unico against it and is then added, so the preview never lists the same
            // name twice.
            var propias = new HashSet<string>(PatronFiltro.Comparador);
            SiExisteFiltro si = SiExiste();
            int nuevos = 0;

            foreach ((string nombre, List<ValorParametro> vals, string detalle) in Planear())
            {
                string final = PatronFiltro.Unico(nombre, propias);
                propias.Add(final);

                var fila = new FilaPrevia { Nombre = final, Detalle = detalle, Valores = vals };

                // Checked in order: invalid name, clash with a selection filter, clash with a rule
                // filter, otherwise new. The Tono values match the TonoTexto style triggers.
                if (!PatronFiltro.Valido(final))
                {
                    fila.EstadoTexto = Lang.Get("Filtros_StInvalid");
                    fila.Tono        = "error";
                }
                else if (existentesSel.Contains(final))
                {
                    fila.EstadoTexto = Lang.Get("Filtros_StSelectionName");
                    fila.Tono        = "error";
                }
                else if (existentes.Contains(final))
                {
                    bool actualiza = si == SiExisteFiltro.ActualizarReglas;
                    fila.EstadoTexto = Lang.Get(actualiza ? "Filtros_StExistsUpdate" : "Filtros_StExistsSkip");
                    fila.Tono        = "warn";
                    // Cuenta marks the rows BtnCrear will act on: new names always, and existing
                    // rule filters only when updating is chosen.
                    fila.Cuenta      = actualiza;
                }
                else
                {
                    fila.EstadoTexto = Lang.Get("Filtros_StNew");
                    fila.Tono        = "ok";
                    fila.Cuenta      = true;
                }

                if (fila.Cuenta) nuevos++;
                _previa.Add(fila);
            }

            // The button shows how many rows will create or update a filter, and is disabled at
            // zero.
            BtnCrear.Content   = string.Format(Lang.Get("Filtros_CreateN"), nuevos);
            BtnCrear.IsEnabled = nuevos > 0;
        }

        private void BtnCrear_Click(object sender, RoutedEventArgs e)
        {
            // The preview is rebuilt first so the rows acted on match the current controls.
            ActualizarPrevia();
            var filas = _previa.Where(a => a.Cuenta).ToList();
            if (filas.Count == 0) return;

            // Control values are read here, outside the lambda handed to Ejecutar.
            List<ElementId>  cats    = CategoriasMarcadas();
            ParametroFiltrable? p    = ParametroElegido();
            OperadorFiltro   op      = Operador();
            // Only the Y mode sets cualquiera to false. The per-value mode passes true, but each
            // of its filters holds a single value.
            bool             cualquiera = RbUnoY.IsChecked != true;
            SiExisteFiltro   siExiste = SiExiste();
            View?            activa  = _activa;
            // Applying needs the box checked and an active view that takes filters.
            bool             aplicar = ChkAplicarAlCrear.IsChecked == true && _activaAdmite && activa is not null;
            OpcionesAspecto  aspecto = Aspecto();

            var resultados = new List<ResultadoCreacion>();
            var avisos     = new List<string>();

            if (!Ejecutar(Lang.Get("Filtros_TxCreate"), () =>
            {
                foreach (FilaPrevia fila in filas)
                {
                    // Each row is attempted on its own: an exception is logged, recorded as that
                    // row's error, and the loop goes on.
                    try
                    {
                        var reglas = new List<FilterRule>();
                        if (p is not null)
                        {
                            ElementId pid = p.Id.ParaId();
                            // Values for which DocumentService.Regla gives null are skipped. If a
                            // parameter is chosen and no rule could be built, the row is recorded
                            // as an error and no filter is created. Without a parameter, reglas
                            // stays empty and the filter covers categories only.
                            foreach (ValorParametro v in fila.Valores)
                                if (DocumentService.Regla(pid, v, op) is { } r) reglas.Add(r);
                            if (reglas.Count == 0)
                            {
                                resultados.Add(new ResultadoCreacion { Nombre = fila.Nombre, Error = Lang.Get("Filtros_ErrNoRule") });
                                continue;
                            }
                        }

                        resultados.Add(DocumentService.CrearFiltro(_doc, fila.Nombre, cats, reglas,
                                                                   cualquiera, siExiste));
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("CJ_FILTROS crear '" + fila.Nombre + "': " + ex.Message);
                        resultados.Add(new ResultadoCreacion { Nombre = fila.Nombre, Error = ex.Message });
                    }
                }

                // Only filters with a positive id that were created or updated are applied;
                // skipped existing filters are not.
                var ids = resultados.Where(r => r.Id > 0 && (r.Creado || r.Actualizado))
                                    .Select(r => r.Id).ToList();
                if (aplicar && activa is not null && ids.Count > 0)
                    DocumentService.AplicarAlVistas(_doc, ids, new[] { activa.Id.Valor() }, aspecto,
                                                    avisos, ColoresYaUsados(ids));

                // The summary counts created filters, updated ones, existing ones left as they
                // were and failed rows, and adds a note when filters were applied.
                return string.Format(Lang.Get("Filtros_CreatedSummary"),
                                     resultados.Count(r => r.Creado),
                                     resultados.Count(r => r.Actualizado),
                                     resultados.Count(r => r.Existia && !r.Actualizado),
                                     resultados.Count(r => r.Error.Length > 0))
                       + (aplicar && ids.Count > 0 ? "  ·  " + Lang.Get("Filtros_CreatedApplied") : string.Empty);
            }, out string largo))
            {
                // When Ejecutar returns false, the handler stops here without reloading.
                return;
            }

            // Each error is inserted at the front, so errors come before any apply warnings, with
            // the last error first.
            foreach (ResultadoCreacion r in resultados.Where(r => r.Error.Length > 0))
                avisos.Insert(0, r.Nombre + ": " + r.Error);

            // Clears every mark so that Recargar marks only the filters this run returned with an
            // id.
            Marcar(Array.Empty<FilaFiltro>(), false, true);
            Recargar(resultados.Where(r => r.Id > 0).Select(r => r.Id));
            // The header is refreshed because the active view's filter count may have changed.
            EncabezadoVista();
            // The preview is rebuilt so names just created now show as existing.
            ActualizarPrevia();
            Avisos(largo, avisos);
            Log.Info("CJ_FILTROS: " + largo);
        }

        #endregion

        #region Pestaña renombrado

        // Vista aparte: buscar en esta pestaña no cambia la lista de la pestaña de filtros.
        private bool PasaRenombrar(object o)
        {
            if (o is not FilaFiltro f) return false;
            string t = TxtBuscarRen.Text?.Trim() ?? string.Empty;
            return t.Length == 0 || Contiene(f.Nombre, t);
        }

        private void TxtBuscarRen_TextChanged(object sender, TextChangedEventArgs e)
        {
            PhBuscarRen.Visibility = string.IsNullOrEmpty(TxtBuscarRen.Text) ? Visibility.Visible : Visibility.Collapsed;
            if (_listo) _vistaRen.Refresh();
        }

        /// <summary>
        /// Trims the text and parses it as an integer under the invariant culture. Null or
        /// non-numeric text gives defecto, so "abc" in the digits box gives 2.
        /// </summary>
        private static int Entero(string? texto, int defecto)
            => int.TryParse(texto?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : defecto;

        /// <summary>
        /// Snapshot of the rename controls, passed to PatronFiltro.Renombrar.
        /// </summary>
        private OpcionesRenombrado OpcionesRen() => new()
        {
            Buscar               = TxtRenBuscar.Text ?? string.Empty,
            Reemplazar           = TxtRenReemplazar.Text ?? string.Empty,
            UsarRegex            = ChkRenRegex.IsChecked == true,
            DistinguirMayusculas = ChkRenMayus.IsChecked == true,
            Prefijo              = TxtRenPrefijo.Text ?? string.Empty,
            Sufijo               = TxtRenSufijo.Text ?? string.Empty,
            Caso                 = (CmbRenCaso.SelectedItem as Opcion<CasoRenombrado>)?.Valor ?? CasoRenombrado.SinCambio,
            Numerar              = ChkRenNumerar.IsChecked == true,
            NumeroInicial        = Entero(TxtRenInicio.Text, 1),
            Digitos              = Entero(TxtRenDigitos.Text, 2),
            NumeroAlInicio       = (CmbRenPosicion.SelectedItem as Opcion<bool>)?.Valor ?? true,
            Separador            = TxtRenSeparador.Text ?? string.Empty,
            LimpiarEspacios      = ChkRenEspacios.IsChecked == true,
        };

        private void Renombrar_Changed(object sender, RoutedEventArgs e)
        {
            if (_listo) ActualizarRenombrado();
        }

        // Los marcados en el orden en que se ve la lista, que es también el del número. Lo que
        // está marcado pero hoy no se ve (otra búsqueda) va al final, para no perderlo de vista.
        private List<FilaFiltro> MarcadosEnOrden()
        {
            var lista = _vistaRen.Cast<FilaFiltro>().Where(f => f.Marcado).ToList();
            var ids   = new HashSet<long>(lista.Select(f => f.Id));
            // The id set stops rows already taken from the view from being added a second time.
            lista.AddRange(_filas.Where(f => f.Marcado && !ids.Contains(f.Id)));
            return lista;
        }

        private void ActualizarRenombrado()
        {
            if (!_listo) return;
            OpcionesRenombrado op = OpcionesRen();
            List<FilaFiltro> marcados = MarcadosEnOrden();

            var enLista = new HashSet<long>(marcados.Select(f => f.Id));
            // Rows that are no longer marked lose their proposal and state, so old results do not
            // stay in the grid.
            foreach (FilaFiltro f in _filas.Where(f => !enLista.Contains(f.Id)))
            {
                f.Nuevo  = string.Empty;
                f.Estado = null;
            }

            // In regex mode, an invalid search pattern marks every marked row invalid and disables
            // the button without calling Renombrar.
            if (op.UsarRegex && op.Buscar.Length > 0 && !PatronFiltro.RegexValido(op.Buscar))
            {
                foreach (FilaFiltro f in marcados) { f.Nuevo = string.Empty; f.Estado = EstadoRenombrado.Invalido; }
                _propuestas = new();
                TxtRenNota.Text = Lang.Get("Filtros_RegexInvalid");
                BtnRenombrar.Content   = string.Format(Lang.Get("Filtros_RenameN"), 0);
                BtnRenombrar.IsEnabled = false;
                return;
            }

            // Renombrar gets the marked rows in order plus every row's current name, so duplicates
            // can be checked against the whole list. Its results are read back by index, one per
            // marked row.
            _propuestas = PatronFiltro.Renombrar(
                marcados.Select(f => (f.Id, f.Info.Nombre)).ToList(),
                _filas.Select(f => (f.Id, f.Info.Nombre)), op);

            for (int i = 0; i < marcados.Count; i++)
            {
                marcados[i].Nuevo  = _propuestas[i].Nuevo;
                marcados[i].Estado = _propuestas[i].Estado;
            }

            // Only Ok proposals count for the button. Unchanged, duplicate and empty proposals are
            // counted as warnings; Invalido is in neither count.
            int listos  = _propuestas.Count(p => p.Estado == EstadoRenombrado.Ok);
            int aviso   = _propuestas.Count(p => p.Estado is EstadoRenombrado.SinCambio
                                                          or EstadoRenombrado.Duplicado
                                                          or EstadoRenombrado.Vacio);
            BtnRenombrar.Content   = string.Format(Lang.Get("Filtros_RenameN"), listos);
            BtnRenombrar.IsEnabled = listos > 0;
            TxtRenNota.Text        = marcados.Count == 0
                ? string.Empty
                : string.Format(Lang.Get("Filtros_RenSummary"), marcados.Count, listos, aviso);
        }

        /// <summary>
        /// Marks only the rows visible under the rename search.
        /// </summary>
        private void BtnMarcarTodosRen_Click(object sender, RoutedEventArgs e)
            => Marcar(_vistaRen.Cast<FilaFiltro>(), true);

        private void BtnRenRestablecer_Click(object sender, RoutedEventArgs e) => RestablecerRenombrado();

        // Devuelve las opciones de renombrado a sus valores iniciales.
        private void RestablecerRenombrado()
        {
            // _listo is false while the controls are reset, so each control's change event skips
            // its refresh and one ActualizarRenombrado runs afterwards. These defaults are the
            // same as the initial values in the window markup.
            _listo = false;
            try
            {
                TxtRenBuscar.Text     = string.Empty;
                TxtRenReemplazar.Text = string.Empty;
                ChkRenRegex.IsChecked = false;
                ChkRenMayus.IsChecked = false;
                TxtRenPrefijo.Text    = string.Empty;
                TxtRenSufijo.Text     = string.Empty;
                CmbRenCaso.SelectedIndex = 0;
                ChkRenNumerar.IsChecked  = false;
                TxtRenInicio.Text     = "1";
                TxtRenDigitos.Text    = "2";
                TxtRenSeparador.Text  = " - ";
                CmbRenPosicion.SelectedIndex = 0;
                ChkRenEspacios.IsChecked = true;
            }
            finally { _listo = true; }
            ActualizarRenombrado();
        }

        #endregion

        #region Pestaña vistas

        /// <summary>
        /// A view passes when the search appears in its name or template name, and its type equals
        /// the type chosen in CmbTipoVista. Index 0, or no selection, means any type.
        /// </summary>
        private bool PasaVista(object o)
        {
            if (o is not FilaVista f) return false;
            string t = TxtBuscarVista.Text?.Trim() ?? string.Empty;
            if (t.Length > 0 && !Contiene(f.Nombre, t) && !Contiene(f.Plantilla, t)) return false;
            return CmbTipoVista.SelectedIndex <= 0
                || string.Equals(f.Tipo, CmbTipoVista.SelectedItem as string, StringComparison.CurrentCultureIgnoreCase);
        }

        private void Vista_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A view mark changes only the button texts and the template note.
            if (_masivo || e.PropertyName != nameof(FilaVista.Marcado)) return;
            ActualizarBotonesVistas();
        }

        private void TxtBuscarVista_TextChanged(object sender, TextChangedEventArgs e)
        {
            PhBuscarVista.Visibility = string.IsNullOrEmpty(TxtBuscarVista.Text) ? Visibility.Visible : Visibility.Collapsed;
            _vistaVistas?.Refresh();
        }

        private void CmbTipoVista_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _vistaVistas?.Refresh();
        }

        /// <summary>
        /// Same pattern as Marcar, for view rows: copy, bulk set, then one button refresh.
        /// </summary>
        private void MarcarVistas(IEnumerable<FilaVista> filas, bool valor, bool limpiarAntes = false)
        {
            var lista = filas.ToList();
            _masivo = true;
            try
            {
                if (limpiarAntes) foreach (FilaVista v in _vistas) v.Marcado = false;
                foreach (FilaVista v in lista) v.Marcado = valor;
            }
            finally { _masivo = false; }
            ActualizarBotonesVistas();
        }

        /// <summary>
        /// Todas marks only the views the search and type let through, and marks nothing while the
        /// views collection view is still null.
        /// </summary>
        private void BtnVistasTodas_Click(object sender, RoutedEventArgs e)  => MarcarVistas(_vistaVistas?.Cast<FilaVista>() ?? Enumerable.Empty<FilaVista>(), true);
        private void BtnVistasNinguna_Click(object sender, RoutedEventArgs e) => MarcarVistas(_vistas, false);

        private static System.Windows.Media.SolidColorBrush Pincel((byte R, byte G, byte B) c)
        {
            // Freezing makes the brush unchangeable, so WPF skips change tracking for it.
            var p = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(c.R, c.G, c.B));
            p.Freeze();
            return p;
        }

        // Una muestra por filtro marcado, en el orden de la paleta: exactamente lo que se
        // aplicará, para que elegir colores sea saber de antemano qué se pinta.
        internal sealed class Muestra
        {
            public string Nombre { get; set; } = string.Empty;
            public Brush Relleno { get; set; } = Brushes.Transparent;
            public Brush Borde { get; set; } = Brushes.Gray;
        }

        private void ActualizarMuestras()
        {
            if (!_listo) return;

            // Sample i takes palette entry i, in the order of the marked rows.
            var marcados = _filas.Where(f => f.Marcado).ToList();
            TxtMarcadosVistas.Text = string.Format(Lang.Get("Filtros_MarkedFilters"), marcados.Count);

            bool colorear = ChkColorear.IsChecked == true;
            // Line colour applies only when colouring is on. The border is the line colour, or
            // else the fill colour, or else gray with a transparent fill when colouring is off.
            bool lineas   = colorear && ChkLineas.IsChecked == true;
            // A new list replaces ItemsSource each time, because Muestra does not raise change
            // notifications.
            LstMuestras.ItemsSource = marcados.Select((f, i) => new Muestra
            {
                Nombre  = f.Nombre,
                Relleno = colorear ? Pincel(PaletaFiltros.Color(i)) : Brushes.Transparent,
                Borde   = lineas   ? Pincel(PaletaFiltros.Linea(i))
                        : colorear ? Pincel(PaletaFiltros.Color(i))
                        : Brushes.Gray,
            }).ToList();
        }

        private void ActualizarBotonesVistas()
        {
            if (!_listo) return;
            int marcados = _filas.Count(f => f.Marcado);
            int vistas   = _vistas.Count(v => v.Marcado);

            BtnAplicarVistas.Content   = string.Format(Lang.Get("Filtros_ApplyToN"), marcados, vistas);
            // Both buttons need at least one marked filter and one marked view.
            BtnAplicarVistas.IsEnabled = marcados > 0 && vistas > 0;
            BtnQuitarVistas.IsEnabled  = marcados > 0 && vistas > 0;

            // Counts marked views that are not templates themselves but have a template assigned;
            // the note is shown only when filters are marked too.
            int sobreP = _vistas.Count(v => v.Marcado && !v.V.EsPlantilla && v.V.Plantilla.Length > 0);
            TxtVistasNota.Text = marcados > 0 && sobreP > 0
                ? string.Format(Lang.Get("Filtros_ViewsTemplateNote"), sobreP)
                : string.Empty;
        }

        private void Aspecto_Changed(object sender, RoutedEventArgs e)
        {
            // The sub-options are disabled, not hidden, when colouring is off. The line checkbox
            // also comes here because it changes the sample borders.
            PnlColores.IsEnabled = ChkColorear.IsChecked == true;
            ActualizarMuestras();
        }

        private void SldTransparencia_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Shows the rounded value, so 35 gives "35 %".
            if (TxtTransparencia is not null) TxtTransparencia.Text = $"{(int)Math.Round(e.NewValue)} %";
        }

        private void BtnAplicarVistas_Click(object sender, RoutedEventArgs e)
        {
            // Acts on every marked filter and view, including rows hidden by the current searches.
            var ids    = _filas.Where(f => f.Marcado).Select(f => f.Id).ToList();
            var vistas = _vistas.Where(v => v.Marcado).Select(v => v.V.Id).ToList();
            if (ids.Count == 0 || vistas.Count == 0) return;
            var avisos = new List<string>();
            OpcionesAspecto aspecto = Aspecto();

            if (!Ejecutar(Lang.Get("Filtros_TxApply"), () =>
            {
                // n is the count AplicarAlVistas returns. This handler passes 0 as the last
                // argument, where BtnCrear passes ColoresYaUsados.
                int n = DocumentService.AplicarAlVistas(_doc, ids, vistas, aspecto, avisos, 0);
                return string.Format(Lang.Get("Filtros_AppliedN"), ids.Count, n);
            }, out string largo))
            {
                return;
            }

            Recargar();          // vuelve a pedir usos y lo que cuelga
            EncabezadoVista();
            Avisos(largo, avisos);
        }

        private void BtnQuitarVistas_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as applying: take the marked filters and views, then reload to refresh the
            // uses.
            var ids    = _filas.Where(f => f.Marcado).Select(f => f.Id).ToList();
            var vistas = _vistas.Where(v => v.Marcado).Select(v => v.V.Id).ToList();
            if (ids.Count == 0 || vistas.Count == 0) return;
            var avisos = new List<string>();

            if (!Ejecutar(Lang.Get("Filtros_TxRemove"), () =>
            {
                int n = DocumentService.QuitarDeVistas(_doc, ids, vistas, avisos);
                return string.Format(Lang.Get("Filtros_RemovedN"), ids.Count, n);
            }, out string largo))
            {
                return;
            }

            Recargar();
            EncabezadoVista();
            Avisos(largo, avisos);
        }

        #endregion

        #region Una fila del control

        /// <summary>
        /// Row shared by the filter grid and the rename grid. Nombre starts from Info.Nombre but is
        /// a separate, editable value bound to the name column; the rename proposals are built from
        /// Info.Nombre.
        /// </summary>
        internal sealed class FilaFiltro : INotifyPropertyChanged
        {
            private string _nombre;
            private bool _marcado;
            private EstadoRenombrado? _estado;

            internal FilaFiltro(FiltroInfo info, bool marcado)
            {
                Info = info;
                _nombre = info.Nombre;
                _marcado = marcado;
            }

            internal FiltroInfo Info { get; }
            public long   Id     => Info.Id;

            public string Nombre { get => _nombre; set { if (_nombre == value) return; _nombre = value; Avisar(); } }
            public string Tipo   => Info.Tipo == FiltroTipo.Seleccion ? Lang.Get("Filtros_TypeSelection") : Lang.Get("Filtros_TypeRules");
            /// <summary>
            /// Selection filters and filters with no categories show "—". Up to three categories
            /// are joined; more give the count with the first two names, so five categories show 5
            /// and two names. The tooltip lists them all.
            /// </summary>
            public string Categorias => Info.Tipo == FiltroTipo.Seleccion || Info.Categorias.Count == 0
                                            ? "—"
                                            : Info.Categorias.Count <= 3
                                                ? string.Join(", ", Info.Categorias)
                                                : string.Format(Lang.Get("Filtros_NCategories"), Info.Categorias.Count, string.Join(", ", Info.Categorias.Take(2)));
            public string CategoriasTodas => string.Join("\n", Info.Categorias);
            public string Reglas  => Info.Reglas;
            /// <summary>
            /// Sort key for the Uso column, so it sorts by number of uses rather than by text.
            /// </summary>
            public int    UsoOrden => Info.Usos;

            public string Uso
            {
                get
                {
                    // Example: 3 views and no templates gives the views text with 3; having both
                    // kinds gives the combined text.
                    int v = Info.Vistas.Count, p = Info.Plantillas.Count;
                    if (v + p == 0) return Lang.Get("Filtros_Unused");
                    if (v > 0 && p > 0) return string.Format(Lang.Get("Filtros_UseBoth"), v, p);
                    return p > 0 ? string.Format(Lang.Get("Filtros_UseTemplates"), p)
                                 : string.Format(Lang.Get("Filtros_UseViews"), v);
                }
            }

            public string UsoDetalle
            {
                get
                {
                    // Templates are listed first, marked ▣, then views, marked ▢. Past 40 entries
                    // the tooltip is cut and ends with "…".
                    var d = Info.Plantillas.Select(p => "▣ " + p)
                                .Concat(Info.Vistas.Select(v => "▢ " + v)).ToList();
                    if (d.Count == 0) return Lang.Get("Filtros_Unused");
                    return d.Count <= 40 ? string.Join("\n", d) : string.Join("\n", d.Take(40)) + "\n…";
                }
            }

            public string Activa => Info.EnVistaActiva ? "●" : string.Empty;

            public bool Marcado   { get => _marcado; set { if (_marcado == value) return; _marcado = value; Avisar(); } }
            public string Nuevo   { get => _nuevo; set { if (_nuevo == value) return; _nuevo = value; Avisar(); } }
            private string _nuevo = string.Empty;

            internal EstadoRenombrado? Estado
            {
                get => _estado;
                // The setter announces EstadoTexto and Tono, the properties the grid binds, rather
                // than Estado itself.
                set { if (_estado == value) return; _estado = value; Avisar(nameof(EstadoTexto)); Avisar(nameof(Tono)); }
            }

            public string EstadoTexto => _estado switch
            {
                EstadoRenombrado.Ok        => Lang.Get("Filtros_StRename"),
                EstadoRenombrado.SinCambio => Lang.Get("Filtros_StSame"),
                EstadoRenombrado.Duplicado => Lang.Get("Filtros_StDuplicate"),
                EstadoRenombrado.Vacio     => Lang.Get("Filtros_StEmpty"),
                EstadoRenombrado.Invalido  => Lang.Get("Filtros_StInvalid"),
                _                          => string.Empty,
            };

            /// <summary>
            /// These values match the TonoTexto triggers. No state and SinCambio get no colour;
            /// every state other than Ok and SinCambio shows as an error.
            /// </summary>
            public string Tono => _estado switch
            {
                null                       => string.Empty,
                EstadoRenombrado.SinCambio => string.Empty,
                EstadoRenombrado.Ok        => "ok",
                _                          => "error",
            };

            public event PropertyChangedEventHandler? PropertyChanged;
            /// <summary>
            /// CallerMemberName fills in the name of the calling property.
            /// </summary>
            private void Avisar([System.Runtime.CompilerServices.CallerMemberName] string? p = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        }

        internal sealed class FilaCategoria : INotifyPropertyChanged
        {
            private bool _marcado;

            internal FilaCategoria(CategoriaFiltrable c) { Cat = c; }

            internal CategoriaFiltrable Cat { get; }
            public string Nombre => Cat.Nombre;
            /// <summary>
            /// Element count with leading spaces so it sits after the checkbox text; empty at zero.
            /// </summary>
            public string Cuenta => Cat.Elementos > 0 ? $"  {Cat.Elementos}" : string.Empty;

            public bool Marcado
            {
                get => _marcado;
                set { if (_marcado == value) return; _marcado = value;
                      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Marcado))); }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }

        internal sealed class FilaParametro
        {
            internal FilaParametro(ParametroFiltrable? info) { Info = info; }

            internal ParametroFiltrable? Info { get; }

            /// <summary>
            /// Texto is the list's display member; frequent parameters get a star in front.
            /// </summary>
            public string Texto => Info is null
                ? Lang.Get("Filtros_NoParameter")
                : (Info.Frecuente ? "★ " : string.Empty) + Info.Nombre;
        }

        internal sealed class FilaValor : INotifyPropertyChanged
        {
            private bool _marcado;

            internal FilaValor(ValorParametro v, bool marcado)
            {
                V = v;
                _marcado = marcado;
            }

            internal ValorParametro V { get; }
            /// <summary>
            /// Manual values carry a pencil mark and show "—" instead of an element count.
            /// </summary>
            public string Texto         => V.Manual ? V.Texto + "  ✎" : V.Texto;
            public int    Cantidad      => V.Cantidad;
            public string CantidadTexto => V.Manual ? "—" : V.Cantidad.ToString(CultureInfo.CurrentCulture);

            public bool Marcado
            {
                get => _marcado;
                set { if (_marcado == value) return; _marcado = value;
                      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Marcado))); }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }

        internal sealed class FilaPrevia
        {
            public string Nombre         { get; set; } = string.Empty;
            public string Detalle        { get; set; } = string.Empty;
            public string EstadoTexto    { get; set; } = string.Empty;
            public string Tono           { get; set; } = string.Empty;
            /// <summary>
            /// Cuenta is true for rows that BtnCrear will create or update; Valores holds the
            /// values their rules are built from.
            /// </summary>
            internal bool Cuenta         { get; set; }
            internal List<ValorParametro> Valores { get; set; } = new();
        }

        internal sealed class FilaVista : INotifyPropertyChanged
        {
            private bool _marcado;

            internal FilaVista(VistaDestino v) { V = v; }

            internal VistaDestino V { get; }
            public string Nombre    => V.Nombre;
            public string Tipo      => V.Tipo;
            public string Plantilla => V.Plantilla;

            public bool Marcado
            {
                get => _marcado;
                set { if (_marcado == value) return; _marcado = value;
                      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Marcado))); }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }

        internal sealed class Opcion<T>
        {
            internal Opcion(T valor, string texto) { Valor = valor; Texto = texto; }

            public T      Valor { get; }
            public string Texto { get; }
            /// <summary>
            /// ToString gives the text the ComboBox shows for the option.
            /// </summary>
            public override string ToString() => Texto;
        }

        // El cursor de espera vuelve al de antes, así las operaciones que se cierran unas
        // sobre otras no se lo pisan.
        private sealed class CursorEspera : IDisposable
        {
            /// <summary>
            /// The field initializer runs before the constructor body, so the cursor in use before
            /// the wait cursor is the one restored.
            /// </summary>
            private readonly Cursor _antes = Mouse.OverrideCursor;
            internal CursorEspera() { Mouse.OverrideCursor = Cursors.Wait; }
            public void Dispose() => Mouse.OverrideCursor = _antes;
        }

        #endregion
    }
}
