/*
 * Builds one supply item from the form in a modal window and returns it through the Insumo
 * property when the user saves. The constructor picks create or edit mode by whether an item is
 * passed; in edit mode it copies that item into the controls and locks the code. A button asks the
 * catalog for the next code of the selected type. The save handler validates the fields in order,
 * checks for a duplicate code only in create mode, builds the item and closes with a true result.
 */
using System;
using System.Windows;
using MelmeBex.Models.Costos;
using MelmeBex.Localization;

namespace MelmeBex.UI.Views
{
    public partial class CostosInsumoDialog : Window
    {
        /// <summary>
        /// Assigned only by BtnGuardar_Click after every check passes, so it stays null when the
        /// user cancels.
        /// </summary>
        public Insumo Insumo { get; private set; }
        /// <summary>
        /// Fixed in the constructor; it locks the code field and skips the duplicate-code check on
        /// save.
        /// </summary>
        private readonly bool _esEdicion;
        private readonly Budgeting.SupplyCatalog _insumoService;

        public CostosInsumoDialog(Insumo insumoExistente = null)
        {
            try
            {
                InitializeComponent();
                
                _insumoService = new Budgeting.SupplyCatalog();
                _esEdicion = insumoExistente != null;

                if (_esEdicion && insumoExistente != null)
                {
                    TxtTitulo.Text = Lang.Get("Costos_EditInsumo");
                    CargarInsumo(insumoExistente);
                    // The duplicate check runs only for new items, so an edited item keeps its
                    // original code: the box is read-only and the generator is off.
                    TxtCodigo.IsReadOnly = true;
                    BtnGenerarCodigo.IsEnabled = false;
                }
                else
                {
                    TxtTitulo.Text = Lang.Get("Costos_NewInsumoHeader");
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so the window can still open with a blank
                // title or partly filled fields.
                Diagnostics2.ErrorLogger.Exception("MelmeBex", "CostosInsumoDialog.CostosInsumoDialog", "Error en CostosInsumoDialog constructor: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// The type is chosen by matching each ComboBoxItem's Tag to the enum name; if no tag
        /// matches, the selection is left unchanged.
        /// </summary>
        private void CargarInsumo(Insumo insumo)
        {
            try
            {
                // Seleccionar tipo
                foreach (var item in CmbTipo.Items)
                {
                    if (item is System.Windows.Controls.ComboBoxItem comboItem && 
                        comboItem.Tag?.ToString() == insumo.Tipo.ToString())
                    {
                        CmbTipo.SelectedItem = comboItem;
                        break;
                    }
                }

                TxtCodigo.Text = insumo.Codigo;
                TxtDescripcion.Text = insumo.Descripcion;
                CmbUnidad.Text = insumo.Unidad;
                // N2 uses the current culture and rounds to two places, e.g. 1234.567 shows as
                // 1,234.57 under en-US. decimal.TryParse on save accepts the thousands separator,
                // so 1234.57 is stored.
                TxtPrecio.Text = insumo.PrecioUnitario.ToString("N2");
                CmbCategoria.Text = insumo.Categoria;
                TxtEspecificaciones.Text = insumo.Especificaciones;
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.Exception("MelmeBex", "CostosInsumoDialog.CargarInsumo", "Error cargando insumo: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Does nothing when no type is selected or its Tag is not a TipoInsumo name; otherwise it
        /// replaces any typed code.
        /// </summary>
        private void BtnGenerarCodigo_Click(object sender, RoutedEventArgs e)
        {
            // The busy indicator is disposed when the using block ends, including after an error
            // message.
            using (ContractDocuments.BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                try
                {
                    var tipoItem = CmbTipo.SelectedItem as System.Windows.Controls.ComboBoxItem;
                    if (tipoItem != null && Enum.TryParse<TipoInsumo>(tipoItem.Tag?.ToString(), out var tipo))
                    {
                        TxtCodigo.Text = _insumoService.NextCode(tipo);
                    }
                }
                catch (Exception ex)
                {
                    Diagnostics2.Dialogs.ShowError(Localization.Lang.Get("Common_Error"), string.Format(Localization.Lang.Get("Costos_CodeGenError"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Error);
                }
            }
        }

        /// <summary>
        /// Checks run as code, description, price, then duplicate code. The first failure shows a
        /// message, focuses that field and returns with the dialog still open.
        /// </summary>
        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            using (ContractDocuments.BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                try
                {
                    // Validar código
                    if (string.IsNullOrWhiteSpace(TxtCodigo.Text))
                    {
                        Diagnostics2.Dialogs.ShowError(Localization.Lang.Get("Common_Validation"), Localization.Lang.Get("Costos_CodeRequiredMsg"), Diagnostics2.Dialogs.MessageIcon.Error);
                        TxtCodigo.Focus();
                        return;
                    }

                    // Validar descripción
                    if (string.IsNullOrWhiteSpace(TxtDescripcion.Text))
                    {
                        Diagnostics2.Dialogs.ShowError(Localization.Lang.Get("Common_Validation"), Localization.Lang.Get("Costos_DescRequiredMsg"), Diagnostics2.Dialogs.MessageIcon.Error);
                        TxtDescripcion.Focus();
                        return;
                    }

                    // Validar precio
                    if (!decimal.TryParse(TxtPrecio.Text, out decimal precio) || precio < 0)
                    {
                        // Reached when the text is not a decimal in the current culture or is
                        // below zero; a price of 0 passes.
                        Diagnostics2.Dialogs.ShowError(Localization.Lang.Get("Common_Validation"), Localization.Lang.Get("Costos_PriceInvalidMsg"), Diagnostics2.Dialogs.MessageIcon.Error);
                        TxtPrecio.Focus();
                        return;
                    }

                    // Verificar código duplicado (solo en nuevo)
                    if (!_esEdicion)
                    {
                        var existente = _insumoService.FindSupplyByCode(TxtCodigo.Text.Trim());
                        if (existente != null)
                        {
                            Diagnostics2.Dialogs.ShowError(Localization.Lang.Get("Common_Validation"), 
                                string.Format(Localization.Lang.Get("Costos_CodeExistsMsg"), TxtCodigo.Text), Diagnostics2.Dialogs.MessageIcon.Error);
                            TxtCodigo.Focus();
                            return;
                        }
                    }

                    // Determinar tipo
                    var tipo = TipoInsumo.Material;
                    // With no selection or an unparseable Tag, the type stays Material.
                    var tipoItem = CmbTipo.SelectedItem as System.Windows.Controls.ComboBoxItem;
                    if (tipoItem != null && Enum.TryParse<TipoInsumo>(tipoItem.Tag?.ToString(), out var t))
                    {
                        tipo = t;
                    }

                    // Crear insumo
                    Insumo = new Insumo
                    {
                        Codigo = TxtCodigo.Text.Trim().ToUpper(),
                        Descripcion = TxtDescripcion.Text.Trim().ToUpper(),
                        Tipo = tipo,
                        Unidad = CmbUnidad.Text.Trim().ToLower(),
                        PrecioUnitario = precio,
                        Categoria = CmbCategoria.Text.Trim(),
                        Especificaciones = TxtEspecificaciones.Text.Trim(),
                        FechaActualizacion = DateTime.Now,
                        Activo = true
                    };

                    // The item above is a new object even in edit mode, so the passed item is not
                    // changed. Code and description are trimmed and uppercased, so "  abc-01 "
                    // becomes "ABC-01". The unit is lowercased, category and specifications are
                    // only trimmed, and the item is stamped with the current time and marked
                    // active.
                    DialogResult = true;
                    Close();
                }
                catch (Exception ex)
                {
                    Diagnostics2.Dialogs.ShowError(Localization.Lang.Get("Common_Error"), string.Format(Localization.Lang.Get("Common_SaveError"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Critical);
                }
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            // Insumo is not assigned on this path, so callers get a false result and no item.
            DialogResult = false;
            Close();
        }
    }
}
