/*
 * Turns selected Revit structural elements into transfer records, then flattens those records into
 * a bridge model of frames, shell areas and deleted ids. Recolectar gathers candidates by category
 * without screening them. Extraer classifies each element with Clasificar, which drops
 * non-load-bearing walls and non-structural floors. It then attaches the structural-asset material
 * and either an axis or a shell outline in metres, plus a section built from symbol or type
 * parameters. APuente runs afterwards and fills in fallback sections and bridge materials where
 * the records lack them. Every length leaves Revit in feet and is converted once through PieM.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelmeBex.Helpers.RevitETABS;
using MelmeBex.Models.RevitETABS;
using Evvilin.Bridge;
using Diagnostics2;

namespace MelmeBex.Services.RevitETABS
{
    /// <summary>
    /// Extrae una seleccion de elementos estructurales de Revit a <see cref="ElementTransferData"/> (sin
    /// tocar Revit; ejecuta el llamador). Mapea categorias a tipos CSI, deriva geometria en unidades CSI
    /// (metros) y propiedades de material/seccion desde los parametros publicos de Revit.
    /// </summary>
    internal static class CsiExtractor
    {
        private const double PieM = 0.3048;           // 1 pie -> metros (unidades internas de Revit son pies)
        private const double LosaMinimaM = 0.08;       // espesor minimo para tratar un "floor" como losa CSI

        /// <summary>Categoria Revit nativa para una <see cref="RevitElementCategory"/>.</summary>
        public static BuiltInCategory CategoriaRevit(RevitElementCategory c) => c switch
        {
            RevitElementCategory.StructuralColumn     => BuiltInCategory.OST_StructuralColumns,
            RevitElementCategory.StructuralBeam       => BuiltInCategory.OST_StructuralFraming,
            RevitElementCategory.StructuralBrace      => BuiltInCategory.OST_StructuralFraming,
            RevitElementCategory.Floor                => BuiltInCategory.OST_Floors,
            RevitElementCategory.StructuralWall       => BuiltInCategory.OST_Walls,
            RevitElementCategory.StructuralFoundation => BuiltInCategory.OST_StructuralFoundation,
            _ => BuiltInCategory.INVALID,
        };

        /// <summary>Categoria exterior de un elemento, o <see cref="RevitElementCategory.Unknown"/>.</summary>
        public static RevitElementCategory Clasificar(Element e)
        {
            // Null elements, elements without a category and type elements are all Unknown, so
            // Extraer drops them before any parameter is read.
            if (e?.Category == null || e is ElementType) return RevitElementCategory.Unknown;
            // The category id is compared as a long against the BuiltInCategory values cast the
            // same way.
            long id = ModelExtensions.ElementIdToLong(e.Category.Id);
            if (id == (long)BuiltInCategory.OST_StructuralColumns) return RevitElementCategory.StructuralColumn;
            // Any framing element that is not a FamilyInstance with Brace usage becomes a beam,
            // including instances with other structural usages.
            if (id == (long)BuiltInCategory.OST_StructuralFraming)
                // Viga vs arriostre (uso estructural Brace).
                return e is FamilyInstance brace && brace.StructuralUsage == StructuralInstanceUsage.Brace
                    ? RevitElementCategory.StructuralBrace : RevitElementCategory.StructuralBeam;
            if (id == (long)BuiltInCategory.OST_Walls)
                // Solo los muros portantes; los arquitectonicos se ignoran en CSI.
                return e is Wall wall && MuroPortante(wall) ? RevitElementCategory.StructuralWall : RevitElementCategory.Unknown;
            if (id == (long)BuiltInCategory.OST_Floors)
                // Solo las losas estructurales (checkbox o material de concreto); los pisos de acabado se ignoran.
                return e is Floor floor && LosaEstructural(floor) ? RevitElementCategory.Floor : RevitElementCategory.Unknown;
            // Unlike OST_Floors, foundation floors skip the structural or concrete screening and
            // are all accepted.
            if (id == (long)BuiltInCategory.OST_StructuralFoundation)
                // Solo las losas de cimentacion (Floor); las demas familias de cimentacion se ignoran.
                return e is Floor ? RevitElementCategory.StructuralFoundation : RevitElementCategory.Unknown;
            // Every other category is Unknown, so Extraer returns null for it.
            return RevitElementCategory.Unknown;
        }

        /// <summary>Tipo de objeto CSI para una categoria Revit.</summary>
        private static ETABSObjectType TipoCsi(RevitElementCategory c) => c switch
        {
            RevitElementCategory.StructuralColumn => ETABSObjectType.FrameColumn,
            RevitElementCategory.StructuralBeam   => ETABSObjectType.FrameBeam,
            RevitElementCategory.StructuralBrace  => ETABSObjectType.FrameBrace,
            RevitElementCategory.Floor            => ETABSObjectType.ShellFloor,
            RevitElementCategory.StructuralWall   => ETABSObjectType.ShellWall,
            RevitElementCategory.StructuralFoundation => ETABSObjectType.ShellFloor,
            _ => ETABSObjectType.Unknown,
        };

        /// <summary>Recoge los elementos del documento en las categorias dadas (sin tipos).</summary>
        public static IEnumerable<Element> Recolectar(Document doc, IEnumerable<RevitElementCategory> categorias)
        {
            // StructuralBeam and StructuralBrace both map to OST_StructuralFraming, and Distinct
            // makes that category be collected once. vistos still ensures each element id is
            // yielded only once.
            var vistos = new HashSet<long>();
            // INVALID comes only from categories CategoriaRevit does not map. The iterator is
            // lazy, so the document is queried only when the caller enumerates it.
            foreach (var bic in categorias.Select(CategoriaRevit).Where(b => b != BuiltInCategory.INVALID).Distinct())
                foreach (var e in new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType())
                    if (vistos.Add(ModelExtensions.ElementIdToLong(e.Id))) yield return e;
        }

        /// <summary>
        /// Extrae un elemento a sus datos de transferencia (geometria en metros + mapeo + etiqueta). La
        /// seccion/material se resuelven en el backend desde los catalogos, no aqui. <paramref name="etiqueta"/>
        /// devuelve la etiqueta ETABS previa. <c>null</c> si es una categoria no soportada o geometria degenerada.
        /// </summary>
        public static ElementTransferData Extraer(Element e, Func<Element, string> etiqueta)
        {
            var c = Clasificar(e);
            // Recolectar returns architectural walls and finish floors too; this check is where
            // they are dropped.
            if (c == RevitElementCategory.Unknown) return null;
            // Foundation floors map to ShellFloor, the same as floors, so they travel as area
            // objects.
            var tipo = TipoCsi(c);

            // The material is resolved before the geometry because SeccionBarra reads it to decide
            // whether a frame is steel.
            var datos = new ElementTransferData
            {
                Mapping = new ElementMappingEntry
                {
                    RevitElementId = ModelExtensions.ElementIdToLong(e.Id),
                    RevitCategory = c,
                    RevitTypeName = e.Name,
                    ETABSType = tipo,
                },
                MaterialMapping = Material(e),
            };

            if (datos.Mapping.EsBarra)
            {
                // An element with no usable axis (zero-length curve, missing levels and bounding
                // box) yields no record at all.
                if (!EjeBarra(e, out var inicio, out var fin)) return null;
                // Points are stored as [x, y, z] arrays in metres; APuente reads them back by
                // index 0..2.
                datos.Geometry.StartPoint = M(inicio);
                datos.Geometry.EndPoint = M(fin);
                // Only columns carry a rotation; beams and braces are always sent with angle 0.
                datos.Geometry.AnguloGrados = c == RevitElementCategory.StructuralColumn ? AnguloColumna(e) : 0;
                datos.SectionMapping = SeccionBarra(e, datos.MaterialMapping);
            }
            else  // area: losa o pared
            {
                // Walls become a vertical panel built from their location line; floors and
                // foundation floors use the outline of their top face.
                var contorno = e is Wall muro ? ContornoMuro(muro) : ContornoLosa(e);
                if (contorno == null) return null;
                contorno = CsiGeometria.Simplificar(contorno, 0.001);
                // A shell needs at least three vertices, so anything smaller after simplification
                // is rejected.
                if (contorno.Count < 3) return null;
                datos.Geometry.ShellVertices = contorno;
                // The wall flag comes from the CSI type, so a foundation is given a slab-style
                // section.
                datos.SectionMapping = SeccionArea(e, tipo == ETABSObjectType.ShellWall);
            }

            // The label callback runs for every accepted element, and an empty or null label
            // leaves the mapping unlabelled.
            var nota = etiqueta(e);
            if (!string.IsNullOrEmpty(nota))
            {
                datos.Mapping.ETABSLabel = nota;
                // Status is set only here; unlabelled elements keep the default status of
                // ElementMappingEntry.
                datos.Mapping.Status = MappingStatus.Mapped;
            }
            return datos;
        }

        /// <summary>
        /// Sube los datos transferidos al <see cref="BridgeModel"/> que consume el backend: material del
        /// <see cref="MaterialMappingEntry"/> → <see cref="MaterialPuente"/>; sección del <see cref="SectionMappingEntry"/>
        /// → <c>Section</c> (nombre ETABS), <c>Depth</c>/<c>Width</c>, <c>Angle</c>.
        /// <paramref name="borrados"/> = elementos purgados de Revit a eliminar en CSI.
        /// </summary>
        public static BridgeModel APuente(IEnumerable<ElementTransferData> datos, IEnumerable<long> borrados = null)
        {
            // Records are read only; the bridge model gets copies of the coordinates and section
            // values.
            var m = new BridgeModel();
            foreach (var d in datos)
            {
                var sec = d.SectionMapping;
                // A record that is neither a frame nor an area is skipped without any entry.
                if (d.Mapping.EsBarra)
                {
                    var g = d.Geometry;
                    m.Frames.Add(new BridgeFrame
                    {
                        Id = d.Mapping.RevitElementId,
                        X1 = g.StartPoint[0], Y1 = g.StartPoint[1], Z1 = g.StartPoint[2],
                        X2 = g.EndPoint[0], Y2 = g.EndPoint[1], Z2 = g.EndPoint[2],
                        // Sección: nombre ETABS de SeccionDeSimbolo; sin sección, respaldo RC30x30.
                        Section = sec?.ETABSSectionName ?? "RC30x30",
                        Depth = sec is { Depth: > 0 } ? sec.Depth : 0.30,       // respaldo 30x30
                        Width = sec is { Width: > 0 } ? sec.Width : 0.30,
                        Angle = g.AnguloGrados,
                        PerfilAcero = sec?.EsPerfilAcero ?? false,
                        Material = MaterialPuente(d.MaterialMapping),
                    });
                }
                else if (d.Mapping.EsArea)
                {
                    // Each vertex array is split into parallel X, Y and Z arrays of equal length,
                    // in the original vertex order.
                    var v = d.Geometry.ShellVertices;
                    m.Areas.Add(new BridgeArea
                    {
                        Id = d.Mapping.RevitElementId,
                        X = v.Select(p => p[0]).ToArray(),
                        Y = v.Select(p => p[1]).ToArray(),
                        Z = v.Select(p => p[2]).ToArray(),
                        // Losa/muro: nombre ETABS y espesor de la seccion de SeccionArea.
                        Section = sec?.ETABSSectionName ?? string.Empty,
                        Thickness = sec?.Thickness ?? 0,
                        IsWall = d.Mapping.ETABSType == ETABSObjectType.ShellWall,
                        Material = MaterialPuente(d.MaterialMapping),
                    });
                }
            }

            // Eliminaciones por ElementId (purgadas de Revit).
            if (borrados != null) m.Deleted.AddRange(borrados);
            return m;
        }

        /// <summary>Material del <see cref="MaterialMappingEntry"/> → <see cref="MaterialPuente"/> <c>S</c>/<c>C</c>
        /// (acero/concreto). Vacio si no es ni acero ni concreto o no tiene nombre.</summary>
        private static MaterialPuente MaterialPuente(MaterialMappingEntry m)
        {
            var p = new MaterialPuente();
            // A missing record or a blank name returns the empty MaterialPuente, with Nombre and
            // Tipo unset.
            if (m == null || string.IsNullOrWhiteSpace(m.ETABSMaterialName)) return p;
            var acero = m.MaterialType == StructuralMaterial.Steel;
            // Wood and Other are not uploaded either, even when they have a name.
            if (m.MaterialType != StructuralMaterial.Concrete && !acero) return p;      // madera/otro → no se sube
            p.Nombre = m.ETABSMaterialName;
            p.Tipo = acero ? "S" : "C";
            // A strength of zero or less falls back to BridgeModel.ResistenciaDesdeNombre, which
            // is given the material name and the steel flag.
            p.ResistenciaKPa = m.DesignStrengthKPa > 0 ? m.DesignStrengthKPa : BridgeModel.ResistenciaDesdeNombre(m.ETABSMaterialName, acero);
            p.ElasticidadKPa = m.ElasticModulusKPa;
            p.PesoKNm3 = m.UnitWeightKNm3;
            p.Poisson = m.PoissonRatio;
            return p;
        }

        // --- Cribado de categorias [Structure vs arquitectura] ---

        /// <summary>Muro portante (OST_Walls): el parametro <c>WALL_STRUCTURAL_SIGNIFICANT</c> lo marca
        /// o la instancia tiene <c>StructuralUsage != 0</c>.</summary>
        private static bool MuroPortante(Wall w)
        {
            try
            {
                // The parameter wins first; a missing parameter reads as null and does not match
                // 1, so the check moves on to StructuralUsage.
                if (w.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsInteger() == 1) return true;
                // Any non-zero usage value counts as load-bearing.
                return w.StructuralUsage != 0;
            }
            catch { return false; }
        }

        /// <summary>Losa estructural (OST_Floors): la instancia marca el parametro estructural,
        /// o tiene espesor >= <see cref="LosaMinimaM"/> y un material de concreto. Los pisos de acabado
        /// no cumplen y se ignoran.</summary>
        private static bool LosaEstructural(Floor f)
        {
            try
            {
                // The instance structural checkbox alone is enough, whatever the thickness or
                // material.
                if (f.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() == 1) return true;
                // Thickness in feet becomes metres. For example, 0.5 ft gives 0.1524 m and passes,
                // while 0.25 ft gives 0.0762 m and is below LosaMinimaM.
                double espesorM = (f.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)?.AsDouble() ?? 0) * PieM;
                if (espesorM < LosaMinimaM) return false;
                var id = MaterialEstructuralId(f);
                var asset = ClaseMaterial(f.Document, id);
                // A missing material or asset gives no asset class, so only a material whose
                // structural asset is Concrete passes.
                return asset.GetValueOrDefault() == StructuralAssetClass.Concrete;
            }
            catch { return false; }
        }

        // --- Geometria ---

        private static double[] M(XYZ p) => new[] { p.X * PieM, p.Y * PieM, p.Z * PieM };

        /// <summary>
        /// Gives the frame axis in Revit feet. Curve-driven members use their curve endpoints;
        /// point-placed columns get a vertical segment at the placement point.
        /// </summary>
        private static bool EjeBarra(Element e, out XYZ a, out XYZ b)
        {
            a = b = XYZ.Zero;
            if (e.Location is LocationCurve lc && lc.Curve != null)
            {
                a = lc.Curve.GetEndPoint(0);
                b = lc.Curve.GetEndPoint(1);
                // A curve shorter than 1e-6 ft counts as degenerate.
                return a.DistanceTo(b) > 1e-6;
            }
            if (e is FamilyInstance fi && fi.Location is LocationPoint lp)
            {
                // Columna estructural por punto: el eje vertical entre los niveles base/tope.
                var doc = fi.Document;
                // A missing parameter becomes InvalidElementId, so GetElement returns nothing
                // usable and the cast to Level gives null.
                var nBase = doc.GetElement(fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)?.AsElementId() ?? ElementId.InvalidElementId) as Level;
                var nTope = doc.GetElement(fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.AsElementId() ?? ElementId.InvalidElementId) as Level;
                double zBase, zTope;
                if (nBase != null && nTope != null)
                {
                    // Elevations are the level project elevation plus the instance offset, all in
                    // feet.
                    zBase = nBase.ProjectElevation + (fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.AsDouble() ?? 0);
                    zTope = nTope.ProjectElevation + (fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.AsDouble() ?? 0);
                }
                else
                {
                    // Without both levels the column height falls back to the Z range of its model
                    // bounding box.
                    var bb = fi.get_BoundingBox(null);
                    if (bb == null) return false;
                    zBase = bb.Min.Z;
                    zTope = bb.Max.Z;
                }
                // Zero-height and inverted columns are rejected.
                if (zTope - zBase < 1e-6) return false;
                a = new XYZ(lp.Point.X, lp.Point.Y, zBase);
                b = new XYZ(lp.Point.X, lp.Point.Y, zTope);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Converts the placement rotation to degrees, adds 90 and wraps into [0, 360).
        /// </summary>
        private static double AnguloColumna(Element e)
        {
            // Rotacion del ensamble (grados), normalizada a [0, 360).
            double grados = e.Location is LocationPoint lp ? lp.Rotation * 180.0 / Math.PI : 0;
            double n = (90.0 + grados) % 360.0;   // convencion Revit -> CSI: ang_csi = ang_revit + 90
            // For example, a rotation of -π gives -180, then -90 after adding 90, which % keeps
            // negative and this line lifts to 270. A rotation of π/2 gives 180.
            return n < 0 ? n + 360 : n;
        }

        /// <summary>
        /// Contorno de una losa: entre las caras planas orientadas hacia +Z, el bucle de mayor area
        /// (a igual area, el mas alto). Las aristas curvas se teselan.
        /// </summary>
        private static List<double[]> ContornoLosa(Element e)
        {
            try
            {
                // Coarse geometry without references is enough, since only planar face loops are
                // read.
                var geo = e.get_Geometry(new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Coarse });
                if (geo == null) return null;

                List<double[]> mejor = null;
                // Starting from area 0 means the first loop with positive area always replaces the
                // empty result.
                double mejorArea = 0, mejorZ = double.MinValue;

                foreach (var solid in Solidos(geo))
                    foreach (Face f in solid.Faces)
                    {
                        // Only planar faces whose normal has Z of at least 0.9 count as top faces,
                        // that is, within about 25.8 degrees of straight up.
                        if (!(f is PlanarFace pf) || pf.FaceNormal.Z < 0.9) continue;
                        foreach (EdgeArray bucle in f.EdgeLoops)
                        {
                            var puntos = new List<double[]>();
                            foreach (Edge arista in bucle)
                            {
                                var curva = arista.AsCurveFollowingFace(f);
                                // A straight edge contributes only its start point; the next edge
                                // supplies the shared corner.
                                IList<XYZ> pts = curva is Line ln ? new List<XYZ> { ln.GetEndPoint(0) } : curva.Tessellate();
                                // For curves the last tessellated point is dropped because it is
                                // the next edge's start. Math.Max keeps at least one point when
                                // the tessellation is very short.
                                puntos.AddRange(pts.Take(Math.Max(1, pts.Count - (curva is Line ? 0 : 1))).Select(M));
                            }
                            double area = CsiGeometria.AreaPoligono(puntos);
                            double z = puntos.Count > 0 ? puntos[0][2] : double.MinValue;
                            // A loop wins when its area is more than 0.01% larger. Within that
                            // tolerance, the loop whose first vertex is higher wins.
                            if (area > mejorArea * 1.0001 || (Math.Abs(area - mejorArea) <= mejorArea * 1e-4 && z > mejorZ))
                            { mejor = puntos; mejorArea = area; mejorZ = z; }
                        }
                    }
                // Only the single winning loop is returned, so other loops on the same face are
                // not carried.
                return mejor;
            }
            catch { return null; }
        }

        /// <summary>
        /// Walks the geometry recursively, descending into family instance geometry, and yields
        /// only solids that have faces and a volume above 1e-9.
        /// </summary>
        private static IEnumerable<Solid> Solidos(GeometryElement geo)
        {
            foreach (var go in geo)
            {
                if (go is Solid s && s.Faces.Size > 0 && s.Volume > 1e-9) yield return s;
                else if (go is GeometryInstance gi)
                    foreach (var sub in Solidos(gi.GetInstanceGeometry())) yield return sub;
            }
        }

        /// <summary>Panel de un muro: su eje (desplazado segun la linea de ubicacion) extendido sobre la caja Z.</summary>
        private static List<double[]> ContornoMuro(Wall w)
        {
            // Only walls located by a straight line are handled; arc walls and walls without a
            // location curve return null.
            if (!(w.Location is LocationCurve lc) || !(lc.Curve is Line ln)) return null;
            var caja = w.get_BoundingBox(null);
            if (caja == null || caja.Max.Z - caja.Min.Z < 1e-6) return null;

            XYZ offset = XYZ.Zero;
            // A missing parameter reads as 0, which like any value other than 2 or 3 leaves the
            // line unshifted.
            int ubicacion = w.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM)?.AsInteger() ?? 0;
            // The shift is half the wall width along Orientation. For example, a 0.8 ft wall with
            // value 3 moves 0.4 ft along Orientation, and with value 2 it moves the same distance
            // the other way.
            if (ubicacion == 2) offset = -(w.Orientation * (w.Width / 2));        // eje en la cara interior
            else if (ubicacion == 3) offset =  (w.Orientation * (w.Width / 2));   // eje en la cara exterior

            var a = ln.GetEndPoint(0) + offset;
            var b = ln.GetEndPoint(1) + offset;
            // The vertices run bottom-start, bottom-end, top-end, top-start, so the panel spans
            // the full bounding-box height and is converted to metres at the end.
            return new List<double[]>
            {
                M(new XYZ(a.X, a.Y, caja.Min.Z)),
                M(new XYZ(b.X, b.Y, caja.Min.Z)),
                M(new XYZ(b.X, b.Y, caja.Max.Z)),
                M(new XYZ(a.X, a.Y, caja.Max.Z)),
            };
        }

        // --- Seccion (dimensiones publicas del simbolo de familia) ---

        private static SectionMappingEntry SeccionBarra(Element e, MaterialMappingEntry material)
        {
            // A frame counts as steel if either its mapped material or the instance structural
            // material type says so.
            bool acero = material?.MaterialType == StructuralMaterial.Steel
                      || (e is FamilyInstance fiM && fiM.StructuralMaterialType == StructuralMaterialType.Steel);
            // Without a FamilyInstance symbol, the element name becomes the section type name.
            return SeccionDeSimbolo((e as FamilyInstance)?.Symbol, e.Name, acero);
        }

        /// <summary>
        /// Builds a frame section from the family symbol; a null symbol gives zero dimensions and
        /// then the 0.30 m defaults.
        /// </summary>
        public static SectionMappingEntry SeccionDeSimbolo(FamilySymbol simbolo, string nombreRespaldo, bool acero)
        {
            var m = new SectionMappingEntry { RevitTypeName = simbolo?.Name ?? nombreRespaldo };

            // Ancho/peralte: parametro comun de seccion o, si falta, por nombre de parametro.
            m.Width = Dimension(simbolo, BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH,
                                "b", "bf", "Ancho", "Base", "Width");
            // Each dimension takes the first positive double among the common section parameter
            // and the named parameters in order, in metres.
            m.Depth = Dimension(simbolo, BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT,
                                "h", "d", "Altura", "Peralte", "Height", "Depth");

            // Steel with a recognised profile name returns before the 0.30 defaults, so its Width
            // or Depth can stay 0.
            if (acero && CsiNombres.EsPerfilAcero(m.RevitTypeName))
            {
                m.EsPerfilAcero = true;
                m.ETABSSectionName = CsiNombres.PerfilAcero(m.RevitTypeName);
                return m;
            }

            if (m.Width <= 0) m.Width = 0.30;
            if (m.Depth <= 0) m.Depth = 0.30;
            // For example, symbol dimensions of 1 ft by 2 ft become 0.3048 by 0.6096 m before the
            // rectangular name is built.
            m.ETABSSectionName = CsiNombres.SeccionRectangular(m.Width, m.Depth);
            return m;
        }

        private static SectionMappingEntry SeccionArea(Element e, bool muro)
        {
            // Espesor en metros: muros -> Width; losas/zapatas -> FLOOR_ATTR_THICKNESS_PARAM o STRUCTURAL_FLOOR_THICKNESS.
            double espesor = muro && e is Wall pared
                ? pared.Width * PieM
                : (e.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)?.AsDouble()
                   ?? e.get_Parameter(BuiltInParameter.STRUCTURAL_FLOOR_THICKNESS)?.AsDouble() ?? 0) * PieM;
            // The ?? chain falls through only when a parameter is absent. A parameter that reads
            // zero also ends here, at 0.20 m for walls or 0.15 m for slabs.
            if (espesor <= 0) espesor = muro ? 0.20 : 0.15;

            // The section takes the element type name, falling back to the instance name when the
            // type cannot be found.
            var tipo = e.Document.GetElement(e.GetTypeId());
            return new SectionMappingEntry
            {
                RevitTypeName = tipo?.Name ?? e.Name,
                EsArea = true,
                EsMuro = muro,
                Thickness = espesor,
                ETABSSectionName = CsiNombres.SeccionArea(muro, espesor),
            };
        }

        /// <summary>
        /// Returns a symbol dimension in metres, or 0 when the symbol is null, nothing positive is
        /// found or the API throws.
        /// </summary>
        private static double Dimension(FamilySymbol simbolo, BuiltInParameter comun, params string[] nombres)
        {
            if (simbolo == null) return 0;
            try
            {
                var p = simbolo.get_Parameter(comun);
                // Only double-stored, positive values are accepted, so integer or text parameters
                // with the same name are skipped.
                if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 0) return p.AsDouble() * PieM;
                foreach (var nombre in nombres)
                {
                    p = simbolo.LookupParameter(nombre);
                    if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 0) return p.AsDouble() * PieM;
                }
            }
            catch (Exception ex) { ErrorLogger.LogException("RevitETABS", "CsiExtractor.Dimension", ex); }
            return 0;
        }

        // --- Material (API StructuralAsset publica) ---

        private static ElementId MaterialEstructuralId(Element e)
        {
            try
            {
                // The instance structural material takes priority over every parameter or type
                // lookup.
                if (e is FamilyInstance fi && fi.StructuralMaterialId != ElementId.InvalidElementId) return fi.StructuralMaterialId;
                var porParametro = e.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)?.AsElementId();
                if (porParametro != null && porParametro != ElementId.InvalidElementId) return porParametro;

                // Material del tipo; en hosts, el de la CompoundStructure del tipo.
                var tipo = e.Document.GetElement(e.GetTypeId());
                // The type parameter is checked only when the instance parameter is absent or
                // invalid.
                porParametro = tipo?.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)?.AsElementId();
                if (porParametro != null && porParametro != ElementId.InvalidElementId) return porParametro;
                if (tipo is HostObjAttributes host)
                {
                    var cs = host.GetCompoundStructure();
                    if (cs != null && cs.LayerCount > 0)
                    {
                        // A negative structural layer index falls back to the first layer of the
                        // compound structure.
                        int indice = cs.StructuralMaterialIndex >= 0 ? cs.StructuralMaterialIndex : 0;
                        return cs.GetMaterialId(indice);
                    }
                }
            }
            catch (Exception ex) { ErrorLogger.LogException("RevitETABS", "CsiExtractor.MaterialEstructuralId", ex); }
            // Reached when nothing is found or an exception was logged; callers treat this as no
            // material.
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Null when the material or its structural asset cannot be reached.
        /// </summary>
        private static StructuralAssetClass? ClaseMaterial(Document doc, ElementId id) => Activo(doc, id)?.StructuralAssetClass;

        private static StructuralAsset Activo(Document doc, ElementId id)
        {
            // Returns null at the first missing link: invalid id, a non-Material element, no
            // structural asset id or an element that is not a PropertySetElement.
            if (id == ElementId.InvalidElementId || !(doc.GetElement(id) is Material mat)) return null;
            return mat.StructuralAssetId == ElementId.InvalidElementId ? null
                : (doc.GetElement(mat.StructuralAssetId) as PropertySetElement)?.GetStructuralAsset();
        }

        private static MaterialMappingEntry Material(Element e)
        {
            try
            {
                var id = MaterialEstructuralId(e);
                if (id == ElementId.InvalidElementId || !(e.Document.GetElement(id) is Material mat)) return null;
                // The sanitised material name is kept even when no asset exists, with the type
                // left as Other.
                var m = new MaterialMappingEntry { ETABSMaterialName = CsiNombres.Sanear(mat.Name), MaterialType = StructuralMaterial.Other };

                var asset = Activo(e.Document, id);
                if (asset == null) return m;
                m.MaterialType = asset.StructuralAssetClass switch
                {
                    StructuralAssetClass.Concrete => StructuralMaterial.Concrete,
                    StructuralAssetClass.Metal => StructuralMaterial.Steel,
                    StructuralAssetClass.Wood => StructuralMaterial.Wood,
                    _ => StructuralMaterial.Other,
                };
                // Only the X component of the Young modulus and Poisson ratio vectors is used.
                m.ElasticModulusKPa = UnitUtils.ConvertFromInternalUnits(asset.YoungModulus.X, UnitTypeId.Kilopascals);
                m.PoissonRatio = asset.PoissonRatio.X;
                // Density times 9.80665 / 1000 gives kN/m³; for example, 2400 kg/m³ becomes about
                // 23.54 kN/m³.
                m.UnitWeightKNm3 = UnitUtils.ConvertFromInternalUnits(asset.Density, UnitTypeId.KilogramsPerCubicMeter) * 9.80665 / 1000.0;
                // Concrete reports compressive strength; every other class, wood included, reports
                // minimum yield stress.
                m.DesignStrengthKPa = m.MaterialType == StructuralMaterial.Concrete
                    ? UnitUtils.ConvertFromInternalUnits(asset.ConcreteCompression, UnitTypeId.Kilopascals)
                    : UnitUtils.ConvertFromInternalUnits(asset.MinimumYieldStress, UnitTypeId.Kilopascals);
                return m;
            }
            catch (Exception ex) { ErrorLogger.LogException("RevitETABS", "CsiExtractor.Material", ex); return null; }
        }

        /// <summary>Categorias que admite la extraccion.</summary>
        public static readonly RevitElementCategory[] Categorias =
        {
            RevitElementCategory.StructuralColumn,
            RevitElementCategory.StructuralBeam,
            RevitElementCategory.StructuralBrace,
            RevitElementCategory.Floor,
            RevitElementCategory.StructuralWall,
            RevitElementCategory.StructuralFoundation,
        };
    }
}
