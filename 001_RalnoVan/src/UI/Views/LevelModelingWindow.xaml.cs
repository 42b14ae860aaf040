/*
 * Builds a dialog that reads the given CAD import's layer names and the document's level types
 * into two combo boxes on construction. It preselects a suggested layer and the first level type.
 * _levelTypes is state shared by the whole window: LoadData fills it, and CrearTipoParaCapa takes
 * its first entry as a template and appends any duplicates it makes.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RalnoVan.UI.Views
{
    public partial class LevelModelingWindow : Window
    {
        private readonly Document _doc;
        private readonly ImportInstance _import;
        private List<LevelType> _levelTypes = new List<LevelType>();

        public LevelModelingWindow(UIDocument uidoc, ImportInstance import)
        {
            _doc = uidoc.Document;
            _import = import;
            // Must run before LoadData, which fills the combo boxes that this call creates.
            InitializeComponent();
            WindowConfigService.Attach(this);
            LoadData();
        }

        private void LoadData()
        {
            // Disposing the overlay at the end of the using block hides it even if loading throws.
            using (BusyOverlay.Show(Lang.Get("Busy_Working")))
            {
                var layers = CadGeometryService.GetLayerNames(_doc, _import);
                CmbLayer.ItemsSource = layers;
                CmbLayer.SelectedIndex = LayerNames.FindIndex(layers, LayerNames.Niveles);

                _levelTypes = LevelModelingEngine.GetLevelTypes(_doc);
                CmbLevelType.ItemsSource = _levelTypes.Select(lt => lt.Name).ToList();
                // With no level types, nothing is selected.
                if (_levelTypes.Count > 0) CmbLevelType.SelectedIndex = 0;
            }
        }

        // ════════════════════════════════════════════════════════════
        //  EVENTOS
        // ════════════════════════════════════════════════════════════

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (CmbLayer.SelectedIndex < 0 || (ChkCrearTipo.IsChecked != true && CmbLevelType.SelectedIndex < 0))
                {
                    EvvilinDialog.Show("Evvilin", Lang.Get("CAD_FillAll"));
                    return;
                }
                string layer = CmbLayer.SelectedItem!.ToString()!;
                var curves = CadGeometryService.GetCurvesFromLayer(_doc, _import, layer);
                if (curves.Count == 0) { EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NoCurves")); return; }

                // Millimetres, as the other CAD windows take them; unparsable text keeps 1 m and 50 mm.
                if (!double.TryParse(TxtMinLength.Text, out double minMm) || minMm <= 0) minMm = 1000;
                if (!double.TryParse(TxtTolerance.Text, out double tolMm) || tolMm <= 0) tolMm = 50;
                var elevaciones = LevelModelingEngine.Elevaciones(curves, minMm / 304.8, tolMm / 304.8);
                if (elevaciones.Count == 0) { EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NoCurves")); return; }

                // Heights an existing level already takes (within the tolerance) are skipped.
                var existentes = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().Select(l => l.Elevation).ToList();
                int creados = 0, omitidos = 0;
                using var t = new Transaction(_doc, "Niveles desde CAD");
                t.Start();
                using (BusyOverlay.Show(Lang.Get("Busy_Working")))
                {
                    LevelType? tipo = ChkCrearTipo.IsChecked == true ? CrearTipoParaCapa(layer) : _levelTypes[CmbLevelType.SelectedIndex];
                    foreach (double z in elevaciones)
                    {
                        if (existentes.Any(x => Math.Abs(x - z) <= tolMm / 304.8)) { omitidos++; continue; }
                        var nivel = Level.Create(_doc, z);
                        if (tipo != null) nivel.ChangeTypeId(tipo.Id);
                        if (ChkAutoName.IsChecked == true) nivel.Name = LevelModelingEngine.Nombre(z);
                        existentes.Add(z);
                        creados++;
                    }
                    if (!CierreDeTransaccion.Cerrar(t, "LevelModeling")) { Close(); EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NotSaved")); return; }
                }
                Close();
                string msg = $"{creados} {Lang.Get("LevelMod_Created")}";
                if (omitidos > 0) msg += $" | {omitidos} {Lang.Get("LevelMod_Skipped")}";
                Log.Info("LevelModeling: " + msg);
                EvvilinDialog.Show("Evvilin", msg);
            }
            catch (Exception ex)
            {
                Log.Error("LevelModeling", ex);
                EvvilinDialog.Show(Lang.Get("Common_Error"), ex.Message);
            }
        }

        private void ChkCrearTipo_Changed(object sender, RoutedEventArgs e)
        {
            // El combo de tipo existente solo aplica cuando no se crea tipo nuevo.
            if (CmbLevelType != null)
                CmbLevelType.IsEnabled = !(ChkCrearTipo?.IsChecked ?? false);
        }

        /// <summary>
        /// Devuelve un LevelType para una capa: reutiliza uno existente con el nombre canónico
        /// "CAD - &lt;capa&gt;" o lo crea duplicando el primer tipo disponible.
        /// </summary>
        private LevelType CrearTipoParaCapa(string layerName)
        {
            try
            {
                var template = _levelTypes?.FirstOrDefault();
                // With no types there is nothing to duplicate, so callers get null.
                if (template == null) return null;

                var nombre = "CAD - " + layerName;
                // For layer "A-NIV" the name is "CAD - A-NIV", and an existing "cad - a-niv"
                // matches because case is ignored.
                var existente = _levelTypes.FirstOrDefault(t => string.Equals(t.Name, nombre, StringComparison.OrdinalIgnoreCase));
                if (existente != null) return existente;

                var nuevo = template.Duplicate(nombre) as LevelType;
                // Adding the duplicate lets a later call for the same layer reuse it rather than
                // duplicate again.
                if (nuevo != null) _levelTypes.Add(nuevo);
                return nuevo;
            }
            catch (Exception ex)
            {
                // Any failure, such as Duplicate throwing, is logged and then handled like the
                // no-template case.
                Log.Warn("LevelModeling: no se pudo crear el tipo para " + layerName + " — " + ex.Message);
                return null;
            }
        }
    }
}
