/*
 * Turns the closed outlines on one layer of an imported CAD plan into structural columns, driven
 * from a WPF dialog. The constructor fills the layer, family, parameter and level combos, and each
 * change of family refills and preselects that shape's size parameters. On OK, the layer's curves
 * are grouped into outlines and outlines sharing a centre are skipped. Each remaining outline gets
 * a type from the catalogue by shape and size, and an instance is placed, set between levels and
 * rotated. After regeneration, a second pass measures every instance, adds quarter turns where
 * needed and shifts it by the measured offset, all inside one transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Windows;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using System.Windows.Controls;
using System.Linq;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// Modelado de columnas a partir del plano importado en CAD: cada
    /// contorno cerrado de la capa elegida pasa a ser una columna
    /// estructural. La forma en planta (rectangular, circular, L o T)
    /// decide la familia, y el tamano del plano decide el tipo, que se
    /// busca o se crea en el catalogo con esas medidas.
    /// </summary>
    public partial class ColumnModelingWindow : Window
    {
        /// <summary>
        /// Fixed at construction: every lookup, type creation and placement uses this document and
        /// this import.
        /// </summary>
        private readonly Document _doc;
        private readonly ImportInstance _import;
        /// <summary>
        /// Paired by index with the four family combos, whose ItemsSource is built from this list
        /// in the same order, so a combo's SelectedIndex maps straight back into it.
        /// </summary>
        private List<FamilySymbol> _columnTypes = new List<FamilySymbol>();
        /// <summary>
        /// Paired by index with the base and top level combos in the same way as the column types.
        /// </summary>
        private List<Level> _levels = new List<Level>();

        // Busca o crea los tipos con el tamano del plano.
        private CatalogBuilder _catalogo;

        // Corrige el giro y la posicion de las columnas ya colocadas.
        private Ajustee _ajuste;

        // Formas L o T que no tenian familia elegida: se avisan al final.
        private readonly HashSet<FormaColumna> _sinFamiliaDeForma = new HashSet<FormaColumna>();

        /// <summary>
        /// Constructor de la ventana.
        /// </summary>
        public ColumnModelingWindow(UIDocument uidoc, ImportInstance import)
        {
            _doc = uidoc.Document;
            _import = import;

            // Must run before Attach and LoadData, since the combos they use are only created
            // here.
            InitializeComponent();

            // The eleven parameter combos are passed by their XAML names as strings, so renaming
            // one in the XAML needs the same change here.
            WindowConfigService.Attach(this, "CmbWidthParam", "CmbHeightParam", "CmbDiamParam", "CmbLWidthParam", "CmbLHeightParam", "CmbLArmAncho", "CmbLArmAlto", "CmbTWidthParam", "CmbTHeightParam", "CmbTArmAncho", "CmbTArmAlto");
            // Runs in the constructor, so the document is already queried when the window opens.
            LoadData();
        }

        /// <summary>
        /// LoadData
        /// </summary>
        private void LoadData()
        {
            // The overlay is disposed when the using block ends, also on an exception.
            using (BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
            {
                // Capas
                var layers = CadGeometryService.GetLayerNames(_doc, _import);
                CmbLayer.ItemsSource = layers;
                // FeelingPlan.Indice picks the starting layer from the list, and its result goes
                // straight to SelectedIndex.
                CmbLayer.SelectedIndex = LayerNames.FindIndex(layers, LayerNames.Columnas);

                // Tipos de columna
                _columnTypes = CadGeometryService.GetSymbols(_doc, BuiltInCategory.OST_StructuralColumns);
                // Labels read "Family: Type"; this list stays parallel to _columnTypes, which
                // GetOrCreateColumnType relies on when it indexes by SelectedIndex.
                var typeNames = _columnTypes.Select(f => f.FamilyName + ": " + f.Name).ToList();
                CmbRectFamily.ItemsSource = typeNames;
                CmbCircFamily.ItemsSource = typeNames;
                CmbLFamily.ItemsSource = typeNames;
                CmbTFamily.ItemsSource = typeNames;

                // Setting SelectedIndex to 0 fires each SelectionChanged handler, so the parameter
                // combos of all four shapes are filled here. With no column types, every family
                // combo stays at -1.
                if (_columnTypes.Count > 0)
                {
                    CmbRectFamily.SelectedIndex = 0;
                    CmbCircFamily.SelectedIndex = 0;
                    CmbLFamily.SelectedIndex = 0;
                    CmbTFamily.SelectedIndex = 0;
                }

                // Niveles
                _levels = CadGeometryService.GetLevelsSorted(_doc);
                var levelNames = _levels.Select(l => l.Name).ToList();
                CmbBaseLevel.ItemsSource = levelNames;
                CmbTopLevel.ItemsSource = levelNames;

                if (_levels.Count > 0)
                {
                    // The top level is the next one in the list after the base, clamped to the
                    // last. Example: with 4 levels and base 1 the top is 2; with base 3 the top is
                    // also 3.
                    int baseIdx = CadGeometryService.DefaultLevelIndex(_doc, _levels);
                    CmbBaseLevel.SelectedIndex = baseIdx;
                    CmbTopLevel.SelectedIndex = Math.Min(baseIdx + 1, _levels.Count - 1);
                }
            }
        }

        /// <summary>
        /// CmbRectFamily_SelectionChanged
        /// </summary>
        private void CmbRectFamily_SelectionChanged(object sender, SelectionChangedEventArgs e) => LoadParamCombos(CmbRectFamily, CmbWidthParam, CmbHeightParam);

        /// <summary>
        /// CmbCircFamily_SelectionChanged
        /// </summary>
        private void CmbCircFamily_SelectionChanged(object sender, SelectionChangedEventArgs e) => LoadParamCombos(CmbCircFamily, CmbDiamParam, null);

        /// <summary>
        /// CmbLFamily_SelectionChanged
        /// </summary>
        private void CmbLFamily_SelectionChanged(object sender, SelectionChangedEventArgs e) => LoadParamCombos(CmbLFamily, CmbLWidthParam, CmbLHeightParam, CmbLArmAncho, CmbLArmAlto);

        /// <summary>
        /// CmbTFamily_SelectionChanged
        /// </summary>
        private void CmbTFamily_SelectionChanged(object sender, SelectionChangedEventArgs e) => LoadParamCombos(CmbTFamily, CmbTWidthParam, CmbTHeightParam, CmbTArmAncho, CmbTArmAlto);

        /// <summary>
        /// Puebla los combos de parametros con los del tipo elegido y propone
        /// un valor para cada uno con FeelingParameter.Elegir, de modo que
        /// cambiar de familia ya deja las medidas propuestas. El circular
        /// propone solo el diametro.
        /// </summary>
        private void LoadParamCombos(ComboBox familyCmb, ComboBox param1, ComboBox param2, ComboBox param3 = null, ComboBox param4 = null)
        {
            // Guards against the -1 of a cleared selection and any index past the type list, so
            // the indexing below stays in range.
            if (familyCmb.SelectedIndex < 0 || familyCmb.SelectedIndex >= _columnTypes.Count)
                return;

            var type = _columnTypes[familyCmb.SelectedIndex];
            // Every combo of the shape gets the same list of the type's double parameters.
            var paramNames = CadGeometryService.GetSymbolParameterNames(type);
            param1.ItemsSource = paramNames;
            if (param2 != null) param2.ItemsSource = paramNames;
            if (param3 != null) param3.ItemsSource = paramNames;
            if (param4 != null) param4.ItemsSource = paramNames;

            // With no parameters, the combos keep an empty list and no selection.
            if (paramNames.Count == 0)
                return;

            // Cada medida elige su parametro; los usados ya van descontados
            // para que el ancho no se lleve al alto ni el brazo a cualquiera
            // de los dos.
            var usados = new List<string>();
            // The circular case is recognised by the combo itself, because only the circular
            // handler passes CmbDiamParam first.
            bool circular = param1 == CmbDiamParam;
            // Order matters: each call adds its pick to usados, so width chooses first, then
            // height, then the two arms. A null combo (circular height, rectangular arms) is
            // skipped by Elegir and takes nothing.
            Elegir(param1, paramNames, circular ? FeelingParameter.papel.Diametro : FeelingParameter.papel.Ancho, usados);
            Elegir(param2, paramNames, FeelingParameter.papel.Alto, usados);
            Elegir(param3, paramNames, FeelingParameter.papel.BrazoAncho, usados);
            Elegir(param4, paramNames, FeelingParameter.papel.BrazoAlto, usados);
        }

        /// <summary>
        /// Da un valor a un combo. Si la lista trae un candidato razonable
        /// este queda seleccionado (FeelingParameter), y de lo contrario se
        /// cae al primero que no se haya tomado.
        /// </summary>
        private static void Elegir(ComboBox combo, List<string> nombres, FeelingParameter.papel papel, List<string> usados)
        {
            // Combos that a shape lacks arrive as null and are skipped.
            if (combo == null) return;
            var sugerencia = FeelingParameter.Elegir(nombres, papel, usados);
            // When FeelingParameter.Elegir suggests nothing, the first name not yet used wins,
            // compared ignoring case. Example: names [b, h] with b already used gives h.
            var valor = sugerencia == null ? nombres.FirstOrDefault(n => !usados.Contains(n, StringComparer.OrdinalIgnoreCase)) : sugerencia;
            // When every name is already taken, the combo is left without a selection rather than
            // reusing a name.
            if (valor == null) combo.SelectedIndex = -1;
            else { combo.SelectedItem = valor; usados.Add(valor); }
        }

        /// <summary>
        /// BtnClose_Click
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Crea una columna estructural por cada curva cerrada de la capa.
        /// Toda la corrida va dentro de una sola transaccion: o se crean las
        /// columnas o no se crea ninguna.
        /// </summary>
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The layer and both levels must be chosen; one message covers any gap.
                if (CmbLayer.SelectedIndex < 0 || CmbBaseLevel.SelectedIndex < 0 || CmbTopLevel.SelectedIndex < 0)
                {
                    EvvilinDialog.Show("Evvilin", Lang.Get("CAD_FillAll"));
                    return;
                }

                // Hace falta al menos una familia elegida.
                if (CmbRectFamily.SelectedIndex < 0 && CmbCircFamily.SelectedIndex < 0 && CmbLFamily.SelectedIndex < 0 && CmbTFamily.SelectedIndex < 0)
                {
                    // At least one family must be chosen; a shape without its own family later
                    // falls back to the rectangular one.
                    EvvilinDialog.Show("Evvilin", Lang.Get("CAD_FillAll"));
                    return;
                }

                string layerName = CmbLayer.SelectedItem?.ToString() ?? "";

                // Only curves on the chosen layer are read.
                var curves = CadGeometryService.GetCurvesFromLayer(_doc, _import, layerName);
                if (curves.Count == 0)
                {
                    EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NoCurves"));
                    return;
                }
                // Lo que no forma un contorno cerrado se descarta y se cuenta aparte.
                List<FeelingArmature> delimitados;
                int descartadas;
                // Delimitar groups the curves into closed outlines and reports through descartadas
                // how many it set aside; that count goes into the final summary.
                delimitados = FeelingArmature.Delimitar(curves, out descartadas);
                if (delimitados.Count == 0)
                {
                    EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NoCurves"));
                    return;
                }

                // These indices are valid because the level combos were filled from _levels in the
                // same order.
                var baseLevel = _levels[CmbBaseLevel.SelectedIndex];
                var topLevel = _levels[CmbTopLevel.SelectedIndex];

                // Offsets en milimetros, que es como el diseñador los piensa,
                // hay que pasarlos a pies que es la unidad interna de Revit.
                double baseOffsetMm = double.TryParse(TxtBaseOffset.Text, out double bo) ? bo : 0;
                // Each offset falls back to 0 when its text does not parse, for example an empty
                // box or letters, instead of stopping the run.
                double topOffsetMm = double.TryParse(TxtTopOffset.Text, out double to) ? to : 0;
                // 304.8 mm make one foot: 500 mm gives about 1.64 ft.
                double baseOffsetFt = baseOffsetMm / 304.8;
                double topOffsetFt = topOffsetMm / 304.8;

                // A fresh catalogue per run, so its warnings and created-type count cover only
                // this run.
                _catalogo = new CatalogBuilder(_doc, CatalogDimensions.Ancho);
                // Cleared per run because a failed check above leaves the window open for another
                // try.
                _sinFamiliaDeForma.Clear();

                // Every type creation, placement, rotation and move below happens in this one
                // transaction; whether it is kept is decided by CierreDeTransaccion.Cerrar.
                using (var tx = new Transaction(_doc, "Create Columns from CAD"))
                {
                    tx.Start();
                    using (BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
                    {
                        // Counts placed instances, whether or not their later adjustment succeeds.
                        int created = 0;

                        // El plano puede traer la misma columna dos veces, ya sea por
                        // doble linea o por copias montadas unas sobre otras: no son
                        // dos columnas.
                        var vistas = new HashSet<string>();
                        // Each placed instance is kept with its outline, placement point and first
                        // rotation, because the adjustment pass needs all of them after
                        // regeneration.
                        var colocadas = new List<(FamilyInstance Inst, FeelingArmature Col, XYZ Char, double WithRad)>();

                        foreach (var col in delimitados)
                        {
                            try
                            {
                                // Clave por ubicacion solamente, sin el tamano ni la forma:
                                // dos curvas con el mismo centro son la misma columna
                                // dibujada mas de una vez. Va redondeada a tres decimales,
                                // en pies.
                                string pt = string.Format("{0},{1}", Math.Round(col.Centroid.X, 3), Math.Round(col.Centroid.Y, 3));
                                // Example: centroids (10.0004, 5) and (10.0001, 5) both give the
                                // key "10,5", so only the first is placed.
                                if (vistas.Contains(pt)) continue;
                                vistas.Add(pt);

                                // A null type means neither the shape's family nor the rectangular
                                // fallback is available; the outline is skipped and not counted.
                                FamilySymbol colType = GetOrCreateColumnType(col);
                                if (colType == null)
                                    continue; // Sin tipo para esta columna
                                // A symbol must be active before instances of it can be placed.
                                if (!colType.IsActive)
                                    colType.Activate();

                                // La circular no se gira; las demas toman la rotacion
                                // que traen de la curva.
                                double angle = col.Shape == FormaColumna.Circular ? 0 : col.RotationRad;

                                // Placed at the outline centroid at the base level's elevation;
                                // the base offset is applied through the parameter below, not in
                                // Z.
                                var position = new XYZ(col.Centroid.X, col.Centroid.Y, baseLevel.Elevation);
                                var inst = _doc.Create.NewFamilyInstance(position, colType, baseLevel, StructuralType.Column);
                                if (inst == null)
                                    continue;

                                // The ?. skips any parameter the instance does not expose, leaving
                                // its default value. The top keeps its default too when the chosen
                                // top would not lie above the base.
                                bool conTope = topLevel.Elevation + topOffsetFt > baseLevel.Elevation + baseOffsetFt;
                                if (conTope) inst.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(topLevel.Id);
                                inst.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.Set(baseOffsetFt);
                                if (conTope) inst.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set(topOffsetFt);

                                // Angles under 1e-6 rad count as none. A failed rotation is only
                                // logged, and the column stays placed without it.
                                if (Math.Abs(angle) > 1e-6)
                                {
                                    try
                                    {
                                        var axis = Line.CreateBound(position, position + XYZ.BasisZ);
                                        ElementTransformUtils.RotateElement(_doc, inst.Id, axis, angle);
                                    }
                                    catch (Exception exRot)
                                    {
                                        Log.Debug($"ColumnModelingWindow.BtnOk_Click: {exRot.GetType().Name}: {exRot.Message}");
                                    }
                                }

                                // El ajuste de cada columna va despues, con todas ya colocadas.
                                colocadas.Add((inst, col, position, angle));
                                // Incremented only after the instance exists with its levels and
                                // offsets set.
                                created++;
                            }
                            catch (Exception exCol)
                            {
                                // A failure on one outline is logged and the loop moves on, so the
                                // other outlines are still placed.
                                Log.Warn($"ColumnModeling: failed to place column - {exCol.Message}");
                            }
                        }

                        // Regenerates before measuring, so Medir sees the instances with the
                        // levels, offsets and rotations just set.
                        _doc.Regenerate();

                        // Con todas ya en su lugar se mide cada una y se corrigen su
                        // giro y su desfase.
                        _ajuste = new Ajustee();
                        // planes[i] lines up with colocadas[i]; the second loop relies on that
                        // pairing.
                        var planes = new List<Ajustee.Plano>();
                        foreach (var (inst, col, punto, angulo) in colocadas)
                            planes.Add(_ajuste.Medir(inst, punto, angulo));

                        for (int i = 0; i < colocadas.Count; i++)
                        {
                            var (inst, col, punto, angulo) = colocadas[i];
                            try
                            {
                                var plan = planes[i];
                                // A null measurement leaves the column as placed.
                                if (plan == null) continue;

                                // Quarter turns to add: L and T compare measured and drawn corners
                                // through Ajustee.GiroEntre, rectangles get one turn when the
                                // measurement reads width and height swapped, and circles never
                                // turn.
                                bool esForma = col.Shape == FormaColumna.LShape || col.Shape == FormaColumna.TShape;
                                int giro;
                                if (esForma)
                                    giro = Ajustee.GiroEntre(plan.Esquinas, col.Esquinas);
                                else if (col.Shape != FormaColumna.Circular && plan.Invertido(col.WidthFt, col.HeightFt))
                                    giro = 1;
                                else
                                    giro = 0;

                                // Registra la medida del plano frente al tipo colocado.
                                _ajuste.Registrar(_doc.GetElement(inst.GetTypeId())?.Name ?? "", col.WidthFt, col.HeightFt, giro % 2 == 1, plan);

                                // Tracks the instance's total rotation so the offset below is
                                // turned by the same amount. Example: a first angle of 0.3 rad and
                                // giro 1 give 0.3 + π/2 ≈ 1.871 rad.
                                double diferencia = angulo;
                                if (giro != 0)
                                {
                                    var eje = Line.CreateBound(punto, punto + XYZ.BasisZ);
                                    // Each unit of giro is a quarter turn about the vertical axis
                                    // through the placement point.
                                    double radianes = giro * Math.PI / 2.0;
                                    ElementTransformUtils.RotateElement(_doc, inst.Id, eje, radianes);
                                    diferencia += radianes;
                                }

                                // El desfase local del perfil se lleva al modelo con el
                                // giro total y se corrige moviendo la columna.
                                var mover = Ajustee.Rotar(plan.DesfaseLocal, diferencia);
                                // Movements under 1e-9 ft are skipped; otherwise the column moves
                                // by the negated rotated offset in plan only, keeping its
                                // elevation.
                                if (mover.GetLength() > 1e-9)
                                    ElementTransformUtils.MoveElement(_doc, inst.Id, new XYZ(-mover.X, -mover.Y, 0));
                            }
                            catch (Exception exAdj)
                            {
                                // A failed adjustment leaves that column as placed and does not
                                // stop the rest.
                                Log.Warn($"ColumnModeling: no se pudo ajustar la columna - {exAdj.Message}");
                            }
                        }

                        // When Cerrar returns false, the window closes, the user is told nothing
                        // was saved, and the summary is skipped.
                        if (!CierreDeTransaccion.Cerrar(tx, "ColumnModeling"))
                        {
                            Close();
                            EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NotSaved"));
                            return;
                        }

                        Close();

                        // Collects the warnings from the catalogue and from the adjustment pass.
                        var avisos = new List<string>(_catalogo.Avisos);
                        if (_ajuste != null) avisos.AddRange(_ajuste.Avisos);
                        // Las formas L o T sin familia se avisan primero.
                        foreach (var forma in _sinFamiliaDeForma)
                            avisos.Insert(0, string.Format(Lang.Get("ColMod_NoShapeFamily"), forma == FormaColumna.LShape ? "L" : "T"));
                        // With no warnings, the run ends here without building a summary.
                        if (avisos.Count == 0)
                        { Close(); return; }

                        // The summary lists the placed count, the discarded outlines, the new
                        // types and every warning, and is logged with line breaks turned into
                        // separators.
                        string message = $"{created} {Lang.Get("ColMod_Created")}";
                        if (descartadas > 0)
                            message += $"\n{descartadas} {Lang.Get("ColMod_Discarded")}";
                        if (_catalogo.Creados > 0)
                            message += $"\n{_catalogo.Creados} {Lang.Get("ColMod_TypesCreated")}";
                        foreach (var aviso in avisos)
                            message += $"\n{aviso}";
                        Log.Info($"ColumnModeling: {message.Replace("\n", " | ")}");
                        EvvilinDialog.Show("Evvilin", message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors outside the per-column handlers are logged and shown with the exception
                // message.
                Log.Error("ColumnModeling failed", ex);
                EvvilinDialog.Show(Lang.Get("Common_Error"), ex.Message);
            }
        }

        /// <summary>
        /// Tipo de columna para la medida de esta curva: elige la familia
        /// segun la forma y delega en CatalogoAcero, que busca o crea el
        /// tipo con las medidas del plano. Una forma sin familia elegida cae
        /// a la rectangular.
        /// </summary>
        private FamilySymbol GetOrCreateColumnType(FeelingArmature col)
        {
            // _catalogo is only set in BtnOk_Click, so a call before any run returns null.
            if (_catalogo == null) return null;
            switch (col.Shape)
            {
                case FormaColumna.Circular:
                    // A -1 selection breaks out of the switch to the rectangular fallback below.
                    if (CmbCircFamily.SelectedIndex < 0) break;
                    var tipoC = _columnTypes[CmbCircFamily.SelectedIndex];
                    // Un tipo circular lleva un solo diametro: se toma la
                    // mayor de las dos medidas.
                    double diametro = Math.Max(col.WidthFt, col.HeightFt);
                    // Example: a 0.98 by 1.02 ft outline gets a diameter of 1.02 ft and a label of
                    // "D" followed by that size in millimetres from Milimetros.
                    return _catalogo.FindOrCreateOverride(tipoC, new[] { (CmbDiamParam.SelectedItem?.ToString(), diametro) }, "D" + _catalogo.Milimetros(diametro));
                case FormaColumna.LShape:
                    if (CmbLFamily.SelectedIndex < 0) break;
                    return ConBrazos(col, _columnTypes[CmbLFamily.SelectedIndex], CmbLWidthParam, CmbLHeightParam, CmbLArmAncho, CmbLArmAlto);
                case FormaColumna.TShape:
                    if (CmbTFamily.SelectedIndex < 0) break;
                    return ConBrazos(col, _columnTypes[CmbTFamily.SelectedIndex], CmbTWidthParam, CmbTHeightParam, CmbTArmAncho, CmbTArmAlto);
            }

            // Sin familia para su forma, la columna cae a la rectangular; las
            // L y T que caen se anotan para avisarlo al final.
            if (CmbRectFamily.SelectedIndex < 0) return null;
            // Only L and T are recorded; a circle with no circular family falls back to the
            // rectangular one without a warning.
            if (col.Shape == FormaColumna.LShape || col.Shape == FormaColumna.TShape)
                _sinFamiliaDeForma.Add(col.Shape);
            // The fallback uses the outline's width and height even for an L or T.
            return Rectangular(col, _columnTypes[CmbRectFamily.SelectedIndex], CmbWidthParam, CmbHeightParam);
        }

        /// <summary>
        /// Etiqueta del tipo segun la forma y las medidas de la columna.
        /// </summary>
        private string EtiquetaDe(FeelingArmature col)
        {
            // Returns "-" when no catalogue exists yet.
            if (_catalogo == null) return "-";
            // A circle is labelled by the larger of its two sizes, matching the diameter used for
            // its type.
            if (col.Shape == FormaColumna.Circular) return "D" + _catalogo.Milimetros(Math.Max(col.WidthFt, col.HeightFt));
            string medida = $"{_catalogo.Milimetros(col.WidthFt)}x{_catalogo.Milimetros(col.HeightFt)}";
            if (col.Shape == FormaColumna.LShape || col.Shape == FormaColumna.TShape)
            {
                string forma = col.Shape == FormaColumna.LShape ? "L" : "T";
                // Arms appear in the label only when both exceed 0.01 ft (about 3 mm); otherwise
                // the label is just the shape and size.
                return col.BrazoAnchoFt > 0.01 && col.BrazoAltoFt > 0.01
                    ? $"{forma} {medida} e{_catalogo.Milimetros(col.BrazoAnchoFt)}x{_catalogo.Milimetros(col.BrazoAltoFt)}"
                    : forma + " " + medida;
            }
            return medida;
        }

        /// <summary>
        /// Pares de parametro y medida para una L o una T: ancho y alto
        /// siempre, y cada brazo solo si el plano lo trae.
        /// </summary>
        private (string Param, double Feet)[] MedidasConBrazos(FeelingArmature col, ComboBox ancho, ComboBox alto, ComboBox brazoAncho, ComboBox brazoAlto)
        {
            // Width and height are always sent; when no parameter is chosen, the name in the pair
            // is null.
            var cuales = new List<(string, double)>
            {
                (ancho.SelectedItem?.ToString(), col.WidthFt),
                (alto.SelectedItem?.ToString(), col.HeightFt),
            };
            // Each arm is added on its own, unlike the label, which needs both. An L with only a
            // width arm sends three pairs but gets a label without arms.
            if (col.BrazoAnchoFt > 0.01) cuales.Add((brazoAncho.SelectedItem?.ToString(), col.BrazoAnchoFt));
            if (col.BrazoAltoFt > 0.01) cuales.Add((brazoAlto.SelectedItem?.ToString(), col.BrazoAltoFt));
            return cuales.ToArray();
        }

        /// <summary>
        /// Tipo para una L o una T con sus medidas y brazos.
        /// </summary>
        private FamilySymbol ConBrazos(FeelingArmature col, FamilySymbol baseType, ComboBox ancho, ComboBox alto, ComboBox brazoAncho, ComboBox brazoAlto)
        {
            if (_catalogo == null) return null;
            // The type's name comes from EtiquetaDe, so the label and the pairs sent share the
            // same 0.01 ft arm threshold.
            return _catalogo.FindOrCreateOverride(baseType, MedidasConBrazos(col, ancho, alto, brazoAncho, brazoAlto), EtiquetaDe(col));
        }

        /// <summary>
        /// Tipo para una rectangular con su ancho y su peralte.
        /// </summary>
        private FamilySymbol Rectangular(FeelingArmature col, FamilySymbol baseType, ComboBox ancho, ComboBox peralte)
        {
            if (_catalogo == null) return null;

            // Sends width then height in that order, labelled "WxH" in millimetres; L and T
            // outlines falling back here arrive through the same call.
            return _catalogo.FindOrCreateOverride(baseType, new[] { (ancho.SelectedItem?.ToString(), col.WidthFt), (peralte.SelectedItem?.ToString(), col.HeightFt), }, $"{_catalogo.Milimetros(col.WidthFt)}x{_catalogo.Milimetros(col.HeightFt)}");
        }
    }
}
