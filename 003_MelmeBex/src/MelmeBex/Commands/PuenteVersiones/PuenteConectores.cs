/*
 * Copies connectors between family documents in two steps. Leer walks every ConnectorElement of
 * the source family and turns each one into a ConectorDto. The DTO holds the domain, system and
 * shape names, the sizes and placement, the writable built-in values, and the family parameter
 * linked to each built-in parameter. Crear runs in the target family: for each DTO it finds a
 * planar face whose normal and centre match the connector, or else builds a thin extrusion that
 * ends on the connector plane. It then creates the connector there and restores its sizes, values
 * and links. Each connector has its own try block, so a failure is logged and only that connector
 * is skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.BrickEdges;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace MelmeBex.Commands.PuenteVersiones
{
    /// <summary>DTO de un conector de la familia: todo lo necesario para recrearlo en otro documento.
    /// El origen y los ejes van en coordenadas de la familia.</summary>

    public sealed class ConectorDto
    {
        /// <summary>
        /// Leer writes only "Tuberia", "Conducto", "Electrico" or "Tubo" here; for any other value
        /// Nuevo returns null and no connector is created.
        /// </summary>
        public string Dominio { get; set; } = "";
        public string Sistema { get; set; } = "";
        /// <summary>
        /// Forma and Sistema hold enum names produced by ToString, which Nuevo parses back; a name
        /// that fails to parse falls back to a default in Nuevo.
        /// </summary>
        public string Forma { get; set; } = "Round";
        /// <summary>
        /// Sizes are in Revit internal feet, and zero means "not read". Radio is filled only for
        /// round profiles, Ancho and Alto only for other valid profiles.
        /// </summary>
        public double Radio { get; set; }
        public double Ancho { get; set; }
        public double Alto { get; set; }
        /// <summary>
        /// Only used when Dominio is "Tubo": true creates a cable tray connector, false a conduit
        /// connector.
        /// </summary>
        public bool Bandeja { get; set; }
        /// <summary>
        /// Each array holds X, Y and Z, in the family's coordinates.
        /// </summary>
        public double[] Origen { get; set; } = new double[3];
        public double[] BasisZ { get; set; } = new double[3];
        public double[] BasisX { get; set; } = new double[3];
        public List<ParamDto> Valores { get; set; } = new List<ParamDto>();
        /// <summary>BuiltInParameter (entero) → nombre del parámetro de familia asociado.</summary>
        public Dictionary<int, string> Asociaciones { get; set; } = new Dictionary<int, string>();
    }

    /// <summary>
    /// Leer runs on the source family document and Crear on the target. Crear and TipoPieza modify
    /// the document, so they need an open transaction.
    /// </summary>
    internal static class PuenteConectores
    {
        /// <summary>Extrae los conectores de la familia con sus asociaciones.</summary>

        public static List<ConectorDto> Leer(Document fdoc)
        {
            var lista = new List<ConectorDto>();
            FamilyManager fm = fdoc.FamilyManager;
            foreach (ConnectorElement ce in new FilteredElementCollector(fdoc)
                .OfClass(typeof(ConnectorElement)).Cast<ConnectorElement>())
            {
                // The try covers one connector, so one bad connector is logged without losing the
                // others.
                try
                {
                    Transform t = ce.CoordinateSystem;
                    var d = new ConectorDto()
                    {
                        Dominio = ce.Domain == Domain.DomainPiping ? "Tuberia"
                            : ce.Domain == Domain.DomainHvac ? "Conducto"
                            : ce.Domain == Domain.DomainElectrical ? "Electrico"
                            : ce.Domain == Domain.DomainCableTrayConduit ? "Tubo"
                            : "",
                        Sistema = ce.SystemClassification.ToString(),
                        Forma = ce.Shape.ToString(),
                        Origen = PuenteGeometria.ToArray(t.Origin),
                        BasisZ = PuenteGeometria.ToArray(t.BasisZ),
                        BasisX = PuenteGeometria.ToArray(t.BasisX)
                    };
                    // Connectors from any other domain are dropped here, before sizes or
                    // parameters are read.
                    if (d.Dominio.Length == 0) continue;

                    // Sizes are read in their own try, so a failing getter leaves them at zero but
                    // the connector is still copied.
                    try
                    {
                        if (ce.Shape == ConnectorProfileType.Round) d.Radio = ce.Radius;
                        else if (ce.Shape != ConnectorProfileType.Invalid)
                        {
                            d.Ancho = ce.Width;
                            d.Alto = ce.Height;
                        }
                    }
                    catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteConectores.Medidas", ex); }
                    // Cable tray and conduit connectors share one domain, so only the family
                    // category tells them apart. A family with no category gives a null category,
                    // making Bandeja false, so it becomes a conduit.
                    if (d.Dominio == "Tubo")
                    {
                        BuiltInCategory? cat = fdoc.OwnerFamily.FamilyCategory == null
                            ? (BuiltInCategory?)null : CategoryExtensions.GetBuiltInCategory(fdoc.OwnerFamily.FamilyCategory);
                        d.Bandeja = cat == BuiltInCategory.OST_CableTray || cat == BuiltInCategory.OST_CableTrayFitting;
                    }

                    // Only built-in, writable values are carried.
                    d.Valores = PuenteLecturaParametros.Leer(ce)
                        .Where(p => p.BuiltInId.HasValue && !p.IsReadOnly).ToList();

                    foreach (Parameter prm in ce.Parameters)
                    {
                        try
                        {
                            // User and shared parameters are skipped, because the key must be a
                            // BuiltInParameter that Crear can look up again with get_Parameter.
                            if (!(prm.Definition is InternalDefinition def) ||
                                def.BuiltInParameter == BuiltInParameter.INVALID) continue;
                            FamilyParameter fp = fm.GetAssociatedFamilyParameter(prm);
                            // The dictionary is keyed by parameter, so a repeated built-in
                            // parameter keeps the last association found.
                            if (fp != null) d.Asociaciones[(int)def.BuiltInParameter] = fp.Definition.Name;
                        }
                        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteConectores.Asociacion", ex); }
                    }
                    lista.Add(d);
                }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteConectores.Leer", ex); }
            }

            return lista;
        }

        /// <summary>Crea cada conector sobre una cara planar del sólido de la familia
        /// cuya normal y posición coinciden con los guardadas, y le aplica sus valores.</summary>

        public static int Crear(Document fdoc, IReadOnlyList<ConectorDto> conectores,
            PuenteEscrituraParametros escritor)
        {
            // Returns before the face scan when there is nothing to create.
            if (conectores.Count == 0) return 0;
            FamilyManager fm = fdoc.FamilyManager;
            int creados = 0;
            // Faces are collected once, before the loop. Extrusions made by Pastilla during this
            // call are never matched, so each unmatched connector gets its own.
            List<(XYZ Nn, XYZ Cen, Reference Ref)> caras = Caras(fdoc);

            foreach (ConectorDto d in conectores)
            {
                try
                {
                    XYZ o = PuenteGeometria.ToXyz(d.Origen);
                    XYZ z = PuenteGeometria.ToXyz(d.BasisZ).Normalize();
                    // Both normal and centre must agree within 0.001 ft. Example: a box from
                    // (-1,-1,0) to (1,1,1) has its top face centred at (0,0,1) with normal
                    // (0,0,1), so a connector at that origin pointing up is hosted on it.
                    Reference cara = caras
                        .Where(x => x.Nn.IsAlmostEqualTo(z, 0.001) && x.Cen.DistanceTo(o) < 0.001)
                        .Select(x => x.Ref).FirstOrDefault();
                    // Familia sin cara coincidente: se crea una pastilla en el plano del conector
                    // para anclarlo a su cara.
                    if (cara == null) cara = Pastilla(fdoc, d, o, z).Ref;
                    // Pastilla returns a null reference when no extrusion face faced the connector
                    // normal.
                    if (cara == null) continue;

                    ConnectorElement conector = Nuevo(fdoc, d, cara);
                    if (conector == null) continue;
                    try
                    {
                        // The create methods take no size, so radius, width and height are set
                        // afterwards. Only sizes that were actually read (above zero) are written.
                        if (d.Radio > 0) conector.get_Parameter(BuiltInParameter.CONNECTOR_RADIUS)?.Set(d.Radio);
                        if (d.Ancho > 0) conector.get_Parameter(BuiltInParameter.CONNECTOR_WIDTH)?.Set(d.Ancho);
                        if (d.Alto > 0) conector.get_Parameter(BuiltInParameter.CONNECTOR_HEIGHT)?.Set(d.Alto);
                    }
                    catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteConectores.Medidas", ex); }
                    // Values are written before the associations are made.
                    escritor.Aplicar(conector, d.Valores, "conector");

                    foreach (var kv in d.Asociaciones)
                    {
                        try
                        {
                            Parameter prm = conector.get_Parameter((BuiltInParameter)kv.Key);
                            FamilyParameter fp = fm.get_Parameter(kv.Value);
                            // The family parameter is found by name in the target. If it is
                            // missing, or the association is not allowed, that link is dropped
                            // without a log entry.
                            if (prm != null && fp != null && fm.CanElementParameterBeAssociated(prm))
                                fm.AssociateElementParameterToFamilyParameter(prm, fp);
                        }
                        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteConectores.Asociar", ex); }
                    }
                    creados++;
                }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteConectores.Crear", ex); }
            }

            return creados;
        }

        /// <summary>Asigna el tipo de pieza (codo, tapón...) a la familia.</summary>

        public static void TipoPieza(Document fdoc, int valor)
        {
            // A negative valor means there is no part type to set.
            if (valor < 0) return;
            try
            {
                Parameter p = fdoc.OwnerFamily.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
                if (p != null && !p.IsReadOnly) p.Set(valor);
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteConectores.TipoPieza", ex); }
        }

        static ConnectorElement Nuevo(Document fdoc, ConectorDto d, Reference cara)
        {
            // The parsed shape is used only for duct connectors; pipe, electrical, cable tray and
            // conduit creation take no shape.
            ConnectorProfileType forma = Enum.TryParse(d.Forma, out ConnectorProfileType fp)
                && fp != ConnectorProfileType.Invalid ? fp : ConnectorProfileType.Round;
            switch (d.Dominio)
            {
                case "Tuberia":
                    return ConnectorElement.CreatePipeConnector(fdoc,
                        Enum.TryParse(d.Sistema, out PipeSystemType ps) ? ps : PipeSystemType.OtherPipe, cara);
                case "Conducto":
                    return ConnectorElement.CreateDuctConnector(fdoc,
                        Enum.TryParse(d.Sistema, out DuctSystemType ds) ? ds : DuctSystemType.OtherAir, forma, cara);
                case "Electrico":
                    return ConnectorElement.CreateElectricalConnector(fdoc,
                        Enum.TryParse(d.Sistema, out ElectricalSystemType es) ? es : ElectricalSystemType.PowerCircuit, cara);
                case "Tubo":
                    return d.Bandeja ? ConnectorElement.CreateCableTrayConnector(fdoc, cara)
                                     : ConnectorElement.CreateConduitConnector(fdoc, cara);
                default:
                    return null;
            }
        }

        static List<(XYZ Nn, XYZ Cen, Reference Ref)> Caras(Document fdoc)
        {
            var res = new List<(XYZ, XYZ, Reference)>();
            var opt = new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine };
            // Only GenericForm elements are searched for host faces.
            foreach (GenericForm gf in new FilteredElementCollector(fdoc).OfClass(typeof(GenericForm)).Cast<GenericForm>())
            {
                try
                {
                    GeometryElement geom = gf.get_Geometry(opt);
                    if (geom == null) continue;
                    foreach (GeometryObject go in geom)
                    {
                        if (!(go is Solid s)) continue;
                        foreach (Face f in s.Faces)
                        {
                            // A face without a reference cannot host a connector.
                            if (!(f is PlanarFace pf) || pf.Reference == null) continue;
                            BoundingBoxUV b = pf.GetBoundingBox();
                            // The centre is the face evaluated at the midpoint of its UV bounding
                            // box. For a UV box from (0,0) to (2,1), the face is evaluated at
                            // (1,0.5).
                            XYZ ctr = pf.Evaluate((b.Min + b.Max) / 2);
                            res.Add((pf.FaceNormal, ctr, pf.Reference));
                        }
                    }
                }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteConectores.Caras", ex); }
            }
            return res;
        }

        /// <summary>Crea una pastilla delgada perpendicular al conector y devuelve su cara
        /// orientada según la normal del conector.</summary>

        static (XYZ Nn, XYZ Cen, Reference Ref) Pastilla(Document fdoc, ConectorDto d, XYZ o, XYZ z)
        {
            const double grosor = 0.0032808398950131233; // 1 mm en pies
            XYZ x = PuenteGeometria.ToXyz(d.BasisX);
            // The stored X axis is replaced when it is zero or not perpendicular to z. For
            // z=(1,0,0), z.Z is 0, so x=BasisZ×z=(0,1,0) and y=z×x=(0,0,1). For z=(0,0,1), x is
            // BasisX and y is (0,1,0).
            if (x.IsZeroLength() || Math.Abs(x.DotProduct(z)) > 1e-6)
                x = Math.Abs(z.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(z).Normalize() : XYZ.BasisX;
            XYZ y = z.CrossProduct(x).Normalize();
            // The sketch plane is moved back by the thickness, so the extrusion ends exactly on
            // the connector plane and its front face has normal z.
            XYZ origen = o - z * grosor;
            SketchPlane plano = SketchPlane.Create(fdoc, Plane.CreateByOriginAndBasis(origen, x, y));

            var perfil = new CurveArrArray();
            var bucle = new CurveArray();
            // Oval and Invalid profiles are drawn as a circle. When no radius was read, 0.01 ft is
            // used.
            if (d.Forma == "Round" || d.Forma == "Invalid" || d.Forma == "Oval")
            {
                double r = d.Radio > 0 ? d.Radio : 0.01;
                bucle.Append(Arc.Create(origen, r, 0, Math.PI, x, y));
                bucle.Append(Arc.Create(origen, r, Math.PI, 2 * Math.PI, x, y));
            }
            else
            {
                // Each side is at least 0.02 ft. Example: Ancho 0.5 and Alto 0 give half-sizes
                // 0.25 and 0.01.
                double an = Math.Max(d.Ancho, 0.02) / 2, al = Math.Max(d.Alto, 0.02) / 2;
                XYZ[] esq =
                {
                    origen - x * an - y * al, origen + x * an - y * al,
                    origen + x * an + y * al, origen - x * an + y * al
                };
                // The modulo joins the last corner back to the first, closing the loop.
                for (int i = 0; i < 4; i++) bucle.Append(Line.CreateBound(esq[i], esq[(i + 1) % 4]));
            }
            perfil.Append(bucle);

            // se fuerza la pastilla como sólido, no como vacío
            Extrusion ext = fdoc.FamilyCreate.NewExtrusion(true, perfil, plano, grosor);
            ext.get_Parameter(BuiltInParameter.ELEMENT_IS_CUTTING)?.Set(0);
            // Regenerate lets the new extrusion return geometry with references in the query
            // below.
            fdoc.Regenerate();

            GeometryElement geom = ext.get_Geometry(new Options { ComputeReferences = true });
            // The face matching z is the end face lying on the connector plane, so o is returned
            // as its centre.
            foreach (GeometryObject go in geom)
                if (go is Solid s)
                    foreach (Face f in s.Faces)
                        if (f is PlanarFace pf && pf.FaceNormal.IsAlmostEqualTo(z, 1e-6) && pf.Reference != null)
                            return (pf.FaceNormal, o, pf.Reference);
            // A null reference tells Crear to skip this connector.
            return (z, o, null);
        }
    }
}
