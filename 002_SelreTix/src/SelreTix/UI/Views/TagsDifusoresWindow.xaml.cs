/*
 * Shows the diffusers of the active view along with two counts: those still to be tagged and those
 * that already carry a tag. Each listed row is coloured by its state. The document is taken from
 * the active UI document at construction, and Cargar runs immediately; Recargar repeats it. Marcar
 * recounts both totals from _difusores as the list stands when it is called.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EstadoDifusor = App.Layout.FixtureState;
using System.Windows;
using System.Windows.Media;
using App.Layout;
using SelreTix.Helpers;
using SelreTix.Localization;

namespace SelreTix.UI.Views
{
    /// <summary>Etiqueta los difusores de la vista activa.</summary>
    public partial class TagsDifusoresWindow : Window
    {
        private readonly UIApplication _uiApp;
        private readonly Document _doc;

        private List<FixtureRecord> _difusores = new List<FixtureRecord>();

        /// <summary>
        /// Frozen brushes are immutable and shared by every row. FilaDifusor also uses Verde for
        /// rows that are already tagged.
        /// </summary>
        private static readonly Brush Verde = Congelar("#22B14C");
        private static readonly Brush Rojo = Congelar("#FF3B30");

        public TagsDifusoresWindow(UIApplication uiApp)
        {
            InitializeComponent();
            WindowConfigService.Attach(this);

            _uiApp = uiApp;
            // This is null when Revit has no active UI document. VistaActiva likewise reads the
            // active view on each access instead of caching it.
            _doc = uiApp.ActiveUIDocument?.Document;
            Cargar();
        }

        private View VistaActiva => _uiApp.ActiveUIDocument?.ActiveView;

        private void Marcar()
        {
            TxtPorEtiquetar.Text = _difusores.Count(d => d.Estado == EstadoDifusor.SeEtiqueta)
                .ToString(CultureInfo.CurrentCulture);
            TxtYaTienen.Text = _difusores.Count(d => d.Estado == EstadoDifusor.YaTiene)
                .ToString(CultureInfo.CurrentCulture);
        }

        #region Caja Blanca
        /// <summary>
        /// Lee los difusores visibles en la vista activa y si alguna etiqueta de la vista ya los
        /// nombra, y los tipos de etiqueta de terminales de aire cargados.
        /// </summary>
        private void Cargar()
        {
            View vista = VistaActiva;
            bool valida = _doc != null && ViewFilter.IsPlanView(vista);
            TxtVista.Text = vista?.Name ?? "—";
            TxtTipoVista.Text = vista?.ViewType.ToString() ?? "";
            TxtEstadoVista.Text = Lang.Get(valida ? "Tag_VistaOk" : "Tag_VistaNo");
            PillEstado.Background = valida ? Verde : Rojo;
            _difusores = new List<FixtureRecord>();
            if (valida)
            {
                var etiquetados = new HashSet<ElementId>(new FilteredElementCollector(_doc, vista.Id).OfClass(typeof(IndependentTag))
                    .Cast<IndependentTag>().SelectMany(t => t.GetTaggedLocalElementIds()));
                foreach (Element d in new FilteredElementCollector(_doc, vista.Id).WhereElementIsNotElementType()
                    .WherePasses(new ElementMulticategoryFilter(ViewFilter.Categorias)))
                    _difusores.Add(new FixtureRecord
                    {
                        Id = d.Id,
                        Nombre = d.Name,
                        Sistema = (d as FamilyInstance)?.MEPModel?.ConnectorManager?.Connectors.Cast<Connector>().FirstOrDefault(c => c.MEPSystem != null)?.MEPSystem.Name ?? "",
                        Caudal = d.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM)?.AsValueString() ?? "",
                        Estado = etiquetados.Contains(d.Id) ? EstadoDifusor.YaTiene : EstadoDifusor.SeEtiqueta
                    });
            }
            LstDifusores.ItemsSource = _difusores.Select(FilaDifusor.De).ToList();
            CmbTipo.ItemsSource = _doc == null ? new List<ElementChoice>() : new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol))
                .Where(t => t.Category != null && t.Category.Id.IntegerValue == (int)BuiltInCategory.OST_DuctTerminalTags)
                .Select(t => new ElementChoice { Id = t.Id, Nombre = t.Name }).ToList();
            if (CmbTipo.Items.Count > 0) CmbTipo.SelectedIndex = 0;
            BtnEjecutar.IsEnabled = valida && CmbTipo.SelectedItem != null && _difusores.Any(d => d.Estado == EstadoDifusor.SeEtiqueta);
            Marcar();
        }

        /// <summary>Etiqueta en la vista cada difusor que aún no tiene etiqueta, en su punto.</summary>
        private void BtnEjecutar_Click(object sender, RoutedEventArgs e)
        {
            View vista = VistaActiva;
            if (_doc == null || vista == null || !(CmbTipo.SelectedItem is ElementChoice tipo)) return;
            int hechas = 0;
            using (var t = new Transaction(_doc, Lang.Get("TagsDifusores_Title")))
            {
                t.Start();
                foreach (FixtureRecord d in _difusores.Where(x => x.Estado == EstadoDifusor.SeEtiqueta))
                {
                    Element difusor = _doc.GetElement(d.Id);
                    XYZ punto = (difusor?.Location as LocationPoint)?.Point;
                    if (punto == null) continue;
                    IndependentTag.Create(_doc, tipo.Id, vista.Id, new Reference(difusor), ChkLinea.IsChecked == true, TagOrientation.Horizontal, punto);
                    hechas++;
                }
                t.Commit();
            }
            Log.Info("TagsDifusores: " + hechas + " etiquetas");
            Cargar();
        }

        private void Difusor_DobleClic(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (LstDifusores.SelectedItem is FilaDifusor fila && fila.Id != ElementId.InvalidElementId)
                VentanaRevit.Enfocar(_uiApp, new List<ElementId> { fila.Id });
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);

        private void BtnRecargar_Click(object sender, RoutedEventArgs e) => Cargar();

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState.Minimized;

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        /// <summary>Pincel congelado, una sola vez para toda la ventana.</summary>
        private static Brush Congelar(string hex)
        {
            // Freeze makes the brush read-only, so one instance can serve all rows without change
            // tracking.
            var brocha = new SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            brocha.Freeze();
            return brocha;
        }
        #endregion

        #region Listado
        /// <summary>Renglón del listado. Verde: ya traen tag. Azul: se etiquetan.</summary>
        private sealed class FilaDifusor
        {
            private static readonly Brush Azul = Congelar("#0A84FF");
            private static readonly Brush Gris = Congelar("#8E8E93");

            /// <summary>
            /// Copies the record's display fields. SeEtiqueta rows get blue, YaTiene rows green,
            /// and any other state gray.
            /// </summary>
            public static FilaDifusor De(FixtureRecord d) => new FilaDifusor
            {
                Id = d.Id,
                Nombre = d.Nombre,
                Sistema = d.Sistema,
                Caudal = d.Caudal,
                EstadoTexto = d.EstadoTexto,
                Color = d.Estado switch
                {
                    EstadoDifusor.SeEtiqueta => Azul,
                    EstadoDifusor.YaTiene => TagsDifusoresWindow.Verde,
                    _ => Gris
                }
            };

            /// <summary>
            /// Defaults keep the bound values non-null when a row is built without a record.
            /// </summary>
            public ElementId Id { get; set; } = ElementId.InvalidElementId;
            public string Nombre { get; set; } = "";
            public string Sistema { get; set; } = "";
            public string Caudal { get; set; } = "";
            public string EstadoTexto { get; set; } = "";
            public Brush Color { get; set; } = Gris;
        }
        #endregion
    }
}
