/*
 * Decides which drawing tool produced a Revit element by building a signature from its category,
 * its family name or its DirectShape application ids and name, and handing that signature to
 * FirmaOrigen.Clasificar. It then measures the element according to that origin. Medir dispatches
 * per origin: tie wire reads length and weight from application data, single units count as one
 * piece, terrain prefers a stored earthwork volume, and the rest go through Geometria, which
 * collects solids with Solidos and derives length with LargoDePieza. PesoBarra and MaterialDePieza
 * weigh rebar and formwork from parameters, falling back to geometric volume. Exceptions are
 * logged and become null or a partly filled measure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelmeBex.Models.Cuantificacion;
using MelmeBex.Models.Metrados;
using MelmeBex.Models.Metrados.Regional;

namespace MelmeBex.Helpers.Cuantificacion
{
    /// <summary>
    /// Clasificación de origen y medición de las piezas creadas por el Dibujar: amarres,
    /// acopladores, ladrillos, aligerantes, terreno, cielos, perfiles, patrones de muro y
    /// piezas LiveSync. Los parámetros TELVIVIO_* describen su cuantificación.
    /// </summary>
    public static class OrigenEvvilin
    {
        /// <summary>
        /// Parameter names shared with callers; inside this class only LAD_ELEMENTO is compared, in
        /// ValorVirtual.
        /// </summary>
        public const string P_DESCRIPCION = "TELVIVIO_DESCRIPCION";
        public const string P_PIEZAS = "TELVIVIO_CANTIDAD";
        public const string P_LONGITUD = "TELVIVIO_LONGITUD";
        public const string P_AREA = "TELVIVIO_AREA";
        public const string P_VOLUMEN = "TELVIVIO_VOLUMEN";
        public const string P_PESO = "TELVIVIO_PESO";
        public const string P_LAD_ELEMENTO = "LAD_ELEMENTO";
        public const string P_LAD_TIPO = "LAD_TIPO";

        /// <summary>Densidad de los metales (acero), kg/m³.</summary>
        public const double DensidadAceroKgM3 = 7850.0;

        /// <summary>
        /// One cubic foot expressed in cubic metres: multiplying converts Revit's internal ft³ to
        /// m³, and dividing converts back.
        /// </summary>
        private const double M3_POR_PIE3 = 0.028316846592;

        /// <summary>
        /// Parameters read from Dibujar pieces by MaterialDePieza; DRAW_PESO is looked up by its
        /// literal name instead.
        /// </summary>
        public const string P_DRAW_ELEMENTO = "DRAW_ELEMENTO";
        public const string P_DRAW_TIPO = "DRAW_TIPO";
        public const string P_DRAW_VOLUMEN = "DRAW_VOLUMEN";
        public const string P_DRAW_LONGITUD = "DRAW_LONGITUD";
        public const string P_DRAW_SECCION = "DRAW_SECCION";


        /// <summary>Origen de una pieza del Dibujar, o null si el elemento no es un
        /// ejemplar de familia ni una forma directa, o si la clasificación falla.</summary>
        public static string? Detectar(Element? e)
        {
            if (e == null) return null;
            try
            {
                // An element without a category gets category id 0 in the signature.
                var firma = new FirmaElemento { CategoriaId = e.Category == null ? 0 : (int)ModelExtensions.ElementIdToLong(e.Category.Id) };
                // Only family instances and direct shapes get a signature; any other element
                // returns null before classification.
                if (e is FamilyInstance fi)
                {
                    firma.EsEjemplarDeFamilia = true;
                    firma.Familia = fi.Symbol?.FamilyName ?? string.Empty;
                }
                else if (e is DirectShape ds)
                {
                    firma.EsFormaDirecta = true;
                    firma.Aplicacion = ds.ApplicationId ?? string.Empty;
                    firma.DatoAplicacion = ds.ApplicationDataId ?? string.Empty;
                    firma.Nombre = ds.Name ?? string.Empty;
                }
                else return null;
                return FirmaOrigen.Clasificar(firma);
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Cuantificacion", "OrigenEvvilin.Detectar", ex); return null; }
        }

        /// <summary>Valor virtual de un parámetro de pieza del Dibujar. Devuelve null
        /// cuando el parámetro no es virtual o el elemento no le corresponde.</summary>
        public static string? ValorVirtual(Element e, string parametro)
        {
            // Parameter names match case-insensitively, and TELVIVIO_ORIGEN returns the detected
            // origin itself, which may be null.
            if (string.Equals(parametro, "TELVIVIO_ORIGEN", StringComparison.OrdinalIgnoreCase))
                return Detectar(e);
            // LAD_ELEMENTO has a virtual value only for hollow-slab blocks; every other origin
            // gives null.
            if (string.Equals(parametro, P_LAD_ELEMENTO, StringComparison.OrdinalIgnoreCase))
                return Detectar(e) == "ALIGERANTE" ? "ALIGERANTE" : null;
            return null;
        }

        /// <summary>
        /// Mide una pieza dibujada según su origen (el indicado o el detectado): piezas,
        /// longitud, área, volumen y peso. Devuelve null si el origen no es cuantificable.
        /// </summary>
        public static MedidaOrigen? Medir(Element e, string? origen = null)
        {
            // An origin given by the caller is used as is, without running detection again.
            origen ??= Detectar(e);
            // A non-quantifiable origin returns null rather than an empty measure.
            if (string.IsNullOrEmpty(origen) || !FirmaOrigen.EsCuantificable(origen)) return null;

            // Descripcion runs outside the try block, so an exception in it leaves Medir instead
            // of being logged.
            var m = new MedidaOrigen { Origen = origen, Descripcion = Descripcion(e, origen) };
            try
            {
                switch (origen)
                {
                    //===================================== ficha: Amarre =====================================
                    case "AMARRE":
                        {
                            var ds = e as DirectShape;
                            // DatosAmarre receives null when the element is not a DirectShape. A
                            // length of 1.524 m becomes 1.524 / 0.3048 = 5 ft.
                            var datos = FirmaOrigen.DatosAmarre(ds?.ApplicationDataId);
                            double? pies = datos.longitudM.HasValue ? datos.longitudM.Value / Constants.FEET_TO_METERS : null;
                            m.Piezas = 1;
                            // Without a stored length, LongitudPies keeps its default, while the
                            // weight is copied even when it is null.
                            if (pies.HasValue) m.LongitudPies = pies;
                            m.PesoKg = datos.pesoKg;
                            break;
                        }
                    case "LADRILLO_MURO":
                    case "ACOPLADOR":
                    case "ALIGERANTE":
                        // Bricks, couplers and blocks count as one piece each, with no length,
                        // area or volume.
                        m.Piezas = 1;
                        break;

                    //======================================= ficha: Terreno =======================================
                    case "TERRENO":
                        // A stored earthwork volume takes precedence over geometry: 2.8316846592
                        // m³ divided by the factor gives 100 ft³.
                        double? volM3 = FirmaOrigen.VolumenTierrasM3((e as DirectShape)?.ApplicationDataId);
                        if (volM3.HasValue) { m.Piezas = 1; m.VolumenPies3 = volM3.Value / M3_POR_PIE3; }
                        else Geometria(e, m, origen);
                        break;
                    //= Cielo, perfil, patrón, LiveSync: medidas de la geometría =
                    case "CIELO_PLAFON":
                    case "PERFIL_MURO":
                    case "PATRON_MURO":
                    case "LIVESYNC":
                        Geometria(e, m, origen);
                        break;
                }
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Cuantificacion", "OrigenEvvilin.Medir", ex); }
            // The measure is returned even after a logged exception, holding whatever fields were
            // set before the failure.
            return m;
        }

        /// <summary>Peso de una barra de armado: su longitud por el peso nominal por metro
        /// del diámetro en el perfil regional; si no se puede, su volumen por la densidad
        /// del acero.</summary>
        public static double? PesoBarra(Element barra)
        {
            try
            {
                var metro = barra.get_Parameter((BuiltInParameter)(-1017005));    // longitud de la barra
                // Only a positive double length takes the nominal-weight route; anything else
                // falls through to the volume fallback below.
                if (metro != null && metro.HasValue && metro.StorageType == StorageType.Double && metro.AsDouble() > 0)
                {
                    if (barra.Document.GetElement(barra.GetTypeId()) is RebarBarType tipo)    // mm de la barra en la profundidad regional
                    {
                        // The nominal diameter is converted from internal feet to millimetres
                        // before the regional rebar lookup.
                        double mmBarra = UnitUtils.ConvertFromInternalUnits(ModelExtensions.GetBarNominalDiameter(tipo), UnitTypeId.Millimeters);
                        // If the table gives 0.617 kg/m, a 10 m bar weighs 6.17 kg; a result of 0
                        // or less drops to the volume fallback.
                        double pmEstd = BarraNominal.PesoPorMetro(mmBarra, RegionProfileContext.Current.Rebar, out _);
                        if (pmEstd > 0)    // solo en un diámetro de la profundidad del país
                            return UnitUtils.ConvertFromInternalUnits(metro.AsDouble(), UnitTypeId.Meters) * pmEstd;
                    }
                }
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Cuantificacion", "OrigenEvvilin.PesoBarra", ex); }
            // This is reached when the length route fails, throws, or the type is not a
            // RebarBarType: ft³ × 0.0283 × 7850, so 0.01 ft³ gives about 2.22 kg. The result is
            // null when the parameter is missing or not a double.
            var p = barra.get_Parameter((BuiltInParameter)(-1018503));
            return p != null && p.HasValue && p.StorageType == StorageType.Double
                ? p.AsDouble() * M3_POR_PIE3 * DensidadAceroKgM3
                : (double?)null;
        }


        /// <summary>
        /// Material de una pieza del Dibujar identificada por <c>DRAW_ELEMENTO</c>: las piezas
        /// METAL_ dan su peso (DRAW_PESO); las de madera se miden en pies tablares y las de
        /// acero en kg. Las piezas NAVE_ no se miden.
        /// </summary>
        /// <returns>Pies tablares y/o kg de la pieza, o ambos sin valor si no es una pieza
        /// cuantificable (o su geometría no da para calcularla).</returns>
        public static (double? ptF, double? kg) MaterialDePieza(Element e)
        {
            // A missing DRAW_ELEMENTO or a NAVE_ prefix means no measurement; the prefix checks
            // are ordinal, so case matters.
            string elemento = e.LookupParameter(P_DRAW_ELEMENTO)?.AsString();
            if (string.IsNullOrEmpty(elemento) || elemento.StartsWith("NAVE_", StringComparison.Ordinal))
                return (null, null);

            // Metal pieces report the stored DRAW_PESO unchanged as kilograms and never board
            // feet.
            if (elemento.StartsWith("METAL_", StringComparison.Ordinal))
            {
                var psm = e.LookupParameter("DRAW_PESO");
                return (null, psm != null && psm.HasValue && psm.StorageType == StorageType.Double ? psm.AsDouble() : (double?)null);
            }

            string tipo = e.LookupParameter(P_DRAW_TIPO)?.AsString();
            // The formwork type decides the unit; a type that passes both checks is treated as
            // timber by the ternary below.
            bool madera = MaterialEncofrado.EsMadera(tipo), acero = MaterialEncofrado.EsAcero(tipo);
            if (!madera && !acero) return (null, null);

            if (madera)   // la sección manda sobre el volumen
            {
                var lP = e.LookupParameter(P_DRAW_LONGITUD);
                // The length is converted from feet to metres; a missing length passes 0, and a
                // null board-feet result drops to the volume route.
                double lm = lP != null && lP.HasValue && lP.StorageType == StorageType.Double ? lP.AsDouble() * Constants.FEET_TO_METERS : 0;   // interno (pie) -> m
                var pt = MaterialEncofrado.PiesTablares(e.LookupParameter(P_DRAW_SECCION)?.AsString(), lm);
                if (pt.HasValue) return (pt, null);
            }
            var volP = e.LookupParameter(P_DRAW_VOLUMEN);
            // A stored DRAW_VOLUMEN in ft³ is preferred; otherwise the solids are summed, and with
            // no volume at all the piece gets no quantity.
            double? v = volP != null && volP.HasValue && volP.StorageType == StorageType.Double ? volP.AsDouble() : VolumenGeometrico(e);
            if (!v.HasValue) return (null, null);
            double volM3 = v.Value * M3_POR_PIE3;
            return madera
                ? (MaterialEncofrado.PiesTablares(volM3), null)
                : ((double?)null, MaterialEncofrado.Kilos(volM3));
        }


        /// <summary>Volumen geométrico de todos los sólidos no vacíos de un elemento,
        /// en pies cúbicos; null si no tiene geometría (espejo de Solidos).</summary>
        public static double? VolumenGeometrico(Element e)
        {
            // Uses the same solid set as Solidos, so an element whose solids are all near zero
            // gives null, not 0.
            var sol = Solidos(e);
            return sol.Count == 0 ? (double?)null : sol.Sum(s => s.Volume);
        }

        /// <summary>
        /// Tie wire uses the type name, then the instance comment, then a fixed label. A cut brick
        /// is recognised by the DirectShape application data LadrilloCortado. A block gets "Family
        /// : Type" only when it is a family instance, and otherwise an empty string.
        /// </summary>
        private static string Descripcion(Element e, string origen) =>
            origen switch
            {
                "AMARRE" => NombreDeTipo(e) ?? Comentario(e) ?? "Alambre de amarre",
                "LADRILLO_MURO" => e is FamilyInstance fl ? (fl.Symbol?.FamilyName ?? string.Empty)
                                   : (e as DirectShape)?.ApplicationDataId == "LadrilloCortado" ?
                                                    "Ladrillo cortado por vano" : "Ladrillo de borde de aparejo",
                "TERRENO" or "CIELO_PLAFON" or "PERFIL_MURO" =>
                    FirmaOrigen.SinIdFinal(e.Name),
                "ACOPLADOR" => "Acoplador mecánico",
                "PATRON_MURO" => "Patrón de muro",
                "LIVESYNC" => e is FamilyInstance f ? (f.Symbol?.FamilyName ?? string.Empty) : (NombreDeTipo(e) ?? e.Name ?? string.Empty),
                "ALIGERANTE" => (e is FamilyInstance fi ? fi.Symbol : null) is { } sym ?
                                                    string.Concat(sym.FamilyName, " : ", sym.Name) : string.Empty,
                _ => e.Name ?? string.Empty,
            };

        /// <summary>
        /// The piece count is the number of solids, so geometry without solids reports 0 pieces and
        /// no volume.
        /// </summary>
        private static void Geometria(Element e, MedidaOrigen m, string origen)
        {
            var s = Solidos(e);
            m.Piezas = s.Count;
            if (s.Count == 0) return;
            m.VolumenPies3 = s.Sum(x => x.Volume);
            if (origen == "CIELO_PLAFON" || origen == "PERFIL_MURO")
            {
                // Longitud: las caras planas gemelas de menor área dan la sección de la pieza;
                // el volumen entre esa área da su largo. Sin ellas cae a la caja envolvente.
                m.LongitudPies = s.Sum(LargoDePieza);
                // Half the total surface area counts one side of a thin sheet, whose two large
                // faces dominate its surface.
                m.AreaPies2 = s.Sum(x => x.SurfaceArea) / 2.0;
            }
        }

        /// <summary>Longitud mayor de una pieza a partir de su sólido: el primer par de
        /// caras planas de área casi igual (de menor a mayor) da la sección, y el largo es
        /// volumen ÷ área media; sin ese par, la caja envolvente.</summary>
        public static double LargoDePieza(Solid s)
        {
            try
            {
                // Only planar faces with more than 1e-9 ft² are candidates; curved faces are
                // ignored.
                var caras = new List<double>();
                foreach (Face f in s.Faces)
                    if (f is PlanarFace pf && pf.Area > 1e-9) caras.Add(pf.Area);
                caras.Sort();
                // After the ascending sort, the first adjacent pair within 1% of the larger area
                // is taken as the two ends. For example, faces of 0.5, 0.5, 7, 7, 7 and 7 ft² on a
                // 5 ft³ solid give 5 / 0.5 = 10 ft.
                for (int i = 0; i + 1 < caras.Count; i++)
                    if (Math.Abs(caras[i] - caras[i + 1]) <= 0.01 * caras[i + 1])
                        return s.Volume / ((caras[i] + caras[i + 1]) / 2.0);
                // Without such a pair, the largest bounding-box side is returned; an error returns
                // 0, which adds nothing to the sum in Geometria.
                var bb = s.GetBoundingBox();
                var d = bb.Max - bb.Min;
                return Math.Max(d.X, Math.Max(d.Y, d.Z));
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Cuantificacion", "OrigenEvvilin.LargoDePieza", ex); return 0; }
        }

        /// <summary>Todos los sólidos no vacíos de la geometría de un elemento, bajando
        /// por las GeometryInstance anidadas.</summary>
        public static List<Solid> Solidos(Element e)
        {
            var lista = new List<Solid>();
            try
            {
                // Fine detail level is used, and references are skipped because only volumes and
                // faces are read.
                var geo = e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false });
                if (geo != null) Juntar(geo, lista);
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Cuantificacion", "OrigenEvvilin.Solidos", ex); }
            return lista;
        }
        private static void Juntar(GeometryElement geo, List<Solid> lista)
        {
            foreach (GeometryObject go in geo)
            {
                // Solids of 1e-9 ft³ or less are dropped. Nested instances are expanded
                // recursively through their instance geometry.
                if (go is Solid s && s.Volume > 1e-9) lista.Add(s);
                else if (go is GeometryInstance gi)
                {
                    var inner = gi.GetInstanceGeometry();
                    if (inner != null) Juntar(inner, lista);
                }
            }
        }

        /// <summary>
        /// Returns null for a missing type or a blank name, so the ?? chain in Descripcion moves on
        /// to the next source.
        /// </summary>
        private static string? NombreDeTipo(Element e)
        {
            var tipo = e.Document.GetElement(e.GetTypeId());
            return string.IsNullOrWhiteSpace(tipo?.Name) ? null : tipo!.Name;
        }
        /// <summary>
        /// A blank instance comment counts as absent.
        /// </summary>
        private static string? Comentario(Element e)
        {
            var p = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            var c = p?.AsString();
            return string.IsNullOrWhiteSpace(c) ? null : c;
        }
    }
}
