/*
 * Loads the linked CAD import's layer names, the project's door and window types and its levels
 * into combo boxes. On OK it places the chosen types on the chosen level inside one Revit
 * transaction. Each category runs only when a real layer and a type are picked, and PlaceOnLayer's
 * placed and skipped counts go into a logged summary. A CatalogBuilder built per click is
 * shared state: TipoParaAncho finds or creates sized types through it, and its Creados and Avisos
 * feed the summary.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using RalnoVan.Helpers;
using RalnoVan.Services;
using RalnoVan.Localization;
using Lang = RalnoVan.Localization.Lang;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// Ventana Puertas/Ventanas desde CAD.
    /// </summary>
    public partial class DoorWindowCADWindow : System.Windows.Window
    {
        private readonly Document _doc;
        private readonly ImportInstance _import;
        /// <summary>
        /// Null until BtnOk_Click builds it; TipoParaAncho dereferences it with !, so it must run
        /// only after that.
        /// </summary>
        private CatalogBuilder? _catalogo;
        /// <summary>
        /// These lists keep the order of the items shown in CmbDoor, CmbWin and CmbLevel, so a
        /// SelectedIndex indexes straight into them.
        /// </summary>
        private List<FamilySymbol> _doors = new();
        private List<FamilySymbol> _windows = new();
        private List<Level> _levels = new();
        public DoorWindowCADWindow(UIDocument uidoc, ImportInstance import)
        {
            _doc = uidoc.Document;
            _import = import;
            // Must precede CargarDatos, which fills the named combo boxes.
            InitializeComponent();
            CargarDatos();
            RalnoVan.Helpers.WindowConfigService.Attach(this);
        }

        private void CargarDatos()
        {
            var layers = CadGeometryService.GetLayerNames(_doc, _import);
            // Index 0 is always the localized None entry, so combo indices are one higher than in
            // layers.
            var conCapa = new List<string> { "(" + RalnoVan.Localization.Lang.Get("Common_None") + ")" };
            conCapa.AddRange(layers);
            CmbDoorLayer.ItemsSource = conCapa;
            // ToList gives the window combo its own list instead of sharing the door combo's.
            CmbWinLayer.ItemsSource = conCapa.ToList();
            // The +1 skips the None entry; a result of -1 would select None.
            CmbDoorLayer.SelectedIndex = LayerNames.FindIndex(layers, "PUERTA", "DOOR", "TUER") + 1;
            CmbWinLayer.SelectedIndex = LayerNames.FindIndex(layers, "VENTANA", "WINDOW", "MAMPARA", "FENSTER") + 1;

            _doors = CadGeometryService.GetSymbols(_doc, BuiltInCategory.OST_Doors);
            _windows = CadGeometryService.GetSymbols(_doc, BuiltInCategory.OST_Windows);
            CmbDoor.ItemsSource = _doors.Select(f => f.FamilyName + ": " + f.Name).ToList();
            CmbWin.ItemsSource = _windows.Select(f => f.FamilyName + ": " + f.Name).ToList();
            // With no types, SelectedIndex stays at -1, which BtnOk_Click checks before indexing.
            if (_doors.Count > 0) CmbDoor.SelectedIndex = 0;
            if (_windows.Count > 0) CmbWin.SelectedIndex = 0;

            _levels = CadGeometryService.GetLevelsSorted(_doc);
            CmbLevel.ItemsSource = _levels.Select(l => l.Name).ToList();
            CmbLevel.SelectedIndex = CadGeometryService.DefaultLevelIndex(_doc, _levels);
        }

        private void BtnClose_Click(object sender, System.Windows.RoutedEventArgs e) => Close();

        private void BtnOk_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Only the level is mandatory; a category left on None is simply not placed.
                if (CmbLevel.SelectedIndex < 0)
                {
                    EvvilinDialog.Show("Evvilin", RalnoVan.Localization.Lang.Get("CAD_FillAll"));
                    return;
                }
                // Unparseable text falls back to 500 mm, the XAML default, before conversion to
                // Revit's internal feet.
                if (!double.TryParse(TxtRadius.Text, out var tol)) tol = 500;
                double tolFt = tol / RebarConstants.FtToMm;
                var level = _levels[CmbLevel.SelectedIndex];

                int d = 0, w = 0, skipped = 0;
                // New each click, so Creados and Avisos cover only this run.
                _catalogo = new CatalogBuilder(_doc, CatalogDimensions.Ancho);
                using (var tx = new Transaction(_doc, "Puertas y Ventanas desde CAD"))
                {
                    tx.Start();
                    using (var os = RalnoVan.Helpers.BusyOverlay.Show(RalnoVan.Localization.Lang.Get("Busy_Working"), ""))
                    {
                    // SelectedIndex > 0 excludes None; the Count check guards the index into
                    // _doors.
                    if (CmbDoorLayer.SelectedIndex > 0 && CmbDoor.SelectedIndex >= 0 && _doors.Count > 0)
                    {
                        var layer = CmbDoorLayer.SelectedItem!.ToString()!;
                        var sym = _doors[CmbDoor.SelectedIndex];
                        // Revit requires a symbol to be active before instances of it are created.
                        if (!sym.IsActive) sym.Activate();
                        // The tuple is (placed, skipped); skipped accumulates across both
                        // categories.
                        var (p, sk) = PlaceOnLayer(layer, sym, level, tolFt, isDoor: true);
                        d = p; skipped += sk;
                    }

                    if (CmbWinLayer.SelectedIndex > 0 && CmbWin.SelectedIndex >= 0 && _windows.Count > 0)
                    {
                        var layer = CmbWinLayer.SelectedItem!.ToString()!;
                        var sym = _windows[CmbWin.SelectedIndex];
                        if (!sym.IsActive) sym.Activate();
                        var (p, sk) = PlaceOnLayer(layer, sym, level, tolFt, isDoor: false);
                        w = p; skipped += sk;
                    }

                    // On failure the window closes and a not-saved message appears, with no
                    // summary logged.
                    if (!RalnoVan.Helpers.CierreDeTransaccion.Cerrar(tx, "DoorWindowCAD"))
                    { Close(); EvvilinDialog.Show("Evvilin", RalnoVan.Localization.Lang.Get("CAD_NotSaved")); return; }
                    Close();

                    string msg = $"{d} {RalnoVan.Localization.Lang.Get("DoorWin_DoorsPlaced")}, {w} {RalnoVan.Localization.Lang.Get("DoorWin_WindowsPlaced")}\n{RalnoVan.Localization.Lang.Get("DoorWin_Skipped")}: {skipped}";
                    if (_catalogo.Creados > 0) msg += $"\n{_catalogo.Creados} {RalnoVan.Localization.Lang.Get("ColMod_TypesCreated")}";
                    foreach (var a in _catalogo.Avisos) msg += "\n" + a;
                    // Newlines become " | " so the summary fits one log line.
                    Log.Info("DoorWindowCAD: " + msg.Replace("\n", " | "));
                    EvvilinDialog.Show("Evvilin", msg);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and its message shown in a dialog.
                Log.Error("DoorWindowCAD", ex);
                EvvilinDialog.Show(RalnoVan.Localization.Lang.Get("Common_Error"), ex.Message);
            }
        }

        /// <summary>
        /// Places one instance per opening symbol on the layer, hosted by the nearest wall of the
        /// level within the search radius; symbols with no wall near are skipped.
        /// </summary>
        private (int placed, int skipped) PlaceOnLayer(string layer, FamilySymbol sym, Level level, double tolFt, bool isDoor)
        {
            var muros = new FilteredElementCollector(_doc).OfClass(typeof(Wall)).Cast<Wall>()
                .Where(m => m.LevelId == level.Id && m.Location is LocationCurve lc && lc.Curve is Line).ToList();
            var ejes = muros.Select(m => (Line)((LocationCurve)m.Location).Curve).ToList();
            int placed = 0, skipped = 0;
            foreach (var (muro, punto, ancho) in CadGeometryService.DetectarVanos(CadGeometryService.GetCurvesFromLayer(_doc, _import, layer), ejes, tolFt))
            {
                if (muro < 0) { skipped++; continue; }
                try
                {
                    var tipo = TipoParaAncho(ancho, 0, sym);
                    if (!tipo.IsActive) tipo.Activate();
                    var fi = _doc.Create.NewFamilyInstance(new XYZ(punto.X, punto.Y, level.Elevation), tipo, muros[muro], level,
                        Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                    if (fi != null) placed++; else skipped++;
                }
                catch (Exception ex)
                {
                    skipped++;
                    Log.Debug($"DoorWindowCAD.PlaceOnLayer ({(isDoor ? "door" : "window")}): {ex.GetType().Name}: {ex.Message}");
                }
            }
            return (placed, skipped);
        }

        // Tipo cuyo ancho (y alto, si se conoce) coincide con el del vano.
        // Si el vano no mide (0), usa el tipo elegido.
        private FamilySymbol TipoParaAncho(double widthFt, double heightFt, FamilySymbol sym)
        {
            // Below 0.1 ft the opening counts as unmeasured and the chosen type is returned
            // unchanged.
            if (widthFt < 0.1) return sym;
            // Each ParametroPedido pairs built-in parameters and fallback names with one requested
            // value; width is always requested.
            var extras = new List<ParametroPedido>
            {
                new ParametroPedido(
                    new BuiltInParameter[] {BuiltInParameter.WINDOW_WIDTH, BuiltInParameter.DOOR_WIDTH, BuiltInParameter.GENERIC_WIDTH},
                    new[] { "Width", "Ancho" }, widthFt)
            };
            string etiqueta = _catalogo!.LadoCm(widthFt);
            // Height is added only when measured, and the label becomes the width label, "x", then
            // the height label.
            if (heightFt > 0.1)
            {
                extras.Add(new ParametroPedido(
                    new BuiltInParameter[] {BuiltInParameter.DOOR_HEIGHT, BuiltInParameter.WINDOW_HEIGHT, BuiltInParameter.GENERIC_HEIGHT},
                    new[] { "Height", "Altura" }, heightFt));
                etiqueta += "x" + _catalogo.LadoCm(heightFt);
            }
            return _catalogo!.TipoConDimension(sym, extras, etiqueta);
        }
    }
}
