/*
 * Finds the ceilings above a room, ties each planned fixture point to one of them, and suggests a
 * spacing from the room's height. GetRoomCeilings takes the room's bounding box and a base
 * elevation, the level's elevation or else the box bottom, and hands both to DetectarTechos.
 * MatchPoints then asks LayoutSolver.FindRoomAt which of the plan's ceiling outlines holds each
 * point. It uses that index to read the elevation, face and host from the CeilingSet's parallel
 * lists. The vertex helpers turn curve loops into plan outlines in metres, and the unit helpers
 * convert between Revit's internal feet and metres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using SelreTix.Localization;

namespace Electrical.Catalog
{
    // ================================================================
    // Geometria para ubicar luminarias bajo los techos de una sala.
    // Cubre tres estrategias segun el placement de cada familia:
    //   - PorNivel:     sigue el nivel.
    //   - PorCara:      se monta sobre una cara.
    //   - PorAnfitrion: se monta sobre un elemento anfitrion.
    // ================================================================
    public static partial class PlacementGeometry
    {
        private const string MODULO = "SelreTix";

        // Retiro por defecto, como fraccion de la altura libre sobre el
        // plano de trabajo.
        public const double RETIRO_POR_DEFECTO_M = 0.5;
        // Limites de la separacion.
        private const double SEPARACION_MIN_M = 0.8;
        /// <summary>
        /// GetClearance clamps its result to the range from SEPARACION_MIN_M to this value, 0.8 to
        /// 3.0 m.
        /// </summary>
        private const double SEPARACION_MAX_M = 3.0;
        private const double ALTURA_RESERVA_M = 2.70;
        private const double ALTURA_TOPE_M = 4.00;
        // Plano de trabajo a 85 cm del piso.
        private const double PLANO_TRABAJO_M = 0.85;
        /// <summary>
        /// GetClearance returns this when the room height is at or below the 0.85 m work plane.
        /// </summary>
        private const double SEPARACION_RESERVA_M = 1.2; // si no se puede calcular con el retiro
        private const double MARGEN_SOLIDO_M = 0.05;
        private const double ARRANQUE_RAYO_M = 0.15;
        private const double ALTURA_BUSQUEDA_M = 8.0;

        private static readonly BuiltInCategory[] CategoriasSolidas =
        {
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_Columns,
            BuiltInCategory.OST_StructuralFraming
        };

        private static readonly BuiltInCategory[] CategoriasAnfitrionas =
        {
            BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Roofs
        };

        // Placement de Revit -> modo de colocacion.
        private static PlacementMode ModoDeRevit(FamilyPlacementType placement)
        {
            // Any placement type other than these three becomes NoSoportado, which makes
            // PlacementSpec.Soportada false.
            switch (placement)
            {
                case FamilyPlacementType.OneLevelBased: return PlacementMode.PorNivel;
                // WorkPlaneBased: se apoya sobre una cara (PorCara).
                case FamilyPlacementType.WorkPlaneBased: return PlacementMode.PorCara;
                // OneLevelBasedHosted: se apoya sobre un anfitrion.
                case FamilyPlacementType.OneLevelBasedHosted: return PlacementMode.PorAnfitrion;
                default: return PlacementMode.NoSoportado;
            }
        }

        // Agrega un vertice en metros, salvo que repita el anterior.
        private static void AcumularVertice(List<Point2D> vertices, XYZ p)
        {
            // Keeps only X and Y, so the vertex is a plan projection in metres and Z is dropped.
            Point2D q = new Point2D(PiesAMetros(p.X), PiesAMetros(p.Y));
            // Skips a point within 1e-4 m of the previous vertex, so curves that meet end to start
            // add no duplicates. Only the last vertex is compared.
            if (vertices.Count > 0 && vertices[vertices.Count - 1].DistanceTo(q) < 1e-4) return;
            vertices.Add(q);
        }

        // Superficie de la caja alineada a los ejes que envuelve los vertices.
        private static double SuperficieRect(List<Point2D> r)
        {
            // Gives the bounding rectangle's area, not the polygon's. For the L shape (0,0),
            // (4,0), (4,1), (1,1), (1,3), (0,3) it returns 4 × 3 = 12. The list must not be empty,
            // because Min and Max throw on an empty sequence.
            double nx0 = r.Min(p => p.X);
            double nx1 = r.Max(p => p.X);
            double ny0 = r.Min(p => p.Y);
            double ny1 = r.Max(p => p.Y);
            return (nx1 - nx0) * (ny1 - ny0);
        }

        // Altura de la sala en metros; la de reserva si Revit no la da, y nunca mas que el tope.
        private static double AlturaSalaM(Room sala)
        {
            double alto = sala == null ? 0 : PiesAMetros(sala.UnboundedHeight);
            if (alto <= 0) return ALTURA_RESERVA_M;
            return Math.Min(alto, ALTURA_TOPE_M);
        }

        // Techos, losas y cubiertas encima de la sala hasta ALTURA_BUSQUEDA_M sobre su nivel: de
        // cada solido, las caras planas que miran hacia abajo por encima del nivel, con su contorno
        // en planta. Quedan ordenados de menor a mayor altura.
        private static CeilingSet DetectarTechos(Document doc, BoundingBoxXYZ caja, double cotaNivel)
        {
            CeilingSet techos = new CeilingSet();
            double tope = cotaNivel + MetrosAPies(ALTURA_BUSQUEDA_M);
            var filtro = new ElementMulticategoryFilter(CategoriasAnfitrionas);
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(filtro))
            {
                BoundingBoxXYZ b = e.get_BoundingBox(null);
                if (b == null || b.Max.X < caja.Min.X || b.Min.X > caja.Max.X || b.Max.Y < caja.Min.Y || b.Min.Y > caja.Max.Y) continue;
                if (b.Min.Z > tope || b.Max.Z <= cotaNivel) continue;
                GeometryElement geo = e.get_Geometry(new Options { ComputeReferences = true });
                if (geo == null) continue;
                CeilingKind clase = e.Category != null && e.Category.Id.IntegerValue == (int)BuiltInCategory.OST_Ceilings ? CeilingKind.Falso : CeilingKind.Losa;
                foreach (Solid solido in Solidos(geo))
                    foreach (Face cara in solido.Faces)
                    {
                        if (!(cara is PlanarFace plana) || plana.FaceNormal.Z > -0.5) continue;
                        double cota = plana.Origin.Z;
                        if (cota <= cotaNivel || cota > tope) continue;
                        foreach (CurveLoop contorno in plana.GetEdgesAsCurveLoops())
                        {
                            List<Point2D> vertices = VerticesDe(contorno);
                            if (vertices.Count < 3 || SuperficieRect(vertices) <= 0) continue;
                            var planta = new Room2 { Nombre = e.Name, Clase = clase, AlturaM = PiesAMetros(cota - cotaNivel), Exterior = vertices };
                            techos.Add(planta, plana.Reference, e.Id, cota);
                            break;
                        }
                    }
            }
            techos.SortByHeight();
            return techos;
        }

        // Separacion a partir de la altura libre sobre el plano de
        // trabajo, acotada a los minimos y maximos del programa.
        public static double GetClearance(Room sala)
        {
            // This is the free height above the work plane, in metres.
            double plano = AlturaSalaM(sala) - PLANO_TRABAJO_M;
            if (plano <= 0) return SEPARACION_RESERVA_M;
            double s = RETIRO_POR_DEFECTO_M * plano;
            // Values inside the range are rounded to two decimals, and clamped values are already
            // round. For example, a 2.85 m room leaves 2.0 m of free height and gives 1.0 m of
            // spacing. An 8 m room gives 3.575, which is clamped to 3.0.
            return s < SEPARACION_MIN_M ? SEPARACION_MIN_M : (s > SEPARACION_MAX_M ? SEPARACION_MAX_M : Math.Round(s, 2));
        }

        // Techos que cubren la sala, buscados desde la cota de su nivel
        // (o desde el fondo de su caja si no tiene nivel).
        public static CeilingSet GetRoomCeilings(Document doc, Room sala)
        {
            // A null document or room gives an empty set, with Cuantos equal to 0, instead of an
            // exception.
            if (doc == null || sala == null) return new CeilingSet();
            BoundingBoxXYZ caja = sala.get_BoundingBox(null);
            if (caja == null) return new CeilingSet();
            // The elevation is in feet. If LevelId does not resolve to a Level, the bottom Z of
            // the box is used instead.
            double cotaNivel = (doc.GetElement(sala.LevelId) as Level)?.Elevation ?? caja.Min.Z;
            return DetectarTechos(doc, caja, cotaNivel);
        }

        // Solidos con caras de una geometria, incluidos los de sus instancias.
        private static IEnumerable<Solid> Solidos(GeometryElement geo)
        {
            foreach (GeometryObject obj in geo)
            {
                Solid solido = obj as Solid;
                // Solids with no faces are skipped.
                if (solido != null && solido.Faces.Size > 0)
                {
                    yield return solido;
                    // The continue keeps a solid from also being tested as an instance.
                    continue;
                }
                GeometryInstance instancia = obj as GeometryInstance;
                if (instancia == null) continue;
                // Recurses, so solids nested at any depth of instances are returned as well.
                foreach (Solid interno in Solidos(instancia.GetInstanceGeometry()))
                    yield return interno;
            }
        }

        // Vertices en metros de un contorno, a partir de sus curvas teseladas.
        private static List<Point2D> VerticesDe(CurveLoop contorno)
        {
            List<Point2D> vertices = new List<Point2D>();
            foreach (Curve curva in contorno)
            {
                IList<XYZ> puntos = curva.Tessellate();
                // Drops the last point of each tessellated curve, because it repeats the next
                // curve's start. In a closed loop it also repeats the first point, so a square of
                // four lines yields four vertices.
                for (int i = 0; i < puntos.Count - 1; i++) AcumularVertice(vertices, puntos[i]);
            }
            return vertices;
        }

        // Busca el techo bajo el que cae cada punto del plan y, para los
        // que lo necesitan, la cara y el anfitrion donde se colocan.
        public static PlacementResult MatchPoints(LayoutPlan plan, CeilingSet techos, IReadOnlyList<bool> necesita = null)
        {
            PlacementResult resultado = new PlacementResult();
            if (plan == null) return resultado;
            for (int i = 0; i < plan.Puntos.Count; i++)
            {
                // With no flag list, or past its end, a point is treated as needing a host.
                bool necesitaEste = necesita == null || i >= necesita.Count || necesita[i];
                // A negative index means no ceiling outline holds the point. Otherwise the index
                // is used directly in the CeilingSet lists.
                int techo = LayoutSolver.FindRoomAt(plan.Techos, plan.Puntos[i].Position);
                if (techo < 0)
                {
                    // A point with no ceiling still counts as found when it needs no host.
                    resultado.Encontrado.Add(!necesitaEste);
                    continue;
                }
                resultado.Encontrado.Add(true);
                // With a null CeilingSet, or an index past its lists, Cotas gets no entry for this
                // point.
                if (techos != null && techo < techos.CotasPies.Count)
                    resultado.Cotas[i] = techos.CotasPies[techo];
                // Only Caras is checked before reading Elementos. This relies on CeilingSet.Add
                // keeping the lists the same length.
                if (necesitaEste && techos != null && techo < techos.Caras.Count)
                {
                    resultado.Caras[i] = techos.Caras[techo];
                    resultado.Hosts[i] = techos.Elementos[techo];
                }
            }
            // Passes one flag per point, in point order.
            LayoutSolver.ApplyHostFlags(plan, resultado.Encontrado);
            return resultado;
        }

        /// <summary>El contorno en planta del ambiente, en metros: su primer lazo y los demás como huecos; null sin lazos.</summary>
        public static Footprint ContornoEn(Room sala)
        {
            IList<IList<BoundarySegment>> lazos = sala?.GetBoundarySegments(new SpatialElementBoundaryOptions());
            if (lazos == null || lazos.Count == 0 || lazos[0].Count < 3) return null;
            List<Point2D> Puntos(IList<BoundarySegment> lazo) =>
                lazo.Select(b => b.GetCurve().GetEndPoint(0)).Select(p => new Point2D(PiesAMetros(p.X), PiesAMetros(p.Y))).ToList();
            return Footprint.Create(Puntos(lazos[0]), lazos.Skip(1).Select(Puntos).ToList());
        }

        /// <summary>Área del ambiente en m².</summary>
        public static double Area(Room sala) => UnitUtils.ConvertFromInternalUnits(sala?.Area ?? 0, UnitTypeId.SquareMeters);

        /// <summary>Columnas y vigas que caen dentro del ambiente, como cajas en planta (m) con un margen.</summary>
        public static List<Zone> GetObstacles(Document doc, Room sala)
        {
            List<Zone> zonas = new List<Zone>();
            Footprint contorno = ContornoEn(sala);
            if (doc == null || contorno == null) return zonas;
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(new ElementMulticategoryFilter(CategoriasSolidas)))
            {
                BoundingBoxXYZ caja = e.get_BoundingBox(null);
                if (caja == null) continue;
                var zona = new Zone
                {
                    Nombre = e.Name,
                    Caja = new BoundingBox
                    {
                        MinX = PiesAMetros(caja.Min.X) - MARGEN_SOLIDO_M, MinY = PiesAMetros(caja.Min.Y) - MARGEN_SOLIDO_M,
                        MaxX = PiesAMetros(caja.Max.X) + MARGEN_SOLIDO_M, MaxY = PiesAMetros(caja.Max.Y) + MARGEN_SOLIDO_M
                    }
                };
                if (contorno.ContainsPoint(zona.Caja.Centro)) zonas.Add(zona);
            }
            return zonas;
        }

        /// <summary>Número y nombre del ambiente para el título.</summary>
        public static string GetRoomLabel(Room sala)
            => string.IsNullOrWhiteSpace(sala?.Number) ? sala?.Name ?? string.Empty : sala.Number + " " + sala.Name;

        /// <summary>Altura de la sala en metros (la de reserva si Revit no la da).</summary>
        public static double GetRoomHeight(Room sala) => AlturaSalaM(sala);

        /// <summary>Tipos de luminaria cargados, con su forma de colocarse.</summary>
        public static List<PlacementSpec> GetLuminaireTypes(Document doc)
            => new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_LightingFixtures).Cast<FamilySymbol>()
                .Select(t => new PlacementSpec
                {
                    Id = t.Id,
                    Familia = t.FamilyName,
                    Tipo = t.Name,
                    Modo = ModoDeRevit(t.Family?.FamilyPlacementType ?? FamilyPlacementType.Invalid),
                    ModoRevit = (t.Family?.FamilyPlacementType ?? FamilyPlacementType.Invalid).ToString()
                })
                .OrderBy(t => t.Familia).ThenBy(t => t.Tipo).ToList();

        /// <summary>
        /// Coloca los puntos que se colocan del plan, cada uno con su tipo: por cara, en la cara del
        /// techo que le tocó; por anfitrión, en su elemento; por nivel, a la cota de su techo (o a
        /// la altura de la sala). Devuelve los ids nuevos.
        /// </summary>
        public static List<ElementId> Colocar(Document doc, Room sala, LayoutPlan plan, PlacementResult anfitriones, Func<Placement, PlacementSpec> tipoDe)
        {
            List<ElementId> nuevos = new List<ElementId>();
            Level nivel = sala.Level ?? doc.GetElement(sala.LevelId) as Level;
            double cotaNivel = nivel?.Elevation ?? 0;
            for (int i = 0; i < plan.Puntos.Count; i++)
            {
                Placement punto = plan.Puntos[i];
                PlacementSpec tipo = tipoDe(punto);
                if (!punto.SeColoca || tipo == null || !(doc.GetElement(tipo.Id) is FamilySymbol simbolo)) continue;
                if (!simbolo.IsActive) simbolo.Activate();
                double cota = anfitriones != null && anfitriones.Cotas.TryGetValue(i, out double c) ? c : cotaNivel + MetrosAPies(AlturaSalaM(sala));
                XYZ lugar = new XYZ(MetrosAPies(punto.Position.X), MetrosAPies(punto.Position.Y), cota);
                FamilyInstance instancia;
                if (tipo.Modo == PlacementMode.PorCara && anfitriones != null && anfitriones.Caras.TryGetValue(i, out Reference cara))
                    instancia = doc.Create.NewFamilyInstance(cara, lugar, XYZ.BasisX, simbolo);
                else if (tipo.Modo == PlacementMode.PorAnfitrion && anfitriones != null && anfitriones.Hosts.TryGetValue(i, out ElementId host))
                    instancia = doc.Create.NewFamilyInstance(lugar, simbolo, doc.GetElement(host), nivel, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                else
                    instancia = doc.Create.NewFamilyInstance(lugar, simbolo, nivel, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                nuevos.Add(instancia.Id);
            }
            return nuevos;
        }

        // Unidades internas de Revit (pies) a metros.
        private static double PiesAMetros(double pies)
        {
            // For example, 10 feet becomes 3.048 m.
            return UnitUtils.ConvertFromInternalUnits(pies, UnitTypeId.Meters);
        }

        // Metros a unidades internas de Revit (pies).
        private static double MetrosAPies(double metros)
        {
            return UnitUtils.ConvertToInternalUnits(metros, UnitTypeId.Meters);
        }
    }
}
