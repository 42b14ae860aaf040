/*
 * Turns package entries into native Revit elements: straight MEP runs, family instances (loading
 * missing families from library folders), and rooms or spaces. It then checks what was created
 * against the source. `_creados` maps each source id to the element made for it. Hosted instances
 * look their host up there, so hosts must be created first. Entries in `_comoForma` are never used
 * as hosts and never checked. The `result` counters rise as elements are created and fall when
 * `Comprobar` deletes elements. `Comprobar` must run after all creation, because it deletes and
 * unregisters every element that still differs from its source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;

namespace MelmeBex.Commands.PuenteVersiones
{
    internal sealed partial class PuenteImportador
    {
        /// <summary>
        /// Builds a pipe, duct, cable tray or conduit between the two points of the entry's curve,
        /// on the entry's level. It returns null for any other class, a missing type or system, or
        /// a missing level. Only a non-null result is counted in `result.Nativos`.
        /// </summary>
        private Element CrearMep(ElementoDto e)
        {
            // Only curves whose kind code is "L" are handled, and only their first two points are
            // read.
            if ((e.Curva == null) || (e.Curva.Kind != "L"))
            {
                return null;
            }

            ElementId nivel = Nivel(e);
            if (nivel == ElementId.InvalidElementId)
            {
                return null;
            }

            // Both points go straight to the API create calls, so a two-point curve is the minimum
            // this needs.
            XYZ a = PuenteGeometria.ToXyz(e.Curva.Points[0]);
            XYZ b = PuenteGeometria.ToXyz(e.Curva.Points[1]);
            Element el = null;
            switch (e.Clase)
            {
                case "Pipe":
                {
                    PipeType tipoDeTubria = TipoNativo<PipeType>(e, null);
                    PipingSystemType sistemaDeTubería = PorNombre<PipingSystemType>(e.Sistema);
                    // Pipes and ducts need both a type and a system. Breaking here leaves `el`
                    // null, so nothing is counted and null is returned.
                    if ((tipoDeTubria == null) || (sistemaDeTubería == null))
                    {
                        break;
                    }

                    el = Pipe.Create(_doc, sistemaDeTubería.Id, tipoDeTubria.Id, nivel, a, b);
                    break;
                }
                case "Duct":
                {
                    // A duct counts as round only when it has a diameter and no width. For
                    // example, Diametro 0.5 with Ancho 0 picks a round type, while Ancho 0.3 picks
                    // a rectangular one.
                    bool redondo = e.Diametro > 0.0 && e.Ancho <= 0.0;
                    DuctType tipoDequiducto = TipoNativo<DuctType>(e, t => t.Shape == (redondo ? ConnectorProfileType.Round : ConnectorProfileType.Rectangular));
                    MechanicalSystemType sistemaMecánico = PorNombre<MechanicalSystemType>(e.Sistema);
                    if ((tipoDequiducto == null) || (sistemaMecánico == null))
                    {
                        break;
                    }

                    el = Duct.Create(_doc, sistemaMecánico.Id, tipoDequiducto.Id, nivel, a, b);
                    break;
                }
                case "CableTray":
                {
                    CableTrayType tipoDeBandejaDeCables = TipoNativo<CableTrayType>(e, null);
                    if (tipoDeBandejaDeCables == null)
                    {
                        return null;
                    }

                    el = CableTray.Create(_doc, tipoDeBandejaDeCables.Id, a, b, nivel);
                    break;
                }
                case "Conduit":
                {
                    ConduitType tipoDecanalización = TipoNativo<ConduitType>(e, null);
                    if (tipoDecanalización == null)
                    {
                        return null;
                    }

                    el = Conduit.Create(_doc, tipoDecanalización.Id, a, b, nivel);
                    break;
                }
            }

            // A class that matches no case also ends here with `el` null, so it is not counted.
            if (el != null)
            {
                result.Nativos++;
            }

            return el;
        }
        /// <summary>
        /// Returns the element of class `T` whose name matches exactly. A null name or no match
        /// falls back to the first element of that class, so null comes back only when the document
        /// has none. The document is collected again on every call.
        /// </summary>
        private T PorNombre<T>(string nombre) where T : Element
        {
            List<T> tiposDelModelo = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>().ToList();
            T el = tiposDelModelo.FirstOrDefault((T x) => (nombre != null) && (x.Name == nombre));
            if (el == null)
            {
                el = tiposDelModelo.FirstOrDefault();
            }

            return el;
        }
        /// <summary>
        /// Places an instance of the entry's family type, either along the entry's curve or at its
        /// point. For point placement it then sets column heights, rotation, flips and any tilted
        /// orientation. An entry with neither a curve nor a point returns null and is not counted.
        /// </summary>
        private Element CrearFamilia(ElementoDto e)
        {
            if (!_tipos.TryGetValue(e.TipoId, out TipoDto tipoDelModelo) || string.IsNullOrEmpty(tipoDelModelo.Familia))
            {
                return null;
            }

            FamilySymbol simboloDeFamilia = Simbolo(tipoDelModelo);
            if (simboloDeFamilia == null)
            {
                return null;
            }

            // A symbol has to be active before it can be placed, and the regeneration makes the
            // activation take effect before `NewFamilyInstance`.
            if (!simboloDeFamilia.IsActive)
            {
                simboloDeFamilia.Activate();
                _doc.Regenerate();
            }

            // The level may come back null here. Point placement then uses the overloads without a
            // level, but curve placement gives up.
            ElementId nivel = Nivel(e);
            Level level = _doc.GetElement(nivel) as Level;
            StructuralType estructural = (StructuralType)e.Estructural;
            FamilyInstance fi = null;
            if (e.Curva != null)
            {
                Curve curve = PuenteGeometria.Curvas(e.Curva).FirstOrDefault();
                if (curve == null || level == null)
                {
                    return null;
                }

                fi = _doc.Create.NewFamilyInstance(curve, simboloDeFamilia, level, estructural);
            }
            else if (e.Punto != null)
            {
                XYZ punto = PuenteGeometria.ToXyz(e.Punto);
                Element huesped = null;
                // A hosted entry is placed only once its host is in `_creados` and was not created
                // as a shape. Otherwise it is skipped rather than placed without a host.
                if (e.AnfitrionId >= 0)
                {
                    if (!_creados.TryGetValue(e.AnfitrionId, out ElementId elementIda) || _comoForma.Contains(e.AnfitrionId))
                    {
                        return null;
                    }

                    huesped = _doc.GetElement(elementIda);
                }

                // One of four overloads is chosen, by whether a host and a level exist.
                fi = ((huesped != null) ? ((level != null) ? _doc.Create.NewFamilyInstance(punto, simboloDeFamilia, huesped, level, estructural) : _doc.Create.NewFamilyInstance(punto, simboloDeFamilia, huesped, estructural)) : ((level != null) ? _doc.Create.NewFamilyInstance(punto, simboloDeFamilia, level, estructural) : _doc.Create.NewFamilyInstance(punto, simboloDeFamilia, estructural)));
                AlturaPilar(fi, e);
                if (fi.Location is LocationPoint LocationPoint)
                {
                    // The instance is turned about a vertical axis through its insertion point by
                    // the gap between the source angle and the placed angle. For example, source
                    // 1.5708 and placed 0 give a 1.5708 rad turn, and gaps under 1e-6 are skipped.
                    double angulo = e.Rotacion - LocationPoint.Rotation;
                    if (Math.Abs(angulo) > 1E-06)
                    {
                        ElementTransformUtils.RotateElement(_doc, fi.Id, Line.CreateBound(LocationPoint.Point, LocationPoint.Point + XYZ.BasisZ), angulo);
                    }
                }

                // Flips are applied only where the placed state differs from the source and the
                // family allows that flip.
                if ((fi.HandFlipped != e.GiroMano) && fi.CanFlipHand)
                {
                    fi.flipHand();
                }

                if ((fi.FacingFlipped != e.GiroCara) && fi.CanFlipFacing)
                {
                    fi.flipFacing();
                }

                Orientar(fi, e);
            }

            if (fi != null)
            {
                result.Familias++;
            }

            return fi;
        }
        /// <summary>
        /// Tilts an instance whose source Z axis is not straight up so that its axes match the
        /// source transform. It builds the rotation from the placed axes to the desired axes, takes
        /// its angle and axis, and rotates once about a line through the placed origin. Failures
        /// are logged and the instance is left as it is.
        /// </summary>
        private void Orientar(FamilyInstance fi, ElementoDto e)
        {
            double[] t = e.Transformacion;
            // A Z component of 1 (within 1e-6) in the desired Z axis means the earlier vertical
            // rotation and flips are all that is needed.
            if ((t == null) || (Math.Abs(t[11] - 1.0) <= 1E-06))
            {
                return;
            }

            try
            {
                _doc.Regenerate();
                Transform instalado = fi.GetTotalTransform();
                // A mirrored instance has a negative determinant, so X is negated to bring the
                // placed frame back to right-handed before comparing.
                XYZ x = (instalado.Determinant < 0.0) ? (instalado.BasisX.Negate()) : (instalado.BasisX);
                XYZ z = instalado.BasisZ;
                XYZ xDeseado = new XYZ(t[3], t[4], t[5]);
                XYZ zdeseado = new XYZ(t[9], t[10], t[11]);
                // Both frames are built as X, Z×X and Z. Elements 3–5 of the array serve as the
                // desired X direction and 9–11 as the desired Z direction.
                XYZ[] vsRef = { x, z.CrossProduct(x), z };
                XYZ[] vsDes = { xDeseado, zdeseado.CrossProduct(xDeseado), zdeseado };
                double[,] r = new double[3, 3];
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        // `r` is the sum of the outer products of the matching desired and placed
                        // axes, which is the rotation carrying the placed frame onto the desired
                        // one when both frames are orthonormal.
                        r[i, j] = ((vsDes[0][i] * vsRef[0][j]) + (vsDes[1][i] * vsRef[1][j])) + (vsDes[2][i] * vsRef[2][j]);
                    }
                }

                double suma = r[0, 0] + r[1, 1] + r[2, 2];
                // The rotation angle comes from the trace: cos θ = (trace − 1) / 2, clamped
                // against rounding. For a quarter turn about X the trace is 1, which gives θ =
                // π/2.
                double angulo = Math.Acos(Math.Max(-1.0, Math.Min(1.0, (suma - 1.0) / 2.0)));
                if (angulo < 1E-06)
                {
                    return;
                }

                XYZ ex;
                if (3.1415926535897931 - angulo > 0.0001)
                {
                    // Away from a half turn, the axis comes from the antisymmetric part of `r`.
                    // For a quarter turn about X this gives (2, 0, 0), which normalizes to X.
                    ex = new XYZ(r[2, 1] - r[1, 2], r[0, 2] - r[2, 0], r[1, 0] - r[0, 1]);
                }
                else
                {
                    int columna = (r[0, 0] >= r[1, 1]) && (r[0, 0] >= r[2, 2]) ? 0 : ((r[1, 1] >= r[2, 2]) ? 1 : 2);
                    double[] v = { r[0, columna] + ((columna == 0) ? 1 : 0), r[1, columna] + ((columna == 1) ? 1 : 0), r[2, columna] + ((columna == 2) ? 1 : 0) };
                    ex = new XYZ(v[0], v[1], v[2]);
                }

                if (ex.GetLength() < 1E-09)
                {
                    return;
                }

                ElementTransformUtils.RotateElement(_doc, fi.Id, Line.CreateBound(instalado.Origin, instalado.Origin + ex.Normalize()), angulo);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("MelmeBex", "Puente.Orientar", ex);
            }
        }
        /// <summary>
        /// Copies the source's top level and its base and top offsets onto an instance that has all
        /// three parameters. Instances lacking any of them are left alone, and failures are logged.
        /// </summary>
        private void AlturaPilar(FamilyInstance fi, ElementoDto e)
        {
            Parameter nivelSup = fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
            Parameter finalDesfase = fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM);
            Parameter baseDesfase = fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);
            if (nivelSup == null || finalDesfase == null || baseDesfase == null)
            {
                return;
            }

            // Each value is looked up in the source parameters by built-in id. A missing entry
            // yields null and leaves that value unrestored.
            ParamDto DatoDeParametro(BuiltInParameter b) => e.Parametros.FirstOrDefault(pd => pd.BuiltInId == (int)b);
            string? refNivSup = DatoDeParametro(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Ref;
            double? alturaFin = DatoDeParametro(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.DoubleValue;
            double? alturaBase = DatoDeParametro(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.DoubleValue;
            try
            {
                // The source reference is matched against the integer ids of the levels in this
                // document.
                Level nivelSuperior = (refNivSup == null) ? null : new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault(l => l.Name == refNivSup);
                // The order matters. The base offset is set to at most zero and the top offset to
                // 1000 before the top level changes, and the source offsets are restored only
                // afterwards. If the source has no top offset, the 1000 stays.
                if (!baseDesfase.IsReadOnly) baseDesfase.Set(Math.Min(alturaBase ?? 0.0, 0.0));
                if (!finalDesfase.IsReadOnly) finalDesfase.Set(1000);
                if ((nivelSuperior != null) && !nivelSup.IsReadOnly) nivelSup.Set(nivelSuperior.Id);
                
                // Reestablecer las alturas originales
                if (alturaBase != null && !baseDesfase.IsReadOnly) baseDesfase.Set(alturaBase.Value);
                if (alturaFin != null && !finalDesfase.IsReadOnly) finalDesfase.Set(alturaFin.Value);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("MelmeBex", "Puente.AlturaPilar", ex);
            }
        }
        /// <summary>
        /// Finds or makes the symbol for a source type. The family comes from a cache of the
        /// document's families, keyed by name without regard to case, or it is loaded from the
        /// library folders. The symbol is then matched by name, or duplicated from the family's
        /// first symbol.
        /// </summary>
        private FamilySymbol Simbolo(TipoDto t)
        {
            if (_familias == null)
            {
                // The cache is built on first use, and the first family found under a given name
                // wins.
                _familias = new Dictionary<string, Family>(StringComparer.OrdinalIgnoreCase);
                foreach (Family family in new FilteredElementCollector(_doc).OfClass(typeof(Family)).Cast<Family>())
                {
                    if (!_familias.ContainsKey(family.Name))
                    {
                        _familias[family.Name] = family;
                    }
                }
            }

            // Families listed as rebuilt yield no symbol, so `CrearFamilia` creates nothing for
            // them.
            if (_reconstruidas != null && _reconstruidas.Reconstruidas.Contains(t.Familia))
            {
                return null;
            }

            if (!_familias.TryGetValue(t.Familia, out Family familia))
            {
                familia = CargarDeCarpeta(t.Familia);
                if (familia == null)
                {
                    return null;
                }

                _familias[t.Familia] = familia;
            }

            List<FamilySymbol> list = (from x in familia.GetFamilySymbolIds().Select(_doc.GetElement).OfType<FamilySymbol>()
                                           select x).ToList();
            // Symbol names are compared exactly, with case.
            FamilySymbol symbol = list.FirstOrDefault((FamilySymbol x) => x.Name == t.Nombre);
            // A duplicate made here gets the source parameters at once. A later call finds it by
            // name and applies them again before recording it in `_tiposResueltos`.
            if (symbol == null && list.Count > 0)
            {
                symbol = list[0].Duplicate(t.Nombre) as FamilySymbol;
                if (symbol != null)
                {
                    _param.Aplicar(symbol, t.Parametros, "tipo:" + t.Id);
                }
            }
            else if (symbol != null && !_tiposResueltos.ContainsKey(t.Id))
            {
                // Parameters are applied once per source type. `_tiposResueltos` stops repeat
                // calls from applying them again.
                _param.Aplicar(symbol, t.Parametros, "tipo:" + t.Id);
                _tiposResueltos[t.Id] = symbol.Id;
            }

            return symbol;
        }
        /// <summary>
        /// Loads a family file from the configured library folders by file name. It returns null
        /// when no folders are configured, no file matches, or loading fails.
        /// </summary>
        private Family CargarDeCarpeta(string nombre)
        {
            if (_carpetasFamilias.Count == 0)
            {
                return null;
            }

            try
            {
                if (_rfaDisponibles == null)
                {
                    _rfaDisponibles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string carpeta in _carpetasFamilias)
                    {
                        // The folder depth counts the path segments, which decides how far to
                        // search. "C:\Libs\Rev" has 3 segments, so only its top level is searched,
                        // while "C:\Libs\Rev\MEP" has 4, so all its subfolders are searched.
                        var profundidad = carpeta.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar).Split(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar).Length;
                        IEnumerable<string> rutas;
                        try
                        {
                            // A folder that cannot be listed is logged and skipped, and the other
                            // folders are still indexed.
                            rutas = System.IO.Directory.EnumerateFiles(carpeta, "*.rfa", profundidad <= 3 ? System.IO.SearchOption.TopDirectoryOnly : System.IO.SearchOption.AllDirectories).ToList();
                        }
                        catch (Exception ex)
                        {
                            Diagnostics2.ErrorLogger.LogException("MelmeBex", "Puente.Biblioteca", ex);
                            continue;
                        }

                        foreach (string ruta in rutas)
                        {
                            string fam = System.IO.Path.GetFileNameWithoutExtension(ruta);
                            // The first file found under a name wins, by folder order and then by
                            // enumeration order, without regard to case.
                            if (!_rfaDisponibles.ContainsKey(fam))
                            {
                                _rfaDisponibles[fam] = ruta;
                            }
                        }
                    }
                }

                {
                    if (!_rfaDisponibles.TryGetValue(nombre, out string ruta))
                        return null;
                    var familia = PuenteFamilias.CargarArchivo(_doc, ruta);
                    if (familia != null) result.FamiliasOriginales++;
                    return familia;
                }
            }
            catch (Exception ex)
            {
                // A failed load is reported in `result.Detalle` and treated as not found.
                result.Detalle.Add("Familia " + nombre + ": " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Creates a room or space at the entry's plan point on its level. A room without a point
        /// is created unplaced in the document's last phase. Rooms and spaces both add to
        /// `result.Habitaciones`.
        /// </summary>
        private Element CrearHabitacion(ElementoDto e)
        {
            if (e.Punto == null)
            {
                // Habitación sin punto: crear sin ubicar
                if (e.Clase != "Room")
                    return null;
                    
                // Without a point, only rooms are created. A space without a point, or a document
                // with no phases, yields null.
                Phase phase = _doc.Phases.Cast<Phase>().LastOrDefault();
                if (phase == null)
                    return null;
                    
                result.Habitaciones++;
                return _doc.Create.NewRoom(phase);
            }

            Level level = _doc.GetElement(Nivel(e)) as Level;
            if (level == null)
            {
                return null;
            }

            // Only the X and Y of the point are used; the level supplies the height.
            UV uv = new UV(e.Punto[0], e.Punto[1]);
            // Any class other than "Room" becomes a space.
            Element element = (e.Clase == "Room") ? _doc.Create.NewRoom(level, uv) : _doc.Create.NewSpace(level, uv);
            result.Habitaciones++;
            return element;
        }
        /// <summary>
        /// Checks every registered element against its source. Walls, floors and ceilings that
        /// differ are repaired first. Whatever still differs or has vanished is then deleted, along
        /// with its hosted children, removed from `_creados` and taken off the counters, and a
        /// summary goes to `result.Detalle`.
        /// </summary>
        private void Comprobar()
        {
            // The document is regenerated first so that the comparisons see current geometry.
            _doc.Regenerate();
            List<ElementoDto> pendientes = new List<ElementoDto>();
            foreach (ElementoDto e in package.Elementos)
            {
                if (!_creados.TryGetValue(e.Id, out ElementId id) || _comoForma.Contains(e.Id))
                {
                    continue;
                }

                Element el = _doc.GetElement(id);
                // An element that no longer exists in the document counts as pending too.
                if (el == null || !Igual(e, el))
                {
                    pendientes.Add(e);
                }
            }

            // Repairs can only change the outcome for these three classes, so the list is filtered
            // again only when one of them is pending.
            if (pendientes.Any(e => e.Clase is "Wall" or "Floor" or "Ceiling"))
            {
                foreach (ElementoDto e in pendientes.Where(e => e.Clase is "Wall" or "Floor" or "Ceiling"))
                {
                    if (_creados.TryGetValue(e.Id, out ElementId id) && _doc.GetElement(id) is Element el)
                    {
                        Reparar(e, el);
                    }
                }

                _doc.Regenerate();
                pendientes = pendientes.Where(e => !_creados.TryGetValue(e.Id, out ElementId id) || !(_doc.GetElement(id) is Element el) || !Igual(e, el)).ToList();
            }

            // This counts pending entries whose element has already disappeared from the document.
            // It is taken before anything is deleted below.
            int recreados = pendientes.Count(e => _creados.TryGetValue(e.Id, out ElementId id) && _doc.GetElement(id) == null);
            HashSet<long> borrados = new HashSet<long>();
            foreach (ElementoDto e in pendientes)
            {
                if (_creados.TryGetValue(e.Id, out ElementId id))
                {
                    // A failed delete is only logged, and the entry is still unregistered and
                    // taken off the counters.
                    try { _doc.Delete(id); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Puente.Reemplazar", ex); }
                    _creados.Remove(e.Id);
                    borrados.Add(e.Id);
                    Descontar(e);
                }
            }

            // The child list is copied before the loop because the loop removes entries from
            // `_creados`. Only direct children of the deleted elements are found.
            foreach (ElementoDto hijo in package.Elementos.Where(x => x.AnfitrionId >= 0 && borrados.Contains(x.AnfitrionId) && _creados.ContainsKey(x.Id)).ToList())
            {
                ElementId id = _creados[hijo.Id];
                if (_doc.GetElement(id) != null)
                {
                    try { _doc.Delete(id); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Puente.ReemplazarHijo", ex); }
                }
                _creados.Remove(hijo.Id);
                Descontar(hijo);
            }

            if (pendientes.Count > 0)
            {
                // The summary lists at most six categories, the most frequent first. For example:
                // "Walls 4, Pipes 2".
                string detalle = string.Join(", ", (from g in pendientes.GroupBy(x => x.Categoria)
                                                   orderby g.Count() descending
                                                   select g.Key + " " + g.Count()).Take(6));
                result.Detalle.Add(pendientes.Count + " elementos nativos no quedaron idénticos y se recrearon con su geometría exacta (" + detalle + "); " + recreados + " los había borrado Revit al resolver un error.");
            }
        }
        /// <summary>
        /// Reverses the counter that creation raised: family instances against `Familias`, rooms
        /// and spaces against `Habitaciones`, every other class against `Nativos`.
        /// </summary>
        private void Descontar(ElementoDto e)
        {
            if (e.Clase == "FamilyInstance") result.Familias--; else if (e.Clase is "Room" or "Space") result.Habitaciones--; else result.Nativos--;
        }
        /// <summary>
        /// Unjoins the element from everything joined to it, logging failures and carrying on. For
        /// walls flagged by the source parameter, it then shifts the top by the gap between the
        /// source box top and the current box top.
        /// </summary>
        private void Reparar(ElementoDto e, Element el)
        {
            try
            {
                // The joined ids are copied first because unjoining changes the set being walked.
                foreach (ElementId j in JoinGeometryUtils.GetJoinedElements(_doc, el).ToList())
                {
                    try
                    {
                        Element otro = _doc.GetElement(j);
                        if (otro != null)
                        {
                            JoinGeometryUtils.UnjoinGeometry(_doc, el, otro);
                        }
                    }
                    catch (Exception ex)
                    {
                        Diagnostics2.ErrorLogger.LogException("MelmeBex", "Puente.Desunir", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("MelmeBex", "Puente.Uniones", ex);
            }

            if (!(el is Wall wall) || e.CajaMax == null)
            {
                return;
            }

            // Only walls whose source parameter with this id holds the integer 1 get their height
            // adjusted.
            ParamDto variable = e.Parametros.FirstOrDefault((ParamDto p) => p.BuiltInId == -1001117);
            if (variable == null || variable.IntegerValue != 1)
            {
                return;
            }

            try
            {
                _doc.Regenerate();
                BoundingBoxXYZ caja = wall.get_BoundingBox(null);
                if (caja == null)
                {
                    return;
                }

                // Gaps under 0.01 or over 10 are left alone. For example, a source top of 12.0 and
                // a wall top of 11.5 give +0.5.
                double diferencia = e.CajaMax[2] - caja.Max.Z;
                if (Math.Abs(diferencia) < 0.01 || Math.Abs(diferencia) > 10.0)
                {
                    return;
                }

                ElementId id = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId();
                // A wall with a top constraint gets its top offset changed; an unconnected wall
                // gets its unconnected height changed.
                Parameter parameter = ((id != null) && (id != ElementId.InvalidElementId)) ? (wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)) : (wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM));
                if (parameter != null && !parameter.IsReadOnly)
                {
                    parameter.Set(parameter.AsDouble() + diferencia);
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("MelmeBex", "Puente.Enlazado", ex);
            }
        }
        /// <summary>
        /// Decides whether a wall is close enough to the source box and area. Either box missing
        /// means no match, and a missing area leaves the box checks alone to decide.
        /// </summary>
        private bool MuroEquivalente(ElementoDto e, Wall muro)
        {
            if (e.CajaMin == null || e.CajaMax == null)
            {
                return false;
            }

            BoundingBoxXYZ caja = muro.get_BoundingBox(null);
            if (caja == null)
            {
                return false;
            }

            // Bottom and top must each lie within 0.15 of the source.
            if (Math.Abs(caja.Min.Z - e.CajaMin[2]) > 0.15 || Math.Abs(caja.Max.Z - e.CajaMax[2]) > 0.15)
            {
                return false;
            }

            double ancho = muro.Width;
            XYZ origenMin = PuenteGeometria.ToXyz(e.CajaMin);
            XYZ origenMax = PuenteGeometria.ToXyz(e.CajaMax);
            // The plan tolerance is the larger of the width plus 0.1 and 2% of the box diagonal.
            // With width 0.5, a diagonal of 30 gives 0.6 and a diagonal of 100 gives 2.0.
            double tolerancia = Math.Max(ancho + 0.1, 0.02 * origenMin.DistanceTo(origenMax));
            if (Math.Abs(caja.Min.X - origenMin.X) > tolerancia || Math.Abs(caja.Min.Y - origenMin.Y) > tolerancia || Math.Abs(caja.Max.X - origenMax.X) > tolerancia || Math.Abs(caja.Max.Y - origenMax.Y) > tolerancia)
            {
                return false;
            }

            double? areaOrigen = e.Parametros.FirstOrDefault(p => p.BuiltInId == (int)BuiltInParameter.HOST_AREA_COMPUTED)?.DoubleValue;
            double? areaMuro = muro.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble();
            // If either area is unknown or the source area is about zero, the box checks alone
            // decide.
            if (!((areaOrigen.HasValue && areaMuro.HasValue) && areaOrigen.Value > 1E-06))
            {
                return true;
            }

            // Only extra area is limited, by the larger of 15% of the source area and twice the
            // width times the height. A source of 200 with width 0.5 and height 10 allows up to
            // 230, and any smaller area passes.
            double exceso = Math.Max(0.15 * areaOrigen.Value, 2.0 * ancho * (origenMax.Z - origenMin.Z));
            return areaMuro.Value <= (areaOrigen.Value + exceso);
        }
    }
}
