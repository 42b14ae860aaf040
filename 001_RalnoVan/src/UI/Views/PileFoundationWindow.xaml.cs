/*
 * Turns the curves of an imported CAD drawing into placed foundation instances. The constructor
 * loads the drawing's curves grouped by layer, the loaded foundation types and the levels into
 * lists whose indices mirror the combo boxes. Choosing a family refills that family's parameter
 * combos with guessed defaults. The OK handler runs the main flow: it detects circles and
 * rectangles on the chosen layer, drops rectangles that duplicate a circle, and skips positions
 * already taken. Inside one transaction it then creates sized types where needed and places each
 * pile through Colocar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// Pilotes desde un CAD importado: cada círculo del CAD instancia el pilote
    /// circular elegido y cada rectángulo el pilote rectangular elegido.
    /// El usuario elige CUALQUIER familia de cimentación que cargó, y mapea los
    /// parámetros que la familia SÍ tiene.
    /// </summary>
    public partial class PileFoundationWindow : Window
    {
        /// <summary>Tolerancia de duplicado: un pilote ya en modelo dentro de 0.05 m
        /// se cuenta como existente.</summary>
        private const double TolDuplicadoFt = 0.05 / 0.3048;

        /// <summary>Mismo pilote visto como círculo y como rectángulo:
        /// si un rectángulo cae a menos de esto de un círculo ya detectado, se descarta.</summary>
        private const double TolMezclaFt = 0.1 / 0.3048;

        private readonly Document _doc;
        private readonly ImportInstance _import;
        /// <summary>
        /// Curves keyed by layer name; its sorted keys become _capas, so CmbLayer index i always
        /// refers to _capas[i].
        /// </summary>
        private Dictionary<string, List<Curve>> _curvasPorCapa = new Dictionary<string, List<Curve>>();
        private List<string> _capas = new List<string>();
        /// <summary>
        /// Shared by both family combos: the same index in CmbCircPileFamily or CmbRectPileFamily
        /// selects the same element here.
        /// </summary>
        private List<FamilySymbol> _foundationTypes = new List<FamilySymbol>();
        private List<Level> _levels = new List<Level>();

        public PileFoundationWindow(UIDocument uidoc, ImportInstance import)
        {
            _doc = uidoc.Document;
            _import = import;
            InitializeComponent();
            // Runs after InitializeComponent so the named parameter combo boxes already exist when
            // they are passed by name.
            WindowConfigService.Attach(this, "CmbDiamParam", "CmbCircLengthParam",
                "CmbWidthParam", "CmbHeightParam", "CmbRectLengthParam");
            LoadData();
        }

        private void LoadData()
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
            {
                _curvasPorCapa = CadGeometryService.CurvasPorCapa(_doc, _import);
                _capas = _curvasPorCapa.Keys.OrderBy(k => k).ToList();
                // Each entry shows the curve count next to the name, so the display text is never
                // used as a key; lookups go through _capas by index.
                CmbLayer.ItemsSource = _capas
                    .Select(c => $"{c}   ({_curvasPorCapa[c].Count})").ToList();
                // The preselected index is into the sorted _capas list, matching the order of the
                // displayed items.
                CmbLayer.SelectedIndex = LayerNames.FindIndex(_capas, LayerNames.Pilotes);

                _foundationTypes = CadGeometryService.GetSymbols(_doc, BuiltInCategory.OST_StructuralFoundation);
                var nombres = _foundationTypes.Select(f => $"{f.FamilyName}: {f.Name}").ToList();
                CmbRectPileFamily.ItemsSource = nombres;
                CmbCircPileFamily.ItemsSource = nombres;
                // Setting SelectedIndex from -1 to 0 raises SelectionChanged, which fills the
                // parameter combos. With no types, both combos stay empty and BtnOk_Click reports
                // the missing families.
                if (_foundationTypes.Count > 0)
                {
                    CmbCircPileFamily.SelectedIndex = 0;
                    CmbRectPileFamily.SelectedIndex = 0;
                }

                _levels = CadGeometryService.GetLevelsSorted(_doc);
                CmbBaseLevel.ItemsSource = _levels.Select(l => l.Name).ToList();
                // CmbBaseLevel indices map one-to-one onto _levels, which BtnOk_Click relies on
                // when it reads the chosen level.
                CmbBaseLevel.SelectedIndex = CadGeometryService.DefaultLevelIndex(_doc, _levels);
            }
        }

        private void CmbRectPileFamily_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
            {
                // Guards against -1 (no selection) or a stale index before _foundationTypes is
                // indexed.
                if (CmbRectPileFamily.SelectedIndex < 0 || CmbRectPileFamily.SelectedIndex >= _foundationTypes.Count) return;
                var nums = CadGeometryService.GetSymbolParameterNames(_foundationTypes[CmbRectPileFamily.SelectedIndex]);
                CmbWidthParam.ItemsSource = nums;
                CmbHeightParam.ItemsSource = nums;
                CmbRectLengthParam.ItemsSource = nums;
                // One list feeds all three combos, so any numeric parameter can be mapped to any
                // role. The single-letter keys "b" and "h" match many names; for ["Depth",
                // "Length"] the length guess picks "Depth" because it contains "h".
                CmbWidthParam.SelectedIndex = IndiceQueContenga(nums, "ancho", "width", "b");
                CmbHeightParam.SelectedIndex = IndiceQueContenga(nums, "largo", "length", "h");
                CmbRectLengthParam.SelectedIndex = IndiceQueContenga(nums, "profund", "depth", "altura", "height", "longitud");
            }
        }

        private void CmbCircPileFamily_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
            {
                if (CmbCircPileFamily.SelectedIndex < 0 || CmbCircPileFamily.SelectedIndex >= _foundationTypes.Count) return;
                var nums = CadGeometryService.GetSymbolParameterNames(_foundationTypes[CmbCircPileFamily.SelectedIndex]);
                CmbDiamParam.ItemsSource = nums;
                CmbCircLengthParam.ItemsSource = nums;
                // A family with no matching name still gets index 0, so the user always sees a
                // candidate to correct.
                CmbDiamParam.SelectedIndex = IndiceQueContenga(nums, "diam", "diámetro", "radio");
                CmbCircLengthParam.SelectedIndex = IndiceQueContenga(nums, "profund", "depth", "altura", "height", "longitud");
            }
        }

        /// <summary>Índice del primer nombre que contenga cualquiera de las claves;
        /// si ninguno, el primero (mejor que -1). Solo adivina — el usuario corrige.</summary>
        private static int IndiceQueContenga(List<string> nombres, params string[] claves)
        {
            // The outer loop runs over names, so the first name matching any key wins, whatever
            // the key order. For ["Ancho", "Width"] with keys ("width", "ancho") the result is 0.
            for (int i = 0; i < nombres.Count; i++)
                foreach (string c in claves)
                    if (nombres[i].IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0) return i;
            // Returns -1 only for an empty list, which leaves the combo unselected and its
            // SelectedItem null.
            return nombres.Count > 0 ? 0 : -1;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The layer index is checked against _capas because it is used to index that list
                // just below.
                if (CmbLayer.SelectedIndex < 0 || CmbLayer.SelectedIndex >= _capas.Count ||
                    CmbBaseLevel.SelectedIndex < 0)
                { EvvilinDialog.Show("Evvilin", Lang.Get("CAD_FillAll")); return; }
                if (_foundationTypes.Count == 0)
                { EvvilinDialog.Show("Evvilin", Lang.Get("Pile_NoFamilies")); return; }

                // A missing key falls back to an empty list, which the next check turns into the
                // "no curves" message.
                var curvas = _curvasPorCapa.TryGetValue(_capas[CmbLayer.SelectedIndex], out var lc)
                    ? lc : new List<Curve>();
                if (curvas.Count == 0)
                { EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NoCurves")); return; }

                bool circulares = ChkCirculares.IsChecked == true;
                bool rectangulares = ChkRectangulares.IsChecked == true;
                // The tolerance arguments are metre values converted to feet, Revit's internal
                // length unit. Each result is a centre point with a diameter.
                var circulos = circulares
                    ? CadGeometryService.AgruparCirculos(curvas, TolMezclaFt, 0.005 / 0.3048, double.MaxValue)
                        .Select(c => (c.origen, 2 * c.radio)).ToList()
                    : new List<(XYZ, double)>();
                var rectangulos = rectangulares
                    ? CadGeometryService.CurvesToFootingDimensions(curvas)
                        .Where(r => r.Ancho >= 0.32 && r.Largo <= 32.8).ToList()
                    : new List<(XYZ, double, double, double)>();
                // Circles take priority: a rectangle whose centre lies within TolMezclaFt of any
                // circle centre is removed. For example, 0.08 m apart is dropped, while 0.12 m
                // apart is kept.
                rectangulos = rectangulos
                    .Where(r => !circulos.Any(c => CadGeometryService.Distancia(c.Item1, r.Item1) < TolMezclaFt))
                    .ToList();
                if (circulos.Count == 0 && rectangulos.Count == 0)
                { EvvilinDialog.Show("Evvilin", Lang.Get("Pile_NoneDetected")); return; }

                Level nivel = _levels[CmbBaseLevel.SelectedIndex];
                // double.TryParse uses the current culture's decimal separator. An unparseable
                // offset becomes 0, and an unparseable or non-positive depth becomes 0, which
                // later turns off all depth handling.
                if (!double.TryParse(TxtBaseOffset.Text, out double offsetMetros)) offsetMetros = 0;
                if (!double.TryParse(TxtDepth.Text, out double profundMetros) || profundMetros <= 0) profundMetros = 0;
                // Example: a depth of 2 m gives 6.5617 ft for the parameters and 2000 mm for the
                // type name suffix.
                double offsetFt = offsetMetros / 0.3048;
                double profundFt = profundMetros / 0.3048;
                double profundMm = profundMetros * 1000.0;
                bool autoSize = ChkAutoSize.IsChecked == true;
                // A combo with no selection yields null here; every later use checks it with
                // string.IsNullOrEmpty.
                string paramDiam = CmbDiamParam.SelectedItem?.ToString();
                string paramCircProf = CmbCircLengthParam.SelectedItem?.ToString();
                string paramRectAncho = CmbWidthParam.SelectedItem?.ToString();
                string paramRectLargo = CmbHeightParam.SelectedItem?.ToString();
                string paramRectProf = CmbRectLengthParam.SelectedItem?.ToString();

                // Pilotes YA en el modelo — leídos ANTES de abrir la transacción y
                // compartidos entre el ciclo de círculos y el de rectángulos.
                var ocupadas = new List<XYZ>();
                // The same list also collects every pile placed in this run, so two detections
                // closer than TolDuplicadoFt produce only one pile.
                if (ChkSkipExisting.IsChecked == true) ocupadas.AddRange(PosicionesExistentes());

                int creados = 0, omitidos = 0, fallidos = 0;
                // All placements share one transaction, so a single close at the end decides
                // whether any of them are kept.
                using (var trans = new Transaction(_doc, "Pilotes desde CAD"))
                {
                    trans.Start();
                    using (BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
                    {
                        var creador = new CatalogBuilder(_doc, CatalogDimensions.Ancho);
                        var tipoCirc = CmbCircPileFamily.SelectedIndex >= 0 && CmbCircPileFamily.SelectedIndex < _foundationTypes.Count
                            ? _foundationTypes[CmbCircPileFamily.SelectedIndex] : null;
                        var tipoRect = CmbRectPileFamily.SelectedIndex >= 0 && CmbRectPileFamily.SelectedIndex < _foundationTypes.Count
                            ? _foundationTypes[CmbRectPileFamily.SelectedIndex] : null;
                        // Revit requires a symbol to be active before instances of it are placed.
                        if (tipoCirc != null && !tipoCirc.IsActive) tipoCirc.Activate();
                        if (tipoRect != null && !tipoRect.IsActive) tipoRect.Activate();

                        // Secuencia determinista: no depende del orden en que lleguen las curvas.
                        foreach (var (centro, diametro) in circulos.OrderBy(c => c.Item1.X).ThenBy(c => c.Item1.Y))
                        {
                            // Each circle counts as failed when no circular type is chosen, so the
                            // summary still accounts for it.
                            if (tipoCirc == null) { fallidos++; continue; }   // sin familia circular elegida
                            if (YaOcupado(ocupadas, centro)) { omitidos++; continue; }

                            var sizeParams = new List<(string, double)>();
                            var nameParts = new List<string>();
                            // Sizing a type by the CAD diameter adds a "D" name part, for example
                            // "D…_L1250" for a 1.25 m depth.
                            if (autoSize && !string.IsNullOrEmpty(paramDiam))
                            {
                                sizeParams.Add((paramDiam, diametro));
                                nameParts.Add("D" + Math.Round(diametro * 304.8));
                            }
                            if (profundFt > 0 && !string.IsNullOrEmpty(paramCircProf))
                            {
                                sizeParams.Add((paramCircProf, profundFt));
                                nameParts.Add($"L{Math.Round(profundMm)}");
                            }
                            // With nothing to set, the chosen type is placed unchanged instead of
                            // deriving a new one.
                            FamilySymbol tipo = sizeParams.Count > 0
                                ? creador.FindOrCreateOverride(tipoCirc, sizeParams, string.Join("_", nameParts))
                                : tipoCirc;

                            // Circles get no rotation. A successful centre is recorded so that
                            // later detections near it are skipped.
                            if (Colocar(centro, tipo, nivel, offsetFt, 0.0, paramCircProf, profundFt))
                            { creados++; ocupadas.Add(centro); }
                            else fallidos++;
                        }

                        // Rectángulos en orden fijo.
                        foreach (var (centro, ancho, largo, rot) in rectangulos.OrderBy(r => r.Item1.X).ThenBy(r => r.Item1.Y))
                        {
                            if (tipoRect == null) { fallidos++; continue; }
                            if (YaOcupado(ocupadas, centro)) { omitidos++; continue; }

                            var sizeParams = new List<(string, double)>();
                            var nameParts = new List<string>();
                            // Width and length are applied only as a pair. If one parameter is
                            // unmapped, neither is set.
                            if (autoSize && !string.IsNullOrEmpty(paramRectAncho) && !string.IsNullOrEmpty(paramRectLargo))
                            {
                                sizeParams.Add((paramRectAncho, ancho));
                                sizeParams.Add((paramRectLargo, largo));
                                nameParts.Add($"{Math.Round(ancho * 304.8)}x{Math.Round(largo * 304.8)}");
                            }
                            if (profundFt > 0 && !string.IsNullOrEmpty(paramRectProf))
                            {
                                sizeParams.Add((paramRectProf, profundFt));
                                nameParts.Add($"L{Math.Round(profundMm)}");
                            }
                            FamilySymbol tipo = sizeParams.Count > 0
                                ? creador.FindOrCreateOverride(tipoRect, sizeParams, string.Join("_", nameParts))
                                : tipoRect;

                            // The rectangle's detected rotation is passed through; Colocar ignores
                            // values under 0.0001.
                            if (Colocar(centro, tipo, nivel, offsetFt, rot, paramRectProf, profundFt))
                            { creados++; ocupadas.Add(centro); }
                            else fallidos++;
                        }

                        // When Cerrar returns false, the window closes and the user sees the
                        // not-saved message instead of the summary.
                        if (!CierreDeTransaccion.Cerrar(trans, "PileFoundation"))
                        {
                            Close();
                            EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NotSaved"));
                            return;
                        }

                        Close();
                        // The summary joins the counts with any warnings from the type creator,
                        // then is written to the log on one line with " | " separators.
                        string msg = $"{creados} {Lang.Get("Pile_Created")}";
                        if (creador.Creados > 0) msg += $"\n{creador.Creados} {Lang.Get("ColMod_TypesCreated")}";
                        foreach (var a in creador.Avisos) msg += "\n" + a;
                        if (omitidos > 0) msg += $"\n{omitidos} {Lang.Get("Pile_Skipped")}";
                        if (fallidos > 0) msg += $"\n{fallidos} {Lang.Get("Pile_Failed")}";
                        Log.Info("PileFoundation: " + msg.Replace("\n", " | "));
                        EvvilinDialog.Show("Evvilin", msg);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from validation, detection or placement ends here, and its message
                // is shown in the error dialog.
                Log.Error("PileFoundation failed", ex);
                EvvilinDialog.Show(Lang.Get("Common_Error"), ex.Message);
            }
        }

        /// <summary>Coloca UN pilote: elevación base sobre el nivel + giro + profundidad.</summary>
        private bool Colocar(XYZ centro, FamilySymbol tipo, Level nivel, double offsetFt, double giro,
            string paramLongitud, double longitudFt)
        {
            try
            {
                // Z is the level elevation plus the user's offset, both in feet.
                var punto = new XYZ(centro.X, centro.Y, nivel.Elevation + offsetFt);
                // El overload estructural deja el pilote como pieza de fundación,
                // en un solo paso.
                var inst = _doc.Create.NewFamilyInstance(punto, tipo, nivel, StructuralType.Footing);
                if (inst == null) return false;

                // Giro antes del desfase: la dirección del eje es la misma y el
                // punto de inserción no se mueve, así el offset queda intacto.
                if (Math.Abs(giro) > 0.0001)
                {
                    try
                    {
                        Line eje = Line.CreateBound(punto, punto + XYZ.BasisZ);
                        ElementTransformUtils.RotateElement(_doc, inst.Id, eje, giro);
                    }
                    catch (Exception exGiro) { Log.Warn("PileFoundation: giro no aplicado — " + exGiro.Message); }
                }

                // The code tries built-in offset parameters first, then the parameter names in
                // English and Spanish. The first one found is written only if it is writable.
                Parameter pOff = inst.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)
                    ?? inst.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM)
                    ?? inst.LookupParameter("Height Offset From Level")
                    ?? inst.LookupParameter("Desfase de altura desde nivel");
                if (pOff != null && !pOff.IsReadOnly) pOff.Set(offsetFt);

                // Profundidad = longitud del pilote.
                if (!string.IsNullOrEmpty(paramLongitud) && longitudFt > 0)
                {
                    // The depth is written only to a writable parameter stored as a double, in
                    // feet. Other storage types are left alone silently.
                    Parameter pProf = inst.LookupParameter(paramLongitud);
                    if (pProf != null && !pProf.IsReadOnly && pProf.StorageType == StorageType.Double) pProf.Set(longitudFt);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Returning false makes the caller count this pile as failed, while the loop goes
                // on with the remaining shapes.
                Log.Warn($"PileFoundation: no se pudo colocar en ({centro.X:F2},{centro.Y:F2}) — {ex.Message}");
                return false;
            }
        }

        /// <summary>Posiciones de cimentación ya presentes en el modelo (duplicados).</summary>
        private List<XYZ> PosicionesExistentes()
        {
            var pos = new List<XYZ>();
            try
            {
                // Only family instances of the structural foundation category are collected;
                // element types are excluded.
                var existentes = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                    .WhereElementIsNotElementType()
                    .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>();
                // Instances without a point location, such as line-based ones, add no position and
                // so never block a placement.
                foreach (var fi in existentes)
                    if (fi.Location is LocationPoint lp) pos.Add(lp.Point);
            }
            catch (Exception ex) { Log.Warn("PileFoundation: no se pudieron leer los pilotes existentes — " + ex.Message); }
            // If reading fails midway, the positions gathered so far are returned, and placement
            // goes ahead with that partial list.
            return pos;
        }

        /// <summary>
        /// This is a linear scan with the 0.05 m tolerance, about 0.164 ft. A point exactly at the
        /// tolerance distance counts as free.
        /// </summary>
        private static bool YaOcupado(List<XYZ> ocupadas, XYZ punto)
            => ocupadas.Any(p => CadGeometryService.Distancia(p, punto) < TolDuplicadoFt);
    }
}
