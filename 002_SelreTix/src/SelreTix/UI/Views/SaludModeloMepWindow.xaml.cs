/*
 * Shows an MEP model health score for the scope the user picks (active view, whole model or
 * selection) and lists the problem elements. Analizar builds a CompletenessReport from the
 * elements, keeps it in _resumen and returns its findings merged into one list. MostrarHallazgos
 * then reads that same stored report to fill in the score, the summary text and the three filter
 * buttons. Each filter button republishes only its own group of findings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CompletenessCheck;
using SelreTix.Helpers;
using SelreTix.Localization;
using SelreTix.UI;
using DrainVent;

namespace SelreTix.UI.Views
{
    /// <summary>
    /// Salud del modelo MEP. Espejo del motor de Auditoría: trabaja con lo que se analiza
    /// (vista activa / todo el modelo / selección).
    /// </summary>
    public partial class SaludModeloMepWindow : VentanaAuditoriaBase
    {
        /// <summary>
        /// Only Analizar sets this; it stays null until the first analysis, so MostrarHallazgos and
        /// the filter buttons do nothing before then.
        /// </summary>
        private CompletenessReport? _resumen;

        public SaludModeloMepWindow(UIApplication uiApp)
        {
            // InitializeComponent must run first, because the overrides below return named
            // controls such as LstElementos, and those are null until it runs.
            InitializeComponent();
            WindowConfigService.Attach(this);
            Iniciar(uiApp);
        }

        protected override BuiltInCategory[] Categorias => CompletenessChecker.CategoriasTodas;

        protected override ListView Lista => LstElementos;

        protected override RadioButton OpcionModelo => RbTodoModelo;

        protected override RadioButton OpcionSeleccion => RbSeleccion;

        protected override IReadOnlyList<ValidationFinding> Analizar(Document doc, IList<Element> elementos)
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working")))
            {
                // Runs under the busy overlay, which is disposed when the using block ends, even
                // if building the report throws.
                _resumen = CompletenessChecker.BuildReport(doc, elementos);
                // The merged list keeps a fixed order: missing system first, then missing
                // connection, then empty parameters.
                return _resumen.SinSistema
                    .Concat(_resumen.SinConexion)
                    .Concat(_resumen.ParametrosVacios)
                    .ToList();
            }
        }

        protected override void MostrarHallazgos(IReadOnlyList<ValidationFinding> hallazgos)
        {
            base.MostrarHallazgos(hallazgos);

            // Copied to a local so the null check and every read below use the same report.
            CompletenessReport? resumen = _resumen;
            if (resumen == null)
            {
                return;
            }

            TxtScore.Text = resumen.Score.ToString("0.#") + "%";
            // Missing-system and empty-parameter counts include only Error-severity findings, but
            // the missing-connection count includes every finding.
            TxtResumen.Text = string.Format(Lang.Get("Aud_ResumenSalud"),
                resumen.SinSistema.Count(h => h.Severidad == IssueSeverity.Error),
                resumen.SinConexion.Count,
                resumen.ParametrosVacios.Count(h => h.Severidad == IssueSeverity.Error),
                resumen.ElementosSanos, resumen.TotalElementos);

            // A button is enabled only when its group has at least one finding, so clicking it
            // never publishes an empty list.
            BtnVerSinSistema.IsEnabled = resumen.SinSistema.Count > 0;
            BtnVerSinConexion.IsEnabled = resumen.SinConexion.Count > 0;
            BtnVerParametros.IsEnabled = resumen.ParametrosVacios.Count > 0;
        }

        private void VerSinSistema_Click(object sender, RoutedEventArgs e)
        {
            Enfocar(_resumen?.SinSistema, Lang.Get("Aud_VerSinSistema"), agrupar: false);
        }

        private void VerSinConexion_Click(object sender, RoutedEventArgs e)
        {
            Enfocar(_resumen?.SinConexion, Lang.Get("Aud_VerSinConexion"), agrupar: false);
        }

        private void VerParametros_Click(object sender, RoutedEventArgs e)
        {
            Enfocar(_resumen?.ParametrosVacios, Lang.Get("Aud_VerParametros"), agrupar: true);
        }

        /// <summary>
        /// Does nothing when no report exists yet. Otherwise it turns each finding into a
        /// ValidationIssue and publishes the result; only the empty-parameters view asks for
        /// grouping.
        /// </summary>
        private void Enfocar(IReadOnlyList<ValidationFinding>? hallazgos, string titulo, bool agrupar)
        {
            if (hallazgos == null)
            {
                return;
            }
            Publicar(hallazgos.Select(h => ValidationIssue.FromRecord(h)).ToList(), agrupar);
        }
    }
}
