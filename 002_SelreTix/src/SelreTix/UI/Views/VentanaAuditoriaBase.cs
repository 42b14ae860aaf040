/*
 * Shared base for the audit windows: a subclass supplies the categories, the result ListView, the
 * two scope radio buttons and the analysis, and this class runs the common flow. Iniciar stores
 * the session and active document, then calls CargarElementos. The reload button and any scope
 * change after the window has loaded call CargarElementos again. Findings from Analizar go through
 * MostrarHallazgos, which maps them to ValidationIssue rows. Publicar then binds those rows to the
 * list, grouped by Grupo only when the subclass turns AgruparPorGrupo on.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CompletenessCheck;
using DrainVent;

namespace SelreTix.UI.Views
{
    /// <summary>
    /// Base de las ventanas del grupo "Auditoría".
    ///
    /// Cada una repite el mismo mecanismo — reunir los elementos, analizarlos y publicarlos en un
    /// `ListView` con dos alcances (modelo / selección) — y sólo difieren en las categorías que
    /// analizan y en el análisis que aplican.
    /// </summary>
    public abstract partial class VentanaAuditoriaBase : Window
    {
        /// <summary>Uiapp de la sesión; se guarda al iniciar.</summary>
        protected UIApplication UiApp = null;
        /// <summary>
        /// Elements gathered for the current scope; starts as an empty list.
        /// </summary>
        protected List<Element> Elementos = new();
        /// <summary>Documento activo, guardado al iniciar.</summary>
        protected Document? Doc;

        protected bool Analizado;

        /// <summary>Categorías que analiza la ventana.</summary>
        protected abstract BuiltInCategory[] Categorias { get; }

        /// <summary>Tabla de resultados de la ventana.</summary>
        protected abstract ListView Lista { get; }

        /// <summary>Opción "todo el modelo" de la tabla.</summary>
        protected abstract RadioButton OpcionModelo { get; }

        /// <summary>Opción "sólo la selección" de la tabla.</summary>
        protected abstract RadioButton OpcionSeleccion { get; }

        /// <summary>Ejecuta el análisis correspondiente sobre los elementos recogidos.</summary>
        protected abstract IReadOnlyList<ValidationFinding> Analizar(Document doc, IList<Element> elementos);

        /// <summary>Conecta la ventana con la sesión, reúne los elementos y los muestra en la tabla.</summary>
        protected void Iniciar(UIApplication uiApp)
        {
            UiApp = uiApp;
            // Doc stays null when the session has no active UI document.
            Doc = uiApp.ActiveUIDocument?.Document;
            CargarElementos();
        }

        /// <summary>Alcance seleccionado: sólo la selección, el modelo o la vista activa.</summary>
        protected ScopeKind AlcanceActual =>
            OpcionSeleccion.IsChecked == true ? ScopeKind.Seleccion :
            OpcionModelo.IsChecked == true ? ScopeKind.Modelo : ScopeKind.VistaActiva;

        /// <summary>Publica las filas en la tabla, agrupadas y ordenadas por grupo si se pide.</summary>
        protected void Publicar(IList<ValidationIssue> filas, bool agrupar)
        {
            // Without grouping the rows are bound directly, with no sorting applied.
            if (!agrupar)
            {
                Lista.ItemsSource = filas;
                return;
            }

            // A CollectionViewSource wraps the rows so grouping and sorting happen in the view,
            // leaving the row list itself unchanged.
            var vista = new CollectionViewSource { Source = filas };
            vista.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ValidationIssue.Grupo)));
            // Sorting on the same property as the grouping makes the groups appear in ascending
            // order of Grupo.
            vista.SortDescriptions.Add(new System.ComponentModel.SortDescription(nameof(ValidationIssue.Grupo),
                System.ComponentModel.ListSortDirection.Ascending));
            Lista.ItemsSource = vista.View;
        }

        /// <summary>Convierte los hallazgos en filas de la tabla y las publica.</summary>
        protected virtual void MostrarHallazgos(IReadOnlyList<ValidationFinding> hallazgos)
        {
            // Every finding becomes exactly one row, in the order Analizar returned them.
            var filas = hallazgos.Select(ValidationIssue.FromRecord)
                .ToList();

            // The grouping choice comes from the virtual AgruparPorGrupo, which is false here
            // unless a subclass overrides it.
            Publicar(filas, AgruparPorGrupo);
        }

        /// <summary>Si la vista agrupa sus filas por grupo.</summary>
        protected virtual bool AgruparPorGrupo => false;

        /// <summary>
        /// Reúne los elementos de las categorías de la ventana en el alcance elegido; el análisis
        /// anterior deja de valer y la tabla se vacía hasta volver a buscar.
        /// </summary>
        protected void CargarElementos()
        {
            Elementos = Doc == null
                ? new List<Element>()
                : CompletenessChecker.CollectElements(Doc, UiApp?.ActiveUIDocument, Categorias, AlcanceActual);
            Analizado = false;
            Lista.ItemsSource = null;
        }

        /// <summary>Botón de acción: analiza los elementos reunidos y publica los hallazgos.</summary>
        protected void BtnEjecutar_Click(object sender, RoutedEventArgs e)
        {
            if (Doc == null) return;
            using (SelreTix.Helpers.BusyOverlay.Show(SelreTix.Localization.Lang.Get("Busy_Working")))
            {
                MostrarHallazgos(Analizar(Doc, Elementos));
                Analizado = true;
            }
        }

        /// <summary>Doble clic en una fila: selecciona el elemento y lleva la vista hasta él.</summary>
        protected void Lista_DobleClic(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (Lista.SelectedItem is ValidationIssue fila && fila.ElementId != null && fila.ElementId != ElementId.InvalidElementId)
                SelreTix.Helpers.VentanaRevit.Enfocar(UiApp, new List<ElementId> { fila.ElementId });
        }

        protected void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);

        /// <summary>Botón "recargar": vuelve a reunir los elementos.</summary>
        protected void BtnRecargar_Click(object sender, RoutedEventArgs e) => CargarElementos();

        /// <summary>`Checked` del RadioButton de alcance de la tabla (ver XAML): re-filtrar / recoger.</summary>
        protected void Alcance_Checked(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;               // los radios ya tienen estado al construir el InitializeComponent
            // Once loaded, switching between model and selection collects the elements again for
            // the new scope.
            CargarElementos();
        }

        protected void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        protected void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        /// <summary>
        /// From Maximized this goes to Normal; from any other state, Minimized included, it goes to
        /// Maximized.
        /// </summary>
        protected void MaximizeButton_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
}
