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
using System.Windows;
using System.Windows.Media;
using App.Layout;
using SelreTix.Helpers;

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
