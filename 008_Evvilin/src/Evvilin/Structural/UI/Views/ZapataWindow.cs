/*
 * Footing steel window, opened modeless by the Zapata command for one structural foundation. It
 * reads the footing's size through RevitUtils.AnalyzeFootingGeometry, lets the user choose the bar
 * type, cover, spacings and layers, previews plan and section with FootingDrawing, and places the
 * steel through an ExternalEvent so RevitUtils.PlaceRebarInFooting runs in Revit's API context.
 * The layout is built in code; its texts come from Lang under the Zapata_ keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Core;
using Evvilin.Structural.Helpers.Zapata;
using Evvilin.Structural.Localization;
using ZapataConstants = Evvilin.Structural.Models.Zapata.Constants;

namespace Evvilin.Structural.UI.Views
{
    /// <summary>
    /// Built entirely in code. The footing's geometry is read once, in the constructor, so later
    /// edits to the footing do not reach the preview or the placement.
    /// </summary>
    public class ZapataWindow : Window
    {
        private readonly Document _doc;
        private readonly RevitUtils.FootingGeometry _geometry;
        private readonly List<RebarBarType> _barTypes;
        private readonly PlacementHandler _handler;
        private readonly ExternalEvent _event;

        private readonly ComboBox _cbBarType = new ComboBox { Margin = new Thickness(0, 0, 0, 6) };
        /// <summary>
        /// The defaults are written with the invariant culture so that Leer, which parses with the
        /// same culture, reads them back unchanged.
        /// </summary>
        private readonly TextBox _txtCover = new TextBox { Text = ZapataConstants.DEFAULT_COVER_CM.ToString(CultureInfo.InvariantCulture) };
        private readonly TextBox _txtSpacingX = new TextBox { Text = ZapataConstants.DEFAULT_SPACING_CM.ToString(CultureInfo.InvariantCulture) };
        private readonly TextBox _txtSpacingY = new TextBox { Text = ZapataConstants.DEFAULT_SPACING_CM.ToString(CultureInfo.InvariantCulture) };
        private readonly CheckBox _chkBottom = new CheckBox { IsChecked = true, Content = Lang.Get("Zapata_BottomSteel") };
        private readonly CheckBox _chkTop = new CheckBox { Content = Lang.Get("Zapata_TopSteel") };
        private readonly CheckBox _chkHooks = new CheckBox { IsChecked = true, Content = Lang.Get("Zapata_IncludeHooks") };
        /// <summary>
        /// These Width and Height values are also the drawing sizes passed to FootingDrawing.
        /// </summary>
        private readonly Image _plan = new Image { Width = 320, Height = 240 };
        private readonly Image _section = new Image { Width = 320, Height = 140 };
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

        /// <summary>
        /// Order matters here. The geometry and the bar types are needed before Construir fills the
        /// combo box, and ActualizarVista runs last because it reads the built controls. Closing
        /// the window disposes the external event.
        /// </summary>
        public ZapataWindow(UIApplication uiApp, Element footing)
        {
            _doc = uiApp.ActiveUIDocument.Document;
            // When this gives null, the preview stays empty and placing does nothing, because both
            // check _geometry.
            _geometry = RevitUtils.AnalyzeFootingGeometry(footing);
            _barTypes = RevitUtils.GetRebarBarTypes(_doc);
            _handler = new PlacementHandler(this);
            _event = ExternalEvent.Create(_handler);

            Title = RevitUtils.GetFootingName(footing);
            Width = 720;
            SizeToContent = SizeToContent.Height;
            Content = Construir();
            Closed += (s, e) => _event.Dispose();
            ActualizarVista();
        }

        private UIElement Construir()
        {
            // The combo box holds the names in the same order as _barTypes, so Parametros can map
            // the selected index straight back to a bar type.
            foreach (var bt in _barTypes) _cbBarType.Items.Add(bt.Name);
            if (_cbBarType.Items.Count > 0) _cbBarType.SelectedIndex = 0;

            var opciones = new StackPanel { Width = 300, Margin = new Thickness(12) };
            opciones.Children.Add(new TextBlock { Text = Lang.Get("Zapata_Subtitle"), FontWeight = FontWeights.SemiBold });
            opciones.Children.Add(new TextBlock { Text = Lang.Get("Zapata_BarDiameter") });
            opciones.Children.Add(_cbBarType);
            opciones.Children.Add(new TextBlock { Text = Lang.Get("Zapata_CoverAndSpacing"), FontWeight = FontWeights.SemiBold });
            opciones.Children.Add(new TextBlock { Text = Lang.Get("Zapata_CoverCm") });
            opciones.Children.Add(_txtCover);
            opciones.Children.Add(new TextBlock { Text = Lang.Get("Zapata_SpacingXCm") });
            opciones.Children.Add(_txtSpacingX);
            opciones.Children.Add(new TextBlock { Text = Lang.Get("Zapata_SpacingYCm") });
            opciones.Children.Add(_txtSpacingY);
            opciones.Children.Add(new TextBlock { Text = Lang.Get("Zapata_SteelLayers"), FontWeight = FontWeights.SemiBold });
            opciones.Children.Add(_chkBottom);
            opciones.Children.Add(_chkTop);
            opciones.Children.Add(_chkHooks);
            var colocar = new Button { Content = Lang.Get("Zapata_PlaceSteel"), Margin = new Thickness(0, 8, 0, 0) };
            // Raise only queues the request; Revit calls PlacementHandler.Execute later, within
            // its API context.
            colocar.Click += (s, e) => _event.Raise();
            opciones.Children.Add(colocar);
            opciones.Children.Add(_status);

            // Every keystroke and every layer toggle redraws the preview. The hooks checkbox is
            // not wired, because the drawing takes no hook setting.
            foreach (var caja in new[] { _txtCover, _txtSpacingX, _txtSpacingY }) caja.TextChanged += (s, e) => ActualizarVista();
            foreach (var chk in new[] { _chkBottom, _chkTop }) { chk.Checked += (s, e) => ActualizarVista(); chk.Unchecked += (s, e) => ActualizarVista(); }
            _cbBarType.SelectionChanged += (s, e) => ActualizarVista();

            var vistas = new StackPanel { Margin = new Thickness(12) };
            vistas.Children.Add(new TextBlock { Text = Lang.Get("Zapata_PlanView") });
            vistas.Children.Add(_plan);
            vistas.Children.Add(new TextBlock { Text = Lang.Get("Zapata_SectionView") });
            vistas.Children.Add(_section);

            var raiz = new DockPanel();
            DockPanel.SetDock(opciones, Dock.Left);
            raiz.Children.Add(opciones);
            raiz.Children.Add(vistas);
            return raiz;
        }

        /// <summary>
        /// Parses with the invariant culture, so "12.5" gives 12.5. An empty text, or "12,5", fails
        /// the parse and yields the default.
        /// </summary>
        private static double Leer(TextBox caja, double porDefecto) =>
            double.TryParse(caja.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : porDefecto;

        /// <summary>
        /// Each measurement is parsed, then clamped between its MIN and MAX constants; for example,
        /// a cover of "-5" becomes MIN_COVER_CM. BarType is null when no bar type is selected.
        /// </summary>
        private RevitUtils.RebarParameters Parametros() => new RevitUtils.RebarParameters
        {
            BarType = _cbBarType.SelectedIndex >= 0 ? _barTypes[_cbBarType.SelectedIndex] : null,
            CoverCm = Math.Max(ZapataConstants.MIN_COVER_CM, Math.Min(ZapataConstants.MAX_COVER_CM, Leer(_txtCover, ZapataConstants.DEFAULT_COVER_CM))),
            SpacingXCm = Math.Max(ZapataConstants.MIN_SPACING_CM, Math.Min(ZapataConstants.MAX_SPACING_CM, Leer(_txtSpacingX, ZapataConstants.DEFAULT_SPACING_CM))),
            SpacingYCm = Math.Max(ZapataConstants.MIN_SPACING_CM, Math.Min(ZapataConstants.MAX_SPACING_CM, Leer(_txtSpacingY, ZapataConstants.DEFAULT_SPACING_CM))),
            PlaceBottomRebar = _chkBottom.IsChecked == true,
            PlaceTopRebar = _chkTop.IsChecked == true,
            IncludeHooks = _chkHooks.IsChecked == true
        };

        private void ActualizarVista()
        {
            if (_geometry == null) return;
            var p = Parametros();
            var dibujo = new FootingDrawing
            {
                FootingLengthCm = _geometry.LengthCm,
                FootingWidthCm = _geometry.WidthCm,
                FootingHeightCm = _geometry.HeightCm,
                CoverCm = p.CoverCm,
                SpacingXCm = p.SpacingXCm,
                SpacingYCm = p.SpacingYCm,
                BarDiameterMm = p.BarType != null ? RevitApiExtensions.GetNominalDiameter(p.BarType) * 304.8 : 12.7,
                ShowBottomRebar = p.PlaceBottomRebar,
                ShowTopRebar = p.PlaceTopRebar
            };
            // Each refresh builds new images at the sizes of the Image controls.
            _plan.Source = new DrawingImage(dibujo.BuildFootingDrawing(_plan.Width, _plan.Height));
            _section.Source = new DrawingImage(dibujo.BuildSectionDrawing(_section.Width, _section.Height));
        }

        /// <summary>Places the steel with the window's current choices, inside one transaction.</summary>
        private sealed class PlacementHandler : IExternalEventHandler
        {
            private readonly ZapataWindow _window;
            public PlacementHandler(ZapataWindow window) { _window = window; }

            /// <summary>
            /// Reads the window's current choices at the moment Revit runs the request, not at the
            /// moment the button was clicked.
            /// </summary>
            public void Execute(UIApplication app)
            {
                if (_window._geometry == null) return;
                RevitUtils.RebarPlacementResult resultado;
                using (var tx = new Transaction(_window._doc, GetName()))
                {
                    tx.Start();
                    resultado = RevitUtils.PlaceRebarInFooting(_window._doc, _window._geometry, _window.Parametros());
                    // A failed placement rolls back everything placed in this transaction, so the
                    // model keeps no partial steel.
                    if (resultado.Success) tx.Commit(); else tx.RollBack();
                }
                // Shows the number of bars placed, or the error message.
                _window._status.Text = resultado.Success ? resultado.TotalBarsPlaced.ToString() : resultado.ErrorMessage;
            }

            /// <summary>
            /// The button's text also names the transaction.
            /// </summary>
            public string GetName() => Lang.Get("Zapata_PlaceSteel");
        }
    }
}
