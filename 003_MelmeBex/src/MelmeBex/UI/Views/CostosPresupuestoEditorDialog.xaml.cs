/*
 * Edits a Presupuesto in place through a WPF modal dialog. The constructor copies the entity's
 * values into the controls, and ActualizarTotales previews the amounts from whatever percentages
 * are currently typed. Guardar runs ValidarCampos and then AplicarCambios, which writes onto the
 * same object the caller passed in. Nothing touches the entity before that point, so Cancel leaves
 * it unchanged. The caller reads Guardado or DialogResult to decide whether to persist.
 */
using System;
using System.Windows;
using MelmeBex.Localization;
using MelmeBex.Models.Costos;
using Finishes;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Modal de propiedades de un presupuesto: código, nombre,
    /// cliente, ubicación, jornada legal y los tres porcentajes del
    /// resumen. Al confirmar escribe los cambios en la entidad recibida —
    /// la persistencia a disco la realiza la vista al cerrar el diálogo.
    /// </summary>
    public partial class CostosPresupuestoEditorDialog : Window
    {
        #region Campos y propiedades

        /// <summary>
        /// The caller's own instance, shared by loading, totals and applying; it is mutated
        /// directly rather than copied.
        /// </summary>
        private readonly Presupuesto _presupuesto;

        /// <summary>True si el usuario confirmó los cambios.</summary>
        public bool Guardado { get; private set; }

        #endregion

        #region Constructor y carga

        /// <summary>Inicializa el modal con el presupuesto a editar.</summary>
        public CostosPresupuestoEditorDialog(Presupuesto presupuesto)
        {
            // The named controls used by CargarDatos exist only after InitializeComponent, so this
            // must run first.
            InitializeComponent();
            _presupuesto = presupuesto;
            CargarDatos();
        }

        /// <summary>Vuelca el presupuesto a la interfaz.</summary>
        private void CargarDatos()
        {
            TxtCodigo.Text = _presupuesto.Codigo;
            TxtNombre.Text = _presupuesto.Nombre;
            TxtCliente.Text = _presupuesto.Cliente;
            TxtUbicacion.Text = _presupuesto.Ubicacion;
            // The default format keeps every stored decimal in the current culture, so a stored
            // 18.26 appears as 18.26 and saving an untouched box writes the same value back.
            TxtJornada.Text = _presupuesto.Jornada.ToString();
            TxtGastosGenerales.Text = _presupuesto.GastosGenerales.ToString();
            TxtUtilidad.Text = _presupuesto.Utilidad.ToString();
            TxtIGV.Text = _presupuesto.IGV.ToString();
            DpInicioObra.SelectedDate = _presupuesto.FechaInicioObra;
            TxtPlazoMeses.Text = _presupuesto.PlazoMeses.ToString();
            TxtAdelanto.Text = _presupuesto.AdelantoDirectoPct.ToString();
            TxtDiasCobro.Text = _presupuesto.DiasCobroValorizacion.ToString();
            // An empty or null project name shows a localized placeholder instead of a blank box.
            TxtRevitProject.Text = string.IsNullOrEmpty(_presupuesto.RevitProjectName)
                ? Lang.Get("Costos_Unlinked")
                : _presupuesto.RevitProjectName;
            TxtPresupuestoId.Text = _presupuesto.Id;
            // The first totals come from the text just loaded, so they match the stored
            // percentages.
            ActualizarTotales();
        }

        /// <summary>Lee un campo numérico, con fallback si no es parseable.</summary>
        private static decimal Leer(System.Windows.Controls.TextBox caja, decimal porDefecto)
        {
            // Falling back to the stored value keeps the preview working on half-typed input;
            // "abc" in the overhead box uses the entity's GastosGenerales.
            return decimal.TryParse(caja.Text, out decimal v) ? v : porDefecto;
        }

        /// <summary>
        /// Recalcula el cuadro de totales en vivo a partir de los porcentajes
        /// que haya tecleados (la fórmula vive en Costos.Presupuesto.Impuesto).
        /// </summary>
        private void ActualizarTotales()
        {
            // CostoDirecto is never edited here and is the base for every amount, e.g. 1000 with
            // 10% overhead gives 100 and with 5% profit gives 50.
            decimal costoDirecto = _presupuesto.CostoDirecto;
            decimal montoGG = costoDirecto * Leer(TxtGastosGenerales, _presupuesto.GastosGenerales) / 100;
            decimal montoUtilidad = costoDirecto * Leer(TxtUtilidad, _presupuesto.Utilidad) / 100;
            // The tax rule and the ImpuestoSoloSobreUtilidad flag are handed to
            // Presupuesto.Impuesto, so this dialog keeps no tax formula of its own.
            decimal montoIGV = Presupuesto.Impuesto(
                costoDirecto, montoGG, montoUtilidad,
                Leer(TxtIGV, _presupuesto.IGV), _presupuesto.ImpuestoSoloSobreUtilidad);

            TxtCostoDirecto.Text = CurrencyService.FormatAmount(costoDirecto);
            TxtMontoGG.Text = CurrencyService.FormatAmount(montoGG);
            TxtMontoUtilidad.Text = CurrencyService.FormatAmount(montoUtilidad);
            TxtMontoIGV.Text = CurrencyService.FormatAmount(montoIGV);
            // The total is 1000 + 100 + 50 + the tax amount in the example above.
            TxtTotal.Text = CurrencyService.FormatAmount(costoDirecto + montoGG + montoUtilidad + montoIGV);
        }

        #endregion

        #region Validación y aplicación

        /// <summary>Marca la caja y emite el aviso si el valor no es un número válido.</summary>
        private bool Validar(System.Windows.Controls.TextBox caja,
            Func<decimal, bool> valido, string clave)
        {
            // A parse failure and a failed rule produce the same message, chosen by clave.
            if (decimal.TryParse(caja.Text, out decimal v) && valido(v))
                return true;

            Diagnostics2.Dialogs.Show(
                Lang.Get("Common_Validation"), Lang.Get(clave),
                Diagnostics2.Dialogs.MessageIcon.Warning);
            caja.Focus();
            return false;
        }

        /// <summary>Comprueba que todos los datos sean utilizables antes de aplicarlos.</summary>
        private bool ValidarCampos()
        {
            if (string.IsNullOrWhiteSpace(TxtCodigo.Text))
            {
                Diagnostics2.Dialogs.Show(Lang.Get("Common_Validation"), Lang.Get("Costos_CodeReqMsg"), Diagnostics2.Dialogs.MessageIcon.Warning);
                TxtCodigo.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(TxtNombre.Text))
            {
                Diagnostics2.Dialogs.Show(Lang.Get("Common_Validation"), Lang.Get("Costos_NameReqMsg"), Diagnostics2.Dialogs.MessageIcon.Warning);
                TxtNombre.Focus();
                return false;
            }

            // && stops at the first failing box, so only one warning is shown, in this order;
            // "12.5" months fails the whole-number check while "12.0" passes.
            return Validar(TxtJornada, v => v > 0, "Costos_WorkdayPositiveMsg")
                && Validar(TxtGastosGenerales, v => v >= 0, "Costos_OverheadValidMsg")
                && Validar(TxtUtilidad, v => v >= 0, "Costos_ProfitValidMsg")
                && Validar(TxtIGV, v => v >= 0, "Costos_TaxValidMsg")
                && Validar(TxtPlazoMeses, v => v >= 1 && v <= 120 && decimal.Truncate(v) == v, "Costos_PlazoInvalido")
                && Validar(TxtAdelanto, v => v >= 0 && v <= 100, "Costos_AdelantoInvalido")
                && Validar(TxtDiasCobro, v => v >= 0 && v <= 365 && decimal.Truncate(v) == v, "Costos_DiasCobroInvalido");
        }

        /// <summary>Escribe los valores validados sobre la entidad.</summary>
        private void AplicarCambios()
        {
            _presupuesto.Codigo = TxtCodigo.Text.Trim();
            _presupuesto.Nombre = TxtNombre.Text.Trim();
            _presupuesto.Cliente = TxtCliente.Text.Trim();
            _presupuesto.Ubicacion = TxtUbicacion.Text.Trim();
            // Parses the same text ValidarCampos accepted with the same current-culture rules;
            // Cliente and Ubicacion may be empty.
            _presupuesto.Jornada = decimal.Parse(TxtJornada.Text);
            _presupuesto.GastosGenerales = decimal.Parse(TxtGastosGenerales.Text);
            _presupuesto.Utilidad = decimal.Parse(TxtUtilidad.Text);
            _presupuesto.IGV = decimal.Parse(TxtIGV.Text);

            // Cronograma y adelanto.
            _presupuesto.FechaInicioObra = (DpInicioObra.SelectedDate ?? DateTime.Today).Date;
            // The cast cannot drop a fraction because validation allowed only whole numbers from 1
            // to 120.
            _presupuesto.PlazoMeses = (int)decimal.Parse(TxtPlazoMeses.Text);
            _presupuesto.AdelantoDirectoPct = decimal.Parse(TxtAdelanto.Text);
            _presupuesto.DiasCobroValorizacion = (int)decimal.Parse(TxtDiasCobro.Text);
            // Stamped only when changes are applied.
            _presupuesto.FechaModificacion = DateTime.Now;
        }

        #endregion

        #region Manejadores de eventos

        /// <summary>
        /// Totals refresh only on load and on this button, not on each keystroke.
        /// </summary>
        private void BtnRecalcular_Click(object sender, RoutedEventArgs e) => ActualizarTotales();

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            Guardado = false;
            DialogResult = false;
            Close();
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            // Invalid input leaves the dialog open with the offending box focused.
            if (!ValidarCampos()) return;

            try
            {
                // If this throws partway, fields assigned before the failure stay written on the
                // entity while the dialog remains open.
                AplicarCambios();
                Guardado = true;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // The localized error template receives the exception message as its argument.
                Diagnostics2.Dialogs.Show(Lang.Get("Common_Error"), string.Format(Lang.Get("Common_SaveError"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }

        #endregion
    }
}
