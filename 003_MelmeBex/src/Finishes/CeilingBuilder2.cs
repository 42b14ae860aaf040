/*
 * Turns a computed ceiling layout into Revit DirectShape elements inside one transaction.
 * BuildCeiling first deletes the shapes already tagged with the region's id mark. It then extrudes
 * each piece and spot into a solid with a material from MaterialResolver, buckets the solids by
 * group key, and writes each bucket as one or more DirectShapes stamped with an application id
 * string and the mark. FindShapes matches that same application id string and mark, so
 * DeleteShapesOfElement and HasShapes act on exactly the shapes a build made for that element id.
 * Layout lengths are in metres and are converted to feet with PiesPorMetro.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Annotations;
using App.Resources;
using Autodesk.Revit.DB;
using MelmeBex.Models.CieloPlafon;
using Diagnostics2;
using ViewTemplateDefaults;

namespace Finishes
{
    public static class CeilingBuilder2
    {
        public const string AppId = "CJ_CieloPlafon";

        /// <summary>
        /// Feet per metre; metre values from the layout are multiplied by this to get Revit's
        /// internal feet, e.g. 0.5 m becomes about 1.64 ft.
        /// </summary>
        private const double PiesPorMetro = 3.280839895013123;
        /// <summary>
        /// Maximum number of solids placed in one DirectShape; a group of 450 solids becomes three
        /// elements holding 200, 200 and 50.
        /// </summary>
        private const int SolidosPorElemento = 200;

        /// <summary>
        /// Returns a result with Ok false and a message when any input is null, when the layout has
        /// neither pieces nor spots, when no element could be created, or when an exception
        /// escapes. Otherwise it commits and sets Ok. It starts its own Transaction, so it must be
        /// called where a transaction can be started.
        /// </summary>
        public static CeilingBuildResult BuildCeiling(Document doc, CeilingRegion region, CieloResultado resultado, ParametrosCielo parametros, string nombre)
        {
            CeilingBuildResult res = new CeilingBuildResult();
            if (!(doc != null && region != null && resultado != null) || parametros == null)
            {
                res.Mensaje = StringTable.GetString4735();
                return res;
            }
            // Having nothing to build is reported before any transaction starts, so the region's
            // existing shapes are kept.
            if (resultado.Piezas.Count == 0 && resultado.Spots.Count == 0)
            {
                res.Mensaje = StringTable.GetCachedString6255();
                return res;
            }
            // The region's element id as invariant text; it is stored on every shape and is later
            // used to find and delete those shapes.
            string marca = ToMark(region.Id);
            // Points closer than this are merged in CreateLoop; it is 1.5 times the application's
            // short-curve tolerance, but never below 0.0001 ft, so that no edge is shorter than
            // Revit accepts.
            double tolerancia = Math.Max(0.0001, doc.Application.ShortCurveTolerance * 1.5);

            try
            {
                using (Transaction transaction = new Transaction(doc, StringTable.GetCachedString6256()))
                {
                    WarningDismisser.ApplyWarningHandling(transaction);
                    transaction.Start();
                    // Earlier shapes for this region are removed inside the same transaction, so a
                    // rollback below brings them back.
                    DeleteShapes(doc, marca);
                    // One resolver per build; it caches material ids by name, so pieces that
                    // repeat a material reuse the same lookup.
                    MaterialResolver materiales = new MaterialResolver(doc, parametros);
                    // Solids keyed by group name; each entry keeps the role of the first piece
                    // added under that key, and that role later decides the category.
                    Dictionary<string, ValueTuple<RolPieza, List<GeometryObject>>> grupos = new Dictionary<string, ValueTuple<RolPieza, List<GeometryObject>>>();
                    foreach (PiezaCielo pieza in resultado.Piezas)
                    {
                        ElementId material = materiales.GetElementForPiece(pieza);
                        // The solid is null when the piece has no thickness, its outer loop cannot
                        // be built or the extrusion fails.
                        Solid solido = CreateSolid(region, pieza.Lazos, pieza.ArribaM, pieza.AbajoM, material, tolerancia);
                        // AddToGroup is called even for a null solid so that it is counted in
                        // Omitidas.
                        AddToGroup(GroupKey(pieza), pieza.Rol, solido);
                        if (solido != null)
                            res.Piezas++;
                    }
                    ElementId led;
                    // Read once before the loop, because each access of the property looks up or
                    // creates the LED material.
                    led = materiales.Led;
                    foreach (SpotCielo spot in resultado.Spots)
                    {
                        // Each spot becomes a disc of the spot's diameter spanning DescuelgueM −
                        // 0.01 to DescuelgueM + 0.002 m, so it is 12 mm thick; e.g. 0.30 gives
                        // 0.29 to 0.302.
                        Solid solidoSpot = CreateSolid(region, new Lazo[1]
                        {
                            Lazo.Circulo(spot.Centro, spot.DiametroM / 2.0)
                        }, spot.DescuelgueM - 0.01, spot.DescuelgueM + 0.002, led, tolerancia);
                        // All spots share one group key, with role Spot.
                        AddToGroup(StringTable.GetCachedString6257(), RolPieza.Spot, solidoSpot);
                        if (solidoSpot != null)
                            res.Spots++;
                    }
                    foreach (KeyValuePair<string, ValueTuple<RolPieza, List<GeometryObject>>> grupo in grupos)
                    {
                        // The category comes from the group's role and falls back to Generic Model
                        // when DirectShape does not accept it.
                        ElementId categoria = ResolveCategory(doc, grupo.Value.Item1);
                        List<GeometryObject> solidos = grupo.Value.Item2;
                        // Walks the group in slices of SolidosPorElemento; inicio is the index of the
                        // slice's first solid.
                        int inicio = 0;
                        while (inicio < solidos.Count)
                        {
                            DirectShape directShape = DirectShape.CreateElement(doc, categoria);
                            if (directShape != null)
                            {
                                directShape.SetShape(solidos.Skip(inicio).Take(SolidosPorElemento).ToList<GeometryObject>());
                                // These two ids are what FindShapes matches, so they tie the shape
                                // to this builder and to the region.
                                directShape.ApplicationId = StringTable.GetCachedString6258();
                                directShape.ApplicationDataId = marca;
                                // Naming and the comment parameter are best effort: a failure is
                                // logged and the shape is still counted.
                                try
                                {
                                    directShape.SetName(StringTable.GetCachedString6259() + nombre + StringTable.GetString442() + grupo.Key);
                                }
                                catch (Exception ex)
                                {
                                    ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString6260(), ex);
                                }
                                try
                                {
                                    Parameter parameter;
                                    if ((parameter = directShape.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)) != null && !parameter.IsReadOnly)
                                        parameter.Set(StringTable.GetCachedString6261() + nombre);
                                }
                                catch (Exception ex)
                                {
                                    ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString6262(), ex);
                                }
                                // Counted only once the shape was created and its geometry set.
                                res.Elementos++;
                            }
                            inicio += SolidosPorElemento;
                        }
                    }
                    // If no shape was made, the rollback also undoes the deletion of the region's
                    // previous shapes and any materials created.
                    if (res.Elementos == 0)
                    {
                        transaction.RollBack();
                        res.Mensaje = StringTable.GetString4738();
                        return res;
                    }
                    transaction.Commit();

                    // Captures res and grupos. It counts null solids and solids under 1e-9 cubic
                    // feet in Omitidas and skips them. Otherwise it appends the solid to its
                    // group, creating the group on first use.
                    void AddToGroup(string clave, RolPieza rol, Solid solido)
                    {
                        if (solido == null || solido.Volume < 1E-09)
                        {
                            res.Omitidas++;
                        }
                        else
                        {
                            ValueTuple<RolPieza, List<GeometryObject>> valueTuple;
                            if (!grupos.TryGetValue(clave, out valueTuple))
                            {
                                valueTuple = new ValueTuple<RolPieza, List<GeometryObject>>(rol, new List<GeometryObject>());
                                grupos[clave] = valueTuple;
                            }
                            valueTuple.Item2.Add(solido);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from Start or Commit, leaves Ok false and hands its
                // message to the caller; the using block disposes the transaction, which rolls
                // back uncommitted changes.
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString6263(), ex.Message, ex);
                res.Mensaje = ex.Message;
                return res;
            }
            res.Ok = true;
            return res;
        }

        /// <summary>
        /// Removes every shape stamped with this element's mark in its own transaction and returns
        /// how many were deleted. It returns 0 for null arguments, when none are found or when the
        /// delete fails.
        /// </summary>
        public static int DeleteShapesOfElement(Document doc, ElementId elementId)
        {
            if (doc == null || elementId == null)
                return 0;
            using (Transaction transaction = new Transaction(doc, StringTable.GetCachedString6264()))
            {
                WarningDismisser.ApplyWarningHandling(transaction);
                transaction.Start();
                int result = DeleteShapes(doc, ToMark(elementId));
                transaction.Commit();
                return result;
            }
        }

        /// <summary>
        /// True when at least one shape carries the element's mark; it only reads, so no
        /// transaction is needed.
        /// </summary>
        public static bool HasShapes(Document doc, ElementId elementId)
        {
            return doc != null && elementId != null && FindShapes(doc, ToMark(elementId)).Count > 0;
        }

        /// <summary>
        /// Converts the id to its integer value in invariant culture, so the mark text is the same
        /// whatever the user's locale.
        /// </summary>
        private static string ToMark(ElementId id)
        {
            return ModelExtensions.ElementIdToLong(id).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// LED pieces marked as halo get their own group, separate from other LED pieces; every
        /// other piece is grouped by its role name.
        /// </summary>
        private static string GroupKey(PiezaCielo pieza)
        {
            if (pieza.Rol == RolPieza.Led && pieza.EsHalo)
                return StringTable.GetCachedString6265();
            return pieza.Rol.ToString();
        }

        /// <summary>
        /// Led and Spot map to Lighting Fixtures, Madera to Generic Model and every other role to
        /// Ceilings.
        /// </summary>
        private static ElementId ResolveCategory(Document doc, RolPieza rol)
        {
            BuiltInCategory builtInCategory;
            switch (rol)
            {
                case RolPieza.Led:
                case RolPieza.Spot:
                    builtInCategory = BuiltInCategory.OST_LightingFixtures;
                    break;
                case RolPieza.Madera:
                    builtInCategory = BuiltInCategory.OST_GenericModel;
                    break;
                default:
                    builtInCategory = BuiltInCategory.OST_Ceilings;
                    break;
            }
            ElementId elementId = new ElementId(builtInCategory);
            try
            {
                // If the check rejects the category or throws, Generic Model is used instead.
                if (DirectShape.IsValidCategoryId(elementId, doc))
                    return elementId;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString6266(), ex);
            }
            return new ElementId(BuiltInCategory.OST_GenericModel);
        }

        /// <summary>
        /// Scans every DirectShape in the document; an error yields an empty list, so callers treat
        /// it as no shapes.
        /// </summary>
        private static List<ElementId> FindShapes(Document doc, string marca)
        {
            try
            {
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(DirectShape))
                    .Cast<DirectShape>()
                    .Where(shape => shape.ApplicationId == StringTable.GetCachedString6258() && shape.ApplicationDataId == marca)
                    .Select(shape => shape.Id)
                    .ToList();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString6267(), ex);
                return new List<ElementId>();
            }
        }

        /// <summary>
        /// Must run inside an open transaction. It returns the number of ids passed to Delete, or 0
        /// when none match or the deletion throws.
        /// </summary>
        private static int DeleteShapes(Document doc, string marca)
        {
            List<ElementId> source = FindShapes(doc, marca);
            if (source.Count == 0)
                return 0;
            try
            {
                doc.Delete(source);
                return source.Count;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString6268(), ex);
                return 0;
            }
        }

        /// <summary>
        /// Places the loops at height abajoM and extrudes them along +Z by the distance between
        /// arribaM and abajoM in feet. The first loop is the outer boundary and later loops are
        /// holes. It returns null if the thickness is under 0.0001 ft, the first loop cannot be
        /// built or extrusion fails.
        /// </summary>
        private static Solid CreateSolid(CeilingRegion region, IEnumerable<Lazo> lazos, double arribaM, double abajoM, ElementId material, double tolerancia)
        {
            // Thickness in feet; e.g. arribaM 0.10 and abajoM 0.15 give 0.05 × 3.2808 ≈ 0.164 ft.
            // A reversed pair gives a negative value, which is rejected below.
            double espesor = (abajoM - arribaM) * PiesPorMetro;
            if (espesor < 0.0001)
                return null;
            List<CurveLoop> list = new List<CurveLoop>();
            // esPrimero stays true until the first loop is accepted: a failed first loop aborts the
            // solid, while a failed later loop is simply dropped.
            bool esPrimero = true;
            foreach (Lazo lazo in lazos)
            {
                CurveLoop curveLoop = CreateLoop(region, lazo, abajoM, tolerancia);
                if (curveLoop == null)
                {
                    if (esPrimero)
                        return null;
                }
                else
                {
                    // Makes the first loop counterclockwise about Z and every later loop
                    // clockwise, so holes run opposite to the outer boundary.
                    bool antihorario = curveLoop.IsCounterclockwise(XYZ.BasisZ);
                    if (antihorario != esPrimero)
                        curveLoop.Flip();
                    list.Add(curveLoop);
                    esPrimero = false;
                }
            }
            if (list.Count == 0)
                return null;
            // An invalid material id means no material is assigned; both branches leave the
            // graphics style unset.
            var solidOptions = material != ElementId.InvalidElementId ? new SolidOptions(material, ElementId.InvalidElementId) : new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId);
            try
            {
                return GeometryCreationUtilities.CreateExtrusionGeometry(list, XYZ.BasisZ, espesor, solidOptions);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString6269(), ex);
                // When an extrusion with holes fails, it is retried with the outer loop alone,
                // giving a solid without openings rather than none.
                if (list.Count > 1)
                {
                    try
                    {
                        return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop>()
                        {
                            list[0]
                        }, XYZ.BasisZ, espesor, solidOptions);
                    }
                    catch (Exception ex2)
                    {
                        ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString6270(), ex2);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Builds a closed loop at height alturaM in world coordinates, as a circle or a polygon.
        /// It returns null when the loop would be too small or degenerate, or on any exception.
        /// </summary>
        private static CurveLoop CreateLoop(CeilingRegion region, Lazo lazo, double alturaM, double tolerancia)
        {
            try
            {
                var loop1 = new CurveLoop();
                if (lazo.EsCirculo)
                {
                    XYZ center = region.ToWorldPoint(lazo.Centro, alturaM);
                    double radiusInternal = lazo.Radio * PiesPorMetro;
                    // A circle whose radius is under twice the tolerance is rejected.
                    if (radiusInternal < tolerancia * 2.0)
                        return null;
                    // The circle is built from two half arcs, 0 to π and π to 2π, in the region's
                    // X and Y axes.
                    loop1.Append(Arc.Create(center, radiusInternal, 0.0, 3.141592653589793, region.AxisX, region.AxisY));
                    loop1.Append(Arc.Create(center, radiusInternal, 3.141592653589793, 6.283185307179586, region.AxisX, region.AxisY));
                    return loop1;
                }
                var pointInternalList = new List<XYZ>();
                foreach (PuntoXY puntoXy in lazo.Puntos)
                {
                    XYZ pt = region.ToWorldPoint(puntoXy, alturaM);
                    // Drops a point that lies within the tolerance of the previous kept point, so
                    // no edge is shorter than the tolerance.
                    if (pointInternalList.Count > 0 && pointInternalList[pointInternalList.Count - 1].DistanceTo(pt) < tolerancia)
                        continue;
                    pointInternalList.Add(pt);
                }
                // Trims trailing points that coincide with the first point, because the closing
                // edge is added below; e.g. a square given with its start repeated at the end
                // keeps four points.
                while (pointInternalList.Count > 2 && pointInternalList[0].DistanceTo(pointInternalList[pointInternalList.Count - 1]) < tolerancia)
                    pointInternalList.RemoveAt(pointInternalList.Count - 1);
                // Fewer than three distinct points cannot enclose an area.
                if (pointInternalList.Count < 3)
                    return null;
                // Each point joins the next, and the modulo wraps the last point back to the
                // first.
                for (int index = 0; index < pointInternalList.Count; ++index)
                    loop1.Append(Line.CreateBound(pointInternalList[index], pointInternalList[(index + 1) % pointInternalList.Count]));
                return loop1;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString6271(), ex);
                return null;
            }
        }

        /// <summary>
        /// Maps piece roles to material ids, creating a material by name when the document lacks
        /// it. It caches each name's id for one build, including InvalidElementId after a failure.
        /// </summary>
        private sealed class MaterialResolver
        {
            private readonly Document _doc;
            private readonly ParametrosCielo _p;
            private readonly Dictionary<string, ElementId> _cache = new Dictionary<string, ElementId>();

            public MaterialResolver(Document doc, ParametrosCielo p)
            {
                _doc = doc;
                _p = p;
            }

            public ElementId Led
            {
                get
                {
                    // Named from a fixed prefix plus the LED tone; the material is opaque and
                    // glossy.
                    return GetOrCreateMaterial(StringTable.GetString9167() + _p.TonoLed.ToString(), PaletaCielo.Led(_p.TonoLed), 0, true);
                }
            }

            /// <summary>
            /// Acento uses the accent colour and Madera the wood tone. Calado uses wood when the
            /// parameters enable it and the accent colour otherwise. LED and spot pieces get the
            /// LED material, or a 35 percent transparent halo material for halo pieces. Every other
            /// role gets the drywall material.
            /// </summary>
            public ElementId GetElementForPiece(PiezaCielo pieza)
            {
                switch (pieza.Rol)
                {
                    case RolPieza.Acento:
                        return GetOrCreateMaterial(StringTable.GetString9168() + _p.Acento, PaletaCielo.Acento(_p.Acento), 0, false);
                    case RolPieza.Madera:
                        return WoodMaterial();
                    case RolPieza.Calado:
                        return _p.Madera ? WoodMaterial() : GetOrCreateMaterial(StringTable.GetString9168() + _p.Acento, PaletaCielo.Acento(_p.Acento), 0, false);
                    case RolPieza.Led:
                    case RolPieza.Spot:
                        return pieza.EsHalo ? GetOrCreateMaterial(StringTable.GetString9169() + _p.TonoLed, PaletaCielo.Led(_p.TonoLed), 35, true) : Led;
                    default:
                        return GetOrCreateMaterial(StringTable.GetString9170(), PaletaCielo.Drywall, 0, false);
                }
            }

            private ElementId WoodMaterial()
            {
                return GetOrCreateMaterial(StringTable.GetString9171() + _p.TonoMadera, PaletaCielo.Madera(_p.TonoMadera), 0, false);
            }

            /// <summary>
            /// Finds an existing material by name, ignoring case, and reuses it unchanged; only a
            /// newly created material receives the colour, transparency and finish values. Creating
            /// one requires an open transaction.
            /// </summary>
            private ElementId GetOrCreateMaterial(string nombre, ValueTuple<byte, byte, byte> color, int transparencia, bool brillante)
            {
                if (_cache.TryGetValue(nombre, out ElementId result))
                    return result;
                try
                {
                    var material = new FilteredElementCollector(_doc)
                        .OfClass(typeof(Material))
                        .Cast<Material>()
                        .FirstOrDefault(p => string.Equals(p.Name, nombre, StringComparison.OrdinalIgnoreCase));
                    if (material == null)
                    {
                        result = Material.Create(_doc, nombre);
                        if (_doc.GetElement(result) is Material elem)
                        {
                            elem.Color = new Color(color.Item1, color.Item2, color.Item3);
                            elem.Transparency = transparencia;
                            // brillante selects shininess 100 and smoothness 90; otherwise the
                            // values are 20 and 40.
                            elem.Shininess = brillante ? 100 : 20;
                            elem.Smoothness = brillante ? 90 : 40;
                        }
                    }
                    else
                    {
                        result = material.Id;
                    }
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetString9172(), ex);
                    result = ElementId.InvalidElementId;
                }
                // Failures are cached too, so a failed name is not looked up again within the same
                // build.
                _cache[nombre] = result;
                return result;
            }
        }
    }
}
