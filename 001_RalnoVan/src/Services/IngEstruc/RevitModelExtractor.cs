/*
 * Builds a structural analysis model from a Revit document by reading structural columns and
 * framing as members between nodes in millimetres. Extract runs a fixed sequence: library
 * defaults, columns, beams, node merging, foundation supports, pruning of members with no path to
 * a support, and finally slab and wall dead load. Each later step relies on the one before it:
 * supports are found from the shared nodes, and pruning starts from those supports. Each reader
 * catches its own exceptions, so an element that fails is logged or listed and skipped rather than
 * ending the extraction. Node and element ids come from counters kept on the extractor instance,
 * which are shared by every call that creates nodes or members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Helpers;
using RalnoVan.Models.IngEstruc;
using RalnoVan.Services.IngEstruc;
using ElementType = RalnoVan.Models.IngEstruc.ElementType;

namespace RalnoVan.Services.IngEstruc
{
    public sealed class RevitModelExtractor
    {
        private readonly Document _doc;

        public RevitModelExtractor(Document doc) => _doc = doc;

        /// <summary>
        /// Returns the finished model. The summary line and all warnings go into model.Status, and
        /// the same text is sent to progress at the end; progress may be null.
        /// </summary>
        public StructuralModel Extract(IProgress<string>? progress = null)
        {
            var model = new StructuralModel
            {
                ProjectName = _doc.Title,
                Date = System.DateTime.Now
            };

            // 1) Biblioteca predeterminada de materiales y secciones. Las secciones
            //    REALES de los elementos se agregan mas abajo y se reutilizan por dimension.
            model.Materials.Add(StructuralMaterial.Concrete25MPa());
            // The library entries come before any real section or material. InferSection's last
            // fallback takes the first section in the list, so it gets the 30x30 column added on
            // the next line.
            model.Materials.Add(StructuralMaterial.Steel4200());
            model.Sections.Add(CrossSection.Column30x30());
            model.Sections.Add(CrossSection.Column40x40());
            model.Sections.Add(CrossSection.Beam25x50());
            model.Sections.Add(CrossSection.Beam30x60());

            // 2) Hipotesis de carga estandar.
            model.LoadCases.Add(LoadCase.DeadLoad());
            model.LoadCases.Add(LoadCase.LiveLoad());
            model.LoadCases.Add(LoadCase.SeismicX());
            model.LoadCases.Add(LoadCase.SeismicY());

            // Columns are read before beams. A column snaps its ends only within 50 mm, while a
            // beam end snaps within 500 mm, so beam ends can attach to column nodes that already
            // exist.
            progress?.Report("Leyendo columnas...");
            ExtractColumns(model);

            progress?.Report("Leyendo vigas...");
            ExtractBeams(model);

            progress?.Report("Uniendo nudos de viga y columna...");

            // Merging has to run before supports are inferred, because InferFoundationSupports
            // decides where supports go by looking at which elements share a node. The counts it
            // returns are used only for the log line below.
            NodeMergeService.Resultado uniones = NodeMergeService.Unir(model);
            int fusionados = uniones.NudosFusionados;

            progress?.Report("Inferiendo apoyos en cimentación...");

            // A non-null result is a warning about automatic pinned supports. It is appended last,
            // after the weight summary.
            string? aviso = InferFoundationSupports(model);

            progress?.Report("Verificando conectividad estructural...");

            // Retiro de los miembros que NO cuelgan de la cimentacion.
            int excluidos = RemoveDisconnectedFromSupports(model);

            // These counts are taken after pruning, so the status line reports only the members
            // that stay in the model.
            int nCols = model.Elements.Count(e => e.Type == ElementType.Column);
            int nBeams = model.Elements.Count(e => e.Type == ElementType.Beam);
            int nSupports = model.Nodes.Count(n => n.IsFixed || n.IsPinned);
            model.Status =
                $"Modelo extraído: {model.NodeCount} nodos · {nCols} columnas · {nBeams} vigas · " +
                $"{nSupports} apoyos";
            if (excluidos > 0)
                Avisar(model, $"{excluidos} elemento(s) SIN conexión a la cimentación excluidos");
            if (fusionados > 0 || uniones.ElementosDegenerados > 0)
                Log.Info($"IngEstruc: {fusionados} nudo(s) fusionado(s) al unir vigas con columnas, " +
                         $"{uniones.ElementosDegenerados} elemento(s) degenerado(s), {uniones.Niveles} nivel(es).");
            // _columnasSinEje is set by ExtractColumns during this run and counts columns for
            // which EjeDeColumna returned null.
            if (_columnasSinEje > 0)
                Avisar(model,
                    $"{_columnasSinEje} columna(s) sin eje determinable excluidas");
            if (_vigasCurvas > 0)
                model.Status += $"  ·  {_vigasCurvas} viga(s) curva(s) en tramos rectos";

            // Modelo incompleto => NO se debe dimensionar ni verificar sobre el.
            if (model.EsIncompleto) Avisar(model, $"MODELO INCOMPLETO: {model.Descartados.Count} " +
                $"elemento(s) descartados por error de lectura");

            // Areas de piso y muros del Revit: peso muerto real sobre las vigas.
            string? peso = ExtraerAreas(model);
            if (peso != null) model.Status = model.Status + "  ·  " + peso;

            if (aviso != null) Avisar(model, aviso);

            progress?.Report(model.Status);
            return model;
        }

        // =====================================================================

        /// <summary>
        /// Toda observacion que merece verse en la cabecera del plugin va PEGADA a
        /// StructuralModel.Status y ADEMAS a su lista estructurada de avisos.
        /// </summary>
        private static void Avisar(StructuralModel model, string aviso)
        {
            // Every call adds to the end of the same Status string, so the order of the Avisar
            // calls in Extract sets the order of the warnings shown.
            model.Status = model.Status + "  ·  " + aviso;
            model.Avisos.Add(aviso);
        }

        // =====================================================================

        /// <summary>
        /// Peso de las losas y muros portantes REALES del modelo Revit.
        ///
        /// Las areas y espesores se leen en unidades internas de Revit (pies):
        /// 1 pie = 0,3048 m.
        /// </summary>
        private const double Pie2AM2 = 0.3048 * 0.3048;       // 0,09290304 m2 por pie2.
        /// <summary>
        /// Revit stores lengths in feet internally. These factors turn them into metres, and 304.8
        /// is used elsewhere in this class as millimetres per foot.
        /// </summary>
        private const double PieAM = 0.3048;                  // m por pie.
        /// <summary>
        /// Fallback unit weight used when an element's material gives no usable density.
        /// PesoUnitarioDe returns it, and DesdeAssetEstructural uses it for non-steel materials.
        /// </summary>
        private const double DensidadHormigonKNm3 = 24.0;     // Peso unitario del hormigon.

        /// <summary>
        /// Counters reported in the status line. _columnasSinEje is replaced on each ExtractColumns
        /// run; _vigasCurvas is only ever incremented.
        /// </summary>
        private int _columnasSinEje, _vigasCurvas;

        /// <summary>
        /// Limite del delta-angular de un TRAMO de viga curva, en grados, y tope de
        /// tramos por curva. Cada curva se discretiza en tramos rectos siguiendo la
        /// curva misma y no su cuerda.
        /// </summary>
        private const double MaxAnguloTramoGrados = 12.0;
        /// <summary>
        /// With a 12 degree step, a 90 degree arc gets ceil(7.5) = 8 segments. A 300 degree arc
        /// would need 25 and is capped at 24.
        /// </summary>
        private const int MaxTramosPorCurva = 24;

        /// <summary>Radio de busqueda al unir nudos de VIGA.</summary>
        private const double BeamSnapTolMm = 500.0;
        /// <summary>Radio de busqueda al unir nudos de COLUMNA.</summary>
        private const double ColumnSnapTolMm = 50.0;

        /// <summary>
        /// Node ids start at 0 and element ids at 1, because nodes use post-increment and elements
        /// use pre-increment. RemoveDisconnectedFromSupports later renumbers nodes to 0..n-1, which
        /// is safe because no node is created after it runs.
        /// </summary>
        private int _nodeCounter = 0;
        private int _elementCounter = 0;

        /// <summary>
        /// Slabs and walls are read in separate try blocks. A failure while going through one
        /// category keeps the areas already added from it and still reads the other category.
        /// </summary>
        private string? ExtraerAreas(StructuralModel model)
        {
            int nLosas = 0;
            int nMuros = 0;
            double pesoLosas = 0.0;
            double pesoMuros = 0.0;

            try
            {
                var losas = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_Floors)
                    .WhereElementIsNotElementType();
                // AreaDeLosa returns null for a slab with no area, no thickness, or an exception.
                // Such slabs are skipped and counted neither in nLosas nor in the weight.
                foreach (Element losa in losas)
                {
                    AreaMuerta? area = AreaDeLosa(losa);
                    if (area == null) continue;
                    model.Areas.Add(area);
                    nLosas++;
                    pesoLosas += area.PesoKN;
                }
            }
            catch (Exception ex)
            {
                Log.Debug($"RevitModelExtractor.ExtraerAreas losas: {ex.GetType().Name}: {ex.Message}");
            }

            try
            {
                var muros = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_Walls)
                    .WhereElementIsNotElementType();
                foreach (Element muro in muros)
                {
                    // Only walls that EsPortante accepts are read. Walls where the parameter is
                    // missing count as bearing.
                    if (!EsPortante(muro)) continue;
                    AreaMuerta? area = AreaDeMuro(muro);
                    if (area == null) continue;
                    model.Areas.Add(area);
                    nMuros++;
                    pesoMuros += area.PesoKN;
                }
            }
            catch (Exception ex)
            {
                Log.Debug($"RevitModelExtractor.ExtraerAreas muros: {ex.GetType().Name}: {ex.Message}");
            }

            if (nLosas == 0 && nMuros == 0) return null;

            var partes = new List<string>();
            // Dividing kN by 9.80665 gives tonnes-force. For example, 980.665 kN is shown as 100
            // t.
            if (nLosas > 0) partes.Add($"{nLosas} losa(s) = {pesoLosas / 9.80665:N0} t");
            if (nMuros > 0) partes.Add($"{nMuros} muro(s) = {pesoMuros / 9.80665:N0} t");
            Log.Info($"IngEstruc: peso real leido — losas {pesoLosas:F0} kN, muros {pesoMuros:F0} kN.");
            return "Peso real de " + string.Join(" y ", partes) + " repartido sobre las vigas de cada piso.";
        }

        private AreaMuerta? AreaDeLosa(Element e)
        {
            try
            {
                // Computed area is in square feet. Zero, negative or a missing parameter all lead
                // to null.
                double areaPie2 = e.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0.0;
                if (areaPie2 <= 0) return null;

                double espesorPie = e.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)?.AsDouble() ?? 0.0;
                // The thickness is taken from the instance first and from the floor type's default
                // thickness only when the instance gives none.
                if (espesorPie <= 0 && _doc.GetElement(e.GetTypeId()) is FloorType tipo)
                    espesorPie = tipo.get_Parameter(BuiltInParameter.FLOOR_ATTR_DEFAULT_THICKNESS_PARAM)?.AsDouble() ?? 0.0;
                if (espesorPie <= 0) return null;

                double area = areaPie2 * Pie2AM2;
                double espesor = espesorPie * PieAM;
                // Example: 1076.39 ft2 times 0.09290304 is 100 m2, 0.6562 ft times 0.3048 is 0.2
                // m, and with concrete at 24 kN/m3 PesoKN = 100 * 0.2 * 24 = 480 kN.
                return new AreaMuerta
                {
                    Id = (int)e.Id.Value,
                    Tipo = TipoDeArea.Losa,
                    Nombre = e.Name ?? "Losa",
                    AreaM2 = area,
                    EspesorM = espesor,
                    PesoKN = area * espesor * PesoUnitarioDe(e),
                    Zmm = CotaDe(e)
                };
            }
            catch (Exception ex)
            {
                Log.Debug($"RevitModelExtractor.AreaDeLosa {e?.Id}: {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// A wall's area is location-curve length times user height, and its thickness is
        /// Wall.Width. Walls without a curve location or with a non-positive dimension give null.
        /// </summary>
        private AreaMuerta? AreaDeMuro(Element e)
        {
            try
            {
                if (!(e is Wall muro)) return null;
                if (!(muro.Location is LocationCurve lc) || lc.Curve == null) return null;

                double largo = lc.Curve.Length * PieAM;
                double alto = (muro.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0.0) * PieAM;
                double espesor = muro.Width * PieAM;
                if (largo <= 0 || alto <= 0 || espesor <= 0) return null;

                // Example: a 5 m long, 3 m high, 0.2 m thick wall in concrete gives AreaM2 15 and
                // PesoKN 15 * 0.2 * 24 = 72 kN.
                double area = largo * alto;
                return new AreaMuerta
                {
                    Id = (int)e.Id.Value,
                    Tipo = TipoDeArea.Muro,
                    Nombre = e.Name ?? "Muro",
                    AreaM2 = area,
                    EspesorM = espesor,
                    PesoKN = area * espesor * PesoUnitarioDe(e),
                    Zmm = CotaDe(e)
                };
            }
            catch (Exception ex)
            {
                Log.Debug($"RevitModelExtractor.AreaDeMuro {e?.Id}: {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Peso unitario (kN/m3) del material estructural del tipo del elemento;
        /// hormigon por defecto.
        /// </summary>
        private double PesoUnitarioDe(Element e)
        {
            try
            {
                // The structural material parameter is read from the element's type, not from the
                // instance. A missing type, material or structural asset falls through to the
                // concrete default.
                Element? tipo = _doc.GetElement(e.GetTypeId());
                ElementId? matId = tipo?.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)?.AsElementId();
                if (matId != null && matId != ElementId.InvalidElementId
                    && _doc.GetElement(matId) is Material mat
                    && _doc.GetElement(mat.StructuralAssetId) is PropertySetElement pse)
                {
                    double? peso = PesoUnitarioKNm3(pse.GetStructuralAsset());
                    if (peso.HasValue) return peso.Value;
                }
            }
            catch (Exception ex)
            {
                Log.Debug($"RevitModelExtractor.PesoUnitarioDe {e?.Id}: {ex.GetType().Name}: {ex.Message}");
            }
            return DensidadHormigonKNm3;
        }

        /// <summary>
        /// Turns the asset density into kN/m3: for example, 2400 kg/m3 * 9.80665 / 1000 = 23.54
        /// kN/m3. It returns null when there is no asset, the density is not positive, or the
        /// conversion throws.
        /// </summary>
        private static double? PesoUnitarioKNm3(StructuralAsset? asset)
        {
            if (asset == null || asset.Density <= 0) return null;
            try
            {
                double kgm3 = UnitUtils.ConvertFromInternalUnits(asset.Density, UnitTypeId.KilogramsPerCubicMeter);
                double knm3 = kgm3 * 9.80665 / 1000.0;
                // Written as negated comparisons so that NaN fails both tests and is rejected
                // along with values outside 5 to 100 kN/m3.
                if (!(knm3 >= 5.0) || !(knm3 <= 100.0)) return null;
                return knm3;
            }
            catch (Exception ex)
            {
                Log.Debug($"RevitModelExtractor.PesoUnitarioKNm3: {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>Cota del elemento en mm: la de su nivel o, a falta de el, la de su caja.</summary>
        private double CotaDe(Element e)
        {
            try
            {
                // Level elevation is in feet. Multiplying by 304.8 gives mm, so a level at 10 ft
                // gives 3048 mm.
                if (_doc.GetElement(e.LevelId) is Level nivel)
                    return nivel.ProjectElevation * PieAM * 1000.0;
                BoundingBoxXYZ? box = e.get_BoundingBox(null);
                // Without a level, the height is the middle of the bounding box. Without either,
                // the elevation is 0.
                if (box != null)
                    return (box.Min.Z + box.Max.Z) / 2.0 * PieAM * 1000.0;
            }
            catch (Exception ex)
            {
                Log.Debug($"RevitModelExtractor.CotaDe {e?.Id}: {ex.GetType().Name}: {ex.Message}");
            }
            return 0.0;
        }

        /// <summary>
        /// A wall counts as bearing unless the structural-significance parameter exists and reads
        /// 0. A missing parameter or an exception gives true.
        /// </summary>
        private static bool EsPortante(Element e)
        {
            try
            {
                Parameter p = e.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT);
                return p == null || p.AsInteger() != 0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Retira los elementos que no estan unidos, por una cadena de miembros, a
        /// ningun nudo de apoyo, y los nudos que quedan sin uso. Devuelve cuantos
        /// elementos se retiraron.
        /// </summary>
        private static int RemoveDisconnectedFromSupports(StructuralModel model)
        {
            // Does a breadth-first search over the member graph, starting from every fixed or
            // pinned node. An element stays only when both of its end nodes were reached.
            if (model.Elements.Count == 0) return 0;

            // Adjacency map: each node id points to every element that uses it at either end.
            var porNudo = new Dictionary<int, List<StructuralElement>>();
            foreach (StructuralElement el in model.Elements)
            {
                if (!porNudo.TryGetValue(el.NodeI.Id, out var listaI))
                    porNudo[el.NodeI.Id] = listaI = new List<StructuralElement>();
                listaI.Add(el);
                if (!porNudo.TryGetValue(el.NodeJ.Id, out var listaJ))
                    porNudo[el.NodeJ.Id] = listaJ = new List<StructuralElement>();
                listaJ.Add(el);
            }

            var reached = new HashSet<int>();
            var cola = new Queue<int>();
            foreach (StructuralNode apoyo in model.Nodes.Where(n => n.IsFixed || n.IsPinned))
            {
                if (reached.Add(apoyo.Id)) cola.Enqueue(apoyo.Id);
            }

            while (cola.Count > 0)
            {
                int id = cola.Dequeue();
                if (!porNudo.TryGetValue(id, out var vecinos)) continue;
                foreach (StructuralElement el in vecinos)
                {
                    // Moves to the element's other end. An element whose two ends are the same
                    // node just points back to the node already reached.
                    int otro = el.NodeI.Id == id ? el.NodeJ.Id : el.NodeI.Id;
                    if (reached.Add(otro)) cola.Enqueue(otro);
                }
            }

            int antes = model.Elements.Count;
            model.Elements.RemoveAll(el => !reached.Contains(el.NodeI.Id) || !reached.Contains(el.NodeJ.Id));
            int retirados = antes - model.Elements.Count;
            // When nothing was removed, node lists and ids are left as they are.
            if (retirados == 0) return 0;

            var usedNodes = new HashSet<StructuralNode>();
            foreach (StructuralElement el in model.Elements)
            {
                usedNodes.Add(el.NodeI);
                usedNodes.Add(el.NodeJ);
            }
            // Nodes are compared by reference, so only node objects still used by a remaining
            // element survive. The ids are then renumbered to match list positions, which means
            // any id taken before this call may no longer point to the same node.
            model.Nodes.RemoveAll(n => !usedNodes.Contains(n));
            for (int i = 0; i < model.Nodes.Count; i++) model.Nodes[i].Id = i;

            return retirados;
        }

        /// <summary>
        /// Each column gives one member from its axis. A column with no axis is counted, one whose
        /// ends snap to the same node is dropped silently, and one that throws is listed in
        /// Descartados and logged.
        /// </summary>
        private void ExtractColumns(StructuralModel model)
        {
            var cols = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilyInstance))
                .OfCategory(BuiltInCategory.OST_StructuralColumns);

            int sinEje = 0;
            foreach (FamilyInstance fi in cols)
            {
                try
                {
                // Eje REAL de la columna.
                Line? axis = EjeDeColumna(fi);
                if (axis == null)
                {
                    sinEje++;
                    continue;
                }

                XYZ p1 = axis.GetEndPoint(0);
                XYZ p2 = axis.GetEndPoint(1);

                StructuralNode nodeI = GetOrCreateNode(model, p1, ColumnSnapTolMm);
                StructuralNode nodeJ = GetOrCreateNode(model, p2, ColumnSnapTolMm);

                // This happens when both ends fall within 50 mm of the same node, for example a
                // column shorter than 50 mm.
                if (ReferenceEquals(nodeI, nodeJ))
                {
                    // Columna degenerada: ambos extremos en el mismo punto.
                    continue;
                }

                // The axis vector is passed so that PorGeometria can measure the section in the
                // plane perpendicular to the column.
                CrossSection sec = InferSection(fi, model, p2 - p1);
                StructuralMaterial mat = InferMaterial(fi, model);

                // Columns and beams share _elementCounter, so labels such as C3 and V4 never
                // repeat a number across the two kinds.
                model.Elements.Add(new StructuralElement
                {
                    Id = ++_elementCounter,
                    Label = $"C{_elementCounter}",
                    Type = ElementType.Column,
                    NodeI = nodeI,
                    NodeJ = nodeJ,
                    Section = sec,
                    Material = mat
                });
                }
                catch (Exception ex)
                {
                    // Una columna mal leida no puede tumbar la extraccion del piso:
                    // se salta y se deja constancia, en lugar de perder el modelo.
                    model.Descartados.Add($"Columna {fi?.Id}: {ex.GetType().Name}: {ex.Message}");
                    Log.Warn($"RevitModelExtractor.ExtractColumns: se " +
                             $"DESCARTA la columna {fi?.Id} del modelo analitico " +
                             $"— {ex.GetType().Name}: {ex.Message}");
                }
            }

            _columnasSinEje = sinEje;
            if (sinEje > 0)
                Log.Warn($"IngEstruc: {sinEje} columna(s) sin eje determinable, excluidas del modelo.");
        }

        /// <summary>
        /// Every framing instance with a curve location, other than braces, becomes one or more
        /// straight members chained through shared nodes. The material is inferred once per beam,
        /// and the section once per segment.
        /// </summary>
        private void ExtractBeams(StructuralModel model)
        {
            var beams = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilyInstance))
                .OfCategory(BuiltInCategory.OST_StructuralFraming);

            int omitidas = 0;
            foreach (FamilyInstance fi in beams)
            {
                try
                {
                var loc = fi.Location as LocationCurve;
                if (loc?.Curve == null)
                {
                    // Viga sin curva de ubicacion: no aporta al analisis.
                    continue;
                }

                // Los elementos de ARRIOSTRAMIENTO viajan por la categoria de viga
                // pero no son miembros de los marcos del piso.
                if (IsBrace(fi)) { omitidas++; continue; }

                // EJE REAL: las curvas se siguen en vez de tomar su cuerda.
                List<XYZ> pts = PuntosDeEje(loc.Curve);
                // PuntosDeEje always returns at least two points. This guard covers only an
                // unexpected shorter list.
                if (pts.Count < 2) continue;
                // A beam counts as curved when it yields more than two points. This is counted
                // once per beam, not once per segment.
                if (pts.Count > 2) _vigasCurvas++;

                StructuralMaterial mat = InferMaterial(fi, model);

                // Un miembro por TRAMO recto, encadenados.
                for (int s = 0; s < pts.Count - 1; s++)
                {
                    XYZ a = pts[s], b = pts[s + 1];
                    StructuralNode nodeI = GetOrCreateNode(model, a, BeamSnapTolMm);
                    StructuralNode nodeJ = GetOrCreateNode(model, b, BeamSnapTolMm);
                    // A segment shorter than the 500 mm beam snap radius can collapse onto a
                    // single node and is skipped. The remaining segments are still added, so a
                    // short arc may give fewer members than it has segments.
                    if (ReferenceEquals(nodeI, nodeJ))
                    {
                        // Tramo degenerado (ambos extremos en el mismo punto)
                        continue;
                    }

                    // La seccion se mide en el tramo mismo (no en el de toda la curva).
                    CrossSection sec = InferSection(fi, model, b - a);

                    model.Elements.Add(new StructuralElement
                    {
                        Id = ++_elementCounter,
                        Label = $"V{_elementCounter}",
                        Type = ElementType.Beam,
                        NodeI = nodeI,
                        NodeJ = nodeJ,
                        Section = sec,
                        Material = mat
                    });
                }
                }
                catch (Exception ex)
                {
                    // Una viga mal leida no anula todo el piso.
                    model.Descartados.Add($"Viga {fi?.Id}: {ex.GetType().Name}: {ex.Message}");
                    Log.Warn($"RevitModelExtractor.ExtractBeams: se " +
                             $"DESCARTA la viga {fi?.Id} del modelo analitico " +
                             $"— {ex.GetType().Name}: {ex.Message}");
                }
            }
            if (_vigasCurvas > 0)
                Log.Info($"IngEstruc: {_vigasCurvas} viga(s) curva(s) discretizada(s) en tramos rectos.");
        }

        /// <summary>
        /// Puntos del eje de una viga, en orden de recorrido: sus dos extremos
        /// para una linea, puntos equiespaciados sobre un arco y polilinea
        /// discretizada para cualquier otra curva teselable.
        /// </summary>
        private static List<XYZ> PuntosDeEje(Curve c)
        {
            // A line gives its two end points. An arc gives nArc + 1 points at equal steps of
            // normalized parameter. Any other curve gives its tessellation, thinned to at most
            // MaxTramosPorCurva segments.
            if (c is Line ln)
                return new List<XYZ> { ln.GetEndPoint(0), ln.GetEndPoint(1) };

            if (c is Arc arc)
            {
                // Arc end parameters are in radians, so this difference is the arc's swept angle.
                // The next step turns it into a number of segments of at most 12 degrees each.
                double das = System.Math.Abs(arc.GetEndParameter(1) - arc.GetEndParameter(0));
                int nArc = (int)System.Math.Ceiling(das * 180.0 / System.Math.PI
                                                    / MaxAnguloTramoGrados);
                // Sets the number of segments to between 2 and 24. A 10 degree arc still gets 2
                // segments, that is 3 points.
                nArc = System.Math.Max(2, System.Math.Min(MaxTramosPorCurva, nArc));
                var exacto = new List<XYZ>(nArc + 1);
                for (int i = 0; i <= nArc; i++)
                    exacto.Add(arc.Evaluate((double)i / nArc, normalized: true));
                return exacto;
            }

            try
            {
                IList<XYZ>? pts = c.Tessellate();
                if (pts != null && pts.Count >= 2)
                {
                    var aux = new List<XYZ>(pts);
                    // Tope de tramos: se conservan los puntos alternos (siempre
                    // incluye el primero y el ultimo) hasta dejar
                    // MaxTramosPorCurva o menos.
                    while ((aux.Count - 1) > MaxTramosPorCurva)
                    {
                        var keep = new List<XYZ> { aux[0] };
                        for (int i = 2; i < aux.Count; i += 2)
                            keep.Add(aux[i]);
                        // Reference equality tells whether the last even index was already the
                        // final point, which happens when the list has an odd number of points.
                        if (!ReferenceEquals(keep[keep.Count - 1], aux[aux.Count - 1]))
                            keep.Add(aux[aux.Count - 1]);
                        aux = keep;
                    }
                    return aux;
                }
            }
            catch (Exception ex)
            {
                Log.Debug($"RevitModelExtractor.PuntosDeEje: " +
                          $"{ex.GetType().Name}: {ex.Message}");
            }

            // Used when tessellation throws or gives fewer than two points: the member then
            // follows the chord between the curve's end points.
            return new List<XYZ> { c.GetEndPoint(0), c.GetEndPoint(1) };
        }

        /// <summary>
        /// Un FamilyInstance es un ARRIOSTRAMIENTO si su uso estructural es Brace.
        /// Se lee el parametro de uso y, como respaldo, FamilyInstance.StructuralUsage.
        /// </summary>
        private static bool IsBrace(FamilyInstance fi)
        {
            try
            {
                // The instance parameter is used when it has a value. Only when it is missing,
                // empty or throws does the StructuralUsage property decide. If that also throws,
                // the instance is not treated as a brace.
                Parameter p = fi.get_Parameter(BuiltInParameter.INSTANCE_STRUCT_USAGE_PARAM);
                if (p != null && p.HasValue)
                    return p.AsInteger() == (int)Autodesk.Revit.DB.Structure.StructuralInstanceUsage.Brace;
            }
            catch (Exception ex)
            {
                Log.Debug($"RevitModelExtractor.IsBrace: {ex.GetType().Name}: {ex.Message}");
            }
            try
            {
                return fi.StructuralUsage == Autodesk.Revit.DB.Structure.StructuralInstanceUsage.Brace;
            }
            catch { return false; }
        }

        /// <summary>
        /// Coloca apoyos en la base del modelo.
        ///
        /// 1) En el pie de cada columna (el extremo mas bajo de su eje) que este a
        ///    la cota de cimentacion o en el que no termine ningun otro elemento se
        ///    colocan empotramientos.
        ///
        /// 2) Estructuras sin columnas: se articulan las esquinas de la cimentacion
        ///    para que el analisis sea matematicamente estable.
        /// </summary>
        private static string? InferFoundationSupports(StructuralModel model)
        {
            // minZ is taken over all nodes, not just column feet, and is used only by the
            // corner-pinning fallback.
            if (model.Nodes.Count == 0) return null;

            double minZ = model.Nodes.Min(n => n.Z);

            // Pies de las columnas reales: el extremo mas bajo de cada eje.
            List<StructuralNode> foundationNodes = model.Elements
                .Where(e => e.Type == ElementType.Column)
                .Select(e => e.NodeI.Z <= e.NodeJ.Z ? e.NodeI : e.NodeJ)
                .ToList();

            int apoyos = 0;
            if (foundationNodes.Count > 0)
            {
                // Nudos donde termina algun elemento por su extremo SUPERIOR.
                var topEnds = new HashSet<int>();
                foreach (var el in model.Elements)
                {
                    // An element whose ends differ by more than 100 mm in height marks its upper
                    // node as a top end. Horizontal beams mark nothing.
                    if (el.NodeI.Z < el.NodeJ.Z - 100.0) topEnds.Add(el.NodeJ.Id);
                    else if (el.NodeJ.Z < el.NodeI.Z - 100.0) topEnds.Add(el.NodeI.Id);
                }
                double foundZ = foundationNodes.Min(s => s.Z);
                foreach (StructuralNode deep in foundationNodes.Distinct())
                {
                    if (deep.IsFixed) continue;
                    // A column foot is fixed in all six directions if it is within 100 mm of the
                    // lowest column foot, or if no element rises to it from below. Example: with
                    // feet at 0 and 3000 mm, a foot at 3000 mm sitting on a lower column is
                    // skipped, while one standing on a beam is fixed.
                    bool atBottoms = Math.Abs(deep.Z - foundZ) <= 100.0;
                    bool isTerminal = !topEnds.Contains(deep.Id);
                    if (!atBottoms && !isTerminal) continue;
                    apoyos++;
                    deep.FixUz = deep.FixUy = deep.FixUx = deep.FixRx = deep.FixRy = deep.FixRz = true;
                }
                // Corners are pinned only when this pass fixed no foot at all. That also happens
                // when every foot was already fixed before the pass.
                if (apoyos > 0)
                {
                    Log.Info($"IngEstruc: {apoyos} apoyo(s) de cimentacion detectado(s).");
                    return null;
                }
            }

            // Sin apoyos de columna: se articulan las esquinas para que el
            // analisis sea estable.
            int corners = PinExtremeCorners(model, minZ);
            return corners > 0
                ? $"Sin columnas: se generaron {corners} apoyo(s) articulado(s) automáticos en las " +
                  "esquinas. Defina los apoyos reales para resultados fiables."
                : null;
        }

        /// <summary>
        /// Articula los nudos mas cercanos a las 4 esquinas en planta de la
        /// cimentacion (minZ, o de todo el modelo si no hay nudos a esa cota).
        /// </summary>
        private static int PinExtremeCorners(StructuralModel model, double minZ, double tol = 100.0)
        {
            // Looks for nodes within tol mm of minZ. If there are none, all nodes are used; with
            // no nodes at all the method returns 0.
            var bottomNodes = model.Nodes
                .Where(n => Math.Abs(n.Z - minZ) <= tol)
                .ToList();

            if (bottomNodes.Count == 0)
                bottomNodes = model.Nodes.ToList();

            if (bottomNodes.Count == 0) return 0;

            double minX = bottomNodes.Min(n => n.X), maxX = bottomNodes.Max(n => n.X);
            double minY = bottomNodes.Min(n => n.Y), maxY = bottomNodes.Max(n => n.Y);

            // Las 4 esquinas ideales de la caja en planta:
            var corners = new[]
            {
                (minX, minY), (maxX, minY), (minX, maxY), (maxX, maxY)
            };

            // Para cada esquina ideal, el nudo mas cercano:
            var pinned = new HashSet<StructuralNode>();
            // Each plan-box corner takes the node nearest to it in plan, with ties going to the
            // first node in the list. The HashSet keeps a node only once, so a single-node base
            // gives 1 support and the result ranges from 1 to 4.
            foreach (var (cx, cy) in corners)
            {
                StructuralNode? best = null;
                double bestD = double.MaxValue;
                foreach (var nd in bottomNodes)
                {
                    double dx = nd.X - cx, dy = nd.Y - cy;
                    double d2 = dx * dx + dy * dy;
                    if (d2 < bestD) { bestD = d2; best = nd; }
                }
                if (best != null) pinned.Add(best);
            }

            // Marcar como soporte:
            foreach (var nd in pinned)
                nd.FixUy = nd.FixUz = nd.FixUx = true;

            return pinned.Count;
        }

        // ----- helpers -----

        private StructuralNode GetOrCreateNode(StructuralModel model, XYZ pt, double snapTolMm)
        {
            // Revit point coordinates are in feet, and 304.8 turns them into mm. A point at X = 1
            // ft becomes 304.8 mm.
            double mmX = pt.X * 304.8;
            double mmY = pt.Y * 304.8;
            double mmZ = pt.Z * 304.8;

            StructuralNode? found = null;
            // Starts at the squared tolerance and uses strict less-than, so the nearest node
            // closer than snapTolMm is reused. A node exactly at the tolerance distance is not
            // reused, and a new node is made instead.
            double bestDist = snapTolMm * snapTolMm;
            // This is a linear scan over every node on each call, so the time to read the model
            // grows with the square of the node count.
            foreach (var n in model.Nodes)
            {
                double dx = n.X - mmX;
                double dy = n.Y - mmY;
                double dz = n.Z - mmZ;
                double d2 = dx * dx + dy * dy + dz * dz;
                if (d2 < bestDist)
                {
                    bestDist = d2;
                    found = n;
                }
            }

            if (found != null) return found;

            var nd = new StructuralNode { Id = _nodeCounter++, X = mmX, Y = mmY, Z = mmZ };
            model.Nodes.Add(nd);
            return nd;
        }

        /// <summary>
        /// Returns the column's axis line in feet. A line location is used as it is. A point
        /// location becomes a vertical line from the base to the top elevation, ordered bottom
        /// first. Null means no axis could be found, and the caller counts it.
        /// </summary>
        private static Line? EjeDeColumna(FamilyInstance fi)
        {
            try
            {
                // 1) Eje declarado de la columna.
                if (fi.Location is LocationCurve lc && lc.Curve is Line ln)
                    return ln;

                // 2) Columna por punto: el punto de control es el eje en planta y
                // la cota sale de los niveles base y superior con sus desfases,
                // o de la caja del elemento.
                if (!(fi.Location is LocationPoint lp) || lp.Point == null)
                    return null;

                XYZ p = lp.Point;
                double z0 = 0, z1 = 0;
                bool usedLevels = false;
                try
                {
                    Document doc = fi.Document;
                    Level? baseLevel = doc.GetElement(
                        fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)?.AsElementId()
                        ?? ElementId.InvalidElementId) as Level;
                    Level? topLevel = doc.GetElement(
                        fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.AsElementId()
                        ?? ElementId.InvalidElementId) as Level;
                    if (baseLevel != null && topLevel != null)
                    {
                        double baseOff = fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.AsDouble() ?? 0.0;
                        double topOff = fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.AsDouble() ?? 0.0;
                        z0 = baseLevel.ProjectElevation + baseOff;
                        z1 = topLevel.ProjectElevation + topOff;
                        // The levels are used only when the base and top differ. A zero-height
                        // result falls back to the bounding box.
                        usedLevels = Math.Abs(z1 - z0) > 1e-6;
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug($"RevitModelExtractor.EjeDeColumna niveles: " +
                              $"{ex.GetType().Name}: {ex.Message}");
                }

                if (!usedLevels)
                {
                    BoundingBoxXYZ? box = fi.get_BoundingBox(null);
                    if (box == null) return null;
                    z0 = box.Min.Z;
                    z1 = box.Max.Z;
                    // A bounding box with no height gives null, so the column is counted as having
                    // no axis.
                    if (Math.Abs(z1 - z0) < 1e-6) return null; // degenerada
                }

                // Swaps the ends so the line always runs bottom to top, even when the offsets put
                // the top below the base.
                if (z1 < z0) (z0, z1) = (z1, z0);
                var p0 = new XYZ(p.X, p.Y, z0);
                var p1 = new XYZ(p.X, p.Y, z1);
                return Line.CreateBound(p0, p1);
            }
            catch (Exception ex)
            {
                Log.Debug($"RevitModelExtractor.EjeDeColumna: " +
                          $"{ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Asigna una CrossSection REAL (medida en el elemento) por cada tamaño
        /// distinto, reutilizando la que ya exista. Las fuentes se prueban en orden:
        /// parametros estructurales del tipo, parametros por nombre y geometria.
        /// </summary>
        private static CrossSection InferSection(
            FamilyInstance fi, StructuralModel model, XYZ? eje)
        {
            // Each source is accepted only when both dimensions reach 10 mm. A later source
            // overwrites both b and h, even if an earlier one found one of them.
            double b = 0, h = 0;
            string origen = "";

            // 1) Parámetros estructurales del element type.
            try
            {
                var tipo = fi.Symbol;
                var pb = tipo.get_Parameter(BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH);
                var ph = tipo.get_Parameter(BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT);
                if (pb != null && pb.AsDouble() > 0) b = pb.AsDouble() * 304.8;
                if (ph != null && ph.AsDouble() > 0) h = ph.AsDouble() * 304.8;
                if (b >= 10 && h >= 10) origen = "parametros estructurales";
            }
            catch (Exception ex)
            {
                Log.Debug($"RevitModelExtractor.InferSection param: " +
                          $"{ex.GetType().Name}: {ex.Message}");
            }

            // 2) Parámetros con nombre de cara ("b"/"h").
            if (b < 10 || h < 10)
            {
                (double bn, double hn) = PorNombreDeParametro(fi);
                b = bn;
                h = hn;
                if (b >= 10 && h >= 10) origen = "parametros por nombre";
            }

            // 3) Geometría real del sólido, medida en el plano normal a su eje.
            if (b < 10 || h < 10)
            {
                (double gb, double gh) = PorGeometria(fi, eje);
                b = gb;
                h = gh;
                if (b >= 10 && h >= 10) origen = "geometria real";
            }

            // 4) Último recurso: la primera sección del modelo o la estándar.
            if (b < 10 || h < 10)
            {
                Log.Warn($"IngEstruc: no se pudo medir la seccion de " +
                         $"{fi.Symbol?.Name} " +
                         $"(id {fi?.Id?.Value}); se usa la seccion por " +
                         $"defecto.");
                var fallback = model.Sections.FirstOrDefault()
                               ?? CrossSection.Column30x30();
                return fallback;
            }

            // Rounding to whole mm and then matching within 5 mm lets near-equal sizes share one
            // section. For example, a measured 301 x 598 reuses an existing 300 x 600. The name
            // divides by 10, so 300 x 600 is named "30x60 cm".
            b = Math.Round(b, 0);
            h = Math.Round(h, 0);
            var existente = model.Sections.FirstOrDefault(s =>
                Math.Abs(s.B - b) < 5 && Math.Abs(s.H - h) < 5);
            if (existente != null) return existente;

            // Ids follow the list size, so the first real section added after the four library
            // ones gets Id 5.
            var nueva = new CrossSection
            {
                Id = model.Sections.Count + 1,
                Name = $"{b / 10.0:F0}x{h / 10.0:F0} cm",
                Shape = SectionShape.Rectangular,
                B = b,
                H = h
            };
            model.Sections.Add(nueva);
            Log.Info($"IngEstruc: seccion real {nueva.Name} de " +
                     $"{fi.Symbol?.Name} ({origen}).");
            return nueva;
        }

        // Nombres comunes de los parámetros de sección en familias de concreto.
        // Comparados en minúsculas y recortados.
        private static readonly string[] NombresAncho =
            { "b", "bw", "ancho", "width", "base", "espesor", "t" };
        /// <summary>
        /// Names are compared after trimming and lowercasing, and must match exactly. A parameter
        /// whose name only contains "h" does not match.
        /// </summary>
        private static readonly string[] NombresCanto =
            { "h", "d", "peralte", "altura", "height", "depth", "canto" };

        private static (double b, double h) PorNombreDeParametro(FamilyInstance fi)
        {
            // Looks at the type's parameters before the instance's. It returns the first double
            // parameter with a listed name whose value is between 10 and 5000 mm, or 0 when none
            // is found.
            double BuscarPorNombre(string[] nombres)
            {
                foreach (var c in new Element?[] { fi.Symbol, fi })
                {
                    if (c == null) continue;
                    foreach (Parameter prm in c.Parameters)
                    {
                        if (prm.StorageType != StorageType.Double || !prm.HasValue) continue;
                        string nm = prm.Definition?.Name?.Trim().ToLowerInvariant() ?? "";
                        if (nm.Length == 0 || !nombres.Contains(nm)) continue;
                        double mm = prm.AsDouble() * 304.8;
                        if (mm >= 10 && mm <= 5000) return mm;
                    }
                }
                return 0;
            }

            double bn = 0, hn = 0;
            try
            {
                bn = BuscarPorNombre(NombresAncho);
                hn = BuscarPorNombre(NombresCanto);
            }
            catch (Exception ex)
            {
                Log.Debug($"RevitModelExtractor.PorNombreDeParametro: {ex.GetType().Name}: {ex.Message}");
            }
            return (bn, hn);
        }

        /// <summary>
        /// Ancho y canto (mm) del sólido del elemento, medidos como la extensión
        /// de sus vértices en el plano normal al eje. (0, 0) si no se puede medir.
        /// </summary>
        private static (double b, double h) PorGeometria(
            FamilyInstance fi, XYZ? eje)
        {
            try
            {
                if (eje == null || eje.GetLength() < 1e-9)
                    return (0, 0);

                // Builds two unit vectors perpendicular to the axis. For a beam along X, uc = Z
                // cross X = Y is the width and vc = X cross Y = Z is the depth. A nearly vertical
                // axis uses Y as the seed because Z cross Z would be zero.
                XYZ ea = eje.Normalize();
                XYZ seed = Math.Abs(ea.Z) > 0.999 ? XYZ.BasisY : XYZ.BasisZ;
                XYZ uc = seed.CrossProduct(ea);
                if (uc.GetLength() < 1e-9) return (0, 0);
                uc = uc.Normalize();
                XYZ vc = ea.CrossProduct(uc).Normalize();

                double minU = double.MaxValue, maxU = double.MinValue;
                double minV = double.MaxValue, maxV = double.MinValue;
                int count = 0;
                Curve? curva = (fi.Location as LocationCurve)?.Curve;
                if (curva is Line) curva = null;
                var opciones = new Options { DetailLevel = ViewDetailLevel.Medium, ComputeReferences = false };
                foreach (XYZ pt in Vertices(fi.get_Geometry(opciones)))
                {
                    double u = pt.DotProduct(uc);
                    double v = pt.DotProduct(vc);
                    // For a curved member each vertex is measured from its nearest point on the
                    // location curve, in the plane normal to the curve at that point.
                    IntersectionResult? ir = curva?.Project(pt);
                    if (ir != null)
                    {
                        XYZ tl = curva!.ComputeDerivatives(ir.Parameter, false).BasisX;
                        XYZ ul = seed.CrossProduct(tl);
                        if (ul.GetLength() > 1e-9 && tl.GetLength() > 1e-9)
                        {
                            ul = ul.Normalize();
                            XYZ d = pt - ir.XYZPoint;
                            u = d.DotProduct(ul);
                            v = d.DotProduct(tl.Normalize().CrossProduct(ul));
                        }
                    }
                    if (u < minU) minU = u;
                    if (u > maxU) maxU = u;
                    if (v < minV) minV = v;
                    if (v > maxV) maxV = v;
                    count++;
                }

                // Fewer than 8 points is taken as not enough to measure a solid section, and (0,
                // 0) sends InferSection on to its next step.
                if (count < 8) return (0, 0);
                // The extents along uc and vc are in feet. Multiplying by 304.8 gives millimetres.
                return ((maxU - minU) * 304.8, (maxV - minV) * 304.8);
            }
            catch (Exception ex)
            {
                Log.Debug($"RevitModelExtractor.PorGeometria: {ex.GetType().Name}: {ex.Message}");
                return (0, 0);
            }
        }

        /// <summary>
        /// Yields the tessellated points of every edge of each solid with non-zero volume. Geometry
        /// instances are followed recursively through their instance geometry, so points from
        /// nested family geometry are included too.
        /// </summary>
        private static IEnumerable<XYZ> Vertices(GeometryElement? geo)
        {
            if (geo == null) yield break;
            foreach (GeometryObject g in geo)
            {
                if (g is Solid sol)
                {
                    if (sol.Volume < 1e-9) continue;
                    foreach (Edge e in sol.Edges)
                        foreach (XYZ pt in e.Tessellate()) yield return pt;
                }
                else if (g is GeometryInstance inst)
                    foreach (XYZ pt in Vertices(inst.GetInstanceGeometry())) yield return pt;
            }
        }

        /// <summary>
        /// Material REAL del elemento a partir del recurso estructural de sus
        /// materiales de Revit; hormigon de la biblioteca si no hay ninguno util.
        /// </summary>
        private static StructuralMaterial InferMaterial(FamilyInstance fi, StructuralModel model)
        {
            try
            {
                Document doc = fi.Document;
                // Materials are tried in the order GetMaterialIds returns them. The first one that
                // gives a structural material wins, and paint materials are not included.
                foreach (ElementId id in fi.GetMaterialIds(false))
                {
                    if (!(doc.GetElement(id) is Material mat)) continue;
                    StructuralMaterial? real = DesdeAssetEstructural(doc, mat, model);
                    if (real != null) return real;
                }
            }
            catch (Exception ex)
            {
                Log.Debug($"RevitModelExtractor.InferMaterial: {ex.GetType().Name}: {ex.Message}");
            }
            // Fallback: the first concrete material in the model, which is the library
            // Concrete25MPa added at the start of Extract.
            return model.Materials.FirstOrDefault(m => m.Type == MaterialType.Concrete)
                   ?? StructuralMaterial.Concrete25MPa();
        }

        private static StructuralMaterial? DesdeAssetEstructural(Document doc, Material mat, StructuralModel model)
        {
            StructuralAsset? asset = null;
            try
            {
                var pse = doc.GetElement(mat.StructuralAssetId) as PropertySetElement;
                asset = pse?.GetStructuralAsset();
            }
            catch (Exception ex)
            {
                Log.Debug($"RevitModelExtractor asset de {mat.Name}: {ex.GetType().Name}: {ex.Message}");
            }

            // Steel is decided by the asset class when there is an asset. Without one, it is
            // decided by the material name containing "steel" or "acero", ignoring case.
            bool esAcero = asset != null
                ? asset.StructuralAssetClass == StructuralAssetClass.Metal
                : mat.Name.IndexOf("steel", StringComparison.OrdinalIgnoreCase) >= 0
                  || mat.Name.IndexOf("acero", StringComparison.OrdinalIgnoreCase) >= 0;

            // Without an asset, a steel material maps to the library steel, and anything else
            // returns null so that InferMaterial tries the next material.
            if (asset == null)
                return esAcero
                    ? model.Materials.FirstOrDefault(m => m.Type == MaterialType.Steel) ?? StructuralMaterial.Steel4200()
                    : null;

            // Young's modulus and Poisson's ratio are vectors in the asset, and only their X
            // component is used. A failed unit conversion gives 0, which leads to the fallbacks
            // below.
            double eMPa = MPa(Componente(asset.YoungModulus));
            double fcMPa = MPa(asset.ConcreteCompression);
            double fyMPa = MPa(asset.MinimumYieldStress);
            double nu = Componente(asset.PoissonRatio);
            double? peso = PesoUnitarioKNm3(asset);

            // A Poisson ratio outside (0, 0.5) is replaced with 0.3 for steel and 0.2 otherwise.
            if (nu <= 0 || nu >= 0.5) nu = esAcero ? 0.3 : 0.2;
            // Missing concrete stiffness is derived from f'c. For example, f'c = 25 MPa gives E =
            // 4700 * 5 = 23500 MPa.
            if (!esAcero && eMPa < 1000 && fcMPa > 5) eMPa = 4700.0 * Math.Sqrt(fcMPa);
            if (eMPa < 1000)
                return esAcero
                    ? model.Materials.FirstOrDefault(m => m.Type == MaterialType.Steel) ?? StructuralMaterial.Steel4200()
                    : null;

            double gamma = peso ?? (esAcero ? 78.5 : DensidadHormigonKNm3);

            // Matching is by name, ignoring case, against every material already in the model,
            // including the library ones. A second element with the same material returns the
            // first result and adds no repeat warning.
            var existente = model.Materials.FirstOrDefault(m =>
                string.Equals(m.Name, mat.Name, StringComparison.OrdinalIgnoreCase));
            if (existente != null) return existente;

            if (!peso.HasValue)
                model.Avisos.Add("El material «" + mat.Name + "» no tiene una densidad válida en Revit; " +
                                 $"se usa {gamma:F1} kN/m³.");

            double fcNombre = 0;
            bool discrepa = false;
            // The f'c declared in the name is compared only for concrete with a read f'c above 5
            // MPa. 0.05 is passed as the tolerance to ResistenciaDeclarada.Discrepa.
            if (!esAcero && fcMPa > 5)
            {
                double? declarada = ResistenciaDeclarada.FcMPa(mat.Name);
                if (declarada.HasValue)
                {
                    fcNombre = declarada.Value;
                    discrepa = ResistenciaDeclarada.Discrepa(fcNombre, fcMPa, 0.05);
                }
            }
            if (discrepa)
                model.Avisos.Add($"El material «{mat.Name}» declara f'c = {fcNombre:F1} MPa en su nombre, pero su " +
                                 $"recurso estructural en Revit tiene f'c = {fcMPa:F1} MPa y E = {eMPa:N0} MPa. El " +
                                 "análisis y el diseño usan el recurso; corrija el material en Revit si el nombre es el correcto.");

            // Ids start at list size plus 100. G = E / (2(1 + nu)), so E = 25000 MPa with nu = 0.2
            // gives G = 10416.7 MPa. Steel gets Fc 0, and concrete gets a fixed Fy of 420 MPa.
            var nuevo = new StructuralMaterial
            {
                Id = model.Materials.Count + 100,
                Name = mat.Name,
                Type = esAcero ? MaterialType.Steel : MaterialType.Concrete,
                E = Math.Round(eMPa, 1),
                Nu = nu,
                G = Math.Round(eMPa / (2.0 * (1.0 + nu)), 1),
                UnitWeight = Math.Round(gamma, 2),
                Fc = esAcero ? 0.0 : Math.Round(fcMPa, 1),
                Fy = esAcero ? Math.Round(fyMPa, 1) : 420.0
            };
            model.Materials.Add(nuevo);
            Log.Info($"IngEstruc: material real '{nuevo.Name}' E={nuevo.E} MPa, f'c={nuevo.Fc} MPa, " +
                     $"peso={nuevo.UnitWeight} kN/m3");
            return nuevo;
        }

        private static double Componente(XYZ? v) => v == null ? 0.0 : v.X;

        /// <summary>
        /// Converts a stress in Revit internal units to MPa. It returns 0 when the conversion
        /// throws, and callers treat 0 as missing.
        /// </summary>
        private static double MPa(double interno)
        {
            try
            {
                return UnitUtils.ConvertFromInternalUnits(interno, UnitTypeId.Megapascals);
            }
            catch
            {
                return 0.0;
            }
        }
    }
}
