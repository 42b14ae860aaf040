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
                var layers = LevelModelingEngine.GetLayerNames(_doc, _import);
                CmbLayer.ItemsSource = layers;
                CmbLayer.SelectedIndex = LevelModelingEngine.GetSuggestedIndex(layers, LevelModelingEngine.SuggestionType.Niveles);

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
