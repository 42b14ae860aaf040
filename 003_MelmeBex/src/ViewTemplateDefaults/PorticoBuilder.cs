/*
 * Turns pairs of columns into closed frames. BuildPorticos validates the input, asks
 * PorticoDetector for frames and resolves the wall, column and beam types from the input ids.
 * Inside one transaction it then calls CreateClosureForPortico for each frame. Each closure
 * measures the clear gap between the two columns along a WallStrip axis, places two vertical
 * structural studs inset by the dilation, puts a beam lintel across their tops and adds an infill
 * wall below it. Per-frame PorticoResult counts are summed into a BuildResult, and the whole
 * transaction is rolled back when nothing was created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelmeBex.Localization;

namespace ViewTemplateDefaults {

    /// <summary>
    /// Motor de closure de porticos CFS: muretes, montantes y dinteles sobredimension.
    /// </summary>
    public class PorticoBuilder {

        /// <summary>
        /// Used for every lookup and creation; the constructor guarantees it is non-null.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Never null after construction, because a default StructuralSettings replaces a missing
        /// one.
        /// </summary>
        private readonly StructuralSettings _config;

        /// <summary>
        /// Revit's internal length unit is feet, so the configured dilation in inches is divided by
        /// 12; FEET_TO_MM is only used to report heights and gaps in log messages.
        /// </summary>
        const double INCH_TO_FEET = 1.0 / 12.0;
        const double FEET_TO_MM = 304.8;

        /// <summary>Dilatacion en pies, convertida a partir de pulgadas.</summary>
        double DilationFeet => _config.DilationInches * INCH_TO_FEET;

        /// <summary>Cache de anchos de columna (dimension paralela al vano).</summary>
        readonly Dictionary<ElementId, double> _columnWidthCache = new Dictionary<ElementId, double>();

        /// <summary>
        /// Rejects a null document and a dilation of zero or less. The dilation is what separates
        /// the studs from the column faces and lowers their tops, so it has to be positive.
        /// </summary>
        public PorticoBuilder(Document doc, StructuralSettings config = null) {
            _doc = doc ?? throw new ArgumentNullException(StringTable.GetString454());
            _config = config ?? new StructuralSettings();
            if (_config.DilationInches <= 0) throw new ArgumentException(StringTable.GetString4862());
        }

        #region --- API principal ---

        /// <summary>
        /// Ejecuta el flujo completo: deteccion de porticos, creacion de muretes, montantes y dinteles.
        /// </summary>
        public BuildResult BuildPorticos(PorticoParameters input) {
            // The single result object is filled in step by step and returned on every path,
            // including validation failures and caught exceptions.
            BuildResult result = new BuildResult();

            try {
                // Requires non-null input with at least one selected column id; otherwise the
                // failure message is already set on result.
                if (!ValidateInput(input, result)) return result;

                // 1. Detectar porticos
                List<BeamLayout> porticos = PorticoDetector.DetectPorticos(_doc, input);
                result.PorticosDetected = porticos.Count;

                // With no frames, the method stops before the types are resolved or a transaction
                // is opened.
                if (porticos.Count == 0) {
                    result.SetFailure(Lang.Get("UI.error.NoPorticosDetected"));
                    return result;
                }

                // 2. Resolver tipos por defecto
                TypeSelection resolved = ResolveInput(input);

                // After this check WallType, ColumnType and BeamType are all non-null, which the
                // rest of the method relies on without checking again.
                if (!ValidateResolvedInput(resolved, result)) return result;

                Logger.Info(string.Format(StringTable.GetString4864(), porticos.Count, resolved.WallType?.Name) +
                    StringTable.GetString4865() + (resolved.ColumnType?.Name) + StringTable.GetString4866() + (resolved.BeamType?.Name) + StringTable.GetCachedString1038());

                // 3. Ejecutar cierres en transaccion
                using (Transaction tx = new Transaction(_doc, "CFS Cierre de Porticos")) {
                    // The warning handler is attached before Start so that it covers the whole
                    // transaction; its Avisos count is logged after the transaction ends.
                    WarningDeleter handler = WarningDeleter.Attach(tx);
                    tx.Start();

                    // A FamilySymbol must be active before NewFamilyInstance can place it. The
                    // regenerate makes the activation take effect before the first stud or lintel
                    // is created.
                    if (!resolved.ColumnType.IsActive) resolved.ColumnType.Activate();
                    if (!resolved.BeamType.IsActive) resolved.BeamType.Activate();
                    _doc.Regenerate();

                    foreach (BeamLayout portico in porticos) {
                        // Each frame is isolated: an exception adds a localized error plus a
                        // warning naming both column ids, and the loop continues with the next
                        // frame.
                        using (SubTransaction st = new SubTransaction(_doc))
                        try {
                            st.Start();
                            PorticoResult cr = CreateClosureForPortico(portico, resolved);
                            st.Commit();
                            result.ColumnsCreated += cr.ColumnsCreated;
                            result.BeamsCreated += cr.BeamsCreated;
                            result.WallsCreated += cr.WallsCreated;
                            result.Existentes += cr.Existentes;
                            result.CreatedElementIds.AddRange(cr.ElementIds);
                        } catch (Exception ex) {
                            if (st.GetStatus() == TransactionStatus.Started) st.RollBack();
                            result.Errors.Add(string.Format(Lang.Get(StringTable.GetString4868()), ex.Message));
                            Logger.Warning(string.Format(StringTable.GetString4869(), portico.Column1Id, portico.Column2Id, ex.Message));
                        }
                    }

                    // When no frame produced any element, the transaction is rolled back instead
                    // of committing an empty change.
                    if (result.CreatedElementIds.Count == 0) {
                        tx.RollBack();
                    } else {
                        tx.Commit();
                    }

                    if (handler.Avisos > 0)
                        Logger.Info(string.Format(StringTable.GetString4870(), handler.Avisos));
                }

                // Success depends only on walls and studs created; frames that were skipped as
                // existing, or a run that yields only lintels, do not count as success.
                result.Success = result.WallsCreated > 0 || result.ColumnsCreated > 0;
                // The summary always reports columns, beams and walls; the count of frames skipped
                // because they already had a wall is appended only when it is above zero.
                result.Message = string.Format(
                    Lang.Get("UI.msg.SummaryHeader"),
                    result.ColumnsCreated, result.BeamsCreated, result.WallsCreated) +
                    (result.Existentes > 0 ? StringTable.DecodedString199() + string.Format(Lang.Get("UI.msg.ExistentesNoDuplicados"), result.Existentes) : "");

                Logger.Info(StringTable.GetString4872() + result.Message);
            } catch (Exception ex) {
                // Any exception outside the per-frame loop overwrites the message and marks the
                // run as failed, but the counts gathered so far are kept.
                result.SetFailure(string.Format(Lang.Get("UI.error.UnexpectedError"), ex.Message));
                Logger.Error(ex, StringTable.GetString4874());
            }

            return result;
        }

        #endregion

        #region --- Cierre de un portico ---

        /// <summary>Crea muretes, montantes verticales y dintel sobredimension para un portico.</summary>
        PorticoResult CreateClosureForPortico(BeamLayout portico, TypeSelection resolved) {
            // Every early return hands back this object with all counts at zero and no ids, so the
            // caller can add it without special handling.
            PorticoResult local = new PorticoResult();

            Element e1 = _doc.GetElement(portico.Column1Id);
            Element e2 = _doc.GetElement(portico.Column2Id);
            ElementFootprint box1 = ElementFootprint.FromElement(e1);
            ElementFootprint box2 = ElementFootprint.FromElement(e2);

            // If either column has no usable footprint, the frame is skipped silently.
            if (box1 == null || box2 == null) return local;

            // Limites verticales: interseccion de las cajas delimitadoras
            double bottom = Math.Max(box1.Caja.Min.Z, box2.Caja.Min.Z);
            double top = Math.Min(box1.Caja.Max.Z, box2.Caja.Max.Z);

            // When the overlap is shorter than this fixed threshold, or negative because the boxes
            // do not overlap, the union is used instead. For spans 0–3 and 2.5–6 the overlap is
            // 0.5, so the band becomes 0–6.
            if (top - bottom < 0.9842519685039368) {
                bottom = Math.Min(box1.Caja.Min.Z, box2.Caja.Min.Z);
                top = Math.Max(box1.Caja.Max.Z, box2.Caja.Max.Z);
            }

            // Resolver eje a partir de las caras reales (eje de simetria)
            WallStrip porticoAxis = WallStrip.Create(box1, box2, resolved.WallType.Width, WallSide.Centro, (bottom + top) / 2);
            if (porticoAxis == null) return local;

            XYZ unitAxis = porticoAxis.Eje;
            // The far face of column 1 and the near face of column 2 bound the clear opening, so
            // innerSpan is the free distance between the facing column faces.
            double faceAlong1 = porticoAxis.FarthestOffset(box1);
            double faceAlong2 = porticoAxis.NearestOffset(box2);
            double innerSpan = faceAlong2 - faceAlong1;

            XYZ interiorFace1 = porticoAxis.PointAt(faceAlong1);
            XYZ interiorFace2 = porticoAxis.PointAt(faceAlong2);

            // An opening shorter than the configured minimum wall length, including a zero or
            // negative one, gets no closure.
            if (innerSpan < _config.MinWallLengthFeet) return local;

            // Perfil de alturas disponible entre las caras internas
            HeightRange range = SlopedWallBuilder.BuildProfiles(_doc, interiorFace1, interiorFace2, bottom, top)
                .OrderBy(r => r.BaseMin)
                .FirstOrDefault();
            // BuildProfiles can return several height ranges between the inner faces; the one with
            // the lowest base is used, and none means the frame is logged and skipped.
            if (range == null) {
                Logger.Warning(string.Format(StringTable.GetString4875(), portico.Column1Id, portico.Column2Id));
                return local;
            }

            // Si ya hay un muro entre las caras internas no se duplica
            if (SlopedWallBuilder.HasWallBetween(_doc, interiorFace1, interiorFace2, range.BaseMin, range.TopeMax, resolved.WallType.Width)) {
                // An existing wall between the inner faces counts the frame as existing, and
                // nothing is created for it.
                local.Existentes++;
                return local;
            }

            // The width comes from the cache or the section parameters; half of it offsets each
            // stud centre from its face.
            double columnWidth = GetColumnWidth(resolved.ColumnType);
            double columnRadius = columnWidth / 2;
            double beamHeight = GetBeamHeight(resolved.BeamType);

            // Montante por cara interna de cada columna, separado la dilatacion
            double leftAlong = DilationFeet + columnRadius;
            // Stud centres sit one dilation plus half a column width in from each inner face. With
            // innerSpan 10 ft, a dilation of 0.5 in (about 0.0417 ft) and a width of 0.5 ft,
            // leftAlong is about 0.2917 and rightAlong about 9.7083.
            double rightAlong = innerSpan - DilationFeet - columnRadius;

            // The profile is sampled by the fraction of the inner span, so 0.2917 / 10 ≈ 0.029,
            // which follows a sloped base or top.
            double leftColumnBaseZ = range.BaseHeightAt(leftAlong / innerSpan);
            double rightColumnBaseZ = range.BaseHeightAt(rightAlong / innerSpan);
            // The stud tops are kept one dilation below the top of the profile at their positions.
            double leftColumnTopZ = range.TopeHeightAt(leftAlong / innerSpan) - DilationFeet;
            double rightColumnTopZ = range.TopeHeightAt(rightAlong / innerSpan) - DilationFeet;

            // Each stud must be taller than the lintel; otherwise there is no room for the lintel
            // and the wall, so nothing is created.
            if (leftColumnTopZ - leftColumnBaseZ <= beamHeight || rightColumnTopZ - rightColumnBaseZ <= beamHeight) {
                Logger.Warning(string.Format(StringTable.GetString4876(), portico.Column1Id, portico.Column2Id));
                return local;
            }

            // Nivel de apoyo de las columnas de cierre
            Level columnLevel = SlopedWallBuilder.FindLevelAt(_doc, Math.Min(leftColumnBaseZ, rightColumnBaseZ));
            // Both studs are hosted on the level found at the lower of the two bases; their
            // offsets are measured from this level's elevation.
            if (columnLevel == null) return local;

            // Positions along the axis are measured from the column 1 face, so faceAlong1 is added
            // back to the inset distances.
            XYZ leftOrigin = porticoAxis.PointAt(faceAlong1 + leftAlong);
            XYZ rightOrigin = porticoAxis.PointAt(faceAlong1 + rightAlong);

            // Montantes: columnas verticales estructurales
            FamilyInstance leftColumn = CreateStructuralColumn(resolved.ColumnType, new XYZ(leftOrigin.X, leftOrigin.Y, leftColumnBaseZ), columnLevel, leftColumnBaseZ, leftColumnTopZ - leftColumnBaseZ, unitAxis);
            // A null return means creation failed and was already logged; only placed elements are
            // counted and listed.
            if (leftColumn != null) {
                local.ColumnsCreated++;
                local.ElementIds.Add(leftColumn.Id);
            }
            FamilyInstance rightColumn = CreateStructuralColumn(resolved.ColumnType, new XYZ(rightOrigin.X, rightOrigin.Y, rightColumnBaseZ), columnLevel, rightColumnBaseZ, rightColumnTopZ - rightColumnBaseZ, unitAxis);
            if (rightColumn != null) {
                local.ColumnsCreated++;
                local.ElementIds.Add(rightColumn.Id);
            }

            // Dintel: viga estructural entre los montantes con la cara superior
            // a la altura del montante mas alto
            FamilyInstance lintel = CreateStructuralBeam(resolved.BeamType,
                new XYZ(leftOrigin.X, leftOrigin.Y, leftColumnTopZ - beamHeight / 2),
                new XYZ(rightOrigin.X, rightOrigin.Y, rightColumnTopZ - beamHeight / 2),
                columnLevel, Math.Max(leftColumnTopZ, rightColumnTopZ));
            // This is the fallback wall band, from the higher stud base up to the lower stud top
            // minus the beam height, i.e. below the lowest lintel bottom. It is used when there is
            // no lintel or the profile is not rebuilt.
            HeightRange wallRange = HeightRange.FromBaseAndTope(Math.Max(leftColumnBaseZ, rightColumnBaseZ), Math.Min(leftColumnTopZ, rightColumnTopZ) - beamHeight);
            // The lintel runs between the stud centres, with each end at its stud top minus half
            // the beam height. CreateStructuralBeam then shifts it so its top face reaches the
            // higher stud top. The regenerate puts the lintel into the model geometry before the
            // wall profile is rebuilt below.
            if (lintel != null) {
                local.BeamsCreated++;
                local.ElementIds.Add(lintel.Id);
                _doc.Regenerate();
            }

            // Muretes de relleno entre los montantes, hasta la cara inferior del dintel
            XYZ wallStart = leftOrigin + unitAxis * columnRadius;
            XYZ wallEnd = rightOrigin - unitAxis * columnRadius;
            double wallGap = wallStart.DistanceTo(wallEnd);

            // Si el dintel esta colocado, el perfil del murete se recalcula con el dintel ya en el modelo
            if (lintel != null) {
                // The profile is rebuilt between the wall ends with the lintel present, over the
                // full span of the stud bases and tops. A non-null result replaces the fallback
                // band.
                HeightRange snappedRange = SlopedWallBuilder.BuildProfiles(_doc, wallStart, wallEnd, Math.Min(leftColumnBaseZ, rightColumnBaseZ), Math.Max(leftColumnTopZ, rightColumnTopZ))
                    .OrderBy(r => r.BaseMin)
                    .FirstOrDefault();

                if (snappedRange != null) wallRange = snappedRange;
            }

            // A wall is created only when the gap meets the minimum length and the band has a
            // positive minimum height.
            if (wallGap >= _config.MinWallLengthFeet && wallRange.AlturaMin > 0) {
                Wall infillWall = SlopedWallBuilder.CreateWall(_doc, wallStart, wallEnd, wallRange, resolved.WallType.Id);
                if (infillWall != null) {
                    local.WallsCreated++;
                    local.ElementIds.Add(infillWall.Id);
                    // After the wall is placed, it is joined to the surrounding elements.
                    SlopedWallBuilder.JoinWallElements(_doc, infillWall);
                }
            }

            // The log converts stud bases and tops, the gap and the minimum wall height from feet
            // to millimetres.
            Logger.Info(
                string.Format(StringTable.GetString4877(),
                              portico.Column1Id, portico.Column2Id, leftColumnBaseZ * FEET_TO_MM, rightColumnBaseZ * FEET_TO_MM) +
                string.Format(StringTable.GetString4878(),
                              leftColumnTopZ * FEET_TO_MM, rightColumnTopZ * FEET_TO_MM, wallGap * FEET_TO_MM, wallRange.AlturaMin * FEET_TO_MM));

            return local;
        }

        /// <summary>
        /// Crea una columna estructural (StructuralType.Column) desde la base al tope
        /// indicados.
        /// </summary>
        FamilyInstance CreateStructuralColumn(FamilySymbol columnType, XYZ origen, Level level, double baseZ, double longitud, XYZ unitAxis) {
            // Returns null both for a missing type and for any exception, which is logged, so a
            // failed stud never aborts the frame.
            if (columnType == null) return null;
            try {
                FamilyInstance columna = _doc.Create.NewFamilyInstance(origen, columnType, level, StructuralType.Column);
                if (columna == null) return null;

                // Base and top are both tied to the same level, so the top offset is the base
                // offset plus the length. With a level at 0, baseZ 1 and length 9, the offsets are
                // 1 and 10.
                double baseOffset = baseZ - level.Elevation;
                columna.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)?.Set(level.Id);
                columna.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(level.Id);
                columna.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.Set(baseOffset);
                columna.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set(baseOffset + longitud);

                // Orientar la seccion segun el eje en planta
                double angulo = Math.Atan2(unitAxis.Y, unitAxis.X);
                if (Math.Abs(angulo) > 1e-6) {
                    ElementTransformUtils.RotateElement(_doc, columna.Id, Line.CreateBound(origen, origen + XYZ.BasisZ), angulo);
                }

                return columna;
            } catch (Exception ex) {
                Logger.Warning(StringTable.GetString4879() + ex.Message);
                return null;
            }
        }

        /// <summary>Crea la viga horizontal CFS entre los puntos dados y ajusta su cara superior a la cota indicada.</summary>
        FamilyInstance CreateStructuralBeam(FamilySymbol beamType, XYZ start, XYZ end, Level level, double beamTopZ) {
            if (beamType == null) return null;

            try {
                // The beam is placed along a bound line between the two points; the regenerate
                // below makes its bounding box reflect that placement.
                FamilyInstance viga = _doc.Create.NewFamilyInstance(Line.CreateBound(start, end), beamType, level, StructuralType.Beam);
                if (viga == null) return null;
                _doc.Regenerate();

                BoundingBoxXYZ box = viga.get_BoundingBox(null);
                if (box != null) {
                    // The difference between the target top and the current top of the box is
                    // added to both end elevations, so the beam moves vertically without tilting.
                    // With a target of 10 and a box top of 9.8, each end rises by 0.2.
                    double empuje = beamTopZ - box.Max.Z;
                    if (Math.Abs(empuje) > 0.001) {
                        foreach (BuiltInParameter bip in new[] {
                            BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION,
                            BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION })
                        {
                            Parameter p = viga.get_Parameter(bip);
                            // Missing or read-only end elevation parameters are skipped;
                            // differences within 0.001 ft are left as they are.
                            if (p != null && !p.IsReadOnly) p.Set(p.AsDouble() + empuje);
                        }
                    }
                }

                return viga;
            } catch (Exception ex) {
                Logger.Warning(StringTable.GetString4880() + ex.Message);
                return null;
            }
        }

        #endregion

        #region --- Calculos de geometria ---

        /// <summary>Ancho de la columna estructural en pies.</summary>
        double GetColumnWidth(FamilySymbol columnType) {
            // A null type returns the configured default without caching it.
            if (columnType == null) return _config.DefaultColumnWidthFeet;

            double cached;
            // Widths are cached by type id for the lifetime of this builder, so a type changed
            // during that time keeps its first measured width.
            if (_columnWidthCache.TryGetValue(columnType.Id, out cached)) return cached;

            // The fallbacks go in order: the built-in section width, then a parameter named "b",
            // then the larger plan extent of the symbol's box, then the configured default.
            // Whatever is chosen is cached, the default included.
            double width = GetTipicalDimension(columnType, BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH, "b") ??
                GetColumnBoundingSpan(columnType) ??
                _config.DefaultColumnWidthFeet;

            _columnWidthCache[columnType.Id] = width;
            return width;
        }

        /// <summary>Altura del dintel en pies leida del parametro nativo de la viga (mismo tratamiento que columnas).</summary>
        double GetBeamHeight(FamilySymbol beamType) {
            // Unlike the width, the height has no bounding-box fallback and no cache: it uses the
            // built-in section height, then "h", then the default.
            return beamType != null ?
                   GetTipicalDimension(beamType, BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT, "h") ??
                   _config.DefaultBeamHeightFeet :
                   _config.DefaultBeamHeightFeet;
        }

        /// <summary>Lee una dimension tipica de la seccion: parametro nativo y, de forma alternativa, el parametro por nombre. Null si no esta disponible.</summary>
        static double? GetTipicalDimension(FamilySymbol symbol, BuiltInParameter builtIn, string nombre) {
            try {
                // A missing parameter or a value of zero or less counts as absent, and the lookup
                // by name is tried next.
                double valor = symbol.get_Parameter(builtIn)?.AsDouble() ?? 0;
                if (valor > 0) return valor;

                valor = symbol.LookupParameter(nombre)?.AsDouble() ?? 0;
                if (valor > 0) return valor;
            } catch (Exception ex) {
                // Errors are logged and treated as no value, so the caller falls through to its
                // next source.
                Diagnostics2.ErrorLogger.LogException(StringTable.GetCachedString839(), StringTable.GetString4881(), ex);
            }
            return null;
        }

        /// <summary>Tamano horizontal predominante de la caja de una FamilySymbol.</summary>
        static double? GetColumnBoundingSpan(FamilySymbol symbol) {
            // The symbol may have no bounding box; then there is no span.
            BoundingBoxXYZ box = symbol.get_BoundingBox(null);
            if (box == null) return null;

            // The larger of the X and Y extents is used, so the result does not depend on how the
            // section is oriented in the family.
            double span = Math.Max(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y);
            return span > 0 ? span : (double?)null;
        }

        #endregion

        #region --- Validaciones ---

        /// <summary>Valida la entrada inicial.</summary>
        bool ValidateInput(PorticoParameters input, BuildResult result) {
            // Only null input and an empty or missing column selection are rejected here; the type
            // ids are checked after they are resolved.
            if (input == null) {
                result.SetFailure(Lang.Get("UI.warning.NoInput"));
                return false;
            }

            if (input.SelectedColumnIds == null || input.SelectedColumnIds.Count == 0) {
                result.SetFailure(Lang.Get("UI.warning.NoColumnsSelected"));
                return false;
            }

            return true;
        }

        /// <summary>Valida los tipos ya resueltos del motor (muros, columnas y vigas).</summary>
        bool ValidateResolvedInput(TypeSelection resolved, BuildResult result) {
            // The checks run in the order wall, column, beam, and the first missing type sets the
            // failure message.
            if (resolved.WallType == null) {
                result.SetFailure(Lang.Get("UI.error.NoWallTypeSelected"));
                return false;
            }

            if (resolved.ColumnType == null) {
                result.SetFailure(Lang.Get("UI.error.NoColumnTypeSelected"));
                return false;
            }

            if (resolved.BeamType == null) {
                result.SetFailure(Lang.Get("UI.error.NoGsSBeamTypeSelected"));
                return false;
            }

            return true;
        }

        /// <summary>Resuelve los tipos de los parametros de entrada a elementos del documento.</summary>
        TypeSelection ResolveInput(PorticoParameters input) {
            TypeSelection resolved = new TypeSelection();
            // The as casts give null when an id points to an element of another class, so a wrong
            // type ends up as null and is rejected by ValidateResolvedInput.
            resolved.WallType =  _doc.GetElement(input.WallTypeId) as WallType;
            resolved.ColumnType = _doc.GetElement(input.ColumnTypeId) as FamilySymbol;
            resolved.BeamType = _doc.GetElement(input.BeamTypeId) as FamilySymbol;
            return resolved;
        }

        #endregion
    }

    #region --- Tipos auxiliares ---

    /// <summary>
    /// Holds the three types resolved from PorticoParameters for one run and passes them from
    /// BuildPorticos to CreateClosureForPortico.
    /// </summary>
    internal class TypeSelection {
        public WallType WallType { get; set; }
        public FamilySymbol ColumnType { get; set; }

        public FamilySymbol BeamType { get; set; }
    }

    #endregion

    #region --- POCOs de resultados ---

    /// <summary>
    /// Resultado de la operación CFS (cierre de porticos).
    /// </summary>
    public class BuildResult {
        /// <summary>Indica si la operación fue exitosa.</summary>
        public bool Success { get; set; }

        /// <summary>Mensaje con el resultado o error.</summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>Número de porticos detectados.</summary>
        public int PorticosDetected { get; set; }

        /// <summary>Número de columnas de cierre creadas.</summary>
        public int ColumnsCreated { get; set; }

        /// <summary>Número de vigas de cierre creadas.</summary>
        public int BeamsCreated { get; set; }

        /// <summary>Número de muros de cierre creados.</summary>
        public int WallsCreated { get; set; }

        /// <summary>Número de porticos que ya tenian cierre y no se duplicaron.</summary>
        public int Existentes { get; set; }

        /// <summary>ElementIds de los elementos creados.</summary>
        public List<ElementId> CreatedElementIds { get; set; } = new List<ElementId>();

        /// <summary>Lista de errores encontrados durante la operación.</summary>
        public List<string> Errors { get; set; } = new List<string>();

        /// <summary>
        /// Only the flag and the message change; counts, created ids and errors are kept.
        /// </summary>
        public void SetFailure(string message) {
            Success = false;
            Message = message;
        }

        /// <summary>
        /// A factory for a failed result whose counts and lists are still empty.
        /// </summary>
        public static BuildResult Failure(string message) => new BuildResult { Success = false, Message = message };
    }

    /// <summary>
    /// Resultado de la creación de un portico cerrado (columnas, vigas y muros).
    /// </summary>
    internal class PorticoResult {
        /// <summary>Número de columnas de cierre creadas.</summary>
        public int ColumnsCreated { get; set; }

        /// <summary>Número de vigas de cierre creadas.</summary>
        public int BeamsCreated { get; set; }

        /// <summary>Número de muros de cierre creados.</summary>
        public int WallsCreated { get; set; }

        /// <summary>Número de porticos que ya tenian cierre y no se duplicaron.</summary>
        public int Existentes { get; set; }

        /// <summary>ElementIds de los elementos creados.</summary>
        public List<ElementId> ElementIds { get; set; } = new List<ElementId>();
    }

    #endregion
}
