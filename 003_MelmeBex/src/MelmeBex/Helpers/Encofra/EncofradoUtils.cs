/*
 * Turns formwork layout data into Revit geometry. It provides unit conversions, an optional file
 * log, lookups of solids, side faces, base lines, materials and terrain, and builders for boards,
 * stakes, nails, threaded rods with washers and nuts, tie wire and slots. The solid builders share
 * one pattern: reject near-zero sizes against TOLERANCE, try a plain extrusion or revolution
 * first, then fall back to a tessellated or boolean-union shape, and return null instead of
 * throwing. Piece-adding methods hand each solid to EncofradoWriter.Crear with a PiezaEncofrado
 * kind, subtype text and DimensionesPieza, and count the calls that return non-null. All lengths
 * are in feet, the Revit internal unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Autodesk.Revit.DB;
using MelmeBex.Helpers.EncofraModelado;

namespace MelmeBex.Helpers.Encofra
{
    /// <summary>
    /// Every member is static; the only state shared between calls is the file-log switch and the
    /// log path.
    /// </summary>
    public static class EncofradoUtils
    {
        /// <summary>
        /// These factors convert to and from feet. TOLERANCE is the length below which points,
        /// edges and sizes count as coincident or zero. VOLUMEN_MIN is the smallest volume, in
        /// cubic feet, accepted from a built solid.
        /// </summary>
        public const double INCH_TO_FEET = 1.0 / 12.0;
        /// <summary>
        /// Also used by HayTerrenoParaEstacas as a one-metre margin, in feet, above the lowest
        /// level.
        /// </summary>
        public const double METER_TO_FEET = 3.280839895013123;
        public const double FEET_TO_INCH = 12.0;
        public const double TOLERANCE = 0.0001;
        public const double VOLUMEN_MIN = 1e-9;

        public static double InchesToFeet(double inches) => inches * INCH_TO_FEET;
        public static double MetersToFeet(double meters) => meters * METER_TO_FEET;
        public static double FeetToInches(double feet) => feet * FEET_TO_INCH;
        /// <summary>
        /// 0.3048 is the exact metre length of a foot and the inverse of METER_TO_FEET, so
        /// FeetToMeters(MetersToFeet(x)) returns x up to rounding.
        /// </summary>
        public static double FeetToMeters(double feet) => feet * 0.3048;

        /// <summary>
        /// Activa la escritura del log a archivo (variable de entorno EVVILIN_ENCOFRA_LOG=1).
        /// Se desactiva sola si la escritura falla.
        /// </summary>
        public static bool TrazaAArchivo { get; set; } = Environment.GetEnvironmentVariable("EVVILIN_ENCOFRA_LOG") == "1";

        /// <summary>
        /// Only selects the three-letter tag written into the line.
        /// </summary>
        public enum LogLevel { Info, Warning, Error }
        /// <summary>
        /// _logLock serialises appends from concurrent callers. _logPath is chosen on the first
        /// write and then kept for the life of the process, so a session running past midnight
        /// keeps writing to the file named after its first day.
        /// </summary>
        private static readonly object _logLock = new object();
        private static string _logPath;

        /// <summary>Escribe una línea en el log. No interviene en el comando si falla.</summary>
        public static void Log(string prefijo, string mensaje, LogLevel nivel = LogLevel.Info)
        {
            // Failures outside the file append are handed to Diagnostics2.ErrorLogger.LogException
            // and never reach the caller.
            try
            {
                string sello = DateTime.Now.ToString("HH:mm:ss.fff");
                string nivelTxt;
                switch (nivel) { case LogLevel.Error: nivelTxt = "[ERR]"; break; case LogLevel.Warning: nivelTxt = "[WRN]"; break; default: nivelTxt = "[INF]"; break; }
                // Each line holds the time to milliseconds, the level tag and the prefix, each in
                // brackets, then the message.
                string linea = $"[{sello}] {nivelTxt} [{prefijo}] {mensaje}";
                // The line is formatted even when file logging is off; nothing else happens in
                // that case.
                if (!TrazaAArchivo)
                    return;
                lock (_logLock)
                {
                    if (_logPath == null)
                    {
                        // Path.GetTempPath gives the current user's temp folder; the file name
                        // carries the day in yyyyMMdd form.
                        _logPath = Path.Combine(Path.GetTempPath(), $"Evvilin_Encofra_{DateTime.Now:yyyyMMdd}.log");
                    }
                    try
                    {
                        // A failed append turns TrazaAArchivo off for every later call, so one
                        // unwritable file stops file logging instead of failing again on each
                        // line.
                        File.AppendAllText(_logPath, linea + Environment.NewLine);
                    }
                    catch
                    {
                        TrazaAArchivo = false;
                    }
                }
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Encofra", "EncofradoUtils.Log", ex); }
        }


        /// <summary>
        /// Revit Color takes red, green and blue bytes; ColorMadera is the default colour used by
        /// BuscarOCrearMaterial.
        /// </summary>
        public static readonly Color ColorMadera = new Color(193, 154, 107);   // madera
        public static readonly Color ColorAcero  = new Color(140, 142, 148);   // acero

        /// <summary>
        /// Sólido de mayor volumen del elemento, buscando también dentro de las
        /// instancias de geometría. null si no tiene ninguno.
        /// </summary>
        public static Solid ObtenerSolido(Element elemento)
        {
            // Fine detail asks for the fullest geometry, and ComputeReferences makes the returned
            // faces carry references.
            var options = new Options
            {
                ComputeReferences = true,
                DetailLevel = ViewDetailLevel.Fine
            };

            GeometryElement geom = elemento.get_Geometry(options);
            if (geom == null) return null;

            Solid solidMasGrande = null;
            double volumenMax = 0;

            // Only the largest solid is kept. Solids at or below TOLERANCE cubic feet, such as the
            // zero-volume solids Revit can place in element geometry, are skipped.
            foreach (GeometryObject obj in geom)
            {
                if (obj is Solid s && s.Volume > EncofradoUtils.TOLERANCE)
                {
                    if (s.Volume > volumenMax)
                    {
                        volumenMax = s.Volume;
                        solidMasGrande = s;
                    }
                    continue;
                }
                // Instances are opened one level deep. GetInstanceGeometry returns their solids
                // already placed in model coordinates, so their volumes compete on equal terms
                // with top-level solids.
                if (obj is GeometryInstance gi)
                {
                    foreach (GeometryObject instObj in gi.GetInstanceGeometry())
                    {
                        if (instObj is Solid s2 && s2.Volume > EncofradoUtils.TOLERANCE)
                        {
                            if (s2.Volume > volumenMax)
                            {
                                volumenMax = s2.Volume;
                                solidMasGrande = s2;
                            }
                        }
                    }
                }
            }
            // Null when no solid passes the threshold, including when the element has no geometry
            // at all.
            return solidMasGrande;
        }

        /// <summary>
        /// Caras verticales (laterales) del sólido.
        /// </summary>
        public static List<PlanarFace> ObtenerCarasLaterales(Solid solid)
        {
            var carasLaterales = new List<PlanarFace>();
            foreach (Face f in solid.Faces)
            {
                if (f is PlanarFace pf)
                {
                    // A face counts as lateral when the Z of its normal is below 0.1 in absolute
                    // value, within about 5.7 degrees of vertical. Curved faces are never
                    // returned, and the list keeps the solid's face order.
                    if (Math.Abs(pf.FaceNormal.Z) < 0.1)
                        carasLaterales.Add(pf);
                }
            }
            return carasLaterales;
        }

        /// <summary>
        /// Línea base horizontal más baja de una cara. Si no hay arista estrictamente
        /// horizontal usa la arista más baja de la cara (por el Z de su punto medio).
        /// Con zOverride la línea se lleva a esa cota.
        /// </summary>
        public static Line ObtenerLineaBaseDeCara(PlanarFace cara, double? zOverride = null)
        {
            // First pass: straight edges whose ends differ in Z by less than TOLERANCE. The edge
            // with the lowest mid-height wins, and ties keep the first found. Inner loops are
            // searched too, so an opening edge wins if it lies lower.
            Line base_ = null;
            double minZ = double.MaxValue;

            foreach (EdgeArray loop in cara.EdgeLoops)
            {
                foreach (Edge edge in loop)
                {
                    Curve curve = edge.AsCurve();
                    if (curve is Line line)
                    {
                        XYZ p1 = line.GetEndPoint(0);
                        XYZ p2 = line.GetEndPoint(1);

                        if (Math.Abs(p1.Z - p2.Z) < TOLERANCE)
                        {
                            double curZ = (p1.Z + p2.Z) / 2.0;
                            if (curZ < minZ)
                            {
                                minZ = curZ;
                                base_ = line;
                            }
                        }
                    }
                }
            }
            // Fallback for faces with no horizontal straight edge, such as sloped faces. The edge
            // with the lowest mid-height becomes a chord from its start to its end point, so an
            // arc is replaced by a straight line. bestLen holds that mid-height. Edges whose ends
            // coincide, such as full circles, are skipped.
            if (base_ == null)
            {
                double bestLen = double.MaxValue;
                foreach (EdgeArray loop in cara.EdgeLoops)
                    foreach (Edge edge in loop)
                    {
                        Curve curve = edge.AsCurve();
                        XYZ p1 = curve.GetEndPoint(0);
                        XYZ p2 = curve.GetEndPoint(1);
                        if (p1.DistanceTo(p2) < TOLERANCE) continue;
                        double curZ = (p1.Z + p2.Z) / 2.0;
                        if (curZ < bestLen) { bestLen = curZ; base_ = Line.CreateBound(p1, p2); }
                    }
            }
            // zOverride keeps X and Y and sets both ends to the given height. Example: ends
            // (0,0,3) and (4,0,3) with zOverride 1 give (0,0,1)-(4,0,1). If flattening collapses
            // the line, as with a vertical edge from the fallback, the unflattened line is
            // returned.
            if (base_ != null && zOverride.HasValue)
            {
                var p1 = new XYZ(base_.GetEndPoint(0).X, base_.GetEndPoint(0).Y, zOverride.Value);
                var p2 = new XYZ(base_.GetEndPoint(1).X, base_.GetEndPoint(1).Y, zOverride.Value);
                if (p1.DistanceTo(p2) > TOLERANCE) return Line.CreateBound(p1, p2);
            }
            // Null only when the face has no usable edge.
            return base_;
        }

        /// <summary>
        /// Parámetros base de separación (múltiplos de espaciado) desplazados por un offset.
        /// </summary>
        public static List<double> CalcularParamsConOffset(double distancia, double espaciado, double offset)
        {
            // Returns parameters strictly between 0 and 1 along a line of length distancia, at
            // most n of them. Example: distancia 10, espaciado 3, offset 1 give n = 4 positions 1,
            // 4, 7, 10, i.e. 0.1, 0.4, 0.7, 1.0. The last equals 1 and is dropped, leaving three.
            // Positions at or below 0 are dropped as well.
            if (distancia <= TOLERANCE || espaciado <= TOLERANCE)
                return new List<double>();

            int n = (int)Math.Ceiling(distancia / espaciado);
            var parametros = new List<double>();

            double pos = offset;
            for (int i = 0; i < n; i++)
            {
                double p = pos / distancia;
                if (p > 0 && p < 1)
                    parametros.Add(p);
                pos += espaciado;
            }

            return parametros;
        }

        /// <summary>
        /// Crea un prisma rectangular (cuboide) extruyendo un rectángulo a lo largo de Z.
        /// Los 4 puntos deben formar un rectángulo cerrado. Con altura negativa la base
        /// queda por debajo de p1 y el prisma llega hasta la cota de p1.
        /// </summary>
        public static Solid CrearSolidoRectangular(XYZ p1, XYZ p2, XYZ p3, XYZ p4, double altura)
        {
            try
            {
                // Only consecutive corners are checked for coincidence, so the caller must give
                // the four points in order around the rectangle.
                if (p1.DistanceTo(p2)<TOLERANCE||p2.DistanceTo(p3)<TOLERANCE||
                                p3.DistanceTo(p4)<TOLERANCE||p4.DistanceTo(p1)<TOLERANCE) return null;
                double n=Math.Abs(altura); if(n<TOLERANCE) return null;
                // Every corner is flattened to one base height taken from p1; the other points'
                // own Z values are ignored. Example: p1.Z = 10 and altura = -2 give zBase = 8 and
                // a prism from 8 to 10, while altura = 2 gives 10 to 12.
                double zBase=altura>=0?p1.Z:p1.Z-n;
                var a=new XYZ(p1.X,p1.Y,zBase);var b=new XYZ(p2.X,p2.Y,zBase);
                var c=new XYZ(p3.X,p3.Y,zBase);var d=new XYZ(p4.X,p4.Y,zBase);
                var loop=new CurveLoop();
                loop.Append(Line.CreateBound(a,b));loop.Append(Line.CreateBound(b,c));
                loop.Append(Line.CreateBound(c,d));loop.Append(Line.CreateBound(d,a));
                // If the corners run clockwise in plan, the Z of (b-a)×(d-a) is negative. The loop
                // is then rebuilt counterclockwise, so its normal points up along the +Z extrusion
                // direction.
                var v1=b-a;var v2=d-a;
                if(v1.CrossProduct(v2).Z<0){
                    var l=new CurveLoop();
                    l.Append(Line.CreateBound(a,d));l.Append(Line.CreateBound(d,c));
                    l.Append(Line.CreateBound(c,b));l.Append(Line.CreateBound(b,a));
                    loop=l;
                }
                // Any exception from the geometry API is logged at error level, together with the
                // inputs, and becomes null.
                return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop>{loop},XYZ.BasisZ,n);
            }
            catch(Exception ex)
            {
                Log("CrearSolidoRectangular",$"EX (sin mat): {ex.GetType().Name}: {ex.Message} | h={altura:F4} p1={p1} p2={p2} p3={p3} p4={p4}",LogLevel.Error);
                return null;
            }
        }

        /// <summary>
        /// Builds the same prism as the overload without material. A valid materialId is attached
        /// through SolidOptions; null or InvalidElementId gives a solid with no material.
        /// </summary>
        public static Solid CrearSolidoRectangular(XYZ p1, XYZ p2, XYZ p3, XYZ p4, double altura,
            ElementId materialId)
        {
            try
            {
                if (p1.DistanceTo(p2)<TOLERANCE||p2.DistanceTo(p3)<TOLERANCE||
                                p3.DistanceTo(p4)<TOLERANCE||p4.DistanceTo(p1)<TOLERANCE) return null;
                double n=Math.Abs(altura); if(n<TOLERANCE) return null;
                double zBase=altura>=0?p1.Z:p1.Z-n;
                var a=new XYZ(p1.X,p1.Y,zBase);var b=new XYZ(p2.X,p2.Y,zBase);
                var c=new XYZ(p3.X,p3.Y,zBase);var d=new XYZ(p4.X,p4.Y,zBase);
                var loop=new CurveLoop();
                loop.Append(Line.CreateBound(a,b));loop.Append(Line.CreateBound(b,c));
                loop.Append(Line.CreateBound(c,d));loop.Append(Line.CreateBound(d,a));
                var v1=b-a;var v2=d-a;
                if(v1.CrossProduct(v2).Z<0){
                    var l=new CurveLoop();
                    l.Append(Line.CreateBound(a,d));l.Append(Line.CreateBound(d,c));
                    l.Append(Line.CreateBound(c,b));l.Append(Line.CreateBound(b,a));
                    loop=l;
                }
                SolidOptions opt=(materialId!=null&&materialId!=ElementId.InvalidElementId)
                    ?new SolidOptions(materialId,ElementId.InvalidElementId):null;
                if(opt!=null)return GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop>{loop},XYZ.BasisZ,n,opt);
                return GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop>{loop},XYZ.BasisZ,n);
            }
            catch(Exception ex)
            {
                Log("CrearSolidoRectangular",$"EX (con mat): {ex.GetType().Name}: {ex.Message} | h={altura:F4} p1={p1} p2={p2} p3={p3} p4={p4}",LogLevel.Error);
                return null;
            }
        }

        /// <summary>
        /// Extrudes the four-point loop as given, along the normalised direction, by espesor.
        /// Unlike CrearSolidoRectangular, the points keep their own Z and the winding is left
        /// unchanged, so the loop must be planar for the extrusion to succeed. Any exception gives
        /// null.
        /// </summary>
        public static Solid CrearSolidoDesde4Puntos(XYZ p1, XYZ p2, XYZ p3, XYZ p4,
            XYZ direccionExtrusion, double espesor)
        {
            try
            {
                // A negative thickness is rejected here rather than flipped as in
                // CrearSolidoRectangular.
                if (espesor < TOLERANCE) return null;
                if (
                    p1.DistanceTo(p2) < TOLERANCE || p2.DistanceTo(p3) < TOLERANCE ||
                    p3.DistanceTo(p4) < TOLERANCE || p4.DistanceTo(p1) < TOLERANCE)
                    return null;

                var loop = new CurveLoop();
                loop.Append(Line.CreateBound(p1, p2));
                loop.Append(Line.CreateBound(p2, p3));
                loop.Append(Line.CreateBound(p3, p4));
                loop.Append(Line.CreateBound(p4, p1));

                XYZ dir = direccionExtrusion.Normalize();

                return GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { loop }, dir, espesor);
            }
            catch { return null; }
        }

        /// <summary>
        /// Same loop and direction as the overload above; a valid materialId is attached through
        /// SolidOptions, otherwise the solid has no material.
        /// </summary>
        public static Solid CrearSolidoDesde4Puntos(XYZ p1, XYZ p2, XYZ p3, XYZ p4,
            XYZ direccionExtrusion, double espesor, ElementId materialId)
        {
            try
            {
                if (espesor < TOLERANCE) return null;
                if (
                    p1.DistanceTo(p2) < TOLERANCE || p2.DistanceTo(p3) < TOLERANCE ||
                    p3.DistanceTo(p4) < TOLERANCE || p4.DistanceTo(p1) < TOLERANCE)
                    return null;

                var loop = new CurveLoop();
                loop.Append(Line.CreateBound(p1, p2));
                loop.Append(Line.CreateBound(p2, p3));
                loop.Append(Line.CreateBound(p3, p4));
                loop.Append(Line.CreateBound(p4, p1));

                XYZ dir = direccionExtrusion.Normalize();

                SolidOptions opt = (materialId != null && materialId != ElementId.InvalidElementId)
                    ? new SolidOptions(materialId, ElementId.InvalidElementId) : null;
                if (opt != null)
                    return GeometryCreationUtilities.CreateExtrusionGeometry(
                        new List<CurveLoop> { loop }, dir, espesor, opt);

                return GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { loop }, dir, espesor);
            }
            catch { return null; }
        }

        /// <summary>
        /// Crea un prisma rectangular (cuboide) centrado en un punto.
        /// </summary>
        public static Solid CrearCuboide(XYZ centro, double ancho, double largo, double alto)
        {
            try
            {
                // All three sizes must exceed TOLERANCE; negative sizes are rejected, not flipped.
                if (ancho < TOLERANCE || largo < TOLERANCE || alto < TOLERANCE)
                    return null;

                // The four corners lie on the bottom face, half the height below centro, and run
                // counterclockwise in plan; CrearSolidoRectangular then extrudes them up by alto.
                // Example: centro (0,0,1), ancho 2, largo 4, alto 2 give X -1..1, Y -2..2, Z 0..2.
                XYZ p1 = new XYZ(centro.X - ancho / 2, centro.Y - largo / 2, centro.Z - alto / 2);
                XYZ p2 = new XYZ(centro.X + ancho / 2, centro.Y - largo / 2, centro.Z - alto / 2);
                XYZ p3 = new XYZ(centro.X + ancho / 2, centro.Y + largo / 2, centro.Z - alto / 2);
                XYZ p4 = new XYZ(centro.X - ancho / 2, centro.Y + largo / 2, centro.Z - alto / 2);

                return CrearSolidoRectangular(p1, p2, p3, p4, alto);
            }
            catch { return null; }
        }

        /// <summary>
        /// Same box, with the material passed on to the material overload of
        /// CrearSolidoRectangular.
        /// </summary>
        public static Solid CrearCuboide(XYZ centro, double ancho, double largo, double alto,
            ElementId materialId)
        {
            try
            {
                if (ancho < TOLERANCE || largo < TOLERANCE || alto < TOLERANCE)
                    return null;

                XYZ p1 = new XYZ(centro.X - ancho / 2, centro.Y - largo / 2, centro.Z - alto / 2);
                XYZ p2 = new XYZ(centro.X + ancho / 2, centro.Y - largo / 2, centro.Z - alto / 2);
                XYZ p3 = new XYZ(centro.X + ancho / 2, centro.Y + largo / 2, centro.Z - alto / 2);
                XYZ p4 = new XYZ(centro.X - ancho / 2, centro.Y + largo / 2, centro.Z - alto / 2);

                return CrearSolidoRectangular(p1, p2, p3, p4, alto, materialId);
            }
            catch { return null; }
        }

        /// <summary>
        /// Asigna un valor (texto, double o entero) a un parámetro por nombre de forma segura.
        /// </summary>
        public static void AsignarParametro(Element element, string nombre, object valor)
        {
            try
            {
                // LookupParameter returns the first parameter with that name. A missing or
                // read-only parameter is skipped without any message.
                Parameter param = element.LookupParameter(nombre);
                if (param == null || param.IsReadOnly)
                    return;

                // Only string, double and int values are written; any other type, null included,
                // is ignored. Doubles are stored as given, so lengths must already be in feet.
                // Like every model change, Set needs an open transaction.
                switch (valor)
                {
                    case string s: param.Set(s); break;
                    case double d: param.Set(d); break;
                    case int i:    param.Set(i); break;
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Encofra", "EncofradoUtils.AsignarParametro", ex);
            }
        }

        /// <summary>
        /// Crea una extrusión sólida asignando un material específico.
        /// </summary>
        public static Solid CrearExtrusionConMaterial(IList<CurveLoop> loops, XYZ dir,
            double dist, ElementId materialId)
        {
            // Null is mapped to InvalidElementId, so SolidOptions always receives a real id;
            // InvalidElementId leaves the solid without material.
            ElementId matId = (materialId != null
                && materialId != ElementId.InvalidElementId)
                ? materialId : ElementId.InvalidElementId;

            var options = new SolidOptions(matId, ElementId.InvalidElementId);

            // Exceptions from the API are not caught here and reach the caller.
            return GeometryCreationUtilities.CreateExtrusionGeometry(
                loops, dir, dist, options);
        }

        /// <summary>
        /// Verifica si existe terreno (topografía) debajo de la base dada. Si el modelo no tiene
        /// ninguna superficie de terreno, se compara con el nivel más bajo (1 m de holgura);
        /// sin niveles se devuelve true.
        /// </summary>
        public static bool HayTerrenoParaEstacas(Document doc, double zBase,
            BoundingBoxXYZ bboxElemento)
        {
            // A null document or box gives false.
            if (doc == null || bboxElemento == null) return false;

            try
            {
                double TOL = 4.921259842519684;   // 1,5 m en pies

                // Only the plan centre of the element's box is tested, so an element partly over
                // terrain is judged by where its centre falls.
                double cx = (bboxElemento.Min.X + bboxElemento.Max.X) * 0.5;
                double cy = (bboxElemento.Min.Y + bboxElemento.Max.Y) * 0.5;

                // Becomes true as soon as any terrain element has a bounding box, even one far
                // away in plan. Once true, the level fallback below is skipped and only covering
                // terrain can give true.
                bool encontradoAlguno = false;

                foreach (BuiltInCategory bic in CategoriasTerreno())
                {
                    var elementos = new FilteredElementCollector(doc)
                        .OfCategory(bic)
                        .WhereElementIsNotElementType();

                    foreach (Element el in elementos)
                    {
                        BoundingBoxXYZ bb;
                        // get_BoundingBox(null) gives the model-space box; elements whose box
                        // cannot be read are skipped.
                        try { bb = el.get_BoundingBox(null); }
                        catch { continue; }
                        if (bb == null) continue;

                        encontradoAlguno = true;

                        if (cx < bb.Min.X || cx > bb.Max.X ||
                            cy < bb.Min.Y || cy > bb.Max.Y)
                            continue;

                        // zBase must lie within the terrain box widened by TOL below and above.
                        // Example: a box with Z from 100 to 103 accepts zBase from about 95.08 to
                        // 107.92 feet.
                        if (zBase >= bb.Min.Z - TOL && zBase <= bb.Max.Z + TOL)
                            return true;
                    }
                }

                // With no terrain in the model, zBase is compared with the lowest level instead.
                // Example: a lowest level at 0 accepts zBase up to 3.28 feet, one metre above it.
                if (!encontradoAlguno)
                {
                    var levels = new FilteredElementCollector(doc)
                        .OfClass(typeof(Level))
                        .Cast<Level>()
                        .Select(l => l.Elevation)
                        .OrderBy(e => e)
                        .ToList();

                    // A model with no levels gives true.
                    if (levels.Count == 0) return true;
                    return zBase <= levels[0] + METER_TO_FEET;
                }

                // Terrain exists, but none covers the centre at that height.
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Uses ColorMadera as the colour when a new material has to be created.
        /// </summary>
        public static Material BuscarOCrearMaterial(Document doc, string nombre)
            => BuscarOCrearMaterial(doc, nombre, ColorMadera);

        public static Material BuscarOCrearMaterial(Document doc, string nombre, Color color)
        {
            // The lookup also accepts partial matches, so an existing material whose name contains
            // nombre is returned and nothing is created. Example: asking for "Madera" returns
            // "Madera Pino" when no material is named exactly "Madera".
            Material mat = BuscarMaterial(doc, nombre);
            if (mat != null) return mat;
            if (doc == null || string.IsNullOrWhiteSpace(nombre)) return null;
            // Material.Create needs an open transaction and a name not already in use, and the
            // name is trimmed before creation. Any failure is logged as a warning and gives null.
            try
            {
                // Material nuevo con el color dado, sin transparencia y sombreado por color.
                ElementId newId = Material.Create(doc, nombre.Trim());
                Material nuevo = doc.GetElement(newId) as Material;
                if (nuevo != null)
                {
                    nuevo.Color = color;
                    nuevo.Transparency = 0;
                    nuevo.UseRenderAppearanceForShading = false;
                }
                return nuevo;
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log("[EncofradoUtils]", $"No se pudo crear el material '{nombre}': {ex.Message}",
                    EncofradoUtils.LogLevel.Warning);
                return null;
            }
        }

        /// <summary>
        /// Busca un material por nombre. Primero coincidencia exacta
        /// (ignorando mayúsculas), luego parcial. null si no se encuentra.
        /// </summary>
        public static Material BuscarMaterial(Document doc, string nombre)
        {
            // A null or empty name gives null without touching the document.
            if (string.IsNullOrEmpty(nombre)) return null;

            var collector = new FilteredElementCollector(doc)
                .OfClass(typeof(Material));

            // The exact pass, ignoring case, runs first, so an exact name always beats a partial
            // one that comes earlier.
            foreach (Material mat in collector)
            {
                if (mat.Name.Equals(nombre, StringComparison.OrdinalIgnoreCase))
                    return mat;
            }

            // The second pass over the same collector returns the first material whose name
            // contains nombre, ignoring case; which one comes first depends on the collector's
            // order.
            foreach (Material mat in collector)
            {
                if (mat.Name.IndexOf(nombre, StringComparison.OrdinalIgnoreCase) >= 0)
                    return mat;
            }

            return null;
        }

        /// <summary>
        /// Yields the terrain categories to search. OST_Toposolid is looked up by name at run time,
        /// so the code also runs against API builds whose BuiltInCategory lacks that member. There
        /// Enum.Parse throws, the exception is logged, and only OST_Topography is yielded.
        /// </summary>
        static IEnumerable<BuiltInCategory> CategoriasTerreno()
        {
            yield return BuiltInCategory.OST_Topography;
            BuiltInCategory? toposolid = null;
            try { toposolid = (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), "OST_Toposolid"); }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Encofra", "EncofradoUtils.CategoriasTerreno", ex); }
            if (toposolid.HasValue) yield return toposolid.Value;
        }

        /// <summary>
        /// Caja envolvente del sólido en coordenadas de modelo, a partir de sus aristas
        /// teseladas. null si no tiene aristas o falla.
        /// </summary>
        public static BoundingBoxXYZ SolidBBoxWorld(Solid s)
        {
            // A null solid gives null.
            if (s == null) return null;
            try
            {
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                // The box is built from the points of the tessellated edges. For the
                // straight-edged boxes and prisms made in this class, those points are the
                // vertices.
                foreach (Edge edge in s.Edges)
                {
                    foreach (XYZ p in edge.Tessellate())
                    {
                        if (p.X < minX) minX = p.X;
                        if (p.Y < minY) minY = p.Y;
                        if (p.Z < minZ) minZ = p.Z;
                        if (p.X > maxX) maxX = p.X;
                        if (p.Y > maxY) maxY = p.Y;
                        if (p.Z > maxZ) maxZ = p.Z;
                    }
                }
                // A solid with no edges leaves minX at MaxValue, above maxX, and null is returned.
                if (minX > maxX) return null;
                // The new box keeps the default identity transform, so Min and Max are model
                // coordinates.
                return new BoundingBoxXYZ
                {
                    Min = new XYZ(minX, minY, minZ),
                    Max = new XYZ(maxX, maxY, maxZ)
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Los cuatro lados en planta de una caja envolvente a la cota zBase, cada uno con
        /// su normal hacia afuera.
        /// </summary>
        public static List<(Line, XYZ)> ObtenerLadosDesdeBBox(BoundingBoxXYZ bbox, double zBase)
        {
            // The box's Transform is not applied; Min and Max are used as model coordinates, which
            // holds for boxes from SolidBBoxWorld. Corners a, b, c, d run counterclockwise in
            // plan, so the sides pair with outward normals -Y, +X, +Y, -X in that order.
            var a = new XYZ(bbox.Min.X, bbox.Min.Y, zBase);
            var b = new XYZ(bbox.Max.X, bbox.Min.Y, zBase);
            var c = new XYZ(bbox.Max.X, bbox.Max.Y, zBase);
            var d = new XYZ(bbox.Min.X, bbox.Max.Y, zBase);
            return new List<(Line, XYZ)>
            {
                (Line.CreateBound(a, b), new XYZ(0, -1, 0)),
                (Line.CreateBound(b, c), new XYZ(1, 0, 0)),
                (Line.CreateBound(c, d), new XYZ(0, 1, 0)),
                (Line.CreateBound(d, a), new XYZ(-1, 0, 0))
            };
        }

        // ============================================================
        // Solidos para el encofrado tableado
        // Todos retornan null si no produjeron un volumen valido.
        // ============================================================

        /// <summary>
        /// Prisma oblicuo: la cara p1-p4 se desplaza según direccionExtrusion una
        /// distancia `distancia`. No exige perpendicularidad entre el perfil y la direccion.
        /// </summary>
        public static Solid CrearPrismaOblicuo(XYZ p1, XYZ p2, XYZ p3, XYZ p4,
            XYZ direccionExtrusion, double distancia, ElementId materialId)
        {
            try
            {
                // The distance is measured along the unit direction even when that direction is
                // not perpendicular to the profile, so the side faces are parallelograms.
                if (distancia < TOLERANCE)
                    return null;
                if (direccionExtrusion == null || direccionExtrusion.IsZeroLength())
                    return null;

                XYZ off = direccionExtrusion.Normalize() * distancia;

                // Se prueban las dos orientaciones del perfil; vale la primera que dé sólido.
                for (int alt = 0; alt < 2; alt++)
                {
                    // alt 0 keeps the p1..p4 order and alt 1 reverses it. PrismaOblicuoTess
                    // catches its own exceptions, so a failed first try still lets the second run.
                    Solid candidato = PrismaOblicuoTess(p1, p2, p3, p4, off, materialId, alt == 1);
                    if (candidato != null)
                        return candidato;
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Encofra", "EncofradoUtils.CrearPrismaOblicuo", ex);
            }
            // Null when both orientations fail or when the distance or direction cannot be used.
            return null;
        }

        /// <summary>Prisma oblicuo armado con TessellatedShapeBuilder, en una sola orientación del perfil.</summary>
        private static Solid PrismaOblicuoTess(XYZ p1, XYZ p2, XYZ p3, XYZ p4, XYZ off,
            ElementId materialId, bool invertido)
        {
            try
            {
                // En la variante invertida el perfil se recorre al revés.
                XYZ a = invertido ? p4 : p1, b = invertido ? p3 : p2;
                // Reversal example: p1, p2, p3, p4 become a = p4, b = p3, c = p2, d = p1.
                XYZ c = invertido ? p2 : p3, d = invertido ? p1 : p4;
                // The top face is every bottom corner moved by the same offset.
                XYZ a2 = a + off, b2 = b + off, c2 = c + off, d2 = d + off;

                // One SoldaduraMalla with tolerance 0.003 is shared by all six faces of this
                // builder, so each face gets its corner coordinates back from the same instance.
                SoldaduraMalla soldadura = new SoldaduraMalla(0.003);
                var tsb = new TessellatedShapeBuilder();
                tsb.OpenConnectedFaceSet(true);
                // The bottom face is a-b-c-d and the top face runs in reverse order, so the two
                // faces point opposite ways. Each of the four side quads walks one bottom edge up
                // to the top and back.
                AgregarCaraTess(tsb, materialId, new XYZ[] { a, b, c, d }, soldadura);
                AgregarCaraTess(tsb, materialId, new XYZ[] { d2, c2, b2, a2 }, soldadura);
                AgregarCaraTess(tsb, materialId, new XYZ[] { a, a2, b2, b }, soldadura);
                AgregarCaraTess(tsb, materialId, new XYZ[] { b, b2, c2, c }, soldadura);
                AgregarCaraTess(tsb, materialId, new XYZ[] { c, c2, d2, d }, soldadura);
                AgregarCaraTess(tsb, materialId, new XYZ[] { d, d2, a2, a }, soldadura);
                tsb.CloseConnectedFaceSet();
                // AnyGeometry lets the builder return a mesh when it cannot close a solid, and
                // Abort gives no result on failure. Only a Solid above VOLUMEN_MIN is accepted
                // below, so a mesh-only result counts as failure and lets the caller try the other
                // orientation.
                tsb.Target = TessellatedShapeBuilderTarget.AnyGeometry;
                tsb.Fallback = TessellatedShapeBuilderFallback.Abort;
                tsb.Build();

                TessellatedShapeBuilderResult result = tsb.GetBuildResult();
                if (result == null || result.GetGeometricalObjects() == null)
                    return null;
                foreach (GeometryObject go in result.GetGeometricalObjects())
                    if (go is Solid s && s.Volume > EncofradoUtils.VOLUMEN_MIN) return s;
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Encofra", "EncofradoUtils.PrismaOblicuoTess", ex);
            }
            return null;
        }

        // ============================================================
        // Solidos curvos
        // Cilindros, discos y conos: por extrusión de un polígono regular
        // o como malla teselada cerrada en un sólido.
        // ============================================================

        /// <summary>
        /// Tolerancia de soldadura de un anillo: un cuarto de la cuerda entre vértices
        /// adyacentes, sin pasar de 0.003.
        /// </summary>
        private static double ToleranciaAnillo(double radio, int nSides)
        {
            // Chord between neighbouring polygon vertices; fewer than three sides count as three.
            // The tolerance is a quarter of that chord, capped at 0.003 and floored at
            // VOLUMEN_MIN. Example: radius 0.05 with 12 sides gives a chord of 0.0259, a quarter
            // of 0.0065, capped to 0.003; radius 0.01 gives 0.0013, used as is.
            double paso = 2 * radio * Math.Sin(Math.PI / Math.Max(nSides, 3));   // cuerda entre vértices
            return Math.Max(VOLUMEN_MIN, Math.Min(0.003, paso * 0.25));
        }

        /// <summary>
        /// Agrega una cara al builder con los vértices soldados por <paramref name="soldadura"/>.
        /// false si quedan menos de 3 vértices.
        /// </summary>
        private static bool AgregarCaraTess(TessellatedShapeBuilder builder, ElementId materialId,
            XYZ[] vertices, SoldaduraMalla soldadura)
        {
            // Null entries in vertices are dropped before welding.
            if (vertices == null || vertices.Length < 3)
                return false;
            var coords = new List<(double X, double Y, double Z)>(vertices.Length);
            foreach (XYZ v in vertices)
                if (v != null) coords.Add((v.X, v.Y, v.Z));
            // Contorno receives the raw coordinates and returns indices into the shared
            // SoldaduraMalla. Fewer than three means the face collapsed, and nothing is added.
            // Callers ignore the boolean result.
            List<int> contorno = soldadura.Contorno(coords);
            if (contorno.Count < 3)
                return false;
            var loop = new List<XYZ>(contorno.Count);
            foreach (int i in contorno)
            {
                // Coordinates are read back from the weld instance by index, not taken from
                // vertices.
                var p = soldadura.Punto(i);
                loop.Add(new XYZ(p.Item1, p.Item2, p.Item3));
            }
            // A null materialId becomes InvalidElementId, which leaves the face without material.
            builder.AddFace(new TessellatedFace(loop,
                materialId ?? ElementId.InvalidElementId));
            return true;
        }

        /// <summary>
        /// Cilindro macizo por extrusión de un polígono regular de <paramref name="nSides"/> lados.
        /// Si el perfil no extruye se prueba recorrido al revés. null si ninguno da volumen.
        /// </summary>
        public static Solid CrearCilindroExtrusion(XYZ from, XYZ to, double radius,
            ElementId materialId, int nSides = 12)
        {
            try
            {
                // Null ends, a length below TOLERANCE or a radius below TOLERANCE give null.
                if (from == null || to == null) return null;
                XYZ delta = to - from;
                double longitud = delta.GetLength();
                if (longitud < TOLERANCE || radius < TOLERANCE) return null;

                // b and c form a unit basis perpendicular to the axis, with c = axis × b, so the
                // polygon runs counterclockwise when seen from the to end.
                XYZ axis = delta.Normalize();
                XYZ b = VectorPerpendicular(axis);
                XYZ c = axis.CrossProduct(b).Normalize();

                // Vertices lie on the circle of the given radius, so the polygon is inscribed.
                // Example: nSides 6 puts a vertex every 60 degrees.
                var puntos = new List<XYZ>();
                for (int i = 0; i < nSides; i++)
                {
                    double ang = 2 * Math.PI * i / nSides;
                    puntos.Add(from + (b * Math.Cos(ang) + c * Math.Sin(ang)) * radius);
                }

                var opt = new SolidOptions(materialId, ElementId.InvalidElementId);
                // The forward profile is tried first. The reversed one is used only if the forward
                // one throws or gives no volume, and each failure is logged.
                foreach (List<XYZ> perfil in new[] { puntos, Enumerable.Reverse(puntos).ToList() })
                {
                    try
                    {
                        var curvas = new List<Curve>();
                        for (int i = 0; i < perfil.Count; i++)
                            curvas.Add(Line.CreateBound(perfil[i], perfil[(i + 1) % perfil.Count]));
                        CurveLoop loop = CurveLoop.Create(curvas);
                        // The extrusion runs along the unit axis for the full from-to length, so
                        // the solid ends exactly at to.
                        Solid sol = GeometryCreationUtilities.CreateExtrusionGeometry(
                            new List<CurveLoop> { loop }, axis, longitud, opt);
                        if (sol != null && sol.Volume > VOLUMEN_MIN)
                            return sol;
                    }
                    catch (Exception ex)
                    {
                        Diagnostics2.ErrorLogger.LogException("Encofra", "EncofradoUtils.CrearCilindroExtrusion", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions outside the per-profile loop are logged as warnings, and the result
                // is null.
                Log("EncofradoUtils", "CrearCilindroExtrusion: " + ex.Message, LogLevel.Warning);
            }
            return null;
        }

        /// <summary>
        /// Disco macizo (golilla / tuerca) centrado en <paramref name="centro"/> a lo largo de
        /// <paramref name="normal"/>. Por extrusión y, si falla, por teselado.
        /// </summary>
        public static Solid CrearDisco(XYZ centro, XYZ normal, double radio, double espesor,
            ElementId materialId, int nSides = 12)
        {
            if (centro == null || normal == null || normal.IsZeroLength())
                return null;
            if (espesor <= TOLERANCE || radio <= TOLERANCE)
                return null;
            XYZ n = normal.Normalize();
            // The disc is centred on centro, running half the thickness back and half forward
            // along the unit normal. Example: centro at Z 5, normal +Z, espesor 0.02 give a disc
            // from 4.99 to 5.01.
            XYZ from = centro - n * (espesor / 2.0);
            XYZ to = centro + n * (espesor / 2.0);
            // radio is used as the disc radius. If the extrusion gives null, the tessellated
            // cylinder is tried with the same number of sides.
            return CrearCilindroExtrusion(from, to, radio, materialId, nSides)
                ?? CrearCilindroTessellated(from, to, radio, materialId, nSides);
        }

        /// <summary>
        /// Clavo con cabeza, construido por revolución de su perfil: cabeza de radio
        /// 1,2·diámetro, vástago y punta. Si la revolución falla se compone con dos
        /// cilindros (vástago + cabeza).
        /// </summary>
        public static Solid CrearClavo(XYZ superficie, XYZ dirEntrada, double largoDentro,
            double vuelo, double diamVastago, ElementId materialId)
        {
            if (superficie == null || dirEntrada == null || dirEntrada.IsZeroLength())
                return null;
            if (materialId == null) materialId = ElementId.InvalidElementId;
            if (largoDentro <= TOLERANCE || diamVastago <= TOLERANCE)
                return null;
            // A vuelo below one shank diameter is raised to one diameter.
            vuelo = Math.Max(vuelo, diamVastago);   // ni menos de un diámetro de vuelo

            // origen is the outer end of the nail, vuelo outside the surface against dirEntrada;
            // the nail then runs forward along d for vuelo + largoDentro.
            XYZ d = dirEntrada.Normalize();
            XYZ origen = superficie - d * vuelo;
            // w = d × u makes u, w, d a right-handed unit frame (u × w = d), as Frame requires.
            XYZ u = VectorPerpendicular(d), w = d.CrossProduct(u).Normalize();

            double rVast = diamVastago / 2d;
            double rCab = 1.2 * diamVastago;     // cabeza 1.2·diámetro
            double hCab = Math.Max(0.7 * diamVastago, 0.0025);   // espesor de la cabeza
            double altura = vuelo + largoDentro;
            // The tip is a cone one diameter long. Example: diamVastago 0.01, largoDentro 0.2 and
            // vuelo 0.005 raised to 0.01 give altura 0.21, rVast 0.005, rCab 0.012 and hCab 0.007.
            // The shank ends 0.2 and the point 0.21 past origen.
            double largoVast = altura - rVast * 2d;     // vástago hasta el arranque de la punta
            if (largoVast <= hCab + TOLERANCE) return null;   // el clavo mediría menos que su cabeza

            // Maps a (radius, height along the axis) pair to a model point in the plane of u and
            // d.
            Func<double, double, XYZ> rz = (r, h) => origen + u * r + d * h;   // perfil en el plano del eje

            var opt = new SolidOptions(materialId, ElementId.InvalidElementId);

            // 1) Revolución del perfil: cabeza, vástago y punta.
            try
            {
                // The profile starts and ends on the axis (r = 0), so a full turn about d closes
                // the solid. It gives a head disc from 0 to hCab, a shank of radius rVast up to
                // largoVast, then a straight taper to the point.
                var loop = new List<XYZ>
                {
                    rz(0, 0), rz(rCab, 0), rz(rCab, hCab),     // cabeza
                    rz(rVast, hCab), rz(rVast, largoVast), rz(0, altura)   // vástago + punta
                };
                var curvas = new List<Curve>();
                for (int i = 0; i < loop.Count; i++)
                    curvas.Add(Line.CreateBound(loop[i], loop[(i + 1) % loop.Count]));
                CurveLoop perfil = CurveLoop.Create(curvas);

                // CreateRevolvedGeometry revolves the profile about the frame's Z axis, here d
                // through origen.
                Frame frame = new Frame(origen, u, w, d);
                Solid sol = GeometryCreationUtilities.CreateRevolvedGeometry(frame, new List<CurveLoop> { perfil },
                    0, 2 * Math.PI, opt);
                if (sol != null && sol.Volume > VOLUMEN_MIN)
                    return sol;
            }
            catch (Exception ex)
            {
                Log("EncofradoUtils", $"Clavo por revolución: {ex.Message}", LogLevel.Warning);
            }

            // 2) Respaldo: extrusiones unidas por booleana (vástago + disco de cabeza)
            Solid varilla = CrearCilindroExtrusion(origen, origen + d * altura, rVast, materialId, 6);
            if (varilla == null) return null;
            Solid cabeza = CrearCilindroExtrusion(origen, origen + d * hCab, rCab, materialId, 8);
            // A failed head or union still returns the plain shank, so once the shank exists it is
            // never lost.
            if (cabeza == null) return varilla;
            try
            {
                Solid res = BooleanOperationsUtils.ExecuteBooleanOperation(varilla, cabeza, BooleanOperationsType.Union);
                return res != null && res.Volume > VOLUMEN_MIN ? res : varilla;
            }
            catch { return varilla; }
        }

        /// <summary>Coloca los clavos sobre cada superficie de apoyo, entrando por dirEntrada. Devuelve cuántos se agregaron.</summary>
        public static int AgregarClavos(EncofradoWriter writer, IEnumerable<XYZ> superficies,
            XYZ dirEntrada, double largoDentro, double vuelo, double diametro, ElementId materialId,
            string subtipo = "Clavo")
        {
            // Returns 0 without adding anything when writer or dirEntrada is unusable or a size is
            // near zero.
            int n = 0;
            if (writer != null && dirEntrada != null && !dirEntrada.IsZeroLength()
                && largoDentro > TOLERANCE && diametro > TOLERANCE)
            {
                // One size record serves every nail: shank diameter, a head width of 2.4 diameters
                // (twice the head radius) and a length of largoDentro + vuelo as passed in.
                var dim = DimensionesPieza.De(diametro, diametro * 2.4, largoDentro + vuelo);
            foreach (XYZ sup in superficies)
            {
                // Null surfaces are skipped. The solid goes to writer.Crear even when CrearClavo
                // gave null, and n counts only the calls that return non-null.
                if (sup == null) continue;
                Solid        s = EncofradoUtils.CrearClavo(sup, dirEntrada, largoDentro, vuelo, diametro, materialId);               if (writer.Crear(s, PiezaEncofrado.Clavo, subtipo, dim, materialId) != null) n++;            }
            }
            return n;
        }

        /// <summary>
        /// Builds a square-section stake: a body from CrearSolidoRectangular, then a pyramid point
        /// under it. Without a body the result is null; with largoPunta at or below TOLERANCE the
        /// body is returned alone.
        /// </summary>
        public static Solid CrearEstacaConPunta(XYZ p1, XYZ p2, XYZ p3, XYZ p4, double alturaCuerpo,
            double largoPunta, ElementId materialId)
        {
            Solid cuerpo = CrearSolidoRectangular(p1, p2, p3, p4, alturaCuerpo, materialId);
            if (cuerpo == null || largoPunta <= TOLERANCE)
                return cuerpo;

            try
            {
                // The apex sits largoPunta straight below the average of the four corners, and the
                // pyramid base uses the corners at their own Z. Example: a square at Z 0 centred
                // on (2,3) with largoPunta 0.5 gives an apex at (2,3,-0.5).
                XYZ centro = (p1 + p2 + p3 + p4) * 0.25;
                XYZ apice = centro - XYZ.BasisZ * largoPunta;

                Solid punta = PiramideTessellated(new[] { p1, p2, p3, p4 }, apice, materialId);
                if (punta == null) return cuerpo;

                // If the pyramid or the union fails, or the union has no volume, the body is
                // returned without a point.
                Solid fusion = BooleanOperationsUtils.ExecuteBooleanOperation(cuerpo, punta,
                    BooleanOperationsType.Union);
                return fusion != null && fusion.Volume > VOLUMEN_MIN ? fusion : cuerpo;
            }
            catch { return cuerpo; }
        }

        /// <summary>
        /// Sólido teselado de una pirámide cerrada: base de 4 puntos y vértice `apex`.
        /// La base se prueba en los dos sentidos de recorrido.
        /// </summary>
        private static Solid PiramideTessellated(XYZ[] baseRect, XYZ apex, ElementId materialId)
        {
            // Base + las 4 caras laterales (triángulo con el vértice). Orden inverso para la normal hacia afuera.
            XYZ[] baseInv = Enumerable.Reverse(baseRect).ToArray();
            // The given winding is tried first, then the reversed one, and the first that yields a
            // solid above VOLUMEN_MIN wins. Only four base points are used, since indices wrap
            // with % 4.
            foreach (XYZ[] baseTri in new[] { baseRect, baseInv })
            {
                try
                {
                    // Each attempt gets a fresh weld instance, so points from a failed attempt do
                    // not carry over.
                    var soldadura = new SoldaduraMalla(0.003);
                    var tsb = new TessellatedShapeBuilder();
                    tsb.OpenConnectedFaceSet(true);
                    AgregarCaraTess(tsb, materialId, baseTri, soldadura);
                    for (int i = 0; i < 4; i++)
                        AgregarCaraTess(tsb, materialId, new[] { baseTri[i], apex, baseTri[(i + 1) % 4] }, soldadura);
                    tsb.CloseConnectedFaceSet();
                    // With target Solid and Salvage fallback, the builder aims for a solid and
                    // otherwise keeps what it can; anything that is not a Solid is ignored here.
                    tsb.Target = TessellatedShapeBuilderTarget.Solid;
                    tsb.Fallback = TessellatedShapeBuilderFallback.Salvage;
                    tsb.Build();
                    var result = tsb.GetBuildResult();
                    if (result != null)
                        foreach (GeometryObject go in result.GetGeometricalObjects())
                            if (go is Solid s && s.Volume > VOLUMEN_MIN) return s;
                }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Encofra", "EncofradoUtils.PiramideTessellated", ex); }
            }
            return null;
        }

        // ============================================================
        // ---------- Espárrago: varilla + golilla + tuerca ----------
        // ============================================================

        /// <summary>
        /// Espárrago vertical que atraviesa la madera entre zMaderaInf y zMaderaSup, con una
        /// golilla y una tuerca en cada cara. Con <c>roscado = false</c> la varilla es lisa.
        /// Retorna cuántos sólidos agregó (hasta 5).
        /// </summary>
        public static int AgregarEsparragoEsquina(EncofradoWriter writer,
            XYZ centro, double zMaderaInf, double zMaderaSup, double diametro,
            ElementId materialId, bool roscado = true, double vuelo = 0)
        {
            if (writer == null || centro == null) return 0;
            // Returns 0 when the wood thickness or the diameter is not above TOLERANCE.
            if (zMaderaSup - zMaderaInf <= TOLERANCE || diametro <= TOLERANCE) return 0;

            // Fitting sizes grow with the rod diameter but never fall below fixed minimums.
            // Example: diametro 0.05 gives washer thickness 0.014, washer size 0.075, nut
            // thickness 0.0425 and nut size 0.045. The minimum vuelo is then 0.014 + 0.0425 +
            // 0.025 = 0.0815.
            double espGolilla = Math.Max(diametro * 0.28, 0.0131);
            double diaGolilla = Math.Max(diametro * 1.5,  diametro / 2.0 + 0.02);
            double espTuerca = Math.Max(diametro * 0.85, 0.008);
            double diaTuerca = Math.Max(diametro * 0.9,  diametro / 2.0 + 0.005);
            // El vuelo alcanza al menos para golilla, tuerca y medio diámetro.
            vuelo = Math.Max(vuelo, espGolilla + espTuerca + diametro * 0.5);

            // The rod spans the wood plus vuelo past each face, so at the minimum vuelo it sticks
            // out half a diameter beyond each nut.
            double zInf   = zMaderaInf - vuelo;
            double zSup   = zMaderaSup + vuelo;
            double altura = zSup - zInf;

            int ok = 0;
            // The rod runs straight up along +Z from cPlano to cArriba.
            var cPlano = new XYZ(centro.X, centro.Y, zInf);
            var cArriba = new XYZ(centro.X, centro.Y, zSup);

            // 1) Vástago, roscado o liso.
            Solid varilla = roscado
                ? CrearVarillaRoscada(cPlano, cArriba, diametro, materialId)
                : CrearCilindroExtrusion(cPlano, cArriba, diametro / 2.0, materialId, 10);
            // ok counts only the writer.Crear calls that return non-null, up to five: the rod, two
            // washers and two nuts.
            if (writer.Crear(varilla, PiezaEncofrado.Esparrago, "Espárrago Yugo",
                    DimensionesPieza.De(diametro, diametro, altura), materialId) != null) ok++;

            // Width and depth are recorded as twice the value that CrearDisco uses as a radius.
            DimensionesPieza dimGolilla = DimensionesPieza.De(espGolilla, diaGolilla * 2, diaGolilla * 2);
            DimensionesPieza dimTuercaIns = DimensionesPieza.De(espTuerca, diaTuerca * 2, diaTuerca * 2);

            // 2) Una golilla + una tuerca por cara (inferior y superior)
            foreach (var (zCara, signo) in new[] { (zMaderaInf, -1.0), (zMaderaSup, 1.0) })
            {
                // golilla pegada a la cara, apoyada sobre ella
                double zG = zCara + signo * (espGolilla / 2.0);
                // signo is -1 at the bottom face and +1 at the top, pushing each fitting outward.
                // Example at the top face with diametro 0.05: washer centre 0.007 above
                // zMaderaSup, nut centre 0.014 + 0.02125 = 0.03525 above it, nut outer face at
                // 0.0565.
                var cG = new XYZ(centro.X, centro.Y, zG);
                Solid rondana = EncofradoUtils.CrearDisco(cG, XYZ.BasisZ, diaGolilla, espGolilla, materialId, 12);
                if (writer.Crear(rondana, PiezaEncofrado.Arandela, "Platillo Espárrago", dimGolilla, materialId) != null) ok++;

                // tuerca hex. sobre la golilla, hacia afuera del elemento
                double zTu = zCara + signo * (espGolilla + espTuerca / 2.0);
                var cT = new XYZ(centro.X, centro.Y, zTu);
                // Six sides give the nut a hexagonal outline; the washer uses 12.
                Solid tuerca = EncofradoUtils.CrearDisco(cT, XYZ.BasisZ, diaTuerca, espTuerca, materialId, 6);
                if (writer.Crear(tuerca, PiezaEncofrado.Perno, "Tuerca Espárrago", dimTuercaIns, materialId) != null) ok++;
            }
            return ok;
        }

        /// <summary>
        /// Espárrago pasante entre dos caras opuestas, con golilla y tuerca contra cada
        /// cara. Retorna cuántos sólidos agregó.
        /// </summary>
        public static int AgregarEsparragoEntre(EncofradoWriter writer, XYZ caraA, XYZ caraB,
            double diametro, ElementId materialId, bool roscado = true, double vuelo = 0)
        {
            if (writer == null || caraA == null || caraB == null) return 0;
            XYZ dir = caraB - caraA;
            double largo = dir.GetLength();
            if (largo <= TOLERANCE || diametro <= TOLERANCE) return 0;
            // Uses the same sizing rules as AgregarEsparragoEsquina, but the rod runs along eje
            // from caraA to caraB instead of vertically.
            XYZ eje = dir.Normalize();

            double espGolilla = Math.Max(diametro * 0.28, 0.0131);
            double diaGolilla = Math.Max(diametro * 1.5,  diametro / 2.0 + 0.02);
            double espTuerca = Math.Max(diametro * 0.85, 0.008);
            double diaTuerca = Math.Max(diametro * 0.9,  diametro / 2.0 + 0.005);
            vuelo = Math.Max(vuelo, espGolilla + espTuerca + diametro * 0.5);

            // The rod ends are vuelo beyond each face. Example: faces 0.5 apart, diametro 0.05 and
            // vuelo 0 give a rod 0.5 + 2 × 0.0815 = 0.663 long.
            XYZ pIni = caraA - eje * vuelo, pFin = caraB + eje * vuelo;

            int ok = 0;
            Solid varilla = roscado
                ? CrearVarillaRoscada(pIni, pFin, diametro, materialId)
                : CrearCilindroExtrusion(pIni, pFin, diametro / 2.0, materialId, 10);
            if (writer.Crear(varilla, PiezaEncofrado.Esparrago, "Espárrago Pasante",
                    DimensionesPieza.De(diametro, diametro, pIni.DistanceTo(pFin)), materialId) != null) ok++;

            var dimGolilla = DimensionesPieza.De(espGolilla, diaGolilla * 2, diaGolilla * 2);
            var dimTuercaIns = DimensionesPieza.De(espTuerca, diaTuerca * 2, diaTuerca * 2);

            // At caraA, signo -1 moves fittings against eje, away from caraB; at caraB, +1 moves
            // them along eje. Both sets end up outside the two faces.
            foreach (var (cara, signo) in new[] { (caraA, -1.0), (caraB, 1.0) })
            {
                XYZ cG = cara + eje * (signo * (espGolilla / 2.0));
                Solid rondana = EncofradoUtils.CrearDisco(cG, eje, diaGolilla, espGolilla, materialId, 12);
                if (writer.Crear(rondana, PiezaEncofrado.Arandela, "Arandela Espárrago", dimGolilla, materialId) != null) ok++;

                XYZ cT = cara + eje * (signo * (espGolilla + espTuerca / 2.0));
                Solid tuerca = EncofradoUtils.CrearDisco(cT, eje, diaTuerca, espTuerca, materialId, 6);
                if (writer.Crear(tuerca, PiezaEncofrado.Perno, "Tuerca Espárrago", dimTuercaIns, materialId) != null) ok++;
            }
            return ok;
        }

        /// <summary>
        /// Amarre de alambre entre dos caras opuestas: dos hebras rectas, cada una con un
        /// doblez y un gancho más allá de caraA, y tres vueltas de amarre más allá de caraB.
        /// Retorna cuántos sólidos agregó.
        /// </summary>
        public static int AgregarAlambreEntre(EncofradoWriter writer, XYZ caraA, XYZ caraB,
            double diametro, ElementId materialId, double ladoBarrote = 0, double vuelo = 0)
        {
            if (writer == null || caraA == null || caraB == null) return 0;
            XYZ dir = caraB - caraA;
            double largo = dir.GetLength();
            if (largo <= TOLERANCE || diametro <= TOLERANCE) return 0;
            XYZ eje = dir.Normalize();
            // lado is a unit direction perpendicular to the tie; the two strands sit on either
            // side of the axis along it.
            XYZ lado = VectorPerpendicular(eje);
            // Separación de cada hebra respecto del eje: el lado del barrote más un diámetro,
            // o seis diámetros si no hay barrote.
            double vVert = ladoBarrote > TOLERANCE ? ladoBarrote + diametro : diametro * 6.0;
            // The default vuelo is eight diameters but at least 0.08. Example: diametro 0.01 with
            // no barrote gives vVert 0.06 and vuelo 0.08.
            if (vuelo <= TOLERANCE) vuelo = Math.Max(diametro * 8.0, 0.08);

            int ok = 0;
            // Every straight strand is recorded at the full face-to-face length.
            var dimRecto = DimensionesPieza.De(diametro, diametro, largo);

            // 1) Dos hebras rectas, una a cada lado del eje.
            double radio = diametro / 2.0;
            // Each side produces a strand, a bend and a hook, so up to six pieces come before the
            // twists.
            foreach (double signo in new[] { 1.0, -1.0 })
            {
                XYZ off = lado * (vVert * signo);
                XYZ pIni = caraA + off, pFin = caraB + off;
                Solid sol = EncofradoUtils.CrearCilindroExtrusion(pIni, pFin, radio, materialId, 6);
                if (writer.Crear(sol, PiezaEncofrado.Alambre, "Hebra Alambre", dimRecto, materialId) != null) ok++;

                // 2) Doblez hacia atrás desde caraA y gancho de vuelta hacia el eje.
                XYZ pDob = pIni - eje * vuelo;
                // The bend runs from the strand's caraA end straight back against eje for vuelo.
                Solid solDob = EncofradoUtils.CrearCilindroExtrusion(pIni, pDob, radio, materialId, 6);
                if (writer.Crear(solDob, PiezaEncofrado.Alambre, "Doblez Alambre",
                        DimensionesPieza.De(diametro, diametro, vuelo), materialId) != null) ok++;
                // The hook turns from the bend's end toward the axis: off.Normalize() points away
                // from the axis, so subtracting moves inward by 0.9 vVert. Example: vVert 0.06
                // gives a hook of 0.054, which stops 0.006 short of the axis line.
                Solid solCauda = EncofradoUtils.CrearCilindroExtrusion(pDob,
                    pDob - off.Normalize() * (vVert * 0.9), radio, materialId, 6);
                if (writer.Crear(solCauda, PiezaEncofrado.Alambre, "Gancho Alambre",
                        DimensionesPieza.De(diametro, diametro, vVert * 0.9), materialId) != null) ok++;
            }

            // Three turns of radius vVert start 0.4 vuelo past caraB and add up to 18 pieces, for
            // at most 24 in all.
            ok += VueltasDeAmarre(writer, caraB + eje * (vuelo * 0.4), eje, lado, vVert, diametro,
                materialId, 3);
            return ok;
        }

        /// <summary>
        /// Vueltas de alambre en hélice alrededor de ejeHelice, aproximadas con tramos
        /// rectos de 60° cada uno. Retorna cuántos sólidos agregó.
        /// </summary>
        private static int VueltasDeAmarre(EncofradoWriter writer, XYZ centro, XYZ ejeHelice,
            XYZ dirLado, double radio, double diametro, ElementId materialId, int vueltas = 3)
        {
            // Six straight segments per turn, each spanning 60 degrees.
            int pasos = vueltas * 6;                 // 60° por sólido
            double paso = diametro * 2.2;            // cada vuelta va subiendo esta distancia
            // perp is ejeHelice × dirLado, normalised, and completes the plane of the turns with
            // dirLado. The turns are circular when dirLado is a unit vector perpendicular to
            // ejeHelice, as AgregarAlambreEntre supplies.
            XYZ perp = ejeHelice.CrossProduct(dirLado).Normalize();

            // Punto i de la espiral.
            XYZ Pt(int i)
            {
                // psi counts turns, so point i sits at i × 60 degrees and rises psi × paso along
                // the axis. Example: i = 6 is back on the dirLado side one full turn on and one
                // paso higher, which is 0.022 for diametro 0.01.
                double psi   = i / 6.0;
                double angulo = psi * 2.0 * Math.PI;
                return centro + dirLado * (radio * Math.Cos(angulo))
                               + perp   * (radio * Math.Sin(angulo))
                               + ejeHelice * (psi * paso);
            }

            int ok = 0;
            var dim = DimensionesPieza.De(diametro, diametro, paso);
            // Segment i joins points i and i+1, so pasos segments use pasos + 1 points. In plan,
            // each 60-degree chord is as long as the radius.
            for (int i = 0; i < pasos; i++)
            {
                Solid sol = CrearCilindroExtrusion(Pt(i), Pt(i + 1), diametro / 2.0, materialId, 5);
                // Every segment's size record uses paso as its length.
                if (writer.Crear(sol, PiezaEncofrado.Alambre, "Vuelta Alambre", dim, materialId) != null) ok++;
            }
            return ok;
        }

        /// <summary>
        /// Ranura vertical en forma de pastilla entre zInf y zSup: un cilindro a cada extremo
        /// (hacia afuera y hacia adentro del centro, sobre ejeRanura) unidos por un prisma.
        /// </summary>
        public static Solid CrearRanuraVertical(XYZ centro, XYZ ejeRanura,
            double extAfuera, double extAdentro, double diametro, double zInf, double zSup)
        {
            if (centro == null || ejeRanura == null || ejeRanura.IsZeroLength())
                return null;
            if (zSup - zInf <= TOLERANCE || diametro <= TOLERANCE) return null;

            XYZ uDir = ejeRanura.Normalize();
            // Half the diameter gets 5 percent clearance. Example: diametro 0.04 gives r = 0.021.
            double r = (diametro / 2.0) * 1.05;   // ligera holgura sobre el diámetro
            // Negative extensions clamp to 0 at the centre. Only X and Y of the two end centres
            // are used below, because the cylinders and the rectangle are rebuilt between zInf and
            // zSup.
            XYZ pAfuera = centro + uDir * Math.Max(0, extAfuera);
            XYZ pAdentro = centro - uDir * Math.Max(0, extAdentro);

            // Slots carry no material; InvalidElementId is passed to every piece.
            Solid solCilindro = EncofradoUtils.CrearCilindroExtrusion(
                new XYZ(pAfuera.X, pAfuera.Y, zInf), new XYZ(pAfuera.X, pAfuera.Y, zSup), r,
                ElementId.InvalidElementId, 10);

            // When both extensions are zero, the slot is just the round hole at centro.
            if (pAfuera.DistanceTo(pAdentro) < EncofradoUtils.TOLERANCE) return solCilindro;

            Solid solDisco = EncofradoUtils.CrearCilindroExtrusion(
                new XYZ(pAdentro.X, pAdentro.Y, zInf), new XYZ(pAdentro.X, pAdentro.Y, zSup), r,
                ElementId.InvalidElementId, 10);

            // bDir is horizontal and perpendicular to the slot axis. The rectangle spans from the
            // outer to the inner centre and is 2r wide, so it meets both cylinders along their
            // diameters. Example: extAfuera 0.1, extAdentro 0.05 and diametro 0.04 give centres
            // 0.15 apart and an overall slot length of 0.15 + 0.042 = 0.192.
            XYZ bDir = XYZ.BasisZ.CrossProduct(uDir).Normalize();
            XYZ p1 = new XYZ(pAfuera.X, pAfuera.Y, zInf) + bDir * r;
            XYZ p2 = new XYZ(pAdentro.X, pAdentro.Y, zInf) + bDir * r;
            XYZ p3 = new XYZ(pAdentro.X, pAdentro.Y, zInf) - bDir * r;
            XYZ p4 = new XYZ(pAfuera.X, pAfuera.Y, zInf) - bDir * r;

            Solid solRect = CrearSolidoRectangular(p1, p2, p3, p4, zSup - zInf);

            try
            {
                // The union starts from the rectangle, or from the outer cylinder if the rectangle
                // failed, and adds each cylinder, skipping a piece that is null or is already the
                // start. If a union gives null, later pieces are skipped and the outer cylinder is
                // returned.
                Solid fusion = solRect ?? solCilindro;
                foreach (Solid pieza in new Solid[] { solCilindro, solDisco })
                {
                    if (pieza == null || fusion == null || ReferenceEquals(pieza, fusion)) continue;
                    fusion = BooleanOperationsUtils.ExecuteBooleanOperation(
                        fusion, pieza, BooleanOperationsType.Union);
                }

                // Any exception drops the union and returns the outer cylinder alone.
                return fusion ?? solCilindro;
            }
            catch { return solCilindro; }
        }

        /// <summary>
        /// Varilla roscada: revolución de un perfil en diente de sierra entre el radio mayor
        /// y el menor (80%). Si falla, núcleo de radio menor con anillos de radio mayor cada
        /// dos pasos; si también falla, cilindro liso.
        /// </summary>
        public static Solid CrearVarillaRoscada(XYZ from, XYZ to, double diametro, ElementId materialId, int nSides = 12)
        {
            if (materialId == null) materialId = ElementId.InvalidElementId;
            // The plain cylinder is built first as the last fallback. It is null when the inputs
            // are unusable, and that null is then what the method returns.
            Solid cilindro = CrearCilindroExtrusion(from, to, diametro / 2.0, materialId, nSides);
            if (from == null || to == null || diametro <= TOLERANCE) return cilindro;
            XYZ delta = to - from;
            double longitud = delta.GetLength();
            if (longitud < TOLERANCE) return cilindro;

            XYZ axis = delta.Normalize();
            XYZ b = VectorPerpendicular(axis);
            XYZ c = axis.CrossProduct(b).Normalize();

            // The minor radius is 80 percent of the major one.
            double rMayor = diametro / 2.0, rMenor = rMayor * 0.8;
            double pitch = Math.Max(diametro * 0.3, 0.010);       // paso de la rosca
            // The pitch count is clamped to 4..60 and made even, then the pitch is stretched to
            // fit the length exactly. Example: diametro 0.05 and length 0.1 give pitch 0.015; 6.67
            // rounds to 7, is bumped to 8, and the pitch becomes 0.0125. Length 0.6 gives 40
            // pitches of 0.015.
            int nPitches = Math.Max(4, Math.Min(60, (int)Math.Round(longitud / pitch)));
            if (nPitches % 2 != 0) nPitches++;                    // pares: empieza y cierra en mayor
            pitch = longitud / nPitches;

            var opt = new SolidOptions(materialId, ElementId.InvalidElementId);

            // 1) Revolución del contorno roscado: el perfil alterna radio mayor y menor en cada
            // paso y se cierra sobre el eje en ambos extremos.
            try
            {
                // The profile starts on the axis at from and zigzags along b, even i at rMayor and
                // odd i at rMenor. With an even count it ends at the major radius at the far end,
                // then returns to the axis and closes back to from. Revolving it gives circular
                // ridges every two pitches, not a helix.
                var loop = new List<XYZ>();
                loop.Add(from);
                for (int i = 0; i <= nPitches; i++)
                    loop.Add(from + axis * (i * pitch) + b * (i % 2 == 0 ? rMayor : rMenor));
                loop.Add(from + axis * longitud);
                var curvas = new List<Curve>();
                for (int i = 0; i < loop.Count; i++)
                    curvas.Add(Line.CreateBound(loop[i], loop[(i + 1) % loop.Count]));
                CurveLoop perfil = CurveLoop.Create(curvas);

                // Frame(from, b, c, axis) is right-handed because c = axis × b, and the revolution
                // is about axis.
                Frame frame = new Frame(from, b, c, axis);
                Solid rev = GeometryCreationUtilities.CreateRevolvedGeometry(frame, new List<CurveLoop> { perfil },
                    0, 2 * Math.PI, opt);
                if (rev != null && rev.Volume > VOLUMEN_MIN) return rev;
            }
            catch (Exception ex)
            {
                Log("EncofradoUtils", $"Rosca por revolución falló: {ex.Message}", LogLevel.Warning);
            }

            // 2) Respaldo: núcleo de radio menor + anillos cortos de radio mayor en los pasos
            // pares, unidos por booleana.
            try
            {
                // The fallback starts from a core of radius rMenor.
                Solid sol = CrearCilindroExtrusion(from, to, rMenor, materialId, nSides);
                if (sol == null) return cilindro;
                // Rings are 0.45 pitch wide and sit at every even pitch index, with centres
                // clamped so no ring pokes past either end. Example: for i = 0 the ring centre is
                // half its width from from, so the ring starts flush with from.
                double anchoAnillo = pitch * 0.45;
                for (int i = 0; i <= nPitches; i += 2)
                {
                    double t = Math.Min(Math.Max(i * pitch, anchoAnillo / 2.0), longitud - anchoAnillo / 2.0);
                    XYZ centroAnillo = from + axis * t;
                    Solid anillo = CrearCilindroExtrusion(centroAnillo - axis * (anchoAnillo / 2.0),
                        centroAnillo + axis * (anchoAnillo / 2.0), rMayor, materialId, nSides);
                    if (anillo == null) continue;
                    Solid fus = BooleanOperationsUtils.ExecuteBooleanOperation(sol, anillo, BooleanOperationsType.Union);
                    // A union that gives null is skipped and the core keeps the rings added so
                    // far. An exception abandons the whole fallback.
                    if (fus != null) sol = fus;
                }
                if (sol != null && sol.Volume > EncofradoUtils.VOLUMEN_MIN) return sol;
            }
            catch (Exception ex)
            {
                Log("EncofradoUtils", $"Rosca por anillos falló: {ex.Message}", LogLevel.Warning);
            }

            // Reached only when both threaded attempts fail; the plain cylinder returned may
            // itself be null.
            Log("EncofradoUtils", "El hilo del espárrago no se pudo construir: varilla lisa.", LogLevel.Warning);
            return cilindro;
        }

        /// <summary>
        /// Cilindro macizo forzando TessellatedShape: dos tapas poligonales y caras laterales
        /// cuadrangulares. <c>materialId == null</c> → InvalidElementId.
        /// </summary>
        public static Solid CrearCilindroTessellated(XYZ from, XYZ to, double radius,
            ElementId materialId, int nSides = 16)
        {
            try
            {
                if (from == null || to == null) return null;
                XYZ delta = to - from;
                double longitud = delta.GetLength();
                if (longitud < TOLERANCE || radius < TOLERANCE) return null;

                XYZ axis = delta.Normalize();
                XYZ b = VectorPerpendicular(axis);
                XYZ c = axis.CrossProduct(b).Normalize();

                // p0 is the ring at from and p1 the ring at to, with vertex i of each at the same
                // angle, so side quad i joins matching vertices.
                var p0 = new XYZ[nSides];
                var p1 = new XYZ[nSides];
                for (int i = 0; i < nSides; i++)
                {
                    double ang = 2 * Math.PI * i / nSides;
                    XYZ off = (b * Math.Cos(ang) + c * Math.Sin(ang)) * radius;
                    p0[i] = from + off;
                    p1[i] = to + off;
                }

                // The tolerance comes from ToleranciaAnillo, so it stays below the spacing of
                // neighbouring ring vertices.
                var soldadura = new SoldaduraMalla(ToleranciaAnillo(radius, nSides));
                var tsb = new TessellatedShapeBuilder();
                tsb.OpenConnectedFaceSet(true);
                // The bottom cap is the from ring reversed, so its normal points against the axis,
                // away from the solid. The top cap keeps p1's counterclockwise order seen from the
                // to end, so its normal points along the axis.
                var tapaInf = new XYZ[nSides];
                for (int i = 0; i < nSides; i++) tapaInf[i] = p0[nSides - 1 - i];   // normal hacia afuera
                AgregarCaraTess(tsb, materialId, tapaInf, soldadura);
                AgregarCaraTess(tsb, materialId, p1, soldadura);
                for (int i = 0; i < nSides; i++)
                {
                    int j = (i + 1) % nSides;
                    // Quad p0[i], p0[j], p1[j], p1[i] winds so its normal points radially outward,
                    // matching the caps.
                    AgregarCaraTess(tsb, materialId, new[] { p0[i], p0[j], p1[j], p1[i] }, soldadura);
                }
                tsb.CloseConnectedFaceSet();
                tsb.Target = TessellatedShapeBuilderTarget.Solid;
                tsb.Fallback = TessellatedShapeBuilderFallback.Salvage;
                tsb.Build();
                var result = tsb.GetBuildResult();
                if (result != null)
                    foreach (GeometryObject go in result.GetGeometricalObjects())
                        if (go is Solid s && s.Volume > VOLUMEN_MIN) return s;
            }
            catch (Exception ex)
            {
                // Exceptions are passed to Diagnostics2.ErrorLogger.LogException, and the result is
                // null.
                Diagnostics2.ErrorLogger.LogException("MelmeBex", "EncofradoUtils.CrearCilindroTessellated",
                    "[EncofradoUtils] No se pudo extraer el sólido de la geometría; se devuelve null: " + ex.Message, ex);
            }
            return null;
        }

        /// <summary>
        /// Cono macizo (frustum) forzando TessellatedShape: base de radio
        /// <paramref name="baseRadius"/> y punta de radio <paramref name="tipRadius"/>.
        /// <c>materialId == null</c> → InvalidElementId.
        /// </summary>
        public static Solid CrearFrustumTessellated(XYZ from, XYZ to,
            double baseRadius, double tipRadius, ElementId materialId, int nSides = 16)
        {
            try
            {
                if (from == null || to == null) return null;
                XYZ delta = to - from;
                double longitud = delta.GetLength();
                // Only the base radius is checked; tipRadius may be zero or negative, and may
                // exceed baseRadius.
                if (longitud < TOLERANCE || baseRadius < TOLERANCE) return null;

                XYZ axis = delta.Normalize();
                XYZ b = VectorPerpendicular(axis);
                XYZ c = axis.CrossProduct(b).Normalize();

                var p0 = new XYZ[nSides];
                var p1 = new XYZ[nSides];
                for (int i = 0; i < nSides; i++)
                {
                    double ang = 2 * Math.PI * i / nSides;
                    XYZ dir = b * Math.Cos(ang) + c * Math.Sin(ang);
                    p0[i] = from + dir * baseRadius;          // base (ancha)
                    p1[i] = to + dir * Math.Max(tipRadius, 0.001);   // punta, nunca de radio cero
                }

                // The tolerance is derived from the base ring and is also applied to the tip ring.
                var soldadura = new SoldaduraMalla(ToleranciaAnillo(baseRadius, nSides));
                var tsb = new TessellatedShapeBuilder();
                tsb.OpenConnectedFaceSet(true);
                // Uses the same cap and side order as CrearCilindroTessellated, so all face
                // normals point outward.
                var tapaInf = new XYZ[nSides];
                for (int i = 0; i < nSides; i++) tapaInf[i] = p0[nSides - 1 - i];   // normal hacia afuera
                AgregarCaraTess(tsb, materialId, tapaInf, soldadura);
                AgregarCaraTess(tsb, materialId, p1, soldadura);
                for (int i = 0; i < nSides; i++)
                {
                    int j = (i + 1) % nSides;
                    AgregarCaraTess(tsb, materialId, new[] { p0[i], p0[j], p1[j], p1[i] }, soldadura);
                }
                tsb.CloseConnectedFaceSet();
                tsb.Target = TessellatedShapeBuilderTarget.Solid;
                tsb.Fallback = TessellatedShapeBuilderFallback.Salvage;
                tsb.Build();
                var result = tsb.GetBuildResult();
                if (result != null)
                    foreach (GeometryObject go in result.GetGeometricalObjects())
                        if (go is Solid s && s.Volume > VOLUMEN_MIN) return s;
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("MelmeBex", "EncofradoUtils.CrearFrustumTessellated",
                    "[EncofradoUtils] No se pudo extraer el sólido de la geometría; se devuelve null: " + ex.Message, ex);
            }
            return null;
        }

        /// <summary>Disco (arandela / perno / tuerca) por teselado, con center/normal/outerRadius/thickness.</summary>
        public static Solid CrearDiscoTessellated(XYZ center, XYZ normal,
            double outerRadius, double thickness, ElementId materialId, int nSides = 12)
        {
            if (center == null || normal == null || normal.IsZeroLength())
                return null;
            // thickness and outerRadius are not checked here; CrearCilindroTessellated returns
            // null when either is below TOLERANCE. A negative thickness swaps from and to, which
            // only reverses the axis.
            XYZ n = normal.Normalize();
            XYZ from = center - n * (thickness / 2.0);
            XYZ to = center + n * (thickness / 2.0);
            return CrearCilindroTessellated(from, to, outerRadius, materialId, nSides);
        }

        /// <summary>
        /// Returns a unit vector perpendicular to v by crossing v with the basis axis on which v
        /// has its smallest component, which keeps the cross product far from zero. Example: v =
        /// (0,0,1) picks BasisX and gives (0,1,0). A null or zero v gives BasisX.
        /// </summary>
        private static XYZ VectorPerpendicular(XYZ v)
        {
            if (v == null || v.IsZeroLength()) return XYZ.BasisX;
            if (Math.Abs(v.X) <= Math.Abs(v.Y) && Math.Abs(v.X) <= Math.Abs(v.Z))
                return v.CrossProduct(XYZ.BasisX).Normalize();
            if (Math.Abs(v.Y) <= Math.Abs(v.Z))
                return v.CrossProduct(XYZ.BasisY).Normalize();
            return v.CrossProduct(XYZ.BasisZ).Normalize();
        }
    }
}
