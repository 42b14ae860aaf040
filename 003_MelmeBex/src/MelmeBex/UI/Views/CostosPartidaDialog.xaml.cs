/*
 * Runs a modal dialog that either creates a new Partida or edits an existing one in place, with
 * its chapter chosen from the Presupuesto's Titulo tree. Both constructors fill the chapter combo
 * first, because code generation and preselection both read its selection. The new-item path then
 * proposes a code and hooks catalog autofill, while the edit path copies the Partida's values into
 * the fields. Metrado and price edits recompute the read-only total once the window has loaded.
 * Saving validates in form order, writes the fields back into the Partida, and exposes the chosen
 * Titulo, the APU-editor choice and Guardado for the caller to read after closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows;
using MelmeBex.Localization;
using System.Windows.Controls;
using MelmeBex.Models.Costos;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Modelo para items en el ComboBox de Titulos (jerárquico)
    /// </summary>
    internal class PartidaTituloComboItem
    {
        public Titulo Titulo { get; }
        public string CodigoDescripcion => $"{Titulo.Codigo} - {Titulo.Descripcion}";
        public int Nivel { get; }
        /// <summary>
        /// Indents four spaces per nesting level, so a level-2 sub-chapter with code "03" and
        /// description "Muros" shows as eight spaces followed by "03 - Muros"; the combo shows this
        /// through DisplayMemberPath.
        /// </summary>
        public string DisplayText => new string(' ', Nivel * 4) + CodigoDescripcion;

        public PartidaTituloComboItem(Titulo titulo, int nivel = 0)
        {
            Titulo = titulo;
            Nivel = nivel;
        }
    }

    /// <summary>
    /// Dialog para agregar/editar una partida de presupuesto.
    /// </summary>
    public partial class CostosPartidaDialog : Window
    {
        private readonly Presupuesto _presupuesto;
        private readonly Partida _partida;
        private readonly bool _esNuevo;
        /// <summary>
        /// Flat, depth-first list of every chapter and sub-chapter, refilled by
        /// CargarTitulosDisponibles and used directly as the chapter combo's ItemsSource.
        /// </summary>
        private readonly List<PartidaTituloComboItem> _titulosDisponibles = new List<PartidaTituloComboItem>();
        /// <summary>
        /// In edit mode this is the Partida's current chapter, matched by Id when the combo is
        /// filled.
        /// </summary>
        private Titulo _tituloPreseleccionado;
        /// <summary>
        /// Created lazily on the first autofill attempt and then reused; if construction throws it
        /// stays null and is tried again on the next focus loss.
        /// </summary>
        private Budgeting.PriceCatalog _catalogo;

        /// <summary>
        /// Becomes true only after validation and AplicarCambios both succeed.
        /// </summary>
        public bool Guardado { get; private set; }
        // True si el usuario quiere saltar de una vez al editor de APU
        public bool AbrirEditorAPU { get; private set; }
        /// <summary>
        /// Set only on save; the dialog never adds the Partida to this Titulo's Partidas itself.
        /// </summary>
        public Titulo TituloSeleccionado { get; private set; }

        /// <summary>
        /// Constructor para nueva partida
        /// </summary>
        public CostosPartidaDialog(Presupuesto presupuesto, Titulo tituloPreseleccionado = null)
        {
            InitializeComponent();

            _presupuesto = presupuesto;
            _partida = new Partida();
            _esNuevo = true;
            _tituloPreseleccionado = tituloPreseleccionado;

            TxtTitulo.Text = Lang.Get("Costos_NewPartidaHeader");
            // Must run before GenerarCodigoAutomatico, which builds the code from the combo's
            // selected chapter.
            CargarTitulosDisponibles();
            GenerarCodigoAutomatico();
            // Catalog autofill is wired only for new partidas; the edit constructor never calls
            // this.
            EngancharAutocompletado();
        }

        /// <summary>
        /// Constructor para editar partida existente
        /// </summary>
        public CostosPartidaDialog(Presupuesto presupuesto, Partida partida, Titulo tituloActual)
        {
            InitializeComponent();

            _presupuesto = presupuesto;
            _partida = partida;
            _esNuevo = false;
            _tituloPreseleccionado = tituloActual;

            TxtTitulo.Text = Lang.Get("Costos_EditPartida");
            BtnGuardar.Content = Lang.Get("Common_SaveChanges");
            // En modo edición no se abre el editor de APU
            ChkAbrirAPU.IsChecked = false;

            CargarTitulosDisponibles();
            // Runs before the window is loaded, so the TextChanged handlers skip recalculation and
            // CargarDatos computes the total itself at its end.
            CargarDatos();
        }

        /// <summary>
        /// Obtiene la partida configurada
        /// </summary>
        public Partida ObtenerPartida() => _partida;

        /// <summary>
        /// Autocompletado de descripción y precio desde el catálogo de precios
        /// al perder el foco de Código o Descripción.
        /// Descripción y precio solo se completan si están vacíos.
        /// </summary>
        private void EngancharAutocompletado()
        {
            // LostFocus fires on every exit from the box, so the lookup repeats each time;
            // AutocompletarDesdeCatalogo decides which fields it may overwrite.
            if (TxtCodigo != null) TxtCodigo.LostFocus += (_, _) => AutocompletarDesdeCatalogo(porCodigo: true);
            if (TxtDescripcion != null) TxtDescripcion.LostFocus += (_, _) => AutocompletarDesdeCatalogo(porCodigo: false);
        }

        /// <summary>
        /// Busca el ítem por código (o en su defecto por descripción),
        /// completa Descripción / Precio sólo si el usuario los dejó en blanco
        /// y selecciona la unidad del ítem.
        /// </summary>
        private void AutocompletarDesdeCatalogo(bool porCodigo)
        {
            try
            {
                if (_catalogo == null)
                    _catalogo = new Budgeting.PriceCatalog();

                ContractDocuments.CatalogItem receta = null;
                if (porCodigo)
                {
                    string codigo = TxtCodigo?.Text?.Trim();
                    if (!string.IsNullOrWhiteSpace(codigo))
                        receta = _catalogo.FindByCode(codigo);
                }
                else
                {
                    string desc = TxtDescripcion?.Text?.Trim();
                    // Solo si el texto actual está prácticamente completo como
                    // para que la búsqueda no sea una sugerencia ambigua.
                    if (!string.IsNullOrWhiteSpace(desc) && desc.Length >= 4)
                        receta = _catalogo.SearchItems(desc).FirstOrDefault();
                }

                // No match leaves every field untouched.
                if (receta == null) return;

                // Solo completa lo que el usuario no escribió
                if (string.IsNullOrWhiteSpace(TxtDescripcion?.Text))
                    TxtDescripcion.Text = receta.Descripcion;

                // Only blank text and the exact strings "0" and "0.00" count as empty; anything
                // else, such as "0,00" or "5", keeps the user's price. The catalog price is
                // written in N2 under the current culture, which CalcularTotal parses back with
                // the same culture.
                bool precioVacio = string.IsNullOrWhiteSpace(TxtPrecioUnitario?.Text)
                                   || TxtPrecioUnitario.Text.Trim() == "0"
                                   || TxtPrecioUnitario.Text.Trim() == "0.00";
                if (precioVacio)
                    TxtPrecioUnitario.Text = receta.PrecioUnitario.ToString("N2");

                // The unit is switched whenever the catalog unit matches a combo entry, even if
                // the user had already picked another one.
                SeleccionarUnidad(receta.Unidad);
                CalcularTotal();
            }
            catch (Exception ex)
            {
                // Any failure, including building the catalog, is logged at debug level and the
                // form keeps what the user typed.
                Diagnostics2.ErrorLogger.Debug("MelmeBex", "CostosPartidaDialog.AutocompletarDesdeCatalogo", $"[Costos] Autocompletado no disponible: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Selecciona un ítem del ComboBox CmbUnidad por texto, sin distinguir
        /// mayúsculas de minúsculas.
        /// </summary>
        private void SeleccionarUnidad(string unidad)
        {
            // A blank unit leaves the current selection unchanged, as does a unit matching no
            // entry.
            if (CmbUnidad == null || string.IsNullOrWhiteSpace(unidad)) return;
            foreach (var item in CmbUnidad.Items)
            {
                // Only ComboBoxItem entries are compared, by their Content text, and the first
                // match wins.
                if (item is ComboBoxItem cbi &&
                    string.Equals(cbi.Content?.ToString(), unidad, StringComparison.OrdinalIgnoreCase))
                {
                    CmbUnidad.SelectedItem = cbi;
                    break;
                }
            }
        }

        /// <summary>
        /// Carga los capítulos disponibles en el ComboBox con indentación jerárquica.
        /// </summary>
        private void CargarTitulosDisponibles()
        {
            // Cleared before the null check, so the list is empty whenever the combo is absent.
            _titulosDisponibles.Clear();
            if (CmbTitulo == null) return;

            if (_presupuesto?.Titulos != null)
            {
                // Top-level chapters are sorted by Orden, and each one is followed by its whole
                // subtree, which gives tree order in the combo.
                foreach (var titulo in _presupuesto.Titulos.OrderBy(t => t.Orden))
                {
                    AgregarTituloAlCombo(titulo, 0);
                }
            }

            CmbTitulo.ItemsSource = _titulosDisponibles;
            CmbTitulo.DisplayMemberPath = "DisplayText";

            // Seleccionar título preseleccionado
            if (_tituloPreseleccionado != null)
            {
                // Matched by Id, not by reference, so another Titulo instance with the same Id
                // still selects. If none matches, nothing is selected and validation later
                // requires a choice.
                var item = _titulosDisponibles.FirstOrDefault(t => t.Titulo.Id == _tituloPreseleccionado.Id);
                if (item != null)
                {
                    CmbTitulo.SelectedItem = item;
                }
            }
            else if (_titulosDisponibles.Any())
            {
                // Without a preselection, the first chapter in tree order is selected so that code
                // generation has a chapter.
                CmbTitulo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Carga los datos de la partida en edición
        /// </summary>
        private void CargarDatos()
        {
            if (_partida == null || TxtCodigo == null) return;

            TxtCodigo.Text = _partida.Codigo ?? "";
            TxtDescripcion.Text = _partida.Descripcion ?? "";

            // Unidad
            if (CmbUnidad != null)
            {
                // An exact, case-sensitive match, unlike SeleccionarUnidad. A unit that is not
                // among the items is shown as free text in the editable combo, so it survives a
                // save.
                var unidadItem = CmbUnidad.Items.Cast<ComboBoxItem>()
                    .FirstOrDefault(i => i.Content?.ToString() == _partida.Unidad);
                if (unidadItem != null)
                {
                    CmbUnidad.SelectedItem = unidadItem;
                }
                else
                {
                    CmbUnidad.Text = _partida.Unidad ?? "";
                }
            }

            // N2 adds group separators, so 1234.5 shows as "1,234.50" in an English culture;
            // NumberStyles.Any in CalcularTotal and AplicarCambios reads that back.
            if (TxtMetrado != null) TxtMetrado.Text = _partida.Metrado.ToString("N2");
            if (TxtPrecioUnitario != null) TxtPrecioUnitario.Text = _partida.PrecioUnitario.ToString("N2");
            // Display only; AplicarCambios never writes element links back.
            if (TxtElementosVinculados != null) TxtElementosVinculados.Text = (_partida.RevitElementIds?.Count ?? 0).ToString();

            // Tipo de elemento (Revit)
            if (!string.IsNullOrEmpty(_partida.TipoElementoRevit) && CmbTipoElemento != null)
            {
                var tipoItem = CmbTipoElemento.Items.Cast<ComboBoxItem>()
                    .FirstOrDefault(i => i.Content?.ToString() == _partida.TipoElementoRevit);
                // If the stored type matches no entry, the combo keeps its default selection.
                if (tipoItem != null)
                {
                    CmbTipoElemento.SelectedItem = tipoItem;
                }
            }

            CalcularTotal();
        }

        /// <summary>
        /// Genera el código automáticamente basado en el capítulo y las partidas existentes.
        /// </summary>
        private void GenerarCodigoAutomatico()
        {
            try
            {
                if (CmbTitulo == null) return;

                var tituloItem = CmbTitulo.SelectedItem as PartidaTituloComboItem;
                if (tituloItem == null) return;

                var titulo = tituloItem.Titulo;
                // A null Partidas list is treated as an empty chapter, which gives the suffix 01.
                var partidasEnCapitulo = titulo.Partidas ?? new List<Partida>();

                // Siguiente número
                int maxNum = 0;
                // Only the segment after the last dot is read, and non-numeric segments are
                // ignored. For example, chapter "02" holding "02.01", "02.03" and "02.A" gives
                // maxNum 3 and the code "02.04". D2 pads to at least two digits, so later codes
                // become "02.10" and "02.100".
                foreach (var p in partidasEnCapitulo)
                {
                    var parts = p.Codigo.Split('.');
                    var lastPart = parts.LastOrDefault() ?? "0";
                    if (int.TryParse(lastPart, out int num))
                    {
                        if (num > maxNum) maxNum = num;
                    }
                }
                if (TxtCodigo != null) TxtCodigo.Text = $"{titulo.Codigo}.{(maxNum + 1):D2}";
            }
            catch (Exception ex)
            {
                // On any error the failure is logged and the code box keeps its previous text.
                Diagnostics2.ErrorLogger.LogException("Views", "CostosPartidaDialog.GenerarCodigoAutomatico", ex);
            }
        }

        /// <summary>
        /// Calcula el total en tiempo real
        /// </summary>
        private void CalcularTotal()
        {
            if (TxtMetrado == null || TxtPrecioUnitario == null || TxtTotal == null) return;

            // Text that fails to parse counts as zero instead of blocking. Metrado "12.5" and
            // price "40" give "500.00", while an empty metrado shows "0.00". Parsing follows the
            // current culture's separators.
            if (!decimal.TryParse(TxtMetrado.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out decimal metrado)) metrado = 0;
            if (!decimal.TryParse(TxtPrecioUnitario.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out decimal precio)) precio = 0;

            decimal total = metrado * precio;
            TxtTotal.Text = total.ToString("N2");
        }

        /// <summary>
        /// Valida los campos del formulario
        /// </summary>
        private bool ValidarCampos()
        {
            // Capítulo
            if (CmbTitulo.SelectedItem == null)
            {
                // Checks run in form order and stop at the first failure, which is shown as a
                // warning and focused. Metrado and price are not checked here.
                Diagnostics2.Dialogs.Show(Lang.Get("Common_Validation"), Lang.Get("Costos_SelectTitleReqMsg"), Diagnostics2.Dialogs.MessageIcon.Warning);
                CmbTitulo.Focus();
                return false;
            }

            // Código
            if (string.IsNullOrWhiteSpace(TxtCodigo.Text))
            {
                Diagnostics2.Dialogs.Show(Lang.Get("Common_Validation"), Lang.Get("Costos_CodeReqMsg"), Diagnostics2.Dialogs.MessageIcon.Warning);
                TxtCodigo.Focus();
                return false;
            }

            // Descripción
            if (string.IsNullOrWhiteSpace(TxtDescripcion.Text))
            {
                Diagnostics2.Dialogs.Show(Lang.Get("Common_Validation"), Lang.Get("Costos_DescReqMsg"), Diagnostics2.Dialogs.MessageIcon.Warning);
                TxtDescripcion.Focus();
                return false;
            }

            // Unidad
            var unidad = (CmbUnidad.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? CmbUnidad.Text;
            // The unit comes from the selected item first and otherwise from text typed into the
            // editable combo.
            if (string.IsNullOrWhiteSpace(unidad))
            {
                Diagnostics2.Dialogs.Show(Lang.Get("Common_Validation"), Lang.Get("Costos_UnitReqMsg"), Diagnostics2.Dialogs.MessageIcon.Warning);
                CmbUnidad.Focus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Aplica los cambios a la partida
        /// </summary>
        private void AplicarCambios()
        {
            // Runs only after ValidarCampos, so these boxes hold non-blank text. Values go
            // straight into _partida, so in edit mode the caller's object changes as soon as this
            // runs.
            _partida.Codigo = TxtCodigo.Text.Trim();
            _partida.Descripcion = TxtDescripcion.Text.Trim();
            _partida.Unidad = (CmbUnidad.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? CmbUnidad.Text;

            // A number that fails to parse leaves the Partida's previous value rather than zeroing
            // it, unlike the displayed total.
            if (decimal.TryParse(TxtMetrado.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out decimal m)) _partida.Metrado = m;
            if (decimal.TryParse(TxtPrecioUnitario.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out decimal p)) _partida.PrecioUnitario = p;

            var tipoElemento = (CmbTipoElemento.SelectedItem as ComboBoxItem)?.Content?.ToString();
            // Index 0 counts as "no type" and is stored as an empty string, as is a selection that
            // is not a ComboBoxItem.
            _partida.TipoElementoRevit = CmbTipoElemento.SelectedIndex > 0 ? tipoElemento ?? "" : "";

            // Título seleccionado
            if (CmbTitulo.SelectedItem is PartidaTituloComboItem tituloItem)
            {
                TituloSeleccionado = tituloItem.Titulo;

                // Asignar orden si es nuevo
                if (_esNuevo && TituloSeleccionado?.Partidas != null)
                {
                    // A new Partida is numbered after those already in the chosen chapter, so
                    // three existing gives Orden 4. Edited Partidas keep their Orden even when
                    // their chapter changes.
                    _partida.Orden = TituloSeleccionado.Partidas.Count + 1;
                }
            }

            // Preferencia de apertura inmediata del editor de APU
            AbrirEditorAPU = ChkAbrirAPU.IsChecked ?? false;
        }

        private void BtnGenerarCodigo_Click(object sender, RoutedEventArgs e)
        {
            GenerarCodigoAutomatico();
        }

        private void TxtMetrado_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The IsLoaded guard skips recalculation while the constructors are still filling the
            // boxes.
            if (IsLoaded) CalcularTotal();
        }

        private void TxtPrecio_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (IsLoaded) CalcularTotal();
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            Guardado = false;
            // On this path the Partida is never touched and Guardado stays false.
            DialogResult = false;
            Close();
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            // A validation failure keeps the dialog open with nothing written.
            if (!ValidarCampos()) return;

            try
            {
                AplicarCambios();
                Guardado = true;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // If AplicarCambios throws, the dialog stays open and Guardado stays false, but
                // any fields assigned before the failure remain set on _partida.
                Diagnostics2.Dialogs.Show(Lang.Get("Common_Error"),
                    string.Format(Lang.Get("Common_SaveError"), ex.Message),
                    Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }

        /// <summary>
        /// Agrega un título al combo con indentación recursiva
        /// </summary>
        private void AgregarTituloAlCombo(Titulo titulo, int nivel)
        {
            if (titulo == null) return;

            // Each parent is added before its children, which gives pre-order. At each level the
            // sub-chapters are sorted by Orden and indented one level deeper.
            _titulosDisponibles.Add(new PartidaTituloComboItem(titulo, nivel));

            if (titulo.SubTitulos != null)
            {
                foreach (var subTitulo in titulo.SubTitulos.OrderBy(s => s.Orden))
                {
                    AgregarTituloAlCombo(subTitulo, nivel + 1);
                }
            }
        }
    }

    /// <summary>
    /// ViewModel para una fila de partida en el DataGrid.
    /// </summary>
    public class PartidaViewModel
    {
        /// <summary>
        /// Every property reads the wrapped Partida live, so changes to it show on the next read;
        /// no change notification is raised.
        /// </summary>
        public Partida Partida { get; }
        public string Codigo => Partida.Codigo;
        public string Descripcion => Partida.Descripcion;
        public string Unidad => Partida.Unidad;
        public decimal Metrado => Partida.Metrado;
        public decimal PrecioUnitario => Partida.PrecioUnitario;
        public decimal Total => Partida.Total;
        /// <summary>
        /// True only when an APU exists and has at least one Recurso.
        /// </summary>
        public bool TieneAPU => Partida.APU != null && Partida.APU.Recursos.Any();
        public bool TieneVinculacion => Partida.RevitElementIds.Any();

        public PartidaViewModel(Partida partida)
        {
            Partida = partida;
        }
    }
}
