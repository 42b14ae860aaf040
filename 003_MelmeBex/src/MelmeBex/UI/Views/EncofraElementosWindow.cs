/*
 * Collects a structural category, formwork options, wall and floor types and an optional height
 * limit, then hands the chosen elements to the shared modelling handler in EncofraFlujo. When the
 * window loads, it checks the Revit selection and preselects the category if exactly one category
 * matches. Accept runs the validation steps. It then takes the selected elements that pass the
 * category filter, or hides the window so the user can pick elements with the same filter. Finally
 * it fills the handler's document key, callback, references and settings, and launches modelling.
 * The accept button stays disabled until Terminado runs. AplicarOpciones keeps the enabled state
 * of the controls in step with the category and the checkboxes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelmeBex.Helpers.EncofraModelado;
using MelmeBex.Localization;
using MelmeBex.Models.EncofraModelado;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Flujo 2: elementos estructurales ya elegidos por el usuario.
    /// </summary>
    public partial class EncofraElementosWindow : Window
    {
        /// <summary>
        /// Used only to go back to the mode choice from BtnVolver.
        /// </summary>
        private readonly UIApplication _uiApp;

        /// <summary>
        /// May be null when no document is active, so every entry point that touches Revit checks
        /// both fields first.
        /// </summary>
        private readonly UIDocument _uiDoc;
        private readonly Document _doc;

        public EncofraElementosWindow(UIApplication uiApp)
        {
            InitializeComponent();
            ContractDocuments.ControlStatePersistence.AttachPersistence(this, Array.Empty<string>());
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
            _uiDoc = uiApp.ActiveUIDocument;
            _doc = _uiDoc?.Document;

            // The types are loaded before the first AplicarOpciones call so the combos hold items
            // when their enabled state is set; the null checks in AplicarOpciones cover calls made
            // while InitializeComponent is still building controls.
            EncofraUiComun.CargarTipos(CmbMuro, CmbSuelo);
            AplicarOpciones();
            // Deferred to Loaded; checking a radio button raises Categoria_Changed, which
            // reapplies the options for the new category.
            Loaded += (s, e) => CategoriaDeLaSeleccion();
        }

        /// <summary>
        /// Linked instances are skipped and the filter is built without links. Two columns and a
        /// beam match two categories, so the default stays; only columns checks RbColumnas. Errors
        /// are logged and the current radio is kept.
        /// </summary>
        private void CategoriaDeLaSeleccion()
        {
            if (_uiDoc == null || _doc == null) return;
            try
            {
                List<Element> sel = new List<Element>();
                foreach (ElementId id in _uiDoc.Selection.GetElementIds())
                {
                    Element e = _doc.GetElement(id);
                    if (e != null && !(e is RevitLinkInstance)) sel.Add(e);
                }
                if (sel.Count == 0) return;

                List<EncofraCategoria> aptas = new List<EncofraCategoria>();
                foreach (EncofraCategoria cat in
                         (EncofraCategoria[])Enum.GetValues(typeof(EncofraCategoria)))
                {
                    EncofraFiltroElementos filtro =
                        new EncofraFiltroElementos(_doc, cat, false);
                    // A category qualifies when at least one selected element passes its filter.
                    if (sel.Exists(filtro.AllowElement)) aptas.Add(cat);
                }
                if (aptas.Count == 1)
                    Radio(aptas[0]).IsChecked = true;
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(
                    "EncofraModelado", "EncofraElementosWindow.CategoriaDeLaSeleccion", ex);
            }
        }

        /// <summary>
        /// Any value not listed maps to RbColumnas, matching the default of Categoria.
        /// </summary>
        private System.Windows.Controls.RadioButton Radio(EncofraCategoria categoria)
        {
            switch (categoria)
            {
                case EncofraCategoria.Vigas: return RbVigas;
                case EncofraCategoria.Suelos: return RbSuelos;
                case EncofraCategoria.Muros: return RbMuros;
                case EncofraCategoria.Fundaciones: return RbFundaciones;
                case EncofraCategoria.Escaleras: return RbEscaleras;
                default: return RbColumnas;
            }
        }

        /// <summary>
        /// The radios are tested in a fixed order; if none is checked, Columnas is returned.
        /// </summary>
        private EncofraCategoria Categoria()
        {
            if (RbVigas.IsChecked == true) return EncofraCategoria.Vigas;
            if (RbSuelos.IsChecked == true) return EncofraCategoria.Suelos;
            if (RbMuros.IsChecked == true) return EncofraCategoria.Muros;
            if (RbFundaciones.IsChecked == true) return EncofraCategoria.Fundaciones;
            if (RbEscaleras.IsChecked == true) return EncofraCategoria.Escaleras;
            return EncofraCategoria.Columnas;
        }

        private void Categoria_Changed(object sender, RoutedEventArgs e)
        {
            AplicarOpciones();
        }

        private void Opciones_Changed(object sender, RoutedEventArgs e)
        {
            AplicarOpciones();
        }

        /// <summary>
        /// The floor type row is shown only for categories where the schema uses a floor type.
        /// Generic model disables both combos, and the height box follows its checkbox.
        /// </summary>
        private void AplicarOpciones()
        {
            if (CmbMuro == null || CmbSuelo == null) return;
            EncofraCategoria categoria = Categoria();
            bool generico = ChkGenerico.IsChecked == true;
            bool usaTipoSuelo = EncofraModeladoSchema.UsaTipoSuelo(categoria);

            LblSuelo.Visibility = CmbSuelo.Visibility = usaTipoSuelo
                ? Visibility.Visible : Visibility.Collapsed;

            CmbMuro.IsEnabled = !generico;
            CmbSuelo.IsEnabled = usaTipoSuelo && !generico;
            if (TxtAltura != null) TxtAltura.IsEnabled = (ChkAltura.IsChecked == true);
        }

        /// <summary>
        /// Checks run in order: Revit context, then types (skipped in generic mode, floor type only
        /// when the category uses it), then height.
        /// </summary>
        private void BtnAceptar_Click(object sender, RoutedEventArgs e)
        {
            if (_uiDoc == null || _doc == null)
            {
                Diagnostics2.Dialogs.Aviso(Lang.Get("Common_RevitContextUnavail"), Title);
                return;
            }
            EncofraCategoria categoria = Categoria();

            if (ChkGenerico.IsChecked != true
                && (CmbMuro.SelectedItem == null
                    || (EncofraModeladoSchema.UsaTipoSuelo(categoria)
                        && CmbSuelo.SelectedItem == null)))
            {
                Diagnostics2.Dialogs.Aviso(Lang.Get("EncofraM_PickTypeFirst"), Title);
                return;
            }

            // AlturaPies returns 0 for empty, unparsable or non-positive text, so any of these
            // gives the bad-height warning.
            if (ChkAltura.IsChecked == true && AlturaPies() <= 0)
            {
                Diagnostics2.Dialogs.Aviso(Lang.Get("EncofraM_BadHeight"), Title);
                return;
            }

            // --- Elegir elementos: preselección primero, picker si no hay ---
            EncofraFiltroElementos filtro =
                new EncofraFiltroElementos(_doc, categoria, ChkVinculos.IsChecked == true);
            // Elements already selected are used directly so the user is not asked to pick them
            // again.
            IList<Reference> refs = Preseleccion(filtro);

            if (refs.Count == 0)
            {
                // Hidden so the user can pick in the Revit view; the finally block shows and
                // activates the window again after success, cancel or error.
                Hide();
                try
                {
                    refs = _uiDoc.Selection.PickObjects(
                        ObjectType.Element, filtro,
                        Lang.Get("EncofraM_PickElementsPrompt"));
                    // Element picking only returns the link instance itself, so when a link was
                    // clicked the elements inside linked models are picked in a second step.
                    if (refs != null && refs.Any(r => _doc.GetElement(r.ElementId) is RevitLinkInstance))
                    {
                        var linkedRefs = _uiDoc.Selection.PickObjects(
                            ObjectType.LinkedElement, filtro,
                            Lang.Get("EncofraM_PickElementsPrompt"));
                        refs = refs.Where(r => !(_doc.GetElement(r.ElementId) is RevitLinkInstance))
                            .Concat(linkedRefs ?? new List<Reference>())
                            .ToList();
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Cancelling leads to the no-selection warning below; after other errors refs
                    // keeps the empty preselection list and gives the same warning.
                    refs = null;
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException("EncofraModelado", "EncofraElementosWindow.BtnAceptar_Click", ex.Message, ex);
                }
                finally
                {
                    Show();
                    Activate();
                }
            }

            if (refs == null || refs.Count == 0)
            {
                Diagnostics2.Dialogs.Aviso(Lang.Get("EncofraM_NoSelection"), Title);
                return;
            }

            // --- Lanzar el modelado ---
            var manejador = EncofraFlujo.ManejadorModelado;
            // The handler is a shared object, so every property is set before LanzarModelado;
            // disabling the button blocks a second launch until Terminado re-enables it.
            manejador.Documento = EncofraFlujo.ClaveDocumento(_doc);
            manejador.AlTerminar = Terminado;
            manejador.Referencias = refs;
            manejador.Ajustes = Ajustes(categoria);
            BtnAceptar.IsEnabled = false;
            EncofraFlujo.LanzarModelado();
        }

        /// <summary>
        /// Referencias de los elementos útiles ya en la selección de Revit, para no
        /// obligar a volver a elegirlos.
        /// </summary>
        private List<Reference> Preseleccion(EncofraFiltroElementos filtro)
        {
            List<Reference> refs = new List<Reference>();
            if (_uiDoc == null || _doc == null) return refs;
            try
            {
                foreach (ElementId id in _uiDoc.Selection.GetElementIds())
                {
                    Element e = _doc.GetElement(id);
                    if (e == null || e is RevitLinkInstance) continue;
                    if (!filtro.AllowElement(e)) continue;
                    refs.Add(new Reference(e));
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(
                    "EncofraModelado", "EncofraElementosWindow.Preseleccion", ex);
                // A partial list is discarded so a failure falls back to interactive picking
                // instead of modelling only some elements.
                refs.Clear();
            }
            return refs;
        }

        /// <summary>
        /// The floor type id and thickness are forced to null and 0 for categories without a floor
        /// type, even if the combo has a selection. With no wall type selected, as in generic mode,
        /// the Id is null and the thickness is 0. A height of 0 means no limit was set.
        /// </summary>
        private EncofraModeladoSettings Ajustes(EncofraCategoria categoria)
        {
            EncofraTipoItem muro = CmbMuro.SelectedItem as EncofraTipoItem;
            EncofraTipoItem suelo = CmbSuelo.SelectedItem as EncofraTipoItem;
            bool usaTipoSuelo = EncofraModeladoSchema.UsaTipoSuelo(categoria);

            return new EncofraModeladoSettings
            {
                Modo = EncofraModo.Elementos,
                Categoria = categoria,
                ModeloGenerico = ChkGenerico.IsChecked == true,
                PermitirUnion = ChkUnion.IsChecked == true,
                IncluirVinculos = ChkVinculos.IsChecked == true,
                ReemplazarExistente = ChkReemplazar.IsChecked == true,
                TipoMuroId = muro?.Id,
                TipoSueloId = usaTipoSuelo ? suelo?.Id : null,
                EspesorMuroPies = muro?.EspesorPies ?? 0,
                EspesorSueloPies = usaTipoSuelo ? (suelo?.EspesorPies ?? 0) : 0,
                AlturaMaximaPies = AlturaPies()
            };
        }

        /// <summary>
        /// Accepts a comma or a dot as the decimal mark and converts metres to feet at 0.3048 m per
        /// foot: "3,5" becomes 3.5 and returns about 11.48.
        /// </summary>
        private double AlturaPies()
        {
            if (ChkAltura.IsChecked != true) return 0;
            string texto = (TxtAltura.Text ?? string.Empty).Trim().Replace(',', '.');
            double metros;
            return double.TryParse(texto, NumberStyles.Float,
                       CultureInfo.InvariantCulture, out metros) && metros > 0
                ? metros / 0.3048
                : 0;
        }

        /// <summary>
        /// Dispatcher.Invoke runs the UI updates on the window's thread whichever thread calls
        /// back; if the window is no longer loaded, nothing is shown and the button is left as is.
        /// </summary>
        private void Terminado(EncofraModeladoResultado r)
        {
            Dispatcher.Invoke(() =>
            {
                if (!IsLoaded) return;
                BtnAceptar.IsEnabled = true;
                EncofraUiComun.Mostrar(r, Title);
            });
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Exceptions from DragMove are logged and never leave the handler.
            try { DragMove(); } catch (Exception ex)
            { Diagnostics2.ErrorLogger.LogException("Views", "EncofraElementosWindow.TitleBar_MouseLeftButtonDown", ex); }
        }

        private void BtnVolver_Click(object sender, RoutedEventArgs e)
        {
            // Goes back to the mode choice through EncofraFlujo; this window is not closed here.
            EncofraFlujo.Modo(_uiApp);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
    }
}
