/*
 * Measures a brick family by placing and deleting throwaway probe instances, decides whether
 * pieces run along X or Y, swaps in a tiltable copy of the family when the slab is too steep, and
 * places spacer blocks along joists and under temperature bars. LoadSymbolMeasures fixes the
 * order: it sets _anfitrion, then ReadLabelParameters sets the size parameter names, then
 * MeasureFamily and TestLengthAlongX use them and _medidasFamilia. Both placement methods build
 * one FamilyPlacer per run and return 0 when it is missing or cannot tilt on a steep slab. They
 * write parameters through _writer and clear the placer's reference planes in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.BrickEdges;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelmeBex.Models.Ladrillo;

namespace Addin.BrickPlacement
{
    public partial class BrickLayout
    {
        /// <summary>
        /// Lleva la caja al espacio del modelo: transforma sus 8 esquinas con el Transform
        /// de la caja y la reconstruye con Transform = Identidad.
        /// </summary>
        private BoundingBoxXYZ TransformBoundingBox(BoundingBoxXYZ caja)
        {
            // A null box gives null rather than throwing.
            if (caja == null) return null;
            // A box without a Transform is treated as already being in model space.
            Transform t = caja.Transform ?? Transform.Identity;
            XYZ min = caja.Min, max = caja.Max;
            // All eight corners are transformed because under a rotation any corner can become an
            // extreme; transforming only Min and Max would give a wrong box, e.g. a 90° turn about
            // Z maps (1,0,0) to (0,1,0).
            XYZ[] c = new XYZ[]
            {
                new XYZ(min.X, min.Y, min.Z), new XYZ(max.X, min.Y, min.Z),
                new XYZ(min.X, max.Y, min.Z), new XYZ(max.X, max.Y, min.Z),
                new XYZ(min.X, min.Y, max.Z), new XYZ(max.X, min.Y, max.Z),
                new XYZ(min.X, max.Y, max.Z), new XYZ(max.X, max.Y, max.Z),
            };
            // Bounds start at the infinities so the first transformed corner sets every one of
            // them.
            double minX = double.PositiveInfinity, minY = minX, minZ = minX;
            double maxX = double.NegativeInfinity, maxY = maxX, maxZ = maxX;
            foreach (XYZ k in c)
            {
                XYZ p = t.OfPoint(k);
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Z < minZ) minZ = p.Z;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
                if (p.Z > maxZ) maxZ = p.Z;
            }
            // The result is axis-aligned in model space, so for a rotated box it can be larger
            // than the original.
            BoundingBoxXYZ resultado = new BoundingBoxXYZ
            {
                Transform = Transform.Identity,
                Min = new XYZ(minX, minY, minZ),
                Max = new XYZ(maxX, maxY, maxZ),
            };
            return resultado;
        }

        /// <summary>Piezas aligeradas ya definidas.</summary>
        public int GetPieceCount() => _malla?.Piezas.Count ?? 0;

        /// <summary>
        /// Coloca los dados de recubrimiento a lo largo de cada tramo con dados, a la separación configurada.
        /// </summary>
        private int PlaceCoveredDowels()
        {
            // With no spacer type or no spans there is nothing to place, and no placer is created.
            if (_simboloDado == null || _tramosConDados.Count == 0) return 0;
            double lado = _params.DadoLado;
            double alto = _params.Cover;
            // Sizes are configured in meters and converted to feet for the model.
            double anchoPie = lado * METERS_TO_FEET, altoPie = alto * METERS_TO_FEET;
            FamilyPlacer colocador = FamilyPlacer.CreateAt(_doc, _simboloDado, _level, XYZ.Zero,
                new XYZ(anchoPie, anchoPie, altoPie));
            // When the slab normal's Z is at or below NORMAL_PLANA the block must tilt, so a
            // placer that cannot tilt is rejected with a warning and 0 is returned.
            if (colocador == null || (_slabNormal.Z <= NORMAL_PLANA && !colocador.PuedeInclinar))
            {
                Logger2.LogWarning(StringTable.GetString5365() + _simboloDado.FamilyName + StringTable.GetString5366(), null); return 0;
            }
            // One volume is computed from side and height, scaled by a fixed factor, and written
            // unchanged on every block.
            double volumen = DadoRecubrimiento.Volumen(lado, alto) * 35.31466672148858;
            string comentario = StringTable.GetString5394() + CladdingDadoFamily.BuildDimensionKey(lado, alto)
                + (_params.DadoAlambre ? StringTable.GetString5395() : StringTable.DecodedString195());
            // Normal Z is clamped to at least 0.5 so the division at the insert point stays
            // bounded; e.g. Z = 0.3 is treated as 0.5, doubling cruceZ instead of more than
            // tripling it.
            double normalZ = Math.Max(0.5, _slabNormal.Z);
            // cruceZ is cover plus half the positive bar diameter, in feet.
            double cruceZ = (_params.Cover + _params.PositiveDiameter / 2.0) * METERS_TO_FEET;

            int colocados = 0;
            try
            {
                foreach (var (h, detallesEnV, sIni, sFin) in _tramosConDados)
                {
                    // Positions come in meters along the span, at the configured spacing, and are
                    // converted to feet just below.
                    foreach (double s in DadoRecubrimiento.Posiciones(detallesEnV, sIni, sFin, _params.DadoSeparacion))
                    {
                        // Checked once per block so a long run can stop between placements; the
                        // finally still clears the reference planes.
                        _cancellationToken.ThrowIfCancellationRequested();
                        XYZ posLocal = PointAlongJoist(s * METERS_TO_FEET, h);
                        // Z starts at the slab underside (top minus thickness) and is raised by
                        // cruceZ / normalZ; the placement then steps back cruceZ along the normal,
                        // so on a flat slab with normal (0,0,1) the two cancel and the block sits
                        // on the underside.
                        XYZ insert = new XYZ(posLocal.X, posLocal.Y,
                            SlabTopAt(posLocal.X, posLocal.Y) - _slabThickness + cruceZ / normalZ);

                        var instancia = colocador.PlaceInstance(
                            insert - _slabNormal.Normalize() * cruceZ, _direccion, _slabNormal);
                        // A failed placement is skipped and not counted.
                        if (instancia == null) continue;

                        _writer.WriteParameters(instancia, anchoPie, anchoPie, altoPie,
                            volumen, comentario, StringTable.GetString5396(),
                            StringTable.GetString5397());
                        colocados++;
                    }
                }
            }
            finally
            {
                // Runs on success, cancellation or any exception.
                colocador.ClearReferencePlanes();
            }

            // The summary reports placed blocks, block size, spacing and the number of spans.
            Logger2.LogInfo(string.Format(StringTable.GetString5398(), colocados, CladdingDadoFamily.BuildDimensionKey(lado, alto), _params.DadoSeparacion)
                + string.Format(StringTable.GetString5399(), _tramosConDados.Count)
                + (_params.DadoAlambre ? StringTable.GetString5400() : StringTable.GetCachedString1038()));
            return colocados;
        }

        /// <summary>Alto del dado bajo las barras de temperatura.</summary>
        private double ComputeTemperatureDowelHeight() =>
            DadoRecubrimiento.AltoBajoTemperatura(
                _slabThickness * FEET_TO_METERS * Math.Max(0.5, _slabNormal.Z),
                _params.BrickHeight, _params.Cover,
                Math.Max(_params.BastonDiameter, _params.BalancinDiameter),
                _params.TemperatureDiameter);

        /// <summary>
        /// Coloca los dados bajo las barras de temperatura, en los cruces de cada línea con
        /// las piezas ya creadas, eligiendo líneas y cruces a la separación configurada.
        /// </summary>
        private int PlaceTemperatureDowels()
        {
            // The margin set on this context drives both the HasMinimumSize filter and the
            // crossing test below.
            var margenes = new MarginContext();
            // Besides a type and lines, both the mesh and existing pieces are needed, since blocks
            // go only where lines cross pieces.
            if (_simboloDadoTemperatura == null || _malla == null || _temperaturasConDados.Count == 0 || _piezaDe.Count == 0) return 0;
            double lado = _params.DadoLado;
            // Height comes from _altoDadoTemperatura rather than the cover used for joist blocks.
            double alto = _altoDadoTemperatura;
            double anchoPie = lado * METERS_TO_FEET, altoPie = alto * METERS_TO_FEET;
            FamilyPlacer colocador = FamilyPlacer.CreateAt(_doc, _simboloDadoTemperatura, _level, XYZ.Zero,
                new XYZ(anchoPie, anchoPie, altoPie));
            if (colocador == null || (_slabNormal.Z <= NORMAL_PLANA && !colocador.PuedeInclinar))
            {
                Logger2.LogWarning(StringTable.GetString5365() + _simboloDadoTemperatura.FamilyName + StringTable.GetString5366(), null); return 0;
            }

            // Margin is half the block side plus TOQUE_APOYO, in feet; a crossing closer than this
            // to a piece's S ends is rejected so the whole block rests on the piece.
            margenes.margen = (lado / 2.0 + TOQUE_APOYO) * METERS_TO_FEET;
            List<PiezaAligerante> piezas = _piezaDe.Values.Where(margenes.HasMinimumSize).ToList();

            // Cada línea de temperatura, con sus cruces sobre las piezas (avance en la línea, S, T).
            var lineas = new List<(double Eje, List<(double Avance, double S, double T)> Cruces)>();
            // Lines are sorted by axis value so the indices returned by Elegir at the next step
            // follow increasing Eje.
            foreach (var (eje, desde, hasta) in _temperaturasConDados.OrderBy(t => t.Item1))
            {
                XYZ inicio = PointAlongJoist(eje, desde * METERS_TO_FEET);
                XYZ fin = PointAlongJoist(eje, hasta * METERS_TO_FEET);
                // Both endpoints are mapped into the mesh's S,T plane, where each piece has S
                // bounds and a middle T.
                var (sInicio, tInicio) = _malla.EnPlano(inicio.X, inicio.Y);
                var (sFin, tFin) = _malla.EnPlano(fin.X, fin.Y);
                // A line with no change in T never reaches a piece's middle T; skipping it also
                // avoids dividing by zero in the fraction below.
                if (Math.Abs(tFin - tInicio) < 1e-9) continue;

                var cruces = new List<(double Avance, double S, double T)>();
                foreach (PiezaAligerante pieza in piezas)
                {
                    // f is the fraction along the line where T equals the piece's middle T; e.g.
                    // tInicio 0, tFin 4, TMedio 1 gives f = 0.25, and values outside 0..1 fall
                    // beyond the line's ends.
                    double f = (pieza.TMedio - tInicio) / (tFin - tInicio);
                    if (f < 0.0 || f > 1.0) continue;
                    // S is interpolated linearly, so the line is taken as straight in S,T.
                    double s = sInicio + f * (sFin - sInicio);
                    if (s < pieza.S0 + margenes.margen || s > pieza.S1 - margenes.margen) continue;
                    // Avance is measured along the line in the same units as desde and hasta.
                    cruces.Add((desde + f * (hasta - desde), s, pieza.TMedio));
                }
                // Crossings are sorted by advance so Elegir sees increasing positions; lines with
                // no crossings are dropped and do not count in lineas.Count.
                if (cruces.Count > 0) lineas.Add((eje, cruces.OrderBy(c => c.Avance).ToList()));
            }

            double volumen = DadoRecubrimiento.Volumen(lado, alto) * 35.31466672148858;
            string comentario = StringTable.GetString5394() + CladdingDadoFamily.BuildDimensionKey(lado, alto) + StringTable.GetString5401()
                + (_params.DadoAlambre ? StringTable.GetString5395() : StringTable.DecodedString195());
            // Mesh points are offset by the mesh height Alto along the mesh normal.
            XYZ elevacion = ToXyz(_malla.Normal) * _malla.Alto;
            double separacion = _params.DadoSeparacion;
            int colocados = 0;
            int lineasUsadas = 0;
            try
            {
                // The same spacing picks which lines are used and, within each line, which
                // crossings get a block.
                List<int> elegidas = DadoRecubrimiento.Elegir(lineas.Select(l => l.Eje).ToList(), separacion * METERS_TO_FEET);
                foreach (int indice in elegidas)
                {
                    var puntos = lineas[indice].Cruces;
                    // Counts every chosen line, even one where no block ends up placed.
                    lineasUsadas++;
                    foreach (int k in DadoRecubrimiento.Elegir(puntos.Select(p => p.Avance).ToList(), separacion))
                    {
                        _cancellationToken.ThrowIfCancellationRequested();
                        XYZ punto = ToXyz(_malla.Punto(puntos[k].S, puntos[k].T)) + elevacion;
                        // Oriented along _transversal, not the _direccion used for joist blocks.
                        var instancia = colocador.PlaceInstance(punto, _transversal, _slabNormal);
                        if (instancia == null) continue;

                        _writer.WriteParameters(instancia, anchoPie, anchoPie, altoPie,
                            volumen, comentario, StringTable.GetString5396(),
                            StringTable.GetString5397());
                        colocados++;
                    }
                }
            }
            finally
            {
                // Reference planes are cleared however the loop ends.
                colocador.ClearReferencePlanes();
            }

            Logger2.LogInfo(string.Format(StringTable.GetString5402(), colocados, CladdingDadoFamily.BuildDimensionKey(lado, alto))
                + string.Format(StringTable.GetString5403(), lineasUsadas, lineas.Count, separacion));
            return colocados;
        }

        /// <summary>
        /// Altura de la pieza: la medida en Z de la familia o, si no hay familia medida, la de la malla.
        /// </summary>
        private double _alturaPieza => _simbolo != null && _medidasFamilia.Z > TOLERANCE
            ? _medidasFamilia.Z : (_malla?.Alto ?? 0);

        /// <summary>
        /// ¿El vacío corta la losa? Siempre sin familia; con familia, sólo si no es anfitriona
        /// y la familia permite el corte con vacíos.
        /// </summary>
        private bool CortaConVacio => _simbolo == null || (!_anfitrion && _cortaVacioFamilia);

        /// <summary>
        /// Without a family type the tipo name is used; otherwise the family name, with the same
        /// text EnsureInclinableFamily appends to tiltable copies replaced, is joined to the type
        /// name.
        /// </summary>
        private string BuildSymbolName() =>
            _simbolo == null ? _tipo.Nombre :
            _simbolo.FamilyName.Replace(StringTable.GetString5379(), StringTable.DecodedString195()) + StringTable.GetString781() + _simbolo.Name;

        /// <summary>¿La normal de la losa es demasiado inclinada para la colocación alineada?</summary>
        private bool NecesitaInclinar => _slabNormal.Z <= NORMAL_PLANA;

        /// <summary>
        /// Si la losa obliga a inclinar y la familia no lo permite, sustituye el tipo por el de
        /// su familia paralela inclinable, que se crea a partir de una copia editada de la
        /// familia si aún no existe. En cualquier otro caso deja la elección intacta.
        /// </summary>
        private void EnsureInclinableFamily(PlacementReport informe)
        {
            // With no chosen type there is no family to check.
            Family familia = _simbolo?.Family;
            // Acts only when the slab needs tilting and the current family cannot tilt.
            if (familia == null || !NecesitaInclinar || FamilyPlacer.CanFamilyTilt(familia)) return;
            // Only one-level-based or work-plane-based families are converted; hosted and other
            // types stay as they are.
            if (familia.FamilyPlacementType != FamilyPlacementType.OneLevelBased && familia.FamilyPlacementType != FamilyPlacementType.WorkPlaneBased) return;
            // The tiltable copy is named after the family plus a fixed suffix, so a copy loaded
            // earlier is found and reused.
            string familiaPar = familia.Name + StringTable.GetString5379();
            // FindFamilySymbol falls back to the copy's first type when no type of the same name
            // exists.
            if (FindFamilySymbol(familiaPar, _simbolo.Name) is FamilySymbol par) { _simbolo = par; return; }
            // A family that cannot be edited is left in place and a warning is added to the
            // report.
            if (!familia.IsEditable) { informe.Avisos.Add(StringTable.GetString5367() + familia.Name + StringTable.GetString5404()); return; }
            // The edited copy is written to the temp folder and deleted in the finally block.
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), familiaPar + StringTable.GetString602());
            Document doc = null;
            try
            {
                // EditFamily opens a separate family document; the edits below change that
                // document, not the project.
                doc = _doc.EditFamily(familia);
                using (Transaction t = new Transaction(doc, StringTable.GetString5405()))
                {
                    t.Start();
                    // Work-plane-based is turned on and always-vertical turned off, each only when
                    // the parameter exists and is writable.
                    Parameter planoTrabajo = doc.OwnerFamily.get_Parameter(BuiltInParameter.FAMILY_WORK_PLANE_BASED);
                    if (planoTrabajo != null && !planoTrabajo.IsReadOnly) planoTrabajo.Set(1);
                    Parameter siempreVertical = doc.OwnerFamily.get_Parameter(BuiltInParameter.FAMILY_ALWAYS_VERTICAL);
                    if (siempreVertical != null && !siempreVertical.IsReadOnly) siempreVertical.Set(0);
                    t.Commit();
                }
                // Overwrite is allowed so a leftover file with the same name does not make the
                // save fail.
                doc.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });
                // doc is cleared after closing so the finally block does not close it a second
                // time.
                doc.Close(false); doc = null;
                // The saved copy is loaded into the project inside its own transaction.
                using (Transaction t = new Transaction(_doc, StringTable.GetString5406())) { t.Start(); _doc.LoadFamily(path, new FamilyLoadHandler(), out _); t.Commit(); }
                // The copy is taken only if it is found and can really tilt; otherwise a warning
                // is logged and the original type stays.
                FamilySymbol cargado = FindFamilySymbol(familiaPar, _simbolo.Name);
                if (cargado != null && FamilyPlacer.CanFamilyTilt(cargado.Family)) { Logger2.LogInfo(StringTable.GetString5407() + familia.Name + StringTable.GetString5408() + familiaPar + StringTable.GetString5409()); _simbolo = cargado; }
                else Logger2.LogWarning(StringTable.GetString5410() + familiaPar + StringTable.GetString5411(), null);
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported, and _simbolo keeps the original type.
                Logger2.LogWarning(StringTable.GetString5412() + familia.Name + StringTable.GetString5413() + ex.Message, null);
                informe.Avisos.Add(StringTable.GetString5367() + familia.Name + StringTable.GetString5414() + ex.Message + StringTable.GetString5415());
            }
            finally
            {
                // Closing and deleting the temp file each have their own try, so a failure in one
                // does not skip the other.
                try { doc?.Close(false); } catch (Exception exc) { Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString258(), StringTable.GetString5416(), exc); }
                try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); } catch (Exception exc) { Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString258(), StringTable.GetString5416(), exc); }
            }
        }

        /// <summary>
        /// Busca un tipo de la familia dada, preferentemente con el nombre dado; si no lo hay,
        /// el primero de esa familia.
        /// </summary>
        private FamilySymbol FindFamilySymbol(string familia, string tipo)
        {
            // Matches family names exactly across every family type in the project.
            var candidatos = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => s.Family != null && s.Family.Name == familia).ToList();
            // Prefers the requested type name, then the family's first type, and returns null when
            // the family has none.
            return candidatos.FirstOrDefault(s => s.Name == tipo) ?? candidatos.FirstOrDefault();
        }

        /// <summary>
        /// Activa el tipo, mide la huella de la familia y decide hacia qué eje se alinean las piezas.
        /// </summary>
        private void LoadSymbolMeasures(PlacementReport informe)
        {
            // Sólo un tipo activado ofrece geometría que medir: se activa antes de medirlo.
            var inicial = _simbolo;
            if (!inicial.IsActive)
            {
                inicial.Activate();
                // Regenerating makes the newly activated type's geometry available for measuring.
                _doc.Regenerate();
            }

            var familia = inicial.Family;
            var placement = familia?.FamilyPlacementType;
            // Hosted one-level families are placed on the slab itself; the probe instances follow
            // the same rule.
            _anfitrion = placement == FamilyPlacementType.OneLevelBasedHosted;
            // Any other placement type, or a missing family, stops measuring with an exception.
            if (!_anfitrion && placement != FamilyPlacementType.OneLevelBased && placement != FamilyPlacementType.WorkPlaneBased)
                throw new InvalidOperationException(string.Format(StringTable.GetString5417(), inicial.FamilyName, placement));
            // El corte con el vacío es una propiedad de FAMILIA, idéntica para todos sus tipos.
            _cortaVacioFamilia = familia?.get_Parameter(BuiltInParameter.FAMILY_ALLOW_CUT_WITH_VOIDS)?.AsInteger() == 1;

            // Runs before MeasureFamily because it decides whether sizes are set on the instance
            // or on a duplicated type.
            ReadLabelParameters(inicial);
            // The nominal measure uses no size overrides.
            _nominal = MeasureFamily(inicial, null, null);
            _medidasFamilia = _nominal.Medidas;
            // ¿Las piezas se alinean con X o con Y? Lo decide la prueba con un largo menor o,
            // si no concluye, la dimensión de la huella más próxima al largo del ladrillo.
            double longitud = _params.BrickLength * METERS_TO_FEET;
            // Fallback example: a footprint of 1.0 × 0.4 ft against a length of 0.98 ft puts X
            // closer, so pieces align with X.
            _familiaEnX = TestLengthAlongX(inicial, longitud)
                          ?? Math.Abs(_medidasFamilia.X - longitud) <= Math.Abs(_medidasFamilia.Y - longitud);
            // Warns when a non-hosted family must tilt but its placer is missing or cannot tilt.
            if (!_anfitrion && NecesitaInclinar && _nominal.Colocador?.PuedeInclinar != true)
                informe.Avisos.Add(StringTable.DecodedString221() + inicial.FamilyName + StringTable.GetString5418());
            string medida = _medidaEnEjemplar ? StringTable.GetString5425() : StringTable.GetCachedString912();
            string colocacion = _anfitrion ? StringTable.GetString5423() : NecesitaInclinar ? StringTable.GetString5422() : StringTable.GetString5421();
            // Sizes are logged in centimeters: feet to meters, then times 100.
            Logger2.LogInfo(string.Format(StringTable.GetString5419(), _medidasFamilia.X * FEET_TO_METERS * 100, _medidasFamilia.Y * FEET_TO_METERS * 100)
                + string.Format(StringTable.GetString5420(), _medidasFamilia.Z * FEET_TO_METERS * 100, _familiaEnX ? StringTable.GetString5318() : StringTable.GetString5317())
                + colocacion + StringTable.GetString5424() + (_parLargo ?? StringTable.GetString564())
                + StringTable.DecodedString359() + (_parAncho ?? StringTable.GetString564())
                + StringTable.GetStringSlot3128() + medida);
        }

        /// <summary>
        /// Returns true when the X footprint reacts to the shorter length, false when Y does, and
        /// null when undecided or on failure.
        /// </summary>
        private bool? TestLengthAlongX(FamilySymbol simbolo, double longitud)
        {
            // Se instala un ejemplar de prueba con un largo menor para ver qué eje de la huella
            // cambia; la variante se borra al final, sea cual sea el resultado.
            if (_parLargo == null) return null;

            FamilySymbol comparativo = null;
            try
            {
                var instalar = simbolo;
                // When the sizes are type parameters, a throwaway duplicate with a unique Guid
                // name takes the change so the chosen type is never altered; with instance
                // parameters MeasureFamily sets the value on the probe itself.
                if (!_medidaEnEjemplar)
                {
                    comparativo = (FamilySymbol)simbolo.Duplicate(string.Format(StringTable.GetString5426(), Guid.NewGuid()));
                    // The trial length is 60% of the brick length.
                    comparativo.LookupParameter(_parLargo)?.Set(longitud * 0.6);
                    // El prototipo del que viene la variante no tiene por qué estar activado.
                    if (!comparativo.IsActive) comparativo.Activate();
                    instalar = comparativo;
                }
                // preparar is false so no placer is built for this trial.
                var m = MeasureFamily(instalar, longitud * 0.6, null, false);

                // Each axis is compared with the nominal footprint; e.g. dx = 0.4 ft and dy = 0
                // means X follows the length.
                double dx = Math.Abs(m.Medidas.X - _medidasFamilia.X), dy = Math.Abs(m.Medidas.Y - _medidasFamilia.Y);
                // Si la huella apenas cambia, la prueba no decide.
                return Math.Max(dx, dy) < 2e-3 ? (bool?)null : dx > dy;
            }
            catch (Exception ex)
            {
                // Any failure makes the test inconclusive so the caller falls back to comparing
                // the footprint.
                Logger2.LogDebug(StringTable.GetString5427() + simbolo.FamilyName + StringTable.DecodedString368() + ex.Message);
                return null;
            }
            finally
            {
                if (comparativo != null) { 
                    try 
                    { 
                        // The duplicate type is removed whether the test succeeded or not.
                        _doc.Delete(comparativo.Id); 
                    }
                    catch (Exception ex)
                    {
                        Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString258(), StringTable.GetString5428(), ex);
                    }
                }
            }
        }
        /// <summary>
        /// Busca los parámetros de largo y ancho de la pieza: primero en un ejemplar de prueba
        /// y, si el ejemplar no los ofrece, en el tipo.
        /// </summary>
        private void ReadLabelParameters(FamilySymbol simbolo)
        {
            // Candidate names for the length parameter; the next line lists those for the width.
            string[] codigos = new[] { StringTable.GetString5369(), StringTable.GetString5429(), StringTable.GetString5430() };
            string[] codigosCanto = new[] { StringTable.GetString5105(), StringTable.GetString5104() };

            // The probe exists only to read parameters and is deleted in finally even if the
            // lookup throws.
            var instancia = CreateProbeInstance(simbolo);
            try
            {
                _parLargo = GetParameterText(instancia, codigos);
                _parAncho = GetParameterText(instancia, codigosCanto);
                // Sizes count as instance parameters if either name is found on the instance.
                _medidaEnEjemplar = _parLargo != null || _parAncho != null;
            }
            finally
            {
                _doc.Delete(instancia.Id);
            }
            // Si el ejemplar no los ofrece, se buscan en el tipo.
            if (_medidaEnEjemplar) return;
            // Type-level lookup; both names may still end up null.
            _parLargo = GetParameterText(simbolo, codigos);
            _parAncho = GetParameterText(simbolo, codigosCanto);
        }

        private FamilyInstance CreateProbeInstance(FamilySymbol simbolo)
        {
            try
            {
                if (_anfitrion)
                {
                    // A hosted probe needs the slab as host, so it goes at the middle of the first
                    // piece, or the mesh point (0,0) when there are no pieces, at the slab top.
                    var p = _malla.Piezas.FirstOrDefault();
                    XYZ localCol = ToXyz(_malla.Punto(p?.SMedio ?? 0, p?.TMedio ?? 0));
                    return _doc.Create.NewFamilyInstance(
                        new XYZ(localCol.X, localCol.Y, SlabTopAt(localCol.X, localCol.Y)),
                        simbolo, _slab, _level, StructuralType.NonStructural);
                }
                // Non-hosted probes go at the origin on the level.
                return _doc.Create.NewFamilyInstance(
                    XYZ.Zero, simbolo, _level, StructuralType.NonStructural);
            }
            catch (Exception ex)
            {
                // Any creation failure is rethrown with the family name, keeping the original
                // exception as inner.
                throw new InvalidOperationException(StringTable.GetString5365() + simbolo.FamilyName + StringTable.DecodedString368() + ex.Message, ex);
            }
        }
        /// <summary>
        /// Mide la forma real de un tipo a partir de las aristas de sus sólidos, en el sistema
        /// local del ejemplar de prueba.
        /// </summary>
        private BrickVariant MeasureFamily(FamilySymbol simbolo, double? anchoMetros, double? altoMetros, bool preparar = true)
        {
            var instancia = CreateProbeInstance(simbolo);
            // Overrides are set on the probe only for instance parameters; for type parameters the
            // caller passes an already changed type.
            if (_medidaEnEjemplar)
            {
                if (anchoMetros.HasValue && _parLargo != null)
                    instancia.LookupParameter(_parLargo)?.Set(anchoMetros.Value);
                if (altoMetros.HasValue && _parAncho != null)
                    instancia.LookupParameter(_parAncho)?.Set(altoMetros.Value);
            }
            // Regenerating applies the new sizes before the geometry is read.
            _doc.Regenerate();

            // The inverse transform brings the solids into the probe's own frame, so the measures
            // do not depend on where or how it was placed.
            var inv = instancia.GetTransform().Inverse;
            var solidos = EnumerateSolids(instancia)
                .Select(s => SolidUtils.CreateTransformed(s, inv)).ToList();
            // The probe is deleted as soon as its solids are copied; the transformed copies stay
            // usable.
            _doc.Delete(instancia.Id);

            // A type with no solid geometry cannot be measured and stops with an exception.
            if (solidos.Count == 0)
                throw new InvalidOperationException(StringTable.GetString5367() + simbolo.FamilyName + StringTable.GetString5431());

            double xmin = double.MaxValue, xmax = double.MinValue, ymin = double.MaxValue, ymax = double.MinValue, zmin = double.MaxValue, zmax = double.MinValue;
            foreach (var solido in solidos)
                foreach (Edge arista in solido.Edges)
                    foreach (var p in arista.Tessellate())
                    {
                        xmin = Math.Min(xmin, p.X); xmax = Math.Max(xmax, p.X);
                        ymin = Math.Min(ymin, p.Y); ymax = Math.Max(ymax, p.Y);
                        zmin = Math.Min(zmin, p.Z); zmax = Math.Max(zmax, p.Z);
                    }

            // Centro is the midpoint of the extents in the probe's local frame, and Medidas the
            // extents themselves.
            var nominal = new BrickVariant
            {
                Simbolo = simbolo,
                Centro = new XYZ((xmin + xmax) / 2, (ymin + ymax) / 2, (zmin + zmax) / 2),
                Medidas = new XYZ(xmax - xmin, ymax - ymin, zmax - zmin),
                Volumen = solidos.Sum(s => s.Volume),
            };
            // A placer is built only for non-hosted families and only when preparar is true.
            if (!_anfitrion && preparar)
                nominal.Colocador = FamilyPlacer.CreateAt(_doc, simbolo, _level, nominal.Centro, nominal.Medidas);
            return nominal;
        }
    }
}
