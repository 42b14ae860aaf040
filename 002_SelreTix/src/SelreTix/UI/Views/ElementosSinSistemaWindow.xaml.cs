/*
 * Adapts VentanaAuditoriaBase to the check for elements with no system or with incomplete
 * connections, supplying network categories, the XAML list and scope radio buttons, and an
 * Analizar that passes the gathered elements to CompletenessChecker.ElementosSinSistema.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CompletenessCheck;

namespace SelreTix.UI.Views
{
    /// <summary>Auditoría: elementos sin sistema y conexiones incompletas.</summary>
    public partial class ElementosSinSistemaWindow : VentanaAuditoriaBase
    {
        public ElementosSinSistemaWindow(UIApplication uiApp)
        {
            // Controls must be created before Iniciar runs, since the overridden properties hand
            // back the XAML-named controls.
            InitializeComponent();
            Helpers.WindowConfigService.Attach(this);
            Iniciar(uiApp);
        }

        /// <summary>
        /// Limits the audit to CategoriasRed rather than the CategoriasTodas set used for
        /// unconnected elements.
        /// </summary>
        protected override BuiltInCategory[] Categorias => CompletenessChecker.CategoriasRed;
        protected override ListView Lista => LstElementos;
        protected override RadioButton OpcionModelo => RbTodoModelo;
        protected override RadioButton OpcionSeleccion => RbSeleccion;

        protected override IReadOnlyList<ValidationFinding> Analizar(Document doc, IList<Element> elementos)
            => CompletenessChecker.ElementosSinSistema(doc, elementos);
    }
}
