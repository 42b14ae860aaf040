/*
 * Reports elements with empty parameters by filling the hooks of VentanaAuditoriaBase. It supplies
 * every category CompletenessChecker checks, the list and scope controls from its layout, grouping
 * by group, and CompletenessChecker.Vacios as the analysis.
 */
using System.Collections.Generic;
using System.Windows;
using SelreTix.Helpers;
using SelreTix.Localization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CompletenessCheck;

namespace SelreTix.UI.Views;

/// <summary>
/// Parámetros vacíos del modelo. El informe mira todas las categorías que
/// revisa la comprobación de completitud.
/// </summary>
public partial class ParametrosVaciosWindow : VentanaAuditoriaBase
{
    /// <summary>
    /// InitializeComponent runs first, so the controls that the overrides return already exist when
    /// Iniciar runs.
    /// </summary>
    public ParametrosVaciosWindow(UIApplication uiApp)
    {
        InitializeComponent();

        WindowConfigService.Attach(this);

        Iniciar(uiApp);
    }

    /// <summary>Todas las categorías que revisa la comprobación.</summary>
    protected override BuiltInCategory[] Categorias => CompletenessChecker.CategoriasTodas;

    protected override System.Windows.Controls.ListView Lista => LstElementos;
    protected override System.Windows.Controls.RadioButton OpcionModelo => RbTodoModelo;
    protected override System.Windows.Controls.RadioButton OpcionSeleccion => RbSeleccion;

    protected override bool AgruparPorGrupo => true;

    protected override IReadOnlyList<ValidationFinding> Analizar(Document doc, IList<Element> elementos)
        => CompletenessChecker.ParametrosVacios(doc, elementos);
}
