/*
 * Adapts VentanaAuditoriaBase to the check for elements with no connection by supplying the full
 * category set, the list and scope radio buttons declared in the XAML, and an Analizar that passes
 * the gathered elements to CompletenessChecker.ElementosSinConexion.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CompletenessCheck;

namespace SelreTix.UI.Views
{
    /// <summary>Auditoría: elementos sin conexión.</summary>
    public partial class ElementosSinConexionWindow : VentanaAuditoriaBase
    {
        public ElementosSinConexionWindow(UIApplication uiApp)
        {
            // InitializeComponent must run first because the overridden properties return
            // XAML-named controls, which are null until then, and Iniciar is called last.
            InitializeComponent();
            Helpers.WindowConfigService.Attach(this);
            Iniciar(uiApp);
        }

        /// <summary>
        /// Checks every category in CategoriasTodas, a wider set than the CategoriasRed used by the
        /// system audit.
        /// </summary>
        protected override BuiltInCategory[] Categorias => CompletenessChecker.CategoriasTodas;
        protected override ListView Lista => LstElementos;
        protected override RadioButton OpcionModelo => RbTodoModelo;
        protected override RadioButton OpcionSeleccion => RbSeleccion;

        protected override IReadOnlyList<ValidationFinding> Analizar(Document doc, IList<Element> elementos)
            => CompletenessChecker.ElementosSinConexion(doc, elementos);
    }
}
